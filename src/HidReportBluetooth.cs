/*
 * Talks to a HID device through report writes and a chained asynchronous read. SendInstruction
 * frames a command with a type byte, a length byte and an additive checksum, writes it, starts the
 * read chain and blocks up to 2 s on ReceiveReset. ReadReport takes each non-empty successful
 * report, raises DataRecieved while listening, stores it in the current entity as the reply, sets
 * ReceiveReset, then asks for the next report. The isReading flag keeps a single read chain alive
 * at a time; the device is opened in the constructor and closed by Dispose.
 */
using NetumModule.HidLibrary;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Security.Cryptography;

namespace ScanProcess
{
    public class HidReportBluetooth
    {
        /// <summary>
        /// Starts signalled; SendInstruction resets it before each write and ReadReport sets it
        /// when a report arrives.
        /// </summary>
        readonly ManualResetEvent ReceiveReset;//接收数据信号
        readonly HidDevice Device;//scanner
        readonly byte ReportId;
        /// <summary>
        /// The request waiting for a reply, replaced by each SendInstruction and never cleared, so
        /// ReadReport also stores later unrequested reports in the last one.
        /// </summary>
        HidReportResult entity;//应答
        /// <summary>
        /// 0 when no read chain is running, 1 when one is; set through Interlocked in
        /// BeginReadReport and put back to 0 by ReadReport when the read status is Wait.
        /// </summary>
        int isReading;//读取数据
        /// <summary>
        /// 获取HidDevice列表
        /// </summary>
        /// <param name="vendorId"></param>
        /// <param name="productIds"></param>
        /// <param name="reportId"></param>
        /// <returns></returns>
        public static IEnumerable<HidReportBluetooth> Enumerate(int vendorId, int[] productIds, byte reportId = 0)
        {
            // The Select is deferred, so each enumeration of the result builds new wrappers, and
            // each wrapper opens its device in the constructor.
            return HidDevices.Enumerate(vendorId, productIds).Select(x => new HidReportBluetooth(x, reportId));
        }

        public HidReportBluetooth(string devicePath, byte reportId = 0) : this(HidDevices.GetDevice(devicePath), reportId)
        {
        }

