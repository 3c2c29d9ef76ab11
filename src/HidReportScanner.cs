/*
 * Drives a HID barcode scanner by writing command frames as HID reports and waiting for the reply
 * report. Each public command method picks a type byte and command text; the byte-typed
 * SendInstruction frames them in one of two layouts chosen by product ID, writes the report, and
 * parses the reply in the matching layout. Replies come through one self-requeuing read loop,
 * BeginReadReport then ReadReport, which stores each non-empty report in the shared entity and
 * signals ReceiveReset, on which the sender waits up to 3 seconds. The same loop raises
 * DataRecieved while listening, and device insert and remove notifications are re-raised as
 * events. Because entity holds only the latest command, sends must not overlap.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using NetumModule.HidLibrary;

namespace ScanProcess
{
    public class HidReportScanner : IDisposable
    {
        /// <summary>
        /// Signalled by ReadReport when a non-empty report arrives and reset before each write, so
        /// a sender only wakes for a report that came after its own write.
        /// </summary>
        private readonly ManualResetEvent ReceiveReset;
        private readonly HidDevice Device;
        private readonly byte ReportId;

        /// <summary>
        /// Reply slot for the latest command; each SendInstruction replaces it, and ReadReport
        /// fills whichever instance is current when a report arrives.
        /// </summary>
        private HidReportResult entity;
        /// <summary>
        /// 1 while a read loop is queued on the device, 0 otherwise; set with Interlocked in
        /// BeginReadReport so only one loop runs at a time.
        /// </summary>
        private int isReading;

        public HidReportScanner(string devicePath, byte reportId = 0)
            : this(HidDevices.GetDevice(devicePath), reportId)
        {
        }

        public HidReportScanner(HidDevice hidDevice, byte reportId = 0)
        {
            Device = hidDevice;
            ReportId = reportId;
            // Starts signalled; every wait in this class follows a Reset, so the initial state
            // never ends a wait by itself.
            ReceiveReset = new ManualResetEvent(initialState: true);
            Device.Inserted += ScannerInserted;
            Device.Removed += ScannerRemoved;
            if (!Device.IsOpen)
            {
                // Reads are opened overlapped and writes non-overlapped, with the device shared
                // for reading and writing.
                Device.OpenDevice(DeviceMode.Overlapped, DeviceMode.NonOverlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
            }

            // Turns on insert and remove monitoring, which drives the Inserted and Removed
            // handlers subscribed above.
            Device.MonitorDeviceEvents = true;
        }

        public string DevicePath => Device.DevicePath;

        public bool IsListening { get; private set; }

        /// <summary>
        /// Requires both an open handle and a present device.
        /// </summary>
        public bool IsConnected => Device.IsOpen && Device.IsConnected;

        public static IEnumerable<HidReportScanner> Enumerate(int vendorId, int[] productIds, byte reportId = 0)
        {
            // Deferred query: each enumeration creates and opens a fresh scanner per matching
            // device, so enumerating twice yields separate instances that each need disposing.
            return from x in HidDevices.Enumerate(vendorId, productIds)
                   select new HidReportScanner(x, reportId);
        }

        /// <summary>
        /// Starts the read loop, so reports the scanner sends of its own reach DataRecieved while
        /// listening. Command replies are captured either way.
        /// </summary>
        public void StartListen()
        {
            // The flag is set before the loop starts so the first report it delivers is already
            // raised as DataRecieved.
            IsListening = true;
            BeginReadReport();
        }

        /// <summary>
        /// Only stops DataRecieved; the read loop keeps running so command replies are still
        /// captured.
        /// </summary>
        public void StopListen() => IsListening = false;

        /// <summary>
        /// 進入測試模式
        /// </summary>
        public bool EnterTestMode()
        {
            byte type = 0xAD;
            // Like the other command wrappers, this passes a type byte and command text to
            // SendInstruction, waits for the reply, and returns true only when a report in the
            // expected frame arrives within 3 seconds; the reply payload is discarded.
            return SendInstruction(type, "%#IFSNO$83", out _);
        }

        /// <summary>
        /// 進入下載模式
        /// </summary>
        public bool EnterDownloadMode()
        {
            byte type = 0xF8;
            return SendInstruction(type, "%#IFSNO$8E", out _);
        }

        /// <summary>
        /// 切到HID傳輸模式
        /// </summary>
        public bool SetHidTransMode()
        {
            byte type = 0xF1;
            return SendInstruction(type, "%#IFSNO$2", out _);
        }

        /// <summary>
        /// 紅燈開
        /// </summary>
        public bool OnLighting()
        {
            byte type = 0xF1;
            return SendInstruction(type, "%LKLED#NO", out _);
        }

        /// <summary>
        /// 紅燈關
        /// </summary>
        public bool OffLighting()
        {
            byte type = 0xF1;
            return SendInstruction(type, "%LKLED#NC", out _);
        }

        /// <summary>
        /// 醒目綠燈
        /// </summary>
        public bool OnSpareLighting()
        {
            byte type = 0xF1;
            return SendInstruction(type, "%LKLED#NOL", out _);
        }

        /// <summary>
        /// 取得韌體版本號碼
        /// </summary>
        public string GetFirmwareVersion()
        {
            byte type = 0xF0;
            if (SendInstruction(type, "$SW#VER", out var data))
            {
                // The payload after the frame header is decoded as UTF-8 text; a failed write,
                // timeout or mismatched reply returns an empty string.
                return Encoding.UTF8.GetString(data);
            }

            return "";
        }

        /// <summary>
        /// 取得電池值(mV)
        /// </summary>
        public string GetBatteryVolumn()
        {

            byte type = 0xF0;
            if (SendInstruction(type, "%BAT_VOL#", out var data))
            {
                // Returned as the reply text, without parsing a number out of it.
                return Encoding.UTF8.GetString(data);
            }

            return "";
        }


        /// <summary>
        /// 手電筒功能02:執行強制關機
        /// </summary>
        public bool HibernateNow()
        {
            byte type = 0xF1;
            return SendInstruction(type, "$POWER#OFF", out _);
        }

        /// <summary>
        /// 強制進入Store/forward模式，忽略串流模式下掃描資料連續傳
        /// </summary>
        public bool SetStoreMode()
        {
            byte type = 0xF1;
            return SendInstruction(type, "%#INVMD", out _);
        }

        /// <summary>
        /// 清除 Store/forward模式
        /// </summary>
        public bool ClearStoreMode()
        {
            byte type = 0xF1;
            return SendInstruction(type, "%#*NEW*", out _);
        }

        /// <summary>
        /// 測試儲存測試
        /// </summary>
        public bool StoreDataTest(string content)
        {
            byte type = 0xFD;
            // The caller's text goes in as the command field, so its UTF-8 length must fit the
            // single length byte: at most 255, or 252 for products 0x4D9 and 0x4DA, whose length
            // adds 3.
            return SendInstruction(type, content, out _);
        }

        /// <summary>
        /// 清除所有的存資料，並恢復掃描頭為一般模式
        /// 清掉 Store/forward模式
        /// </summary>
        public bool SetNormalMode()
        {
            byte type = 0xF1;
            return SendInstruction(type, "%#NORMD", out _);
        }

        /// <summary>
        /// 開啟時間戳
        /// </summary>
        public bool EnableTimeStamp()
        {
            byte type = 0xF0;
            return SendInstruction(type, "%RTCSTAMP#1", out _);
        }

        /// <summary>
        /// 關閉時間戳
        /// </summary>
        public bool DisableTimeStamp()
        {
            byte type = 0xF0;
            return SendInstruction(type, "%RTCSTAMP#0", out _);
        }

        /// <summary>
        /// 時間戳格式
        /// </summary>
        public bool TimeStampFormat(string format)
        {
            byte type = 0xF0;
            // The caller's format text sits between the command prefix and a trailing carriage
            // return.
            return SendInstruction(type, "%RTCSTAMP#" + format + "\r", out _);
        }

        /// <summary>
        /// 測試儲存測試
        /// </summary>
        public bool UploadDataTest()
        {
            byte type = 0xF0;
            return SendInstruction(type, "%#TXMEM", out _);
        }

        /// <summary>
        /// 設定2.4G 地址
        /// </summary>
        public bool Set2_4GAddr(byte[] addr)
        {
            byte type = 0xF4;
            // addr is appended after the command text and counted in the frame's length byte.
            return SendInstruction(type, "$RF#ADDR", out _, true, addr);
        }


        /// <summary>
        /// 切到2.4G 硬體傳輸模式 
        /// </summary>
        public bool Set2_4GTransMode()
        {
            byte type = 0xF4;
            return SendInstruction(type, "%#IFSNO$1", out _);
        }

        /// <summary>
        /// 2.4G傳輸測試
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public bool Trans2_4GTest(string content)
        {
            byte type = 0xFF;
            // content is sent verbatim as the command text under type 0xFF.
            return SendInstruction(type, content, out _);
        }

        /// <summary>
        /// 設定手掃僅藍芽模式
        /// </summary>
        public bool SetWirelessNotAutoSwitch()
        {
            byte type = 0xF8;
            return SendInstruction(type, "%000605", out _);
        }

        /// <summary> AT+REBOOT </summary>
        public bool SetBT_ReBoot()
        {
            byte type = 0xF8;
            return SendInstruction(type, "AT+REBOOT", out _);
        }

        /// <summary> AT+MODE=1 </summary>
        public bool SetBT_SPPMode()
        {
            byte type = 0xF8;
            return SendInstruction(type, "AT+MODE=1", out _);
        }

        /// <summary> %%喇叭滴滴聲，3秒後自動斷線。 </summary>
        public bool BluetoothConnect(string addr)
        {
            byte type = 0xF8;
            // The address is wrapped as "%%" + addr + "$", e.g. addr "ABC" gives "%%ABC$".
            return SendInstruction(type, "%%" + addr + "$", out _);
        }

        /// <summary> AT+SPPCONN=XXXXXXXXXXXX </summary>
        public bool BluetoothSPPConnect(string addr)
        {
            byte type = 0xF8;
            return SendInstruction(type, "AT+SPPCONN=" + addr, out _);
        }

        /// <summary>
        /// AT+CONSTAT
        /// <para>0：待機，1：搜尋中，2：連線中，3：已連線，4：待配對(預留)</para>
        /// </summary>
        public int GetCONConnectState()
        {
            byte type = 0xF8;
            if (SendInstruction(type, "AT+CONSTAT", out var data))
            {
                var afterEquals = false;
                var state = -1;
                // The state is the ASCII digit that follows the first '=' (0x3D), so "3" gives 3.
                // If there is no '=' the result is -1.
                foreach (var item in data)
                {
                    if (afterEquals)
                    {
                        state = item - '0';
                        break;
                    }

                    if (item == 0x3D)
                    {
                        afterEquals = true;
                        continue;
                    }
                }

                return state;
            }

            return -1;
        }

        /// <summary>
        /// AT+SPPSTAT
        /// <para>0：待機，1：搜尋中，2：連線中，3：已連線，4：待配對(預留)</para>
        /// </summary>
        public int GetSPPConnectState()
        {
            byte type = 0xF8;
            if (SendInstruction(type, "AT+SPPSTAT", out var data))
            {
                var afterEquals = false;
                var state = -1;
                // Same parse as GetCONConnectState: the digit after the first '=' is the state,
                // e.g. a reply ending "=2" gives 2; no '=' gives -1.
                foreach (var item in data)
                {
                    if (afterEquals)
                    {
                        state = item - '0';
                        break;
                    }

                    if (item == 0x3D)
                    {
                        afterEquals = true;
                        continue;
                    }
                }

                return state;
            }

            return -1;
        }

        /// <summary>
        /// AT+MODE=3設定手掃模式成BLE
        /// </summary>
        public bool SetBT_BLEMode()
        {
            byte type = 0xF8;
            return SendInstruction(type, "AT+MODE=3", out _);
        }

        /// <summary> 切到藍芽指令傳輸模式 </summary>
        public bool SetBTTransMode()
        {
            byte type = 0xF7;
            // ack is false, so the result is just whether the write succeeded; no read is started
            // and data stays null.
            return SendInstruction(type, "%#IFSNO$4", out _, false);
        }

        /// <summary> AT+ADDR </summary>
        public string GetBTAddrress(bool again = false)
        {
            byte type = 0xF8;
            if (SendInstruction(type, "AT+ADDR", out var data))
            {
                if (again)
                {
                    ReceiveReset.Reset();
                    // entity belongs to the AT+ADDR command just sent; this waits for a second
                    // report and reads it from that same entity. Result is already true from the
                    // first reply, so only a second report within the wait counts.
                    if (ReceiveReset.WaitOne(3000) && entity.Result)
                    {
                        // The second report is used raw, not parsed into a frame: 12 bytes from
                        // index 10 are taken as the address, lowercased and returned without
                        // colons.
                        data = entity.ReadByte;
                        byte[] bAddr = new byte[12];
                        Array.Copy(data, 10, bAddr, 0, 12);
                        return Encoding.UTF8.GetString(bAddr).ToLower();
                    }
                    return "";
                }
                else
                {
                    byte[] bAddr = new byte[12];
                    // The address is the last 12 bytes of the parsed payload; shorter payloads
                    // give an empty string.
                    if (data.Length >= bAddr.Length)
                    {
                        Array.Copy(data, data.Length - bAddr.Length, bAddr, 0, bAddr.Length);
                        var addr = Encoding.UTF8.GetString(bAddr).ToLower();

                        // Inserts a colon after every two characters: i runs 2, 5, 8, 11, 14, so
                        // "aabbccddeeff" becomes "aa:bb:cc:dd:ee:ff" and the loop stops at length
                        // 17.
                        for (int i = 2; i < addr.Length; i += 3)
                        {
                            addr = addr.Insert(i, ":");
                        }
                        if (addr == "00:00:00:00:00:00") return "";
                        return addr;
                    }
                    return "";
                }
            }
            return "";
        }

        /// <summary> AT+NAME </summary>
        public string GetBTDeviceName()
        {
            byte type = 0xF8;
            if (SendInstruction(type, "AT+NAME", out var data))
            {
                var result = Encoding.UTF8.GetString(data).Split('=');
                // Returns the text after the last '=', e.g. "NAME=X" gives "X"; with no '=' the
                // whole payload is returned.
                return result[result.Length - 1];
            }

            return "";
        }

        /// <summary>
        /// 清除藍芽連線
        /// </summary>
        public bool SetBT_Disconnect()
        {
            byte type = 0xF8;
            return SendInstruction(type, "%%ALL-CH", out _);
        }

        /// <summary>
        /// 藍芽傳輸測試
        /// 後面 打出0x03(代表結束)
        /// </summary>
        public bool TransBT_BLETest(string content)
        {
            byte type = 0xFE;
            List<byte> lists = new List<byte>();
            // Encoding.Default is UTF-8 on .NET, the encoding SendInstruction uses too.
            var bts = Encoding.Default.GetBytes(content);
            foreach (var item in bts)
            {
                lists.Add(item);
            }

            lists.Add(0x03);

            // Decoding to a string keeps 0x03 as the control character U+0003, which UTF-8 encodes
            // back to the single byte 0x03 inside SendInstruction.
            return SendInstruction(type, Encoding.Default.GetString(lists.ToArray()), out _);
        }

        /// <summary>
        /// 還原原廠設定 
        /// "成功的話，會在回應'!'中夾帶版號、有燈號與語音，並回復預設值" </summary>
        public bool Restore()
        {
            byte type = 0xF8;
            // Sent without waiting for a reply, so true means only that the write succeeded.
            return SendInstruction(type, "%#IFSNO$B", out _, false);
        }

        /// <summary>
        /// Streams a firmware image: a start frame carrying packet count and checksum, then
        /// numbered 60-byte packets, each awaited for a reply before the next; action receives
        /// (packets sent, total) after each one.
        /// </summary>
        public bool BurnFirmware(byte[] content, Action<int, int> action)
        {
            int transSize = 60; //固定一次60byte
            int totalCount = content.Length / transSize; //算出總共要送幾次
            if (content.Length % transSize != 0) totalCount++; //因為上面用了無條件捨去，所以如果沒被整除這裡需要加一次

            //送啟動碼
            byte[] sendBuffer = new byte[1024];
            var offSet = 0;

            // Start frame: 0xBB, 0xFA, 0x00, packet count low then high byte, then content
            // checksum low then high byte; the rest of the 1024-byte buffer stays zero.
            sendBuffer[offSet++] = 0xBB;
            sendBuffer[offSet++] = 0xFA;
            sendBuffer[offSet++] = 0x00;
            // The count is carried in 16 bits little-endian, which covers images up to 65535 × 60
            // = 3,932,100 bytes.
            sendBuffer[offSet++] = (byte)(totalCount & 0xFF);
            sendBuffer[offSet++] = (byte)(totalCount >> 8);

            //checkSum低位
            int checkSum = CheckSum(content, content.Length);
            sendBuffer[offSet++] = (byte)(checkSum & 0xFF);
            //checkSum高位
            sendBuffer[offSet++] = (byte)(checkSum >> 8);

            bool firmwareResult;
            byte[] readbyte;

            // The raw overload applies no frame check, so any non-empty report within 3 seconds
            // counts as acceptance.
            firmwareResult = SendInstruction(sendBuffer, "startBurn", out readbyte);
            if (firmwareResult)
            {
                //送升級資料
                for (int i = 0; i < totalCount; i++)
                {
                    // A fresh zeroed buffer per packet, so a short last packet carries no bytes
                    // left over from the previous one.
                    sendBuffer = new byte[1024];
                    sendBuffer[0] = 0xBB;
                    //封包順序
                    sendBuffer[1] = (byte)(((i + 1) & 0xFF));
                    sendBuffer[2] = (byte)(((i + 1) >> 8));

                    int writeSize = transSize;
                    // Sizes the last packet: for 130 bytes, totalCount is 3 and i = 2 gives 120 +
                    // 60 >= 130, so writeSize = 130 - 120 = 10.
                    if ((i * transSize) + transSize >= content.Length)
                        writeSize = content.Length - (i * transSize);
                    Array.Copy(content, (i * transSize), sendBuffer, 3, writeSize);

                    firmwareResult = SendInstruction(sendBuffer, "burn" + i.ToString(), out readbyte);

                    // Progress is reported even for a packet that failed, before the loop breaks.
                    action?.Invoke(i + 1, totalCount);

                    if (firmwareResult == false)
                    {
                        break;
                    }
                }
            }

            // False when the start frame or any packet got no reply; later packets are then not
            // sent.
            return firmwareResult;
        }


        /// <summary>
        /// 可以發送要送的指令與參數
        /// <para>
        /// 例如 on off 
        /// <para>
        /// 成功回傳true 後可以取得NET_BUF.adData 這個結構值, 失敗回傳  false 
        /// </para>
        /// </para>
        /// <para>
        /// 有些傳輸值 type與 command 中是空格, 掃描頭的原始碼特別注意這兩項的傳法 
        /// </para>
        /// </summary>
        /// <param name="buffer">要送的指令</param>
        /// <param name="command"> 指令字串 是 給開發人員使用記錄使用</param>
        /// <param name="data">回覆的值</param>
        /// <param name="ack">是否要等回覆,有些回覆是用不到的</param>
        public bool SendInstruction(byte[] buffer, string command, out byte[] data, bool ack = true)
        {
            // Sends buffer as-is with no framing or checksum; with ack true it returns true once
            // any non-empty report arrives within 3 seconds, and data stays null otherwise.
            data = null;

            HidReport writeReport = Device.CreateReport();
            writeReport.ReportId = ReportId;
            writeReport.Data = buffer;

            // A new record with Result false is installed before the write, so its Result becomes
            // true only when ReadReport handles a report after this assignment.
            entity = new HidReportResult
            {
                Symbol = command,
                SendByte = buffer,
            };

            // Cleared before writing so a signal left from an earlier report cannot end the wait
            // early.
            ReceiveReset.Reset();

            var result = Device.WriteReport(writeReport);
            if (result)
            {
                if (ack)
                {
                    // Starts the read loop unless it is already running; ReadReport re-queues
                    // itself after every report.
                    BeginReadReport();
                    // The wait's return value is not used; entity.Result decides, so a timeout
                    // leaves result false.
                    ReceiveReset.WaitOne(3000);
                    result = entity.Result;
                    if (result)
                    {
                        // data is the whole raw report, not a parsed payload.
                        data = entity.ReadByte;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 可以發送要送的指令與參數
        /// <para>
        /// 例如 on off 
        /// <para>
        /// 成功回傳true 後可以取得NET_BUF.adData 這個結構值, 失敗回傳  false 
        /// </para>
        /// </para>
        /// <para>
        /// 有些傳輸值 type與 command 中是空格, 掃描頭的原始碼特別注意這兩項的傳法 
        /// </para>
        /// </summary>
        /// <param name="type">參數</param>
        /// <param name="command">指令字串</param> 是 給開發人員使用記錄使用
        /// <param name="data">回覆的值</param>
        /// <param name="ack">是否要等回覆,有些回覆是用不到的</param>
        /// <param name="bytes">可選參數裡面自已打包的資料</param>
        public bool SendInstruction(byte type, string command, out byte[] data, bool ack = true, byte[] bytes = null)
        {
            // Frames are built in a zeroed 1024-byte buffer; everything after the last written
            // byte stays zero.
            byte[] buffer = new byte[1024];
            int offSet = 0;
            data = null;

            // Product IDs 0x4D9 and 0x4DA use the new frame: type, length, command, parameters,
            // 1-byte checksum. The length counts the command's UTF-8 bytes plus 3.
            if (Device.Attributes.ProductId == 0x4D9 || Device.Attributes.ProductId == 0x4DA)
            {
                //新格式
                buffer[offSet] = type;
                offSet++;
                if (bytes != null)
                {
                    // The length byte also counts the appended parameter bytes, e.g. "$RF#ADDR" (8
                    // bytes) with a 5-byte addr gives 8 + 5 + 3 = 16.
                    buffer[offSet] = (byte)(Encoding.UTF8.GetByteCount(command) + bytes.Length + 3);
                    offSet++;
                }
                else
                {
                    buffer[offSet] = (byte)(Encoding.UTF8.GetByteCount(command) + 3);
                    offSet++;
                }

                foreach (var item in Encoding.UTF8.GetBytes(command))
                {
                    buffer[offSet] = item;
                    offSet++;
                }

                if (bytes != null)
                {
                    foreach (var item in bytes)
                    {
                        buffer[offSet] = item;
                        offSet++;
                    }
                }

                // The checksum covers every byte written so far, type and length included, and
                // only its low byte is stored.
                var checkSum = CheckSum(buffer, offSet);
                buffer[offSet] = (byte)(checkSum & 0xFF);
                offSet++;
            }
            else
            {
                // Older layout: 0x0A, type, length, command, parameters, with no checksum and a
                // length that counts only command and parameter bytes.
                buffer[offSet] = 0x0A;
                offSet++;
                buffer[offSet] = type; //指令type
                offSet++;
                if (bytes != null)
                {
                    buffer[offSet] = (byte)(Encoding.UTF8.GetByteCount(command) + bytes.Length);
                    offSet++;
                }
                else
                {
                    buffer[offSet] = (byte)Encoding.UTF8.GetByteCount(command);
                    offSet++;
                }

                foreach (var item in Encoding.UTF8.GetBytes(command))
                {
                    buffer[offSet] = item;
                    offSet++;
                }

                if (bytes != null)
                {
                    foreach (var item in bytes)
                    {
                        buffer[offSet] = item;
                        offSet++;
                    }
                }
            }

            HidReport writeReport = Device.CreateReport();
            writeReport.ReportId = ReportId;
            writeReport.Data = buffer;

            // From here the send and wait follow the raw overload; only the reply parsing below
            // differs.
            entity = new HidReportResult
            {
                Symbol = command,
                SendByte = buffer,
            };

            ReceiveReset.Reset();

            var result = Device.WriteReport(writeReport);
            if (result)
            {
                if (ack)
                {
                    BeginReadReport();
                    ReceiveReset.WaitOne(3000); //資料等3秒
                    result = entity.Result; //如果等不到可能是解析處理或反應時間太慢, 就要加上異動修正
                    if (result)
                    {
                        //上位機通訊封包結構

                        //上位機傳出：0X0A + 指令type + 指令長度 + 指令內容 (+ 參數資料)
                        //掃描器回應：0X0B + 指令Type + 資料長度 + 回應資料
                        //Errorr：指令response：TYPE: 0XF0+ 0X01(NG)
                        //Error 指令資料錯誤：TYPE: 0XF0+ 0X02(NG)

                        //Type D
                        //上位機傳出：Type=0XFC，Lenth,參數，CheckSum
                        //掃描器回應：：Type=0XFC，Lenth,參數，CheckSum

                        var readByte = entity.ReadByte;
                        // Replies are parsed in the same layout used to send; a report not
                        // matching the expected header turns result false even though a report
                        // arrived.
                        if (Device.Attributes.ProductId == 0x4D9 || Device.Attributes.ProductId == 0x4DA)
                        {
                            // A valid new-format reply is non-empty, echoes the type in byte 0 and
                            // has 0x0B in byte 1; e.g. for "$SW#VER" byte 0 must be 0xF0.
                            if (readByte != null && DataSum(readByte) > 0 && readByte[0] == type && readByte[1] == 0x0B) //新格式
                            {
                                // The payload length is byte 3 and the payload starts at byte 4.
                                var dataLength = readByte[3];
                                // The cap keeps the copy within 4 + 60 = 64 bytes of the report.
                                if (dataLength > 60) dataLength = 60;
                                data = new byte[dataLength];
                                Array.Copy(readByte, 4, data, 0, dataLength); //只存放參數
                            }
                            else if (readByte != null && DataSum(readByte) > 0 && readByte[0] == 0x02 && readByte[3] == 0x03) //新格式錯誤
                            {
                                //新格式錯誤
                                //64byte
                                //0x02+錯誤TYPE+錯誤資料+錯誤的CHECK CODE
                                data = new byte[] { readByte[2] };
                                // data still carries the error code from byte 2 while false is
                                // returned.
                                result = false;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            // Older replies start with 0x0B, then the type, then the payload
                            // length in byte 2 and the payload from byte 3.
                            if (readByte != null && DataSum(readByte) > 0 && readByte[0] == 0x0B && readByte[1] == type) //舊格式
                            {
                                int dataLength = readByte[2];
                                // Clips the declared length to what the report holds: a 64-byte
                                // report with length byte 80 copies 61 bytes.
                                if (3 + readByte[2] > readByte.Length)
                                    dataLength = readByte.Length - 3;
                                data = new byte[dataLength];
                                Array.Copy(readByte, 3, data, 0, dataLength); //只存放參數
                            }
                            else
                            {
                                result = false;
                            }
                        }

                    }
                }

            }

            return result;
        }

        private void BeginReadReport()
        {
            // Only the caller that flips isReading from 0 to 1 queues a read; any other caller
            // returns, since the loop is already running.
            if (Interlocked.CompareExchange(ref isReading, 1, 0) == 1)
            {
                return;
            }
            // Each call delivers one report to ReadReport, which queues the next one itself.
            Device.ReadReport(ReadReport);
        }

        private void ReadReport(HidReport report)
        {
            // Only a successful, non-all-zero report counts as data; any such report, scan data
            // included, is taken as the pending command's reply.
            if (DataSum(report.Data) > 0 & report.ReadStatus == HidDeviceData.ReadStatus.Success)
            {
                if (IsListening)
                    DataRecieved?.Invoke(report.Data);

                // entity is null only before the first send; afterwards a report lands in the
                // latest command's record, even if that command was already answered.
                if (entity != null)
                {
                    entity.ReadByte = report.Data;
                    entity.Result = true;
                }
                // Wakes a sender waiting in SendInstruction or GetBTAddrress.
                ReceiveReset.Set();
            }

            // On disconnect the loop ends and the flag is cleared, so the next BeginReadReport
            // starts a new loop.
            if (report.ReadStatus == HidDeviceData.ReadStatus.NotConnected)
            {
                isReading = 0;
                return;
            }

            // Any other status, including failed reads, queues the next read.
            Device.ReadReport(ReadReport); //遞歸
        }

        /// <summary>
        /// Adds the first length bytes as unsigned values into an int, e.g. 0xF0 + 0x0A = 0xFA;
        /// callers keep its low 8 or 16 bits.
        /// </summary>
        private int CheckSum(byte[] mByte, int length)
        {
            int dwSum = 0;

            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    dwSum = dwSum + mByte[i];
                }
            }
            return dwSum;
        }

        /// <summary>
        /// Sum of all bytes, used only as a test that a report is not all zeros.
        /// </summary>
        private int DataSum(byte[] mByte)
        {
            int sum = 0;
            if (mByte.Length > 0)
            {
                foreach (var item in mByte)
                {
                    sum += item;
                }
            }

            return sum;
        }

        /// <summary>Delegate for scanner inserted events.</summary>
        /// <exclude />
        public delegate void InsertedEventHandler();

        /// <summary>Delegate for scanner removed events.</summary>
        /// <exclude />
        public delegate void RemovedEventHandler();

        /// <summary>Delegate for scan data events.</summary>
        /// <exclude />
        public delegate void DataRecievedEventHandler(byte[] data);

        /// <summary>Event that is fired when this scanner is inserted.</summary>
        /// <include file="Documentation.xml" path="Hid/Events[@name=&quot;Inserted&quot;]/*" />
        public event InsertedEventHandler Inserted;

        /// <summary>Event that is fired when this scanner is removed.</summary>
        /// <include file="Documentation.xml" path="Hid/Events[@name=&quot;Removed&quot;]/*" />
        public event RemovedEventHandler Removed;

        /// <summary>Event that is fired when scan data is received.</summary>
        /// <include file="Documentation.xml" path="Hid/Events[@name=&quot;DataRecieved&quot;]/*" />
        public event DataRecievedEventHandler DataRecieved;

        void ScannerInserted()
        {
            Inserted?.Invoke();
        }

        /// <summary>
        /// Re-raises the device's removal notification; the read loop ends on its own when a read
        /// reports NotConnected.
        /// </summary>
        void ScannerRemoved()
        {
            Removed?.Invoke();
        }

        /// <summary>
        /// Undoes the constructor: unsubscribes from device notifications, stops monitoring and
        /// closes the handle.
        /// </summary>
        public void Dispose()
        {
            Device.Inserted -= ScannerInserted;
            Device.Removed -= ScannerRemoved;
            Device.MonitorDeviceEvents = false;
            Device.CloseDevice();
            // Keeps the finalizer from running Dispose a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer runs Dispose and touches Device, which may itself have been finalized
        /// already. Device is null when the constructor threw on a path that is not there.
        /// </summary>
        ~HidReportScanner()
        {
            if (Device != null) Dispose();
        }
    }
}
