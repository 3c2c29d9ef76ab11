/*
 * Wraps a HID dongle with the same listen, read-chain and reply-wait scheme as HidReportBluetooth.
 * SendInstruction writes the caller's buffer unchanged as a report and waits up to 1 s for the
 * read chain to deliver the reply. Two address reads bypass that chain: ReadReportAddres writes a
 * fixed report and reads the answer synchronously, and ReadSerialAddres picks bytes out of the
 * device's serial number. The device is opened in the constructor and closed by Dispose.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using NetumModule.HidLibrary;

namespace ScanProcess
{
    public class HidReportDongle
    {
        readonly ManualResetEvent ReceiveReset;//接收数据信号
        readonly HidDevice Device;//scanner
        readonly byte ReportId;
        /// <summary>
        /// Replaced by each SendInstruction and never cleared, so ReadReport stores every later
        /// successful report in the last one as its reply.
        /// </summary>
        HidReportResult entity;//应答
        int isReading;//读取数据

        /// <summary>
        /// 获取HidDevice列表
        /// </summary>
        /// <param name="vendorId"></param>
        /// <param name="productIds"></param>
        /// <param name="reportId"></param>
        /// <returns></returns>
        public static IEnumerable<HidReportDongle> Enumerate(int vendorId, int[] productIds, byte reportId = 0)
        {
            // The Select is deferred, so each enumeration creates and opens new wrappers.
            return HidDevices.Enumerate(vendorId, productIds).Select(x => new HidReportDongle(x, reportId));
        }

        public HidReportDongle(string devicePath, byte reportId = 0) : this(HidDevices.GetDevice(devicePath), reportId)
        {
        }

        public HidReportDongle(HidDevice hidDevice, byte reportId = 0)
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
            // Only gates DataRecieved; the read chain and reply handling continue.
            IsListening = false;
        }

        public delegate void InsertedEventHandler();
        public event InsertedEventHandler Inserted;
        public delegate void RemovedEventHandler();
        public event RemovedEventHandler Removed;
        public delegate void DataRecievedEventHandler(byte[] data);
        public event DataRecievedEventHandler DataRecieved;

        #region ReportAddress
        /// <summary>
        /// 说明：USB dongle能读取硬件地址发送无线数据，地址只有4位组成如AD+ADDR返回0b多hid命令，标准的hid命令只获取的地址默认为123456无法更改，故采取伪命令获取字符地址
        /// 运用上位机发送伪hid命令（如实例00020123456789）上位机收到反馈，此反馈即为USB dongle硬件地址
        /// 向usb dongle发送的hid指令：00020123456789
        /// usb dongle返回的字节：
        /// Report ID:               00
        /// 00020123456789反馈的信息:99876541020023456789
        /// 采用01040123456789能反馈，固件已做处理，不蓝牙板指令重复，建议使用时过滤01040123456789返回的地址
        /// </summary>
        /// <returns></returns>
        public byte[] ReadReportAddres()
        {
            // Writes the fixed six-byte report and, on success, blocks on a synchronous read of
            // ReportId; neither entity nor ReceiveReset is involved.
            byte[] readbyte = null;
            byte[] buffer = new byte[6] { 0x01,
                                          0x04,
                                          0x12,
                                          0x34,
                                          0x56,
                                          0x78 };
            var writeReport = Device.CreateReport();
            writeReport.ReportId = ReportId;
            writeReport.Data = buffer;
            if (Device.WriteReport(writeReport))
            {
                var report = Device.ReadReportSync(ReportId);
                // Returns the four bytes at Data[1] through Data[4], skipping index 0; a failed
                // write or an all-zero or unsuccessful read gives null.
                if ((DataSum(report.Data) > 0) & (report.ReadStatus == HidDeviceData.ReadStatus.Success))
                {
                    readbyte = new byte[4];
                    Array.Copy(report.Data, 1, readbyte, 0, 4);
                }
            }
            return readbyte;
        }

        /// <summary>
        /// 说明：USB dongle能读取硬件地址发送无线数据，地址只有4位组成如AD+ADDR返回0b多hid命令，标准的hid命令只获取的地址默认为123456无法更改，故采取伪命令获取字符地址
        /// 
        /// 非标准命令下发读取字符地址命令，采用HID库函数中的一条命令getDeivceSerial()命令读取数据
        /// 此函数读取出来数据是乱的，固件对数据进行处理重新组装硬件地址
        /// 下发非标准命令02010123456789  读取getDeivceSerial()返回：00 04 33 30 33 33 32 05 30
        /// 固件处理后返回0123 未映射，直接使用时，解析该串数据
        /// （以下为固件对getDeivceSerial()返回的数据的处理）：
        /// map <0，0>
        /// map <02，01>
        /// map <04，02>
        /// map <06，03>
        /// map <08，04>
        /// hid_sendInput开头：00
        /// Input Report ID [02]:00
        /// Input Report ID [08]:0123
        /// Input Report ID [10]:3003
        /// Input Report ID [12]:3302
        /// Input Report ID [14]:0005
        /// Input Report ID [16]:3003
        /// </summary>
        /// <returns></returns>
        public byte[] ReadSerialAddres()
        {
            byte[] readbyte = null;
            Device.ReadSerialNumber(out byte[] serial);
            // A first serial byte of 0 is taken as no address and gives null.
            if (serial[0] != 0)
            {
                readbyte = new byte[4];
                // Takes the bytes at indexes 0, 2, 4 and 6 and XORs the last with 0x30, so 0x35 at
                // index 6 becomes 0x05.
                for (int index = 0; index < 4; index++)
                {
                    if (index == 3)
                        readbyte[index] = (byte)(serial[index * 2] ^ 0x30);
                    else
                        readbyte[index] = serial[index * 2];
                }
            }
            return readbyte;
        }

        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="buffer">buffer[0]位必须为0</param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SendInstruction(byte[] buffer, out byte[] data)
        {
            // The buffer goes out unchanged, with no type, length or checksum added; entity is set
            // and ReceiveReset cleared before the write so the reply lands in this request.
            data = null;
            var writeReport = Device.CreateReport();
            writeReport.ReportId = ReportId;
            writeReport.Data = buffer;
            entity = new HidReportResult()
            {
                Symbol = "",
                SendByte = buffer
            };
            ReceiveReset.Reset();//设置为无信号 继续接收数据
            var result = Device.WriteReport(writeReport);
            if (result)
            {
                // The answer comes through the read loop, started here unless already running.
                BeginReadReport();
                // The wait's result is not checked; the method returns whatever entity.Result
                // holds after up to 1000 ms, and data is set only when it is true.
                ReceiveReset.WaitOne(1000);//等待消息完成回复
                result = entity.Result;
                if (result)
                {
                    data = entity.ReadByte;
                }
            }
            return result;
        }
        #endregion
        void BeginReadReport()
        {
            // Only the caller that moves isReading from 0 to 1 starts the read, so two chains
            // never run at once.
            if (Interlocked.CompareExchange(ref isReading, 1, 0) == 1) return;
            Device.ReadReport(ReadReport);
        }

        void ReadReport(HidReport report)
        {
            // Needs a successful read with at least one non-zero byte; a match goes to listeners
            // while IsListening and is stored as the reply.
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
            // Status Wait ends the chain and frees isReading; any other status, failures included,
            // reads again at once.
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
        /// Unhooks events, stops monitoring and closes the device; the finalizer calls it when
        /// Dispose was never called, and SuppressFinalize stops a second run.
        /// </summary>
        public void Dispose()
        {
            Device.Inserted -= ScannerInserted;
            Device.Removed -= ScannerRemoved;
            Device.MonitorDeviceEvents = false;
            Device.CloseDevice();
            GC.SuppressFinalize(this);
        }

        ~HidReportDongle()
        {
            // Device is null when the constructor threw on a path that is not there.
            if (Device != null) Dispose();
        }
    }
}
