/*
 * Carries one request and its reply between DeviceClient.SendData and RequestHandle: the
 * constructor stores the symbol and sent bytes with Result false and ReadByte and Message null,
 * and Complete fills in the outcome.
 */
namespace ScanProcess
{
    public class DeviceResult
    {
        public string Symbol { get; set; } = "";
        public string Message { get; set; } = "";

        public DeviceResult(string symbol, byte[] sendByte)
        {
            Result = false;
            Symbol = symbol;
            SendByte = sendByte;
            ReadByte = null;
            Message = null;
        }
        /// <summary>
        /// 结果
        /// </summary>
        public bool Result { get; set; }
        public byte[] SendByte { get; set; }
        public byte[] ReadByte { get; set; }
        public void Complete(bool result, byte[] readByte, string message = "")
        {
            Result = result;
            ReadByte = readByte;
            Message = message;
        }
    }
}
