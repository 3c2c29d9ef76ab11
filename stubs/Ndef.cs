// Replacement for the NdefLibrary.Ndef classes that NdefDataHelpers uses, which no registry here
// serves: the real NDEF encoding of a message of short records, and the Bluetooth secure simple
// pairing record (media type application/vnd.bluetooth.ep.oob).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NdefLibrary.Ndef
{
    public abstract class NdefRecord
    {
        public const byte TypeNameFormatMedia = 0x02;

        public byte[] Type { get; protected set; }
        public abstract byte[] Payload { get; }
    }

    /// <summary>An NDEF message: its records, encoded one after another.</summary>
    public class NdefMessage : List<NdefRecord>
    {
        public byte[] ToByteArray()
        {
            var stream = new MemoryStream();
            for (int i = 0; i < Count; i++)
            {
                var payload = this[i].Payload;
                var shortRecord = payload.Length < 256;
                // MB on the first record, ME on the last, SR for a one-byte payload length.
                stream.WriteByte((byte)((i == 0 ? 0x80 : 0) | (i == Count - 1 ? 0x40 : 0) | (shortRecord ? 0x10 : 0) | NdefRecord.TypeNameFormatMedia));
                stream.WriteByte((byte)this[i].Type.Length);
                if (shortRecord)
                    stream.WriteByte((byte)payload.Length);
                else
                    stream.Write(new[] { (byte)(payload.Length >> 24), (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length }, 0, 4);
                stream.Write(this[i].Type, 0, this[i].Type.Length);
                stream.Write(payload, 0, payload.Length);
            }
            return stream.ToArray();
        }
    }

    /// <summary>Bluetooth out-of-band pairing data: the device address and its complete local name.</summary>
    public class NdefBtSecureSimplePairingRecord : NdefRecord
    {
        const byte CompleteLocalNameType = 0x09;

        public NdefBtSecureSimplePairingRecord()
        {
            Type = Encoding.ASCII.GetBytes("application/vnd.bluetooth.ep.oob");
        }

        /// <summary>The address as "AA:BB:CC:DD:EE:FF".</summary>
        public string BtDeviceAddressString { get; set; }
        public string CompleteLocalName { get; set; }

        public override byte[] Payload
        {
            get
            {
                var name = Encoding.UTF8.GetBytes(CompleteLocalName);
                // The address goes out least significant byte first.
                var address = BtDeviceAddressString.Split(':').Select(x => Convert.ToByte(x, 16)).Reverse();
                var body = address.Concat(new[] { (byte)(name.Length + 1), CompleteLocalNameType }).Concat(name).ToArray();
                var length = (ushort)(body.Length + 2);
                return new[] { (byte)length, (byte)(length >> 8) }.Concat(body).ToArray();
            }
        }
    }
}
