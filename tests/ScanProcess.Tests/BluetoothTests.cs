/*
 * Runs the Bluetooth LE client against the stub radio: scanning with trace output, connecting and
 * exchanging data, and reconnecting after a dropped link. Bluetooth.InRange and Trace.Listeners
 * are static, so each test registers devices under ids of its own and removes them, its handlers
 * and its listener at the end. The stub answers a write by notifying the answer function's bytes
 * back, and the tests check what the client hands to ReceivedEvent.
 */
using InTheHand.Bluetooth;
using ScanProcess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ScanProcess.Tests
{
    public class BluetoothTests
    {
        /// <summary>Collects the lines written to the trace output.</summary>
        class TraceLines : TraceListener
        {
            /// <summary>
            /// A concurrent queue is used because the stub's scan timer raises advertisements on a
            /// timer thread, so lines can be added while the test counts them.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public override void Write(string message) => Lines.Enqueue(message);
            public override void WriteLine(string message) => Lines.Enqueue(message);
        }

        static BluetoothDevice InRange(string id, Func<byte[], byte[]> answer)
        {
            // The name "Scanner " + id and the RSSI of -60 are what the scan test looks for in the
            // trace output.
            var device = new BluetoothDevice(id, "Scanner " + id, -60, answer);
            Bluetooth.InRange[id] = device;
            return device;
        }

        [Fact]
        public async Task ScanTracesEachDeviceInRangeUntilStopped()
        {
            InRange("A1B2C3D4E5F6", _ => null);
            var trace = new TraceLines();
            Trace.Listeners.Add(trace);
            var client = BluetoothClient.Instance();

            Assert.True(await client.GetAvailabilityAsync());
            client.StartScan();
            Assert.True(SpinWait.SpinUntil(() => trace.Lines.Any(x => x.Contains("A1B2C3D4E5F6") && x.Contains("Scanner A1B2C3D4E5F6") && x.Contains("-60")), 3000));
            client.StopScan();
            // The stub timer ticks every 100 ms. Waiting 300 ms lets a tick already under way
            // finish, and a count that stays the same over the next 300 ms shows that no further
            // advertisements are traced.
            Thread.Sleep(300);
            var count = trace.Lines.Count;
            Thread.Sleep(300);
            Assert.Equal(count, trace.Lines.Count);

            Trace.Listeners.Remove(trace);
            Bluetooth.InRange.TryRemove("A1B2C3D4E5F6", out _);
        }

        [Fact]
        public async Task ActivateConnectsAndExchangesData()
        {
            var written = new List<byte[]>();
            // Records each write and answers 06 31, which the stub notifies back through the
            // notify characteristic.
            var device = InRange("DD0D30E9A8BB", data => { written.Add(data); return new byte[] { 0x06, 0x31 }; });
            var client = BluetoothClient.Instance();
            var received = new List<byte[]>();
            EventHandler<NetumModule.ReceiveEventArgs<byte[]>> handler = (s, e) => received.Add(e.Data);
            client.ReceivedEvent += handler;

            await client.Activate();
            Assert.True(client.IsConnected);
            client.SendCommand(new byte[] { 0x7E, 0x00 });
            device.Send(new byte[] { 0x39, 0x30, 0x0D });
            device.Send(new byte[] { 0x00, 0x0B });
            Assert.Equal(new[] { new byte[] { 0x7E, 0x00 } }, written);
            // Expected: the reply to the command, then the first bytes the device sends of its
            // own. The second notification, 00 0B, is not expected to reach ReceivedEvent.
            Assert.Equal(new[] { new byte[] { 0x06, 0x31 }, new byte[] { 0x39, 0x30, 0x0D } }, received);
            await client.Deactivate();

            // No device is in range under this id, so the stub's FromIdAsync returns null and the
            // client stays disconnected.
            await client.Activate("000000000000");
            Assert.False(client.IsConnected);

            // A write that fails is not thrown out of SendCommand.
            InRange("DD0D30E9A8BD", _ => throw new InvalidOperationException("Write failed"));
            await client.Activate("DD0D30E9A8BD");
            // The answer function throws inside WriteValueWithResponseAsync. SendCommand runs on
            // Task.Run, so an escaping exception would fault the awaited task.
            await Task.Run(() => client.SendCommand(new byte[] { 0x7E, 0x00 }));
            Thread.Sleep(100);
            await client.Deactivate();
            client.ReceivedEvent -= handler;
            Bluetooth.InRange.TryRemove("DD0D30E9A8BB", out _);
            Bluetooth.InRange.TryRemove("DD0D30E9A8BD", out _);
        }

        [Fact]
        public async Task DroppedLinkReconnectsUntilDeactivate()
        {
            var device = InRange("DD0D30E9A8BC", _ => null);
            var client = BluetoothClient.Instance();
            var received = 0;
            EventHandler<NetumModule.ReceiveEventArgs<byte[]>> handler = (s, e) => received++;
            client.ReceivedEvent += handler;

            await client.Activate("DD0D30E9A8BC");
            // Disconnect raises GattServerDisconnected as a dropped link does, and the client is
            // expected to connect again within 3000 ms.
            device.Gatt.Disconnect();
            Assert.True(SpinWait.SpinUntil(() => device.Gatt.IsConnected, 3000));
            Assert.True(client.IsConnected);

            await client.Deactivate();
            Assert.False(client.IsConnected);
            Thread.Sleep(100);
            Assert.False(device.Gatt.IsConnected);
            // The stub only notifies while connected and notifying, so the test connects it
            // directly before sending. A count of 0 shows that the deactivated client no longer
            // forwards data.
            await device.Gatt.ConnectAsync();
            device.Send(new byte[] { 0x31 });
            Assert.Equal(0, received);
            client.Dispose();

            client.ReceivedEvent -= handler;
            Bluetooth.InRange.TryRemove("DD0D30E9A8BC", out _);
        }
    }
}
