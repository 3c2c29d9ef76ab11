/*
 * Holds one scanner command exchange: bytes sent, report read back, and whether any reply arrived.
 */
namespace ScanProcess
{
    public class HidReportResult
    {
        public string Symbol { get; set; } = "";
        public byte[] SendByte { get; set; }
        public byte[] ReadByte { get; set; }
        public string Message { get; set; } = "";
        public bool Result { get; set; }
    }
}
