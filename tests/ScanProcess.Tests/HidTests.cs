/*
 * Drives the HID scanner, Bluetooth-dongle and dongle wrappers against stub HidDevices. Each test
 * plugs devices under vendor 0x1EAB with paths of its own and unplugs them at the end, because
 * HidDevices keeps one static list for all tests. An answer function plays the device: it gets the
 * 64-byte report the wrapper wrote and returns bytes that the stub queues as one input report. The
 * stub pads reports both ways to 64 bytes, so every assertion on a report compares against
 * Report(...).
 */
using NetumModule.HidLibrary;
using ScanProcess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace ScanProcess.Tests
{
    public class HidTests
    {
        const int VendorId = 0x1EAB;
        /// <summary>
        /// These are the serial-number bytes for devices whose serial is not under test.
        /// </summary>
        static readonly byte[] NoSerial = new byte[8];

        static HidDevice Plug(string path, int productId, Func<byte[], byte[]> answer, byte[] serial = null)
        {
            var device = new HidDevice(path, VendorId, productId, serial ?? NoSerial, answer);
            HidDevices.Plug(device);
            return device;
        }

        static byte[] Report(params byte[] data)
        {
            // Array.Resize fills with zeros up to 64 bytes, matching the stub's padding;
            // Report(0x0B, 0xF1, 0) is those three bytes followed by 61 zeros.
            Array.Resize(ref data, HidDevice.ReportLength);
            return data;
        }

        /// <summary>An old-frame scanner (0x0A, type, length, command) that answers 0x0B, type, length, text.</summary>
        static Func<byte[], byte[]> OldFrameAnswers(Func<string, string> answer) => sent =>
        {
            // The command's length is in byte 2 and its text starts at byte 3; for 0A F1 09
            // "%LKLED#NO" this yields "%LKLED#NO". The reply echoes the type byte at index 1.
            var text = answer(Encoding.ASCII.GetString(sent, 3, sent[2]));
            return new byte[] { 0x0B, sent[1], (byte)text.Length }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
        };

        [Fact]
        public void EnumerateFindsListedScannersThatOpenAndReportPlugging()
        {
            var entity = new HidReportEntity { VendorId = VendorId, SupportedDevices = new[] { 0x4D9, 0x4DA }, ReportId = 0 };
            var listed = Plug("hid-h1-listed", 0x4DA, _ => null);
            var other = Plug("hid-h1-other", 0x1234, _ => null);

            // Of the two plugged devices, only product 0x4DA is among the supported ids; 0x1234 is
            // left out.
            var found = HidReportScanner.Enumerate(entity.VendorId, entity.SupportedDevices, entity.ReportId).ToList();
            Assert.Equal(new[] { "hid-h1-listed" }, found.Select(x => x.DevicePath));
            found[0].Dispose();
            // Disposing a scanner returned by Enumerate is expected to close the stub device under
            // it.
            Assert.False(listed.IsOpen);

            var scanner = new HidReportScanner("hid-h1-listed");
            Assert.True(scanner.IsConnected);
            var events = new List<string>();
            scanner.Inserted += () => events.Add("in");
            scanner.Removed += () => events.Add("out");
            HidDevices.Unplug(listed);
            Assert.False(scanner.IsConnected);
            HidDevices.Plug(listed);
            // The stub raises Inserted and Removed only while MonitorDeviceEvents is set, so
            // getting "out" then "in" also shows that the wrapper turns monitoring on.
            Assert.Equal(new[] { "out", "in" }, events);

            scanner.Dispose();
            Assert.False(listed.IsOpen);
            HidDevices.Unplug(listed);
            HidDevices.Unplug(other);

            // A path that is not there throws, and the finalizer of what was left must not.
            Assert.ThrowsAny<Exception>(() => new HidReportScanner("hid-h1-missing"));
            Assert.ThrowsAny<Exception>(() => new HidReportBluetooth("hid-h1-missing"));
            Assert.ThrowsAny<Exception>(() => new HidReportDongle("hid-h1-missing"));
            // Forcing a collection and waiting for finalizers runs the finalizers of the three
            // objects whose constructors threw.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public void SettingCommandsSendTheirFrameAndAreTrueOnAnAnswer()
        {
            var sent = new List<byte[]>();
            var answering = true;
            var rejecting = false;
            // The new-frame device answers 02, the command byte, 01, 03 when rejecting. Otherwise
            // it echoes byte 0 followed by 0B 00 00 when answering, and returns nothing when
            // silent.
            var newFrame = Plug("hid-h2-new", 0x4D9, data => { sent.Add(data); return rejecting ? Report(0x02, data[0], 0x01, 0x03) : answering ? Report(data[0], 0x0B, 0, 0) : null; });
            // The old-frame device answers 0B, the echoed type byte and a length of 0.
            var oldFrame = Plug("hid-h2-old", 0x1234, data => { sent.Add(data); return answering ? Report(0x0B, data[1], 0) : null; });
            var scanner = new HidReportScanner(newFrame);
            var oldScanner = new HidReportScanner(oldFrame);

            Assert.True(scanner.OnLighting());
            var command = Encoding.ASCII.GetBytes("%LKLED#NO");
            // The length 12 is the 9-byte command plus 3. The last byte appended below is the low
            // 8 bits of the sum of F1, 12 and the command bytes.
            var frame = new byte[] { 0xF1, 12 }.Concat(command).ToArray();
            Assert.Equal(Report(frame.Append((byte)frame.Sum(x => x)).ToArray()), sent.Last());

            Assert.True(oldScanner.OnLighting());
            // The old frame is 0A, type F1, length 9 and the command, with no checksum.
            Assert.Equal(Report(new byte[] { 0x0A, 0xF1, 9 }.Concat(command).ToArray()), sent.Last());

            answering = false;
            Assert.False(scanner.OnLighting());
            Assert.False(oldScanner.OffLighting());
            Assert.True(scanner.SetBTTransMode());
            Assert.True(oldScanner.Restore());
            // Without answers, the lighting commands return false, while SetBTTransMode and
            // Restore still return true. Six writes in all (two earlier, four here) show that each
            // call writes exactly once.
            Assert.Equal(6, sent.Count);

            // A new-frame scanner's error frame is a rejected command.
            rejecting = true;
            Assert.False(scanner.OnLighting());

            scanner.Dispose();
            oldScanner.Dispose();
            HidDevices.Unplug(newFrame);
            HidDevices.Unplug(oldFrame);
        }

        [Fact]
        public void QueriesReturnWhatTheScannerAnswered()
        {
            var address = "A1B2C3D4E5F6";
            // Maps each old-frame command text to its reply text; an unknown command gets an empty
            // text.
            var device = Plug("hid-h3", 0x1234, OldFrameAnswers(command => command switch
            {
                "$SW#VER" => "V1.4.2",
                "%BAT_VOL#" => "3950",
                "AT+CONSTAT" => "+CONSTAT=3",
                "AT+SPPSTAT" => "+SPPSTAT=1",
                "AT+ADDR" => "+ADDR=" + address,
                "AT+NAME" => "+NAME=BT=Scanner",
                _ => ""
            }));
            var scanner = new HidReportScanner(device);

            Assert.Equal("V1.4.2", scanner.GetFirmwareVersion());
            Assert.Equal("3950", scanner.GetBatteryVolumn());
            Assert.Equal(3, scanner.GetCONConnectState());
            Assert.Equal(1, scanner.GetSPPConnectState());
            // The 12 hex digits come back lower-cased and split into colon-separated pairs.
            Assert.Equal("a1:b2:c3:d4:e5:f6", scanner.GetBTAddrress());
            address = "000000000000";
            // The address 000000000000 is expected back as an empty string.
            Assert.Equal("", scanner.GetBTAddrress());
            // From the reply "+NAME=BT=Scanner" only "Scanner" is expected.
            Assert.Equal("Scanner", scanner.GetBTDeviceName());

            scanner.Dispose();
            HidDevices.Unplug(device);
        }

        [Fact]
        public void BurnFirmwareSendsTheStartFrameAndNumberedPackets()
        {
            var sent = new List<byte[]>();
            var answered = 10;
            // Each write decrements answered, so only the first ten writes get the answer BB 01.
            var device = Plug("hid-h4", 0x1234, data => { sent.Add(data); return answered-- > 0 ? Report(0xBB, 0x01) : null; });
            var scanner = new HidReportScanner(device);
            // With 60 image bytes per packet, 130 bytes make 3 packets of 60, 60 and 10 bytes.
            var image = Enumerable.Range(0, 130).Select(x => (byte)x).ToArray();
            var progress = new List<(int, int)>();

            Assert.True(scanner.BurnFirmware(image, (i, n) => progress.Add((i, n))));
            var sum = image.Sum(x => x);
            // The start frame is BB FA 00, the packet count 3 as two bytes low first, then the
            // image sum as two bytes low first. Here 0+1+…+129 = 8385 = 0x20C1, giving C1 20.
            Assert.Equal(Report(0xBB, 0xFA, 0x00, 3, 0, (byte)sum, (byte)(sum >> 8)), sent[0]);
            // Each packet is BB, its number as two bytes low first counting from 1, then its image
            // bytes.
            Assert.Equal(Report(new byte[] { 0xBB, 1, 0 }.Concat(image.Take(60)).ToArray()), sent[1]);
            Assert.Equal(Report(new byte[] { 0xBB, 2, 0 }.Concat(image.Skip(60).Take(60)).ToArray()), sent[2]);
            Assert.Equal(Report(new byte[] { 0xBB, 3, 0 }.Concat(image.Skip(120)).ToArray()), sent[3]);
            Assert.Equal(new[] { (1, 3), (2, 3), (3, 3) }, progress);

            answered = 2;
            sent.Clear();
            progress.Clear();
            Assert.False(scanner.BurnFirmware(image, (i, n) => progress.Add((i, n))));
            Assert.Equal(3, sent.Count);
            // With two answers, the start frame and packet 1 are answered but packet 2 is not. So
            // three writes are made, no packet 3 is written, and progress still lists packet 2.
            Assert.Equal(new[] { (1, 3), (2, 3) }, progress);

            scanner.Dispose();
            HidDevices.Unplug(device);
        }

        [Fact]
        public void ListeningForwardsReportsTheDeviceSendsOfItsOwn()
        {
            // Commands that wait for an answer come first: they must not start read loops of their
            // own, or the reports sent while listening come out of order.
            void AssertListens(HidDevice device, Action<Action<byte[]>> subscribe, Action command, Action start, Action stop)
            {
                var received = new BlockingCollection<byte[]>();
                command();
                command();
                subscribe(received.Add);
                start();
                for (byte i = 1; i <= 100; i++)
                    device.Send(new byte[] { 0x30, i });
                for (byte i = 1; i <= 100; i++)
                {
                    // All 100 reports must arrive in the order sent, each padded to 64 bytes,
                    // within 3000 ms each.
                    Assert.True(received.TryTake(out var data, 3000));
                    Assert.Equal(Report(0x30, i), data);
                }
                stop();
                device.Send(new byte[] { 0x34 });
                // After stop, a report the device sends is expected not to reach the handler
                // within 300 ms.
                Assert.False(received.TryTake(out _, 300));
                HidDevices.Unplug(device);
            }

            // Every written report comes straight back as the device's answer.
            Func<byte[], byte[]> echo = data => data;
            var scanner = new HidReportScanner(Plug("hid-h5-scanner", 0x1234, echo));
            // GetDevice fetches the same stub device by path so the test can send from it.
            AssertListens(HidDevices.GetDevice("hid-h5-scanner"), f => scanner.DataRecieved += d => f(d), () => scanner.GetFirmwareVersion(), scanner.StartListen, scanner.StopListen);
            var bluetooth = new HidReportBluetooth(Plug("hid-h5-bluetooth", 0x1234, echo));
            AssertListens(HidDevices.GetDevice("hid-h5-bluetooth"), f => bluetooth.DataRecieved += d => f(d), () => bluetooth.ReadDongleBluetoothAddress(), bluetooth.StartListen, bluetooth.StopListen);
            var dongle = new HidReportDongle(Plug("hid-h5-dongle", 0x1234, echo));
            AssertListens(HidDevices.GetDevice("hid-h5-dongle"), f => dongle.DataRecieved += d => f(d), () => dongle.SendInstruction(new byte[] { 0x00, 0x02 }, out _), dongle.StartListen, dongle.StopListen);
            scanner.Dispose();
            bluetooth.Dispose();
            dongle.Dispose();
        }

        [Fact]
        public void BluetoothDongleAddressesAreTheTextAfterTheEqualsSign()
        {
            var answering = true;
            var device = Plug("hid-d1", 0x5020, sent =>
            {
                if (!answering) return null;
                // Byte 1 holds the command length plus 3 and the text starts at byte 2; "AD+ADDR"
                // has 10 in byte 1.
                var command = Encoding.ASCII.GetString(sent, 2, sent[1] - 3);
                return Encoding.ASCII.GetBytes(command == "AD+ADDR" ? "+ADDR=AA:BB:CC:DD:EE:FF\r\n" : "+LEADDR=11:22:33:44:55:66\r\n");
            });
            var dongle = HidReportBluetooth.Enumerate(VendorId, new[] { 0x5020 }).Single();

            Assert.Equal("AA:BB:CC:DD:EE:FF", dongle.ReadDongleBluetoothAddress());
            Assert.Equal("11:22:33:44:55:66", dongle.ReadDongleBluetoothBLEAddress());
            answering = false;
            // With no answer, the address is expected as an empty string.
            Assert.Equal("", dongle.ReadDongleBluetoothAddress());

            dongle.Dispose();
            HidDevices.Unplug(device);
        }

        [Fact]
        public void DongleAddressesAreReadFromTheReportAndTheSerialNumber()
        {
            var sent = new List<byte[]>();
            var device = Plug("hid-d2", 0x5021, data => { sent.Add(data); return Report(0x00, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E); },
                new byte[] { 0x30, 0, 0x31, 0, 0x32, 0, 0x35, 0 });
            var blank = Plug("hid-d2-blank", 0x5021, _ => null);
            var dongle = new HidReportDongle(device);

            Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C, 0x0D }, dongle.ReadReportAddres());
            // ReadReportAddres writes 01 04 12 34 56 78 once and returns bytes 1 to 4 of the
            // answer.
            Assert.Equal(Report(0x01, 0x04, 0x12, 0x34, 0x56, 0x78), sent.Single());
            // These eight serial bytes are expected to give 30 31 32 05, and blank's default
            // serial is expected to give null.
            Assert.Equal(new byte[] { 0x30, 0x31, 0x32, 0x05 }, dongle.ReadSerialAddres());
            Assert.Null(new HidReportDongle(blank).ReadSerialAddres());

            dongle.Dispose();
            HidDevices.Unplug(device);
            HidDevices.Unplug(blank);
        }

        [Fact]
        public void DongleInstructionReturnsTheAnswer()
        {
            // The dongle's answer arrives before its write completes.
            HidDevice device = null;
            // The answer is queued from inside the write, and the 200 ms sleep holds back
            // WriteReport's return. SendInstruction must still hand back that earlier report.
            device = Plug("hid-d3", 0x5021, data =>
            {
                device.Send(new byte[] { 0x00, 0x02, 0x99, 0x87 });
                Thread.Sleep(200);
                return null;
            });
            var dongle = new HidReportDongle(device);

            Assert.True(dongle.SendInstruction(new byte[] { 0x00, 0x02, 0x01, 0x23 }, out var data));
            Assert.Equal(Report(0x00, 0x02, 0x99, 0x87), data);

            dongle.Dispose();
            HidDevices.Unplug(device);
        }
    }
}
