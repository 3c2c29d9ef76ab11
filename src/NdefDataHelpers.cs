/*
 * Wraps a native reader library to set up NTAG21x tags and write NFC Forum Type 2 content to them.
 * InitializeTags sends the tag's password and access settings through piccinit_ntag. The two
 * Bluetooth writers serialize a Bluetooth secure simple pairing NDEF record, put a two-byte TLV
 * header (0x03 and a length) in front of it, and write the result page by page starting at page 4.
 * WriteBluetooth sends up to ten pages per keyed call through WriteNTAG21X, while
 * WriteBluetoothSinglePage sends one page per call through WriteNTAG21XSinglePage, which passes no
 * key. The private static password feeds both InitializeTags and the keyed writes, so the two must
 * agree.
 */
using NdefLibrary.Ndef;
using System;
using System.Runtime.InteropServices;

namespace ScanProcess
{
    /// <summary>
    /// Holds no state apart from three private statics. Each method returns true only when the
    /// native calls report status 0, and sets a user-facing text in message on every path.
    /// </summary>
    internal class NdefDataHelpers
    {
        // Context Control Word for ntag21X
        public const byte BLOCK0_EN = 0x01;
        /// <summary>
        /// Each flag is a distinct bit, so adding them as InitializeTags does gives the same byte
        /// as OR-ing them; BLOCK0_EN through BLOCK2_EN together make 0x07.
        /// </summary>
        public const byte BLOCK1_EN = 0x02;
        public const byte BLOCK2_EN = 0x04;
        public const byte NEEDSERIAL = 0x08;
        public const byte EXTERNKEY = 0x10;
        public const byte NEEDHALT = 0x20;