        public HidReportBluetooth(HidDevice hidDevice, byte reportId = 0)
        {
            Device = hidDevice;
            ReportId = reportId;
            ReceiveReset = new ManualResetEvent(true);
            Device.Inserted += ScannerInserted;
            Device.Removed += ScannerRemoved;
            if (!Device.IsOpen)
            {
                Device.OpenDevice(DeviceMode.Overlapped, DeviceMode.NonOverlapped, ShareMode.Exclusive);
            }
            Device.MonitorDeviceEvents = true;
        }
        public string DevicePath => Device.DevicePath;
        /// <summary>
        /// 是否处于监听
        /// </summary>
        public bool IsListening { get; private set; }
        public bool IsConnected => Device.IsOpen && Device.IsConnected;
        public HidDeviceAttributes Attributes => Device.Attributes;
        /// <summary>
        /// 开始监听事件
        /// </summary>
        public void StartListen()
        {
            IsListening = true;
            BeginReadReport();
        }
        /// <summary>
        /// 停止监听
        /// </summary>
        public void StopListen()
        {
            // Only stops DataRecieved from being raised; the read chain keeps running and replies
            // to SendInstruction still arrive.
            IsListening = false;
        }
        public delegate void InsertedEventHandler();
        public event InsertedEventHandler Inserted;
        public delegate void RemovedEventHandler();
        public event RemovedEventHandler Removed;
        public delegate void DataRecievedEventHandler(byte[] data);
        public event DataRecievedEventHandler DataRecieved;
        #region BE
        /// <summary>
        /// 读取蓝牙模块地址
        /// </summary>
        /// <returns>AA:BB:CC:DD:EE:FF</returns>
        public string ReadDongleBluetoothAddress()
        {
            byte type = 0xAD;
            // Sends AD+ADDR with type 0xAD and waits for the reply report; a failed exchange or an
            // all-zero reply gives an empty string.
            if (SendInstruction(type, "AD+ADDR", out byte[] tbuffer) && tbuffer != null)
            {
                if (DataSum(tbuffer) > 0)
                {
                    List<byte> mBytes = new List<byte>();
                    var bCopy = false;
                    // Copies the bytes after a 0x3D up to the next 0x0D; the 0x3D itself is
                    // skipped because the flag turns on after the add. Example: bytes 41 3D 31 32
                    // 0D give 31 32, then decoded as UTF-8.
                    foreach (var b in tbuffer)
                    {
                        if (b == 0x0D) bCopy = false;
                        if (bCopy) mBytes.Add(b);
                        if (b == 0x3D) bCopy = true;
                    }
                    if (mBytes.Count > 0)
                    {
                        return Encoding.UTF8.GetString(mBytes.ToArray());
                    }
                    else
                    {
                        return "";
                    }
                }
                else return "";
            }
            else return "";
        }
        /// <summary>
        /// 读取蓝牙模块BLE地址
        /// </summary>
        /// <returns>AA:BB:CC:DD:EE:FF</returns>
        public string ReadDongleBluetoothBLEAddress()
        {
            byte type = 0xAD;
            // Same exchange and parsing as ReadDongleBluetoothAddress, with the AD+LEADDR command.
            if (SendInstruction(type, "AD+LEADDR", out byte[] tbuffer) && tbuffer != null)
            {
                if (DataSum(tbuffer) > 0)
                {
                    List<byte> mBytes = new List<byte>();
                    var bCopy = false;
                    foreach (var b in tbuffer)
                    {
                        if (b == 0x0D) bCopy = false;
                        if (bCopy) mBytes.Add(b);
                        if (b == 0x3D) bCopy = true;
                    }
                    if (mBytes.Count > 0)
                    {
                        return Encoding.UTF8.GetString(mBytes.ToArray());
                    }
                    else
                    {
                        return "";
                    }
                }
                else return "";
            }
            else return "";
        }
        #endregion
        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="type">指令类型</param>
        /// <param name="command">指令</param>
        /// <param name="data">回复内容</param>
        /// <param name="ack">是否需要回复</param>
        /// <param name="bytes">参数</param>
        /// <returns></returns>
        public bool SendInstruction(byte type, string command, out byte[] data, bool ack = true, byte[] bytes = null)
        {
            // Frame layout: type, length, UTF-8 command, optional parameter bytes, checksum.
            // Example: type 0xAD with AD+ADDR gives length 7 + 3 = 10 and the checksum at index 9;
            // the report carries the whole 1024-byte buffer, zero after the checksum.
            byte[] buffer = new byte[1024];
            var mIndex = 0;
            data = null;
            buffer[mIndex] = type;
            mIndex++;
            if (bytes != null)
            {
                // The length is one byte and counts the UTF-8 bytes; more than 252 bytes of content
                // gives a wrong length.
                buffer[mIndex] = (byte)(Encoding.UTF8.GetByteCount(command) + bytes.Length + 3);
                mIndex++;
            }
            else
            {
                buffer[mIndex] = (byte)(Encoding.UTF8.GetByteCount(command) + 3);
                mIndex++;
            }
            foreach (var b in Encoding.UTF8.GetBytes(command))
            {
                buffer[mIndex] = b;
                mIndex++;
            }
            if (bytes != null)
            {
                foreach (var b in bytes)
                {
                    buffer[mIndex] = b;
                    mIndex++;
                }
            }
            // The checksum is the low byte of the sum of every byte before it, type and length
            // included, since CheckSumMethod sums buffer[0] through buffer[mIndex - 1].
            buffer[mIndex] = (byte)(CheckSumMethod(buffer, mIndex) & 0xFF);
            mIndex++;
            var writeReport = Device.CreateReport();
            writeReport.ReportId = ReportId;
            writeReport.Data = buffer;
            // A new entity is set before the write so the reply report fills this request and not
            // an older one.
            entity = new HidReportResult()
            {
                Symbol = command,
                SendByte = buffer
            };
            ReceiveReset.Reset();//设置为无信号 继续接收数据
            var result = Device.WriteReport(writeReport);
            // A failed write returns false at once without waiting; with ack false a successful
            // write returns true and data stays null.
            if (result)
            {
                if (ack)
                {
                    // Starts the read chain unless it is already running; ReadReport re-arms
                    // itself.
                    BeginReadReport();
                    // WaitOne's result is not checked; after the wait the method returns whatever
                    // entity.Result holds, with data set only when it is true.
                    ReceiveReset.WaitOne(2000);//等待消息完成回复
                    result = entity.Result;
                    if (result)
                    {
                        data = entity.ReadByte;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 计算校验和
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public int CheckSumMethod(byte[] buf, int count)
        {
            // Plain int sum with no reduction; SendInstruction keeps only the low byte, so bytes
            // summing to 0x1A3 give 0xA3.
            int sum = 0;
            for (var i = 0; i < count; i++)
            {
                sum += buf[i];
            }
            return sum;
        }

        void BeginReadReport()
        {
            // Only the caller that moves isReading from 0 to 1 starts a read, so StartListen and
            // SendInstruction never stack two chains.
            if (Interlocked.CompareExchange(ref isReading, 1, 0) == 1) return;
            Device.ReadReport(ReadReport);
        }

        void ReadReport(HidReport report)
        {
            // A report counts only when the read succeeded and at least one byte is non-zero; the
            // plain & evaluates both sides.
            if ((DataSum(report.Data) > 0) & (report.ReadStatus == HidDeviceData.ReadStatus.Success))
            {
                if (IsListening && DataRecieved != null)
                {
                    DataRecieved(report.Data);
                }
                if (entity != null)
                {
                    entity.ReadByte = report.Data;
                    entity.Result = true;
                }
                ReceiveReset.Set();//设置为有信号 继续发送
            }
            // Any status other than Wait re-arms the read, so a failed read is retried at once; on
            // Wait the chain ends and isReading returns to 0 so the next BeginReadReport can
            // restart it.
            if (report.ReadStatus != HidDeviceData.ReadStatus.Wait)
            {
                Device.ReadReport(ReadReport);
            }
            else
            {
                isReading = 0;
            }
        }
        /// <summary>
        /// 数据校验
        /// </summary>
        /// <param name="mByte"></param>
        /// <returns></returns>
        int DataSum(byte[] mByte)
        {
            // Bytes are never negative, so a sum above zero means at least one byte is non-zero.
            int result = 0;
            if (mByte.Length > 0)
            {
                foreach (var item in mByte)
                {
                    result += item;
                }
            }
            return result;
        }

        void ScannerInserted()
        {
            Inserted?.Invoke();
        }
        void ScannerRemoved()
        {
            Removed?.Invoke();
        }

        /// <summary>
        /// Unhooks the device events, stops monitoring and closes the device; SuppressFinalize
        /// keeps the finalizer from running Dispose a second time.
        /// </summary>
        public void Dispose()
        {
            Device.Inserted -= ScannerInserted;
            Device.Removed -= ScannerRemoved;
            Device.MonitorDeviceEvents = false;
            Device.CloseDevice();
            GC.SuppressFinalize(this);
        }

        ~HidReportBluetooth()
        {
            // Device is null when the constructor threw on a path that is not there.
            if (Device != null) Dispose();
        }
    }
}
