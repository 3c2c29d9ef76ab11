/*
 * Runs DeviceClient against SerialScanner objects, each bound to its own port number and answering
 * every written command through a callback, so the tests see both the bytes the client sends and
 * the events it raises. Received turns OnReceiveEvent into a queue the test thread can wait on.
 * Each exchange test opens the port and starts the job before sending data, then stops the job and
 * closes the connection.
 */
using NetumModule;
using ScanProcess;
using Stubs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanProcess.Tests
{
    public class SerialTests
    {
        static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        /// <summary>
        /// Wraps text in CRLF on both sides, the framing the client strips before it returns a
        /// reply's text.
        /// </summary>
        static byte[] Reply(string text) => Ascii("\r\n" + text + "\r\n");

        /// <summary>Events from OnReceiveEvent, taken one at a time with a time limit.</summary>
        class Received
        {
            /// <summary>
            /// A blocking queue lets the event handler add data from whichever thread raises it
            /// while the test thread waits.
            /// </summary>
            readonly BlockingCollection<object> events = new BlockingCollection<object>();

            public Received(DeviceClient client)
            {
                // Data is kept as object because it arrives as a byte array or, in single mode, as
                // one byte.
                client.OnReceiveEvent += (s, e) => events.Add(e.Data);
            }

            public object Next(int milliseconds = 3000)
            {
                // On timeout TryTake leaves data null, so a null result means no event came within
                // the limit.
                events.TryTake(out var data, milliseconds);
                return data;
            }
        }

        [Fact]
        public void OpenConnectOpensTheStandInPortAndCloseConnectClosesIt()
        {
            // The callback returns null, so nothing written to this port gets a reply.
            using var scanner = new SerialScanner(21, _ => null);
            var client = new DeviceClient();
            var messages = new List<string>();
            client.OnMessageEvent += (s, e) => messages.Add(e.Message);

            Assert.True(client.OpenConnect(21));
            Assert.True(client.Connected);
            client.CloseConnect();
            Assert.False(client.Connected);

            // No scanner exists on port 29, so opening fails and raises exactly one message.
            Assert.False(client.OpenConnect(29));
            Assert.Single(messages);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartJobRaisesOneEventPerScanUntilStopJob(bool jobEnable)
        {
            using var scanner = new SerialScanner(22, _ => null);
            var client = new DeviceClient(jobEnable);
            var received = new Received(client);
            Assert.True(client.OpenConnect(22));
            Assert.True(client.StartJob());
            // A second start adds no second reader, so every scan comes whole.
            Assert.True(client.StartJob());

            // Twenty scans, each ended by 0x03, must come back as twenty events holding the digits
            // without the terminator, and nothing more.
            for (int i = 0; i < 20; i++)
                scanner.Send(Ascii("6901234567892\x03"));
            for (int i = 0; i < 20; i++)
                Assert.Equal(Ascii("6901234567892"), received.Next());
            Assert.Null(received.Next(300));

            Assert.True(client.StopJob());
            // After StopJob the scan is not handed on, even though the port is still open.
            scanner.Send(Ascii("123\x03"));
            Assert.Null(received.Next(500));
            client.CloseConnect();
        }

        [Fact]
        public void SingleModeAndReadEnableHandOnEachByte()
        {
            using var scanner = new SerialScanner(23, _ => null);
            var client = new DeviceClient { SingleMode = true };
            var received = new Received(client);
            client.OpenConnect(23);
            client.StartJob();

            scanner.Send(Ascii("AB\x03"));
            // In single mode each byte is its own event, while the 0x03 raises none, since the
            // next event taken below is the array for C.
            Assert.Equal((byte)'A', received.Next());
            Assert.Equal((byte)'B', received.Next());

            client.SingleMode = false;
            client.ReadEnable = false;
            scanner.Send(Ascii("C\x03"));
            // With both flags off, the terminator no longer ends the scan silently and arrives as
            // a one-byte event of its own.
            Assert.Equal(Ascii("C"), received.Next());
            Assert.Equal(new byte[] { 0x03 }, received.Next());
            client.StopJob();
            client.CloseConnect();
        }

        [Fact]
        public void GetFirmwareVersionReturnsTheFramedReply()
        {
            var sent = new List<string>();
            using var scanner = new SerialScanner(24, data =>
            {
                sent.Add(Encoding.ASCII.GetString(data));
                return Reply("V2.1.8");
            });
            var client = new DeviceClient();
            client.OpenConnect(24);
            client.StartJob();

            Assert.Equal("V2.1.8", client.GetFirmwareVersion());
            // The client appends CRLF to the command and writes it exactly once.
            Assert.Equal(new[] { "AT+VER\r\n" }, sent);
            client.StopJob();
            client.CloseConnect();

            var messages = new List<string>();
            client.OnMessageEvent += (s, e) => messages.Add(e.Message);
            // Once closed, the query returns an empty string and reports one message instead of
            // throwing.
            Assert.Equal("", client.GetFirmwareVersion());
            Assert.Single(messages);
        }

        [Fact]
        public void ConnectBluetoothDeviceIsTrueOnlyOnOk()
        {
            var sent = new List<string>();
            // The callback reads answer on every call, so changing it below changes the next
            // reply.
            var answer = "OK";
            using var scanner = new SerialScanner(25, data =>
            {
                sent.Add(Encoding.ASCII.GetString(data));
                return Reply(answer);
            });
            var client = new DeviceClient();
            var messages = new List<string>();
            client.OnMessageEvent += (s, e) => messages.Add(e.Message);
            client.OpenConnect(25);
            client.StartJob();

            Assert.True(client.ConnectBluetoothDevice("001122334455", 1));
            // The channel number is appended straight after the address, with no separator.
            Assert.Equal(new[] { "AT+LECONN=0011223344551\r\n" }, sent);
            Assert.Empty(messages);

            answer = "ERROR";
            Assert.False(client.ConnectBluetoothDevice("001122334455", 1));
            Assert.Single(messages);
            client.StopJob();
            client.CloseConnect();
        }

        [Fact]
        public void SendMethodIsTrueOnlyWhenTheReplyStartsWithAck()
        {
            var sent = new List<byte[]>();
            byte answer = 0x06;
            using var scanner = new SerialScanner(26, data =>
            {
                sent.Add(data);
                // The status byte sits between CRLF pairs; 0x06 counts as success, and 0x15, used
                // below, counts as failure.
                return new byte[] { 0x0D, 0x0A, answer, 0x0D, 0x0A };
            });
            var client = new DeviceClient();
            var messages = new List<string>();
            client.OnMessageEvent += (s, e) => messages.Add(e.Message);
            client.OpenConnect(26);
            client.StartJob();

            Assert.True(client.SendMethod("%%ALL-CH"));
            Assert.True(client.SendMethod(new byte[] { 0x16, 0x4D, 0x0D }));
            // Strings get CRLF appended, while byte arrays go out exactly as given.
            Assert.Equal(new[] { Ascii("%%ALL-CH\r\n"), new byte[] { 0x16, 0x4D, 0x0D } }, sent);
            Assert.Empty(messages);

            answer = 0x15;
            Assert.False(client.SendMethod("%%ALL-CH"));
            Assert.False(client.SendMethod(new byte[] { 0x16 }));
            // Each refused send raises one message, two in all.
            Assert.Equal(2, messages.Count);
            client.StopJob();
            client.CloseConnect();
        }
    }
}
