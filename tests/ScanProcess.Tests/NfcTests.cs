/*
 * Drives the NdefDataHelpers tag writers and then reads the tag's pages back through
 * piccreadex_ntag, so each test checks the exact bytes left on the tag rather than only the
 * helpers' return values.
 */
using ScanProcess;
using System.Linq;
using System.Text;
using Xunit;

namespace ScanProcess.Tests
{
    public class NfcTests
    {
        static byte[] ReadPages(byte page, byte count)
        {
            // Each page holds four bytes, so count pages fill count * 4 bytes, and a non-zero read
            // result fails the test at once.
            var data = new byte[count * 4];
            Assert.Equal(0, NdefDataHelpers.piccreadex_ntag(0, new byte[7], new byte[4], page, count, data));
            return data;
        }

        [Fact]
        public void InitializeTagsSetsThePasswordAndAccessPages()
        {
            Assert.True(NdefDataHelpers.InitializeTags(out var message));
            Assert.Equal("卡片初始化成功！", message);
            var config = ReadPages(0x83, 4);
            Assert.Equal(4, config[3]);
            Assert.Equal(new byte[] { 0x20, 0x20, 0x04, 0x01 }, config.Skip(8).Take(4));
            Assert.Equal(new byte[] { 0x16, 0x16 }, config.Skip(12).Take(2));
        }

        [Fact]
        public void WriteBluetoothPutsThePairingRecordFromPage4()
        {
            // The lengths tie together. The header bytes 0xD2, 32, 17, the 32-byte type and the
            // 17-byte payload give the TLV length 52. The payload is 17, 0, six address bytes in
            // reverse order, 8, 0x09 and seven name bytes, with 8 counting 0x09 plus the name. 2 +
            // 52 + 2 zero bytes make 56, exactly 14 pages.
            var expected = new byte[] { 0x03, 52, 0xD2, 32, 17 }
                .Concat(Encoding.ASCII.GetBytes("application/vnd.bluetooth.ep.oob"))
                .Concat(new byte[] { 17, 0, 0xFF, 0xEE, 0xDD, 0xCC, 0xBB, 0xAA, 8, 0x09 })
                .Concat(Encoding.ASCII.GetBytes("Scanner"))
                .Concat(new byte[2]).ToArray();

            Assert.True(NdefDataHelpers.WriteBluetooth("Scanner", "AA:BB:CC:DD:EE:FF", out _));
            Assert.Equal(expected, ReadPages(4, 14));

            // Zeroing the 14 pages first makes the next check prove that the single-page writer
            // wrote the whole record itself.
            Assert.True(NdefDataHelpers.WriteNTAG21X(4, 14, new byte[56], out _));
            Assert.True(NdefDataHelpers.WriteBluetoothSinglePage("Scanner", "AA:BB:CC:DD:EE:FF", out _));
            Assert.Equal(expected, ReadPages(4, 14));

            // Two pages need eight bytes, so seven are refused, the message carries the length
            // given, and the tag is left unchanged.
            Assert.False(NdefDataHelpers.WriteNTAG21X(4, 2, new byte[7], out var message));
            Assert.Equal("数据长度不对:7", message);
            Assert.Equal(expected, ReadPages(4, 14));
        }

        [Fact]
        public void LockPages3To15SetsTheLockBytes()
        {
            Assert.True(NdefDataHelpers.LockPages3_15(out _));
            Assert.Equal(new byte[] { 0xF9, 0xFF }, ReadPages(2, 1).Skip(2));
        }
    }
}