        /// <summary>
        /// Every entry point loads the same native library by a relative path and returns a byte
        /// status, where 0 means success; callers here give their own texts for 8, 12, 14 and 23.
        /// </summary>
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern byte pcdbeep(UInt32 xms);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern byte pcdgetdevicenumber(Byte[] devicenumber);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern byte piccrequest_ul(Byte[] serial);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern byte piccread_ul(Byte blockadd, Byte[] piccdata);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern byte piccwrite_ul(Byte blockadd, Byte[] piccdata);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern byte piccauthkey_ntag(Byte[] picckey, Byte[] piccntagpack);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern byte piccgetversion_ntag(Byte[] mypiccversiondata);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern byte piccreadsig_ntag(Byte[] piccsigdata);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern byte piccreadcnt_ntag(Byte[] mypicccntdata);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern byte picclock_ntag(Byte locktype, Byte[] mypicclockdata);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern byte piccinit_ntag(byte ctrlword, byte[] serial, byte[] picckey, byte[] piccdata);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern byte piccreadex_ntag(byte ctrlword, byte[] serial, byte[] picckey, byte blockadd, byte blocksize, byte[] piccdata);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern byte piccwriteex_ntag(byte ctrlword, byte[] serial, byte[] picckey, byte blockadd, byte blocksize, byte[] piccdata);
        [DllImport("Library/OUR_MIFARE.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern byte lcddispfull(string lcdstr);

        /// <summary>
        /// InitializeTags stores tryCount % 8 in CF[4], so only 0 to 7 pass through unchanged; a
        /// value of 8 would become 0.
        /// </summary>
        private static int tryCount = 0;
        /// <summary>
        /// InitializeTags writes this into CF[3], but both Bluetooth writers start at their own
        /// literal page 4, so the two must be kept equal by hand.
        /// </summary>
        private static int startIndex = 4;
        /// <summary>
        /// Read as four two-character hex pairs into a 4-byte key, so it must hold exactly eight
        /// hex digits; WriteNTAG21X uses it only when its length is 8.
        /// </summary>
        private static string password = "20200401";

        public static bool InitializeTags(out string message)
        {
            byte[] serial = new byte[7];
            int i;
            byte ret;
            //设定 PWD,密码设定，必须和后面写密码一致
            byte[] PWD = new byte[4];
            //设定 Control Word,控制字节
            byte Control_Word = 0;
            //设定 Config Data，配置数据
            byte[] CF = new byte[16];
            //PWD
            for (i = 0; i < 4; i++)
            {
                // Each pair of characters is parsed as hex, e.g. "1A" becomes 0x1A; a pair that is
                // not hex makes Convert throw FormatException.
                CF[i + 8] = Convert.ToByte(Convert.ToInt32(password.Substring(i * 2, 2), 16));
            }
            // Together with the password in CF[8..11], these bytes fill the upper half of the
            // 16-byte config buffer; blocks 0 and 1 use CF[0..7].
            CF[12] = 0x16; CF[13] = 0x16;
            CF[14] = 0x00; CF[15] = 0x00;
            //Control_Word,控制字节配置
            Control_Word += BLOCK0_EN;//第一个块0x00--0x03写入的数据放在页指针（CF[3]）指向的页起始处
                                      //Config Data bytes for Block 0 ，4个字节配置数据
            CF[0] = 0x00; CF[1] = 0x00; CF[2] = 0x00; CF[3] = (byte)startIndex;
            Control_Word += BLOCK1_EN;//第2个开始的块0x00--0x03
                                      //Config Data bytes for Block 1 ，TRY_CNT up to 7 tries
            CF[4] = (byte)(tryCount % 8); CF[5] = 0x00; CF[6] = 0x00; CF[7] = 0x00;
            // Control_Word ends here as 0x07 with all three blocks enabled; NEEDSERIAL, EXTERNKEY
            // and NEEDHALT stay off.
            Control_Word += BLOCK2_EN;//第3个开始的块0x00--0x03
            bool ret_bool = false;
            ret = piccinit_ntag(Control_Word, serial, PWD, CF);
            // On 0 it beeps and succeeds; 8, 12, 14 and 23 get their own texts, and any other
            // status is reported by number.
            switch (ret)
            {
                case 0:
                    pcdbeep(38);
                    message = "卡片初始化成功！";
                    ret_bool = true;
                    break;
                case 8:
                    message = "请将卡放在感应区上！";
                    break;
                case 12:
                    message = "卡密码认证失败！";
                    break;
                case 14:
                    message = "初始化卡失败，可能要先认证密码！";
                    break;
                case 23:
                    message = "请连接 USB 读卡器！";
                    break;
                default:
                    message = "Error Code:" + ret.ToString();
                    break;
            }
            return ret_bool;
        }
        public static bool WriteBluetooth(string name, string address, out string message)
        {
            NdefMessage ndefMessage = new NdefMessage
            {
                new NdefBtSecureSimplePairingRecord
                {
                    BtDeviceAddressString = address,
                    CompleteLocalName = name
                }
            };
            // The message bytes exclude the TLV header, which is added in the chunk buffer below.
            byte[] finalRaw = ndefMessage.ToByteArray();
            bool result = true;
            message = "";
            // one page is four byte. calculating offset before writing
            int count = 0;
            int pageCount = 0;
            int index = 4;
            int pagesPerRequest = 10;
            int bytesPerPage = 4;
            // The chunk buffer holds ten 4-byte pages, so each full flush writes 40 bytes in one
            // native call.
            byte[] rawBytes = new byte[pagesPerRequest * bytesPerPage];
            rawBytes[count] = 0x03; // Container Magic Data
            count++;
            pageCount++;
            // The cast keeps only the low 8 bits of the length, so the header is always the
            // two-byte form.
            rawBytes[count] = (byte)finalRaw.Length; // Container Len
            count++;
            // make bytes[] equal to multiple blocks size.
            foreach (var byte0 in finalRaw)
            {
                rawBytes[count] = byte0;
                count++;
                // pageCount counts the pages touched so far. It grows when a byte lands in the
                // first slot of a page (count becomes 1, 5, 9, ...), and the 0x03 header already
                // counted the first page.
                if (count % bytesPerPage == 1)
                {
                    pageCount++;
                }
                // At this point pageCount is 10. After the reset, the next byte goes to position 0
                // and counts a fresh page.
                if (count == rawBytes.Length)
                {
                    result = WriteNTAG21X(index, pageCount, rawBytes, out message);
                    // A failed chunk ends the loop; pages already written stay on the tag and no
                    // later chunk is sent.
                    if (!result)
                        break;
                    index += pageCount;
                    count = 0;
                    pageCount = 0;
                    Array.Clear(rawBytes, 0, rawBytes.Length);
                }
            }
            if (result)
            {
                // Trims the buffer to the pages actually used. Example: a 50-byte message plus the
                // header is 52 bytes. The first 40 go to pages 4–13; the last 12 give pageCount 3,
                // so 12 bytes go to pages 14–16. If the data ends exactly at a 40-byte boundary,
                // pageCount is 0 and this call is made with an empty buffer.
                Array.Resize(ref rawBytes, pageCount * bytesPerPage);
                result = WriteNTAG21X(index, pageCount, rawBytes, out message);
            }
            return result;
        }
        public static bool WriteNTAG21X(int index, int count, byte[] buffer, out string message)
        {
            // Requires the buffer to hold exactly count pages of 4 bytes; otherwise nothing is
            // sent to the reader.
            if (buffer.Length != count * 4)
            {
                message = "数据长度不对:" + buffer.Length.ToString();
                return false;
            }
            byte ret;
            byte[] serialnum = new byte[7];
            byte[] picckey = new byte[4];
            byte Control_Word;
            // An eight-character password is turned into the 4-byte key, and EXTERNKEY makes the
            // native call use it. Any other length sends a zero key with no flags. With the
            // present password string, the key path is taken.
            if (password.Length == 8)
            {
                for (int i = 0; i < 4; i++)
                {
                    picckey[i] = Convert.ToByte(Convert.ToInt32(password.Substring(i * 2, 2), 16));
                }
                Control_Word = EXTERNKEY;
            }
            else
            {
                Control_Word = 0;
            }
            // The casts keep only the low 8 bits, so a page index or page count above 255 wraps.
            byte piccntag_blockadd = (byte)index;
            byte piccntag_blocksize = (byte)count;
            bool result = false;
            ret = piccwriteex_ntag(Control_Word, serialnum, picckey, piccntag_blockadd, piccntag_blocksize, buffer);
            // Status handling matches InitializeTags, but 12 and 14 are reported as write and
            // password errors.
            switch (ret)
            {
                case 0:
                    pcdbeep(38);
                    message = "操作成功！";
                    result = true;
                    break;
                case 8:
                    message = "请将卡放在感应区上！";
                    break;
                case 12:
                    message = "密码错误!";
                    break;
                case 14:
                    message = "写卡失败，可能需要验证密码 或 页已经锁死!";
                    break;
                case 23:
                    message = "请连接 USB 读卡器！";
                    break;
                default:
                    message = "错误代码：" + ret.ToString();
                    break;
            }
            return result;
        }
        public static bool WriteBluetoothSinglePage(string name, string address, out string message)
        {
            NdefMessage ndefMessage = new NdefMessage
            {
                new NdefBtSecureSimplePairingRecord
                {
                    BtDeviceAddressString = address,
                    CompleteLocalName = name
                }
            };
            byte[] finalRaw = ndefMessage.ToByteArray();
            bool result = true;
            message = "";
            // one page is four byte. calculating offset before writing
            int count = 0;
            int pageIndex = 4;
            int pageCount = 4;
            // A one-page buffer; each time it fills, that page is written and the page index moves
            // on by one.
            byte[] pageBuffer = new byte[pageCount];
            pageBuffer[count] = 0x03; // Container Magic Data
            count++;
            pageBuffer[count] = (byte)finalRaw.Length; // Container Len
            count++;
            // make bytes[] equal to multiple blocks size.
            foreach (var byte0 in finalRaw)
            {
                pageBuffer[count] = byte0;
                count++;
                if (count == pageBuffer.Length)
                {
                    // A failed page stops the loop, leaving earlier pages written and sending no
                    // later ones.
                    result = WriteNTAG21XSinglePage(pageIndex, pageBuffer, out message);
                    if (!result)
                        break;
                    pageIndex++;
                    count = 0;
                    Array.Clear(pageBuffer, 0, pageBuffer.Length);
                }
            }
            if (result)
            {
                // The resize keeps the size at 4, so the last page is written padded with zeros.
                // Example: a 5-byte message makes 7 bytes. Page 4 gets 03, the length and the
                // first two message bytes; page 5 gets the last three bytes plus 00. When the data
                // ends exactly on a page boundary, this writes a page of zeros at the next index.
                Array.Resize(ref pageBuffer, pageCount);
                result = WriteNTAG21XSinglePage(pageIndex, pageBuffer, out message);
            }
            return result;
        }
        /// <summary>
        /// - Type 2 NTAG21x
        /// - Single Tap With Static Handover
        /// </summary>
        /// <param name="index"></param>
        /// <param name="buffer">the first four bytes are written to the page</param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool WriteNTAG21XSinglePage(int index, byte[] buffer, out string message)
        {
            // request card first
            byte ret;
            byte[] serialnum = new byte[7];
            // The card is requested again before every single page, and the native call fills the
            // 7-byte serial.
            ret = piccrequest_ul(serialnum);
            bool ret_bool = false;
            switch (ret)
            {
                case 0:
                    {
                        string serialnum_H = "";
                        for (int i = 0; i < 7; i++)
                        {
                            serialnum_H = serialnum_H + String.Format("{0:X2}", serialnum[i]);
                        }
                        // write page by user index and data
                        byte Addr = (byte)index;
                        byte[] sendData = new byte[4];
                        // Only the first four bytes are used; a buffer shorter than four throws
                        // IndexOutOfRangeException.
                        for (int i = 0; i < 4; i++)
                        {
                            sendData[i] = buffer[i];
                        }
                        // No key or control word is passed here, unlike WriteNTAG21X, so only the
                        // status tells whether the page accepted the write.
                        ret = piccwrite_ul(Addr, sendData);
                        if (ret == 0)
                        {
                            pcdbeep(38);
                            message = "Operation is successful!";
                            ret_bool = true;
                        }
                        else if (ret == 14)
                        {
                            message = "Error Code:" + ret.ToString() + "，写卡失败，可能需要密码 或 页已被锁死！";
                        }
                        else
                        {
                            message = "Error Code:" + ret.ToString();
                        }
                    }
                    break;
                case 8:
                    message = "请将卡放在感应区上！";
                    break;
                case 23:
                    message = "请连接 USB 读卡器！";
                    break;
                default:
                    message = "Error Code:" + ret.ToString();
                    break;
            }
            return ret_bool;
        }
        /// <summary>
        /// 写Lock Pages的第一第二个字节，锁定页3到页15。因为保留页1也包含在2个字节中，所以不要改变页2的 PACK，否则无法锁定页2，这里会丢失保留页的数据，但是没有影响
        /// </summary>
        public static bool LockPages3_15(out string message)
        {
            byte ret;
            byte[] serialnum = new byte[7];
            // The card is requested first, and locking is attempted only when that returns 0.
            ret = piccrequest_ul(serialnum);
            bool ret_bool = false;
            switch (ret)
            {
                case 0:
                    string serialnum_H = "";
                    for (int i = 0; i < 7; i++)
                    {
                        serialnum_H = serialnum_H + String.Format("{0:X2}", serialnum[i]);
                    }
                    //只锁定页3到页15
                    byte[] data = new byte[4];
                    // The first two bytes are zero and the last two carry the lock bits. 0xF9 is
                    // 11111001 in binary, which leaves bits 1 and 2 clear, while 0xFF sets all
                    // eight bits.
                    data[0] = 0;
                    data[1] = 0;
                    data[2] = 0xF9;
                    data[3] = 0xFF;
                    // Lock type 0x00 is sent with these four bytes; unlike the write methods,
                    // success here does not beep.
                    ret = picclock_ntag(0x00,data);
                    if (ret == 0)
                    {
                        message = "0~15页锁定位写入成功!";
                        ret_bool = true;
                    }
                    else
                    {
                        message = "Error Code:" + ret.ToString() + ",写卡失败！";
                    }
                    break;
                case 8:
                    message = "Please put the card on the induction area!";
                    break;
                case 23:
                    message = "Please Connection the USB Card reader !";
                    break;
                default:
                    message = "Error Code:" + ret.ToString();
                    break;
            }
            return ret_bool;
        }
    }
}
