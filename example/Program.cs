using InTheHand.Bluetooth;
using NetumModule.HidLibrary;
using ScanProcess;
using Stubs;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// Puts one stand-in device of each kind in place and runs one job of each part of the library.
    /// </summary>
    class Program
    {
        static async Task Main()
        {
            // Serial: a scanner on COM1 that answers AT+VER.
            using (var serialScanner = new SerialScanner(1, sent => Encoding.ASCII.GetString(sent) == "AT+VER\r\n" ? Encoding.ASCII.GetBytes("\r\nV3.2.1\r\n") : null))
            {
                var client = new DeviceClient();
                var scans = new BlockingCollection<byte[]>();
                client.OnReceiveEvent += (s, e) => scans.Add((byte[])e.Data);
                Console.WriteLine($"Serial: OpenConnect(1) {client.OpenConnect(1)}");
                client.StartJob();
                Console.WriteLine($"Serial: firmware {client.GetFirmwareVersion()}");
                serialScanner.Send(Encoding.ASCII.GetBytes("6901234567892\x03"));
                Console.WriteLine($"Serial: scan {(scans.TryTake(out var scan, 3000) ? Encoding.ASCII.GetString(scan) : "none")}");
                client.StopJob();
                client.CloseConnect();
            }

            // HID: a scanner with the new frame that answers the firmware query.
            var entity = new HidReportEntity { Name = "Scanner", VendorId = 0x1EAB, SupportedDevices = new[] { 0x4D9, 0x4DA }, ReportId = 0 };
            var hidDevice = new HidDevice("hid-scanner", entity.VendorId, 0x4D9, new byte[8], sent =>
            {
                var version = Encoding.ASCII.GetBytes("V1.4.2");
                return new byte[] { sent[0], 0x0B, 0x00, (byte)version.Length }.Concat(version).ToArray();
            });
            HidDevices.Plug(hidDevice);
            using (var scanner = HidReportScanner.Enumerate(entity.VendorId, entity.SupportedDevices, entity.ReportId).First())
            {
                Console.WriteLine($"HID: {entity} {scanner.DevicePath} firmware {scanner.GetFirmwareVersion()}");
            }

            // BLE: a scanner in range at the client's default address that acknowledges each command.
            Bluetooth.InRange["DD0D30E9A8BB"] = new BluetoothDevice("DD0D30E9A8BB", "BLE Scanner", -58, sent => new byte[] { 0x06 });
            var bluetooth = BluetoothClient.Instance();
            var answers = new BlockingCollection<byte[]>();
            bluetooth.ReceivedEvent += (s, e) => answers.Add(e.Data);
            await bluetooth.Activate();
            Console.WriteLine($"BLE: connected {bluetooth.IsConnected}");
            bluetooth.SendCommand(new byte[] { 0x7E, 0x00, 0x08 });
            Console.WriteLine($"BLE: answer {(answers.TryTake(out var answer, 3000) ? BitConverter.ToString(answer) : "none")}");
            await bluetooth.Deactivate();

            // NFC: a pairing record written onto the reader's tag, and its first user pages read back.
            Console.WriteLine($"NFC: WriteBluetooth {NdefDataHelpers.WriteBluetooth("Scanner", "AA:BB:CC:DD:EE:FF", out var message)} {message}");
            var pages = new byte[16 * 4];
            NdefDataHelpers.piccreadex_ntag(0, new byte[7], new byte[4], 4, 16, pages);
            Console.WriteLine($"NFC: pages 4-19 {BitConverter.ToString(pages)}");
        }
    }
}
