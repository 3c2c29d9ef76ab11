/*
 * Drives a device over a serial port: it writes ASCII commands and blocks until a reply frame
 * arrives or a timeout passes, and it raises other received data as events. Incoming bytes are
 * read either by a background poll thread or by the port's DataReceived handler, and StartJob
 * hooks only one of them, chosen by JobEnable. Both share one framing state (dataBuffer,
 * bufferLength, bufferZero, lastByte). A CR LF frame completes the pending request through
 * RequestHandle, and a 0x03 byte hands the buffered bytes to OnReceiveEvent. Sending needs
 * OpenConnect first, and replies are only collected once StartJob has run.
 */
using NetumModule;
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace ScanProcess
{
    public class DeviceClient
    {
        /// <summary>
        /// When true, the string commands get sendPrefix before and sendSuffix after the ASCII
        /// text; when false the text is sent bare. SendMethod(byte[]) ignores this flag.
        /// </summary>
        public bool SendEnable { get; set; } = true;
        /// <summary>
        /// When false, framing is skipped and every received byte is raised at once as a one-byte
        /// array, though lastByte is still updated.
        /// </summary>
        public bool ReadEnable { get; set; } = true;
        /// <summary>
        /// Milliseconds SendData waits for a reply when an answer is expected; the default 10000 is
        /// ten seconds.
        /// </summary>
        public int ExecuteTimeout { get; set; } = 10000;
        /// <summary>
        /// 2020 0913改变接收及缓存大小
        /// </summary>
        const int bufferSize = 4096;
        /// <summary>
        /// Holds the bytes of the frame being built; bufferLength is both the next free index and
        /// the count of stored bytes.
        /// </summary>
        readonly byte[] dataBuffer = new byte[bufferSize];
        /// <summary>
        /// 用来判断是否数据为空
        /// </summary>
        bool bufferZero = true;
        /// <summary>
        /// 数据长度
        /// </summary>
        int bufferLength;
        /// <summary>
        /// The previous byte seen, kept across reads so a CR at the end of one read and an LF at
        /// the start of the next still match as a pair.
        /// </summary>
        byte lastByte;
        byte[] sendPrefix = new byte[] { };
        byte[] sendSuffix = new byte[] { 0x0D, 0x0A };
        /// <summary>
        /// readPrefix and readSuffix hold the same CR LF pair, so bufferZero decides which branch a
        /// CR LF takes: the first one while idle opens a frame, the next one closes it.
        /// </summary>
        byte[] readPrefix = new byte[] { 0x0D, 0x0A };
        byte[] readSuffix = new byte[] { 0x0D, 0x0A };
        /// <summary>
        /// A 0x03 byte ends a data frame, which goes to OnReceiveEvent instead of to the pending
        /// request.
        /// </summary>
        byte[] dataSuffix = new byte[] { 0x03 };

        public DeviceClient(bool jobEnable = false)
        {
            JobEnable = jobEnable;
            // Starts unsignalled; SendData resets it before each write and RequestHandle sets it
            // when a reply frame is complete.
            requestReset = new ManualResetEvent(false);
        }

        public event EventHandler<ReceiveEventArgs<object>> OnReceiveEvent;
        public event EventHandler<MessageEventArgs> OnMessageEvent;


        public bool JobEnable { get; set; }
        /// <summary>
        /// Chooses how ReceiveHandle raises a data frame: one event per byte, each boxed as object,
        /// or one event carrying the whole array.
        /// </summary>
        public bool SingleMode { get; set; }
        /// <summary>
        /// True once OpenConnect has opened the port and until CloseConnect closes it; SendData,
        /// StartJob and StopJob all check it first.
        /// </summary>
        public bool Connected => serial != null && serial.IsOpen;
        bool running;
        public bool Running => running;
        /// <summary>
        /// Poll loop run by the background thread: each pass reads every byte already waiting and
        /// runs it through the framing state. The do-while runs one pass before exitThread is
        /// checked, and StopJob ends the loop by setting exitThread.
        /// </summary>
        private void WorkCycle()
        {
            int num;
            byte[] mBytes;
            byte b;
            do
            {
                // BytesToRead is taken once per pass, so bytes arriving during the loop wait for
                // the next pass.
                num = serial.BytesToRead;
                if (num > 0)
                {
                    for (int i = 0; i < num; i++)
                    {
                        b = (byte)serial.ReadByte();
                        if (ReadEnable)
                        {
                            // Trace for CR LF O K CR LF from idle: the first CR is stored (length
                            // 1), the LF with bufferZero true clears the buffer and opens the
                            // frame, O, K and the second CR are stored (length 3), and the closing
                            // LF takes the next branch.
                            if (lastByte == readPrefix[0] && b == readPrefix[1] && bufferZero)
                            {
                                bufferZero = false;
                                Array.Clear(dataBuffer, 0, bufferSize);
                                bufferLength = 0;
                            }
                            else if (lastByte == readSuffix[0] && b == readSuffix[1])
                            {
                                // With bufferLength at 0 (a bare LF after a CR that was taken
                                // elsewhere) the length is -1 and creating the array throws.
                                var mLength = bufferLength - 1;
                                // Dropping the last stored byte removes the CR of the closing
                                // pair, so the trace above yields the two bytes O K.
                                mBytes = new byte[mLength];
                                Array.Copy(dataBuffer, mBytes, mLength);
                                RequestHandle(mBytes);
                                bufferZero = true;
                                Array.Clear(dataBuffer, 0, bufferSize);
                                bufferLength = 0;
                            }
                            else if (b == dataSuffix[0])
                            {
                                // This branch fires whether or not a CR LF opened the frame, so
                                // every byte stored since the last reset is delivered; the 0x03
                                // itself is not stored.
                                var mLength = bufferLength;
                                mBytes = new byte[mLength];
                                Array.Copy(dataBuffer, mBytes, mLength);
                                ReceiveHandle(mBytes);
                                bufferZero = true;
                                Array.Clear(dataBuffer, 0, bufferSize);
                                bufferLength = 0;
                            }
                            else
                            {
                                // Every other byte is appended, including a CR that may turn out
                                // to start the closing pair.
                                dataBuffer[bufferLength] = b;
                                bufferLength++;
                            }
                        }
                        else
                        {
                            ReceiveHandle(new byte[] { b });
                        }
                        lastByte = b;
                    }
                }
                // The 1 ms sleep keeps the loop from spinning while the port is idle.
                Thread.Sleep(1);
            } while (!exitThread);
        }
        /// <summary>
        /// DataReceived handler used when JobEnable is false; it repeats WorkCycle's framing rules
        /// byte for byte, so a change to the framing in one needs the same change in the other to
        /// keep both modes alike.
        /// </summary>
        void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The 100 ms pause lets more of a burst reach the driver buffer before BytesToRead is
            // taken, so more of a frame is handled in one call.
            Thread.Sleep(100);
            int num = serial.BytesToRead;
            if (num > 0)
            {
                for (int i = 0; i < num; i++)
                {
                    byte b = (byte)serial.ReadByte();
                    if (ReadEnable)
                    {
                        byte[] mBytes;
                        if (lastByte == readPrefix[0] && b == readPrefix[1] && bufferZero)
                        {
                            bufferZero = false;
                            Array.Clear(dataBuffer, 0, bufferSize);
                            bufferLength = 0;
                        }
                        else if (lastByte == readSuffix[0] && b == readSuffix[1])
                        {
                            var mLength = bufferLength - 1;
                            mBytes = new byte[mLength];
                            Array.Copy(dataBuffer, mBytes, mLength);
                            RequestHandle(mBytes);
                            bufferZero = true;
                            Array.Clear(dataBuffer, 0, bufferSize);
                            bufferLength = 0;
                        }
                        else if (b == dataSuffix[0])
                        {
                            var mLength = bufferLength;
                            mBytes = new byte[mLength];
                            Array.Copy(dataBuffer, mBytes, mLength);
                            ReceiveHandle(mBytes);
                            bufferZero = true;
                            Array.Clear(dataBuffer, 0, bufferSize);
                            bufferLength = 0;
                        }
                        else
                        {
                            dataBuffer[bufferLength] = b;
                            bufferLength++;
                        }
                    }
                    else
                    {
                        ReceiveHandle(new byte[] { b });
                    }
                    lastByte = b;
                }
            }
        }
        /// <summary>
        /// Completes the pending request with the reply frame and wakes SendData; with no request
        /// pending the frame is dropped.
        /// </summary>
        void RequestHandle(byte[] bytes)
        {
            // Read once, as SendData may clear it at any moment.
            var request = requestResult;
            if (request != null)
            {
                // Complete sets Result true, so SendData reports success for any frame that
                // arrives, whatever its content; callers judge the bytes.
                request.Complete(true, bytes);
                requestReset.Set();
            }
        }
        /// <summary>
        /// With no subscriber to OnReceiveEvent the frame is simply lost.
        /// </summary>
        void ReceiveHandle(byte[] bytes)
        {
            if (SingleMode)
            {
                foreach (var item in bytes)
                {
                    OnReceiveEvent?.Invoke(this, new ReceiveEventArgs<object>(item));
                }
            }
            else
            {
                OnReceiveEvent?.Invoke(this, new ReceiveEventArgs<object>(bytes));
            }
        }
        /// <summary>
        /// Replaced by each OpenConnect; exitThread and thread below belong only to the JobEnable
        /// poll mode.
        /// </summary>
        SerialPort serial;
        bool exitThread = false;
        Thread thread;
        /// <summary>
        /// 2020 0818
        /// 打开扫描枪COM接口
        /// </summary>
        /// <param name="n_ComPort">端口号</param>
        /// <returns></returns>
        public bool OpenConnect(int n_ComPort, int n_BaudRate = 9600, int n_Bits = 8)
        {
            try
            {
                // Port settings: 8 data bits by default, no parity, one stop bit, and both driver
                // buffers sized to bufferSize (4096). The name is built from the number, so 3
                // gives COM3.
                serial = new SerialPort()
                {
                    ReadBufferSize = bufferSize,
                    WriteBufferSize = bufferSize,
                    BaudRate = n_BaudRate,
                    DataBits = n_Bits,//8
                    Parity = Parity.None,//0
                    StopBits = StopBits.One,//1
                    PortName = "COM" + n_ComPort.ToString(),
                };
                serial.Open();
                return serial.IsOpen;
            }
            catch (Exception e)
            {
                // Any failure while creating or opening the port is reported through
                // OnMessageEvent and turned into false.
                OnMessageEvent?.Invoke(this, new MessageEventArgs("打开设备失败", e));
                return false;
            }
        }
        /// <summary>
        /// 关闭设备
        /// </summary>
        public void CloseConnect()
        {
            // Closing makes Connected false but does not stop the poll thread or unhook the
            // handler; StopJob does that and returns false once the port is closed, so it has to
            // run before this.
            if (serial != null)
            {
                if (!serial.IsOpen)
                    return;
                serial.Close();
            }
        }
        /// <summary>
        /// Returns false on a closed port. StartJob removes and re-adds the DataReceived handler so
        /// repeated calls do not double it; when JobEnable is true a poll thread is started unless
        /// one is already running.
        /// </summary>
        public bool StartJob()
        {
            if (!Connected)
            {
                return false;
            }
            if (JobEnable)
            {
                exitThread = false;
                if (thread == null || !thread.IsAlive)
                {
                    thread = new Thread(WorkCycle)
                    {
                        IsBackground = true
                    };
                    thread.Start();
                }
            }
            else
            {
                serial.DataReceived -= SerialDataReceived;
                serial.DataReceived += SerialDataReceived;
            }
            running = true;
            return true;
        }
        /// <summary>
        /// Returns false and changes nothing on a closed port. Join blocks until WorkCycle finishes
        /// its current pass and sees exitThread; DataReceived is unhooked in either mode, which has
        /// no effect when it was never hooked.
        /// </summary>
        public bool StopJob()
        {
            if (!Connected)
            {
                return false;
            }
            if (serial != null)
            {
                serial.DataReceived -= SerialDataReceived;
            }
            if (JobEnable)
            {
                exitThread = true;
                if (thread != null)
                    thread.Join();
            }
            running = false;
            return true;
        }

        /// <summary>
        /// 获取固件版本
        /// </summary>
        /// <returns></returns>
        public string GetFirmwareVersion()
        {
            // Builds the frame: with SendEnable, the empty sendPrefix, the ASCII text AT+VER and
            // CR LF give 8 bytes; without it, the 6 bare bytes. The 4096-byte work array is
            // trimmed to num bytes before sending.
            int num = 0;
            string info = "AT+VER";
            byte[] sendBytes = new byte[bufferSize];
            if (SendEnable)
            {
                foreach (var b in sendPrefix)
                {
                    sendBytes[num] = b;
                    num++;
                }
                foreach (var b in Encoding.ASCII.GetBytes(info))
                {
                    sendBytes[num] = b;
                    num++;
                }
                foreach (var b in sendSuffix)
                {
                    sendBytes[num] = b;
                    num++;
                }
            }
            else
            {
                foreach (var b in Encoding.ASCII.GetBytes(info))
                {
                    sendBytes[num] = b;
                    num++;
                }
            }
            byte[] mBytes = new byte[num];
            Array.Copy(sendBytes, mBytes, num);
            // Waits up to ExecuteTimeout for the next CR LF frame; its bytes, with the framing
            // already stripped, are decoded with Encoding.Default as the version text.
            var bGetVerSuccess = SendData(mBytes, info, true, out byte[] readByte, out string tip);
            if (bGetVerSuccess && readByte != null && readByte.Length > 0)
            {
                return Encoding.Default.GetString(readByte);
            }
            else
            {
                // On failure or an empty reply the reason goes to OnMessageEvent and an empty
                // string is returned; after a timeout tip is null, so the message ends at the
                // semicolon.
                OnMessageEvent?.Invoke(this, new MessageEventArgs($"{info}指令发送失败;{tip}"));
            }
            return "";
        }
        /// <summary>
        /// 2020 09 12新增 连接指定蓝牙设备
        /// </summary>
        /// <param name="address"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool ConnectBluetoothDevice(string address, int type)
        {
            int num = 0;
            // The type is appended straight after the address with no separator, so address
            // AABBCCDDEEFF and type 1 give AT+LECONN=AABBCCDDEEFF1.
            string info = $"AT+LECONN={address}{type}";
            byte[] sendBytes = new byte[bufferSize];
            if (SendEnable)
            {
                foreach (var b in sendPrefix)
                {
                    sendBytes[num] = b;
                    num++;
                }
                foreach (var b in Encoding.ASCII.GetBytes(info))
                {
                    sendBytes[num] = b;
                    num++;
                }
                foreach (var b in sendSuffix)
                {
                    sendBytes[num] = b;
                    num++;
                }
            }
            else
            {
                foreach (var b in Encoding.ASCII.GetBytes(info))
                {
                    sendBytes[num] = b;
                    num++;
                }
            }
            byte[] mBytes = new byte[num];
            Array.Copy(sendBytes, mBytes, num);
            var bConnectBluetoothDeviceSuccess = SendData(mBytes, info, true, out byte[] readByte, out string tip);
            if (bConnectBluetoothDeviceSuccess && readByte != null && readByte.Length > 0)
            {
                // Only a reply that decodes exactly to OK counts; any other text is reported
                // together with the reply and gives false.
                if (Encoding.Default.GetString(readByte) == "OK")
                {
                    return true;
                }
                else
                {
                    OnMessageEvent?.Invoke(this, new MessageEventArgs($"{info}指令接收反馈有误;{Encoding.Default.GetString(readByte)}"));
                    return false;
                }
            }
            else
            {
                OnMessageEvent?.Invoke(this, new MessageEventArgs($"{info}指令发送失败;{tip}"));
            }
            return false;
        }

        /// <summary>
        /// 发送自定义字节指令
        /// </summary>
        /// <returns></returns>
        public bool SendMethod(byte[] data)
        {
            string info = "sendByte";
            // Unlike the string overloads, the bytes go out exactly as given: no prefix or suffix
            // is added whatever SendEnable says.
            byte[] sendBytes = new byte[data.Length];
            Array.Copy(data, sendBytes, data.Length);
            var bSendMethodSuccess = SendData(sendBytes, info, true, out byte[] readByte, out string tip);
            if (bSendMethodSuccess && readByte != null && readByte.Length > 0)
            {
                // Success means the first reply byte is 0x06; otherwise that byte is reported in
                // hex, so 0x15 shows as 15.
                if (readByte[0] == 0x06)
                {
                    return true;
                }
                else
                {
                    OnMessageEvent?.Invoke(this, new MessageEventArgs($"{info}指令接收反馈有误;{readByte[0].ToString("X")}"));
                    return false;
                }
            }
            else
            {
                OnMessageEvent?.Invoke(this, new MessageEventArgs($"{info}指令发送失败;{tip}"));
            }
            return false;
        }
        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="data">指令</param>
        /// <returns>接收是否正常</returns>
        public bool SendMethod(string data)
        {
            // Same framing as GetFirmwareVersion but with the caller's text; the ASCII encoder
            // turns characters outside ASCII into question marks.
            int num = 0;
            string info = "send";
            byte[] sendBytes = new byte[bufferSize];
            if (SendEnable)
            {
                foreach (var b in sendPrefix)
                {
                    sendBytes[num] = b;
                    num++;
                }
                foreach (var b in Encoding.ASCII.GetBytes(data))
                {
                    sendBytes[num] = b;
                    num++;
                }
                foreach (var b in sendSuffix)
                {
                    sendBytes[num] = b;
                    num++;
                }
            }
            else
            {
                foreach (var b in Encoding.ASCII.GetBytes(data))
                {
                    sendBytes[num] = b;
                    num++;
                }
            }
            byte[] mBytes = new byte[num];
            Array.Copy(sendBytes, mBytes, num);
            var bSendMethodSuccess = SendData(mBytes, info, true, out byte[] readByte, out string tip);
            if (bSendMethodSuccess && readByte != null && readByte.Length > 0)
            {
                if (readByte[0] == 0x06)
                {
                    return true;
                }
                else
                {
                    OnMessageEvent?.Invoke(this, new MessageEventArgs($"{info}指令接收反馈有误;{readByte[0].ToString("X")}"));
                    return false;
                }
            }
            else
            {
                OnMessageEvent?.Invoke(this, new MessageEventArgs($"{info}指令发送失败;{tip}"));
            }
            return false;
        }

        /// <summary>
        /// The one request waiting for a reply; SendData sets it before writing and clears it
        /// before returning, and RequestHandle completes it from the reading thread.
        /// </summary>
        DeviceResult requestResult;
        readonly ManualResetEvent requestReset;//请求完成信号
        /// <summary>
        /// 发送指令,等待接收
        /// </summary>
        /// <param name="sendByte"></param>
        /// <param name="symbol"></param>
        /// <param name="ackState"></param>
        /// <param name="readByte"></param>
        /// <param name="info"></param>
        /// <returns>接收是否正常</returns>
        bool SendData(byte[] sendByte, string symbol, bool ackState, out byte[] readByte, out string info)
        {
            // On a closed port nothing is written, readByte is null and false is returned.
            if (!Connected)
            {
                info = "设备连接未打开！";
                readByte = null;
                return false;
            }
            // requestResult is set and the signal reset before writing, so a fast reply is neither
            // dropped as unsolicited nor cleared.
            requestResult = new DeviceResult(symbol, sendByte);
            requestReset.Reset();
            try
            {
                serial.Write(sendByte, 0, sendByte.Length);
            }
            catch (Exception e)
            {
                // A failed write is reported but the method still goes on to wait, so with
                // ackState true it returns only after the full timeout.
                OnMessageEvent?.Invoke(this, new MessageEventArgs("发送数据时发生错误", e));
            }
            bool result;
            if (ackState)
            {
                // WaitOne's result is not checked: on timeout requestResult still holds the
                // constructor values, so result is false and readByte and info are null.
                requestReset.WaitOne(ExecuteTimeout);
                readByte = requestResult.ReadByte;
                info = requestResult.Message;
                result = requestResult.Result;
            }
            else
            {
                // Without ackState the write counts as success at once; requestResult is cleared
                // right after, so a reply frame arriving later finds no request and is dropped.
                info = "";
                readByte = null;
                result = true;
            }
            requestResult = null;
            return result;
        }
        /// <summary>
        /// XOR of every byte: {0x01, 0x02, 0x04} gives 0x07 and {0x05, 0x05} gives 0x00.
        /// </summary>
        private byte CheckSum(byte[] srcByte)
        {
            int result = srcByte[0];
            for (int i = 1; i < srcByte.Length; i++)
            {
                result ^= srcByte[i];
            }
            return (byte)result;
        }
    }
}
