/*
 * Builds and parses byte frames for a device protocol whose frames start and end with 0xB7.
 * Encoder lays out a control byte, a two-byte device address, a length byte, the transaction code,
 * data and a 16-bit sum, then escapes any 0xB7 or 0xBE between the flags. For codes 0x15, 0x95,
 * 0x19 and 0x1F the data comes from a database row read through SQLFactory.GetDataSet, with Snr as
 * the row ID. Both Decoder overloads undo the escaping and check the flags and the sum, returning
 * bytes as uppercase hex or an "Err:" message; one overload also checks address and length.
 * String2Byte produces the packed two-digit bytes used in the data, and ParseOperaCode maps event
 * codes to text.
 */
using System;
using System.Data;
using SQLDAL;
namespace gFunction
{
    public class Trade
    {
        /// <summary>
        /// One SQLFactory per Trade instance, used only by Encoder for the table-driven codes.
        /// </summary>
        SQLFactory dal = new SQLFactory();
        public Trade()
        { 
        }

        /// <summary>
        /// 协议数据：标识+域长+地址+相邻预留+包类型+包指针+数据域+校验+结束符
        /// 封装txCode+数据域+校验+结束符，增加地址（用于有绝对地址要求的交易，如12,192等）
        /// Txcode:交易码，DevicrNum:设备号，DataBuff:数据域
        ///</summary>
        public byte[] Encoder(int DeviceNum, byte Txcode, int Snr, byte[] DataBuff)
        {
            int n;
            // xInnerVersion stays empty throughout Encoder, so every NormalFunction.inTheHW32List
            // test below is made on the empty string.
            string xInnerVersion = "";
            // Takes the first five decimal digits of DeviceNum; for example, 1234567 gives 12345.
            // A DeviceNum with fewer than five digits is padded as the Decoder does: 1234 gives 1234.
            int deviceAddr = Convert.ToInt32(DeviceNum.ToString().PadLeft(5, '0').Substring(0, 5));//使用前5位作为设备地址01-99999

            int j;

            // Work area for the frame before trimming; j is the next free index. The frame, plus
            // any bytes added by escaping, must fit in 1024 bytes or an index exception is thrown.
            byte[] buffer = new byte[1024];

            j = 0;

            // Start flag. The same value ends the frame, which is why any 0xB7 between the two
            // flags is escaped further down.
            buffer[j++] = 0xB7;

            // Control byte, 0x01 by default. It becomes 0x11 for the codes listed below when the
            // HW32 test passes; the loop stops at the first match.
            buffer[j++] = 0x01; 
            byte[] bc;

            #region
            if (NormalFunction.inTheHW32List(xInnerVersion))
            {
                bc = new byte[] { 0x10, 0x11, 0x33, 0x3B, 0xC0, 0xC1, 0xD1, 0x31, 0x32, 0xD0 };
                for (n = 0; n < bc.Length; n++)
                {
                    if (Txcode.Equals(bc[n]))
                    {
                        buffer[1] = 0x11;
                        break;
                    }
                }
            }
            #endregion 
            // Address high byte, then low byte: 12345 is sent as 0x30, 0x39. Convert.ToByte throws
            // OverflowException when deviceAddr >> 8 exceeds 255, that is, for addresses above
            // 65535.
            buffer[j++] = Convert.ToByte(deviceAddr >> 8);
            buffer[j++] = Convert.ToByte(deviceAddr % 256);
            #region
            // Length byte: the number of bytes from the transaction code through the last data
            // byte, one more than the data the second switch writes. For example, 0x1C writes
            // seven clock bytes and sends 0x08; 0x15 writes 32 bytes and sends 0x21.
            switch (Txcode)
            {
                case 0x01:
                case 0x05:
                case 0x08:
                case 0xD1:
                    {
                        // Length follows DataBuff, wrapped to one byte: 299 data bytes give (299 +
                        // 1) % 256 = 44. DataBuff must not be null for these codes.
                        buffer[j++] = Convert.ToByte((DataBuff.Length + 1) % 256);
                        break;
                    }
                case 0x10:
                case 0x11:
                    {
                        // Fixed at 0x21 or 0x11 while the second switch copies all of DataBuff, so
                        // DataBuff must hold 32 or 16 bytes for the length to agree.
                        buffer[j++] = (NormalFunction.inTheHW32List(xInnerVersion)) ? (byte)0x21 : (byte)0x11;
                        break;
                    }
                case 0x15:
                    {
                        buffer[j++] = 0x21;
                        break;
                    }
                case 0x95:
                    {
                        // 0x82 is 130: the 129 extended time-table bytes written below, plus the
                        // code.
                        buffer[j++] = 0x82;
                        break;
                    }
                case 0x09:
                case 0x0A:
                case 0x12:
                case 0x14:
                case 0x18:
                case 0x1D:
                case 0x1E:
                case 0x2A:
                case 0x30:
                case 0x31:
                case 0x37:
                case 0x3A:
                case 0x3B:
                case 0x3C:
                case 0x3D:
                case 0x3E:
                case 0x43:
                case 0x60:
                case 0x62:
                case 0x72:
                case 0x74:
                case 0x75:
                case 0x76:
                case 0x94:
                case 0x96:
                case 0xB0:
                case 0xB1:
                case 0xB2:
                case 0xB3:
                case 0xC2:
                case 0xE7:
                case 0xE9:
                case 0xF2:
                    {
                        // Length 1 counts only the code byte. Every code in this group reaches the
                        // default branch of the second switch.
                        buffer[j++] = 0x01;
                        break;
                    }
                case 0x23:
                case 0x29:
                case 0x2C:
                case 0x2F:
                case 0x34:
                case 0x35:
                case 0x36:
                case 0x38:
                case 0x39:
                case 0x3F:
                case 0x40:
                case 0x41:
                case 0x42:
                case 0x51:
                case 0x63:
                case 0x71:
                case 0x73:
                case 0x84:
                case 0x86:
                case 0x93:
                case 0xE3:
                case 0xE4:
                case 0xE5:
                case 0xE6:
                case 0xEB:
                case 0xF1:
                    {
                        // Length 2: the code plus one byte, the low byte of Snr, written in the
                        // second switch.
                        buffer[j++] = 0x02;
                        break;
                    }
                case 0x22:
                case 0x26:
                case 0x27:
                case 0x28:
                case 0x2B:
                case 0x2D:
                case 0x2E:
                case 0xC3:
                case 0xE0:
                case 0xE1:
                case 0xE2:
                case 0xE8:
                    {
                        // Length 3: the code plus two bytes built from Snr in the second switch.
                        buffer[j++] = 0x03;
                        break;
                    }
                case 0x32:
                case 0xc0:
                case 0xc1:
                    {
                        // Three or two Snr bytes follow, chosen by the same HW32 test as in the
                        // second switch, so the length is 4 or 3.
                        buffer[j++] = (NormalFunction.inTheHW32List(xInnerVersion)) ? (byte)4 : (byte)3;
                        break;
                    }
                case 0x33:
                    {
                        // Three Snr bytes follow, giving 4.
                        buffer[j++] = 0x04;
                        break;
                    }
                case 0xD0:
                    {
                        // Four or three Snr bytes follow, chosen by the HW32 test, giving 5 or 4.
                        buffer[j++] = (NormalFunction.inTheHW32List(xInnerVersion)) ? (byte)5 : (byte)4;
                        break;
                    }
                case 0x19:
                case 0x24:
                case 0x25:
                    {
                        // 0x19 writes four date bytes and 0x24/0x25 write four Snr bytes, giving 5
                        // in both cases.
                        buffer[j++] = 0x05;
                        break;
                    }
                case 0x1F:
                    {
                        // Six door-status bytes follow, giving 7.
                        buffer[j++] = 0x07;
                        break;
                    }
                case 0x1C:
                    {
                        buffer[j++] = 0x08;
                        break;
                    }
                case 0x61:
                case 0xEA:
                    {
                        // Fixed at 0x11, meaning 16 data bytes, while the data itself is copied
                        // from DataBuff.
                        buffer[j++] = 0x11;
                        break;
                    }
                default:
                    {
                        if (DataBuff != null)
                        {
                            // DataBuff.Length + 1 is not wrapped here, so Convert.ToByte throws
                            // for 255 or more data bytes. With no DataBuff, only the code is
                            // counted.
                            buffer[j++] = Convert.ToByte(DataBuff.Length + 1);
                        }
                        else
                        {
                            buffer[j++] = 0x01;
                        }
                        break;
                    }

            }
            #endregion
            // The code lands at index 5 of the unescaped frame, right after the length byte;
            // Decoder reads from this position.
            buffer[j++] = Txcode;

            DataSet ds = new DataSet();
                switch (Txcode)
                {
                    case 0x01:
                    case 0x05:
                    case 0x08:
                    case 0x10:
                    case 0x11:
                    case 0xD1:
                    case 0xEA:
                        {
                            // DataBuff is copied exactly as given. A null DataBuff here throws
                            // NullReferenceException, which Encoder does not catch.
                            for (int i = 0; i < DataBuff.Length; i++)
                            {
                                buffer[j++] = DataBuff[i];
                            }
                            break;
                        }
                    #region
                    case 0x15: //设定时间段
                        {
                           
                                // Snr is the sTimeArea row ID. 32 data bytes are written whether
                                // or not the row exists.
                                ds = dal.GetDataSet("Select * from sTimeArea Where ID = " + Snr);
                                if (ds.Tables[0].Rows.Count > 0)
                                {
                                    //时间段数
                                    DataRow dr1 = ds.Tables[0].Rows[0];
                                    buffer[j++] = Convert.ToByte(dr1["TimeNum"]);
                                    //时间段日
                                    int DayTimeArea;
                                    // Packs eight 0/1 columns into one byte: Holiday ends in bit
                                    // 7, and Week7 down to Week1 in bits 6 to 0. With Holiday 0
                                    // and Week1 to Week5 set to 1, the result is 0x1F. A value
                                    // above 1 would spill into the neighbouring bits.
                                    DayTimeArea = Convert.ToInt32(dr1["Holiday"]);
                                    for (int i = 7; i > 0; i--)
                                    {
                                        DayTimeArea = (DayTimeArea << 1) + Convert.ToInt32(dr1["Week" + i]);
                                    }
                                    buffer[j++] = Convert.ToByte(DayTimeArea);
                                    // Leaves two zero bytes after the day mask; a new byte array
                                    // starts zero-filled.
                                    j = j + 2;
                                    //时间段
                                    for (int i = 0; i < 7; i++)
                                    {
                                        // Up to seven segments of four BCD bytes each (start hour,
                                        // start minute, end hour, end minute), 28 bytes in all.
                                        DateTime sTime1 = Convert.ToDateTime(dr1["sTime" + (i + 1)]);
                                        if (sTime1.ToString("HH:mm").Equals("00:00"))
                                        {
                                            DateTime eTime1 = Convert.ToDateTime(dr1["eTime" + (i + 1)]);
                                            if (eTime1.ToString("HH:mm").Equals("00:00"))
                                            {
                                                // A segment whose start and end are both 00:00 ends
                                                // the list; its own four bytes and all later ones
                                                // stay zero. At i = 2, eight bytes are already
                                                // written and 28 - 8 = 20 are skipped, so the field
                                                // is 28 bytes on every path.
                                                j = j + 28 - i * 4;
                                                break;
                                            }
                                        }
                                            // String2Byte(int) sends the decimal value as BCD, so
                                            // a time of 8:30 becomes 0x08, 0x30.
                                            buffer[j++] = String2Byte(Convert.ToDateTime(dr1["sTime" + (i + 1)]).Hour);
                                            buffer[j++] = String2Byte(Convert.ToDateTime(dr1["sTime" + (i + 1)]).Minute);
                                            buffer[j++] = String2Byte(Convert.ToDateTime(dr1["eTime" + (i + 1)]).Hour);
                                            buffer[j++] = String2Byte(Convert.ToDateTime(dr1["eTime" + (i + 1)]).Minute);
                                    }
                                }
                                else
                                {
                                    // No matching row gives 32 zero bytes, the same size as 1 + 1
                                    // + 2 + 28 above.
                                    j += 32;
                                }
                                ds.Dispose();
                            break;
                        }
                    case 0x95: //扩展时间段
                        {
                            
                                // Snr is the sTimeAreaExpand row ID. 129 bytes follow in either
                                // branch.
                                ds = dal.GetDataSet("Select * from sTimeAreaExpand Where ID = " + Snr);
                                if (ds.Tables[0].Rows.Count > 0)
                                {
                                    //时间段数
                                    DataRow dr1 = ds.Tables[0].Rows[0];
                                    buffer[j++] = Convert.ToByte(dr1["TimeNum"]);
                                    //时间段
                                    for (int iDay = 1; iDay < 9; iDay++)
                                    {
                                        // Reads columns TimeArea11 through TimeArea84: eight
                                        // groups of four segments, each holding text split at '-'
                                        // and ':' into start and end hour and minute.
                                        for (int iNH = 1; iNH < 5; iNH++)
                                        {
                                            // Each part is parsed as hexadecimal, so "08:30-17:45"
                                            // gives 0x08, 0x30, 0x17, 0x45, the same packed form
                                            // String2Byte(int) produces.
                                            buffer[j++] = Convert.ToByte((dr1["TimeArea" + iDay + iNH].ToString()).Split('-')[0].Split(':')[0],16);
                                            buffer[j++] = Convert.ToByte((dr1["TimeArea" + iDay + iNH].ToString()).Split('-')[0].Split(':')[1],16);
                                            buffer[j++] = Convert.ToByte((dr1["TimeArea" + iDay + iNH].ToString()).Split('-')[1].Split(':')[0],16);
                                            buffer[j++] = Convert.ToByte((dr1["TimeArea" + iDay + iNH].ToString()).Split('-')[1].Split(':')[1],16);
                                        }
                                    }
                                }
                                else
                                {
                                    // No matching row gives 1 + 8 × 4 × 4 = 129 zero bytes.
                                    j += 129;
                                }
                                ds.Dispose();
                            
                            break;
                        }
                    case 0x19: //设定节假日
                        {
                            
                                ds = dal.GetDataSet("Select * from sHoliday Where ID = " + Snr);
                                // If no row matches, the data bytes the length byte counts are
                                // sent as zeros.
                                if (ds.Tables[0].Rows.Count > 0)
                                {
                                    DataRow dr1 = ds.Tables[0].Rows[0];
                                    // Month and day of StartDate, then of EndDate, each as one BCD
                                    // byte: month 12 becomes 0x12.
                                    buffer[j++] = String2Byte(Convert.ToDateTime(dr1["StartDate"]).Month);
                                    buffer[j++] = String2Byte(Convert.ToDateTime(dr1["StartDate"]).Day);
                                    buffer[j++] = String2Byte(Convert.ToDateTime(dr1["EndDate"]).Month);
                                    buffer[j++] = String2Byte(Convert.ToDateTime(dr1["EndDate"]).Day);
                                }
                                else
                                {
                                    j += 4;
                                }
                                ds.Dispose();
                            break;
                        }
                    case 0x1C: //设定时间
                        {
                            // One reading of the clock, so the fields agree near a boundary.
                            DateTime now = DateTime.Now;
                            // Seven bytes: two-digit year, month, day, weekday, hour, minute,
                            // second. All but the weekday go through String2Byte(int) as BCD, so
                            // minute 45 is sent as 0x45.
                            buffer[j++] = String2Byte(now.Year % 100);
                            buffer[j++] = String2Byte(now.Month);
                            buffer[j++] = String2Byte(now.Day);
                            // DayOfWeek numbers Sunday as 0. The frame uses 7 for Sunday and 1 to
                            // 6 for Monday to Saturday.
                            if (now.DayOfWeek == System.DayOfWeek.Sunday)
                            {
                                buffer[j++] = 0x07;
                            }
                            else
                            {
                                buffer[j++] = Convert.ToByte(now.DayOfWeek);
                            }
                            buffer[j++] = String2Byte(now.Hour);
                            buffer[j++] = String2Byte(now.Minute);
                            buffer[j++] = String2Byte(now.Second);
                            break;
                        }
                    case 0x1F:
                        {
                            // Snr is the mDoorOftenStatus row ID. Six bytes follow in either
                            // branch.
                            ds = dal.GetDataSet("Select * from mDoorOftenStatus Where ID = " + Snr);
                            if (ds.Tables[0].Rows.Count > 0)
                            {
                                DataRow dr1 = ds.Tables[0].Rows[0];
                                buffer[j++] = Convert.ToByte(dr1["DoorNumCmb"]);
                                // OftenTime is split into four two-digit decimal groups, highest
                                // first, each sent as BCD. 8301730 gives 8, 30, 17, 30, sent as
                                // 0x08, 0x30, 0x17, 0x30. The top group must stay below 100, so
                                // OftenTime must be below 100000000.
                                buffer[j++] = String2Byte(Convert.ToInt32(dr1["OftenTime"]) / 10000 / 100);
                                buffer[j++] = String2Byte(Convert.ToInt32(dr1["OftenTime"]) / 10000 % 100);
                                buffer[j++] = String2Byte((Convert.ToInt32(dr1["OftenTime"]) % 10000) / 100);
                                buffer[j++] = String2Byte((Convert.ToInt32(dr1["OftenTime"]) % 10000) % 100);
                                // WeekHoliday is sent as a plain byte, not BCD.
                                buffer[j++] = Convert.ToByte(dr1["WeekHoliday"]);

                            }
                            else
                            {
                                j += 6;
                            }
                            ds.Dispose();
                            break;
                        }
                    case 0x22:
                        {
                            // Sends Snr's high byte, then its low byte times 5: Snr 20 gives 0x00,
                            // 0x64. The product must fit a byte, so Snr % 256 can be at most 51,
                            // and Snr must be below 65536.
                            buffer[j++] = Convert.ToByte(Snr >> 8);
                            buffer[j++] = Convert.ToByte((Snr % 256) * 5);
                            break;
                        }
                    case 0x23:
                        {
                            // One byte, Snr divided by 5 with the remainder dropped, then taken
                            // mod 256: Snr 100 gives 20 (0x14).
                            buffer[j++] = Convert.ToByte(Snr / 5 % 256);
                            break;
                        }
                    case 0x24:
                    case 0x25:
                        {
                            // Snr big-endian in four bytes: 0x01020304 is sent as 01 02 03 04. The
                            // top byte is not reduced mod 256, so a negative Snr makes
                            // Convert.ToByte throw.
                            buffer[j++] = Convert.ToByte(Snr >> 8 >> 8 >> 8);
                            buffer[j++] = Convert.ToByte((Snr >> 8 >> 8) % 256);
                            buffer[j++] = Convert.ToByte((Snr >> 8) % 256);
                            buffer[j++] = Convert.ToByte(Snr % 256);
                            break;
                        }
                    case 0x26:
                    case 0x27:
                    case 0x28:
                    case 0x2B:
                    case 0x2E:
                    case 0xC3:
                    case 0xE0:
                    case 0xE1:
                    case 0xE2:
                    case 0xE8:
                        {
                            // Snr as two bytes, high then low; Snr must be below 65536.
                            buffer[j++] = Convert.ToByte(Snr >> 8);
                            buffer[j++] = Convert.ToByte(Snr % 256);
                            break;
                        }
                    case 0x29:
                    case 0x2C:
                    case 0x2F:
                    case 0x34:
                    case 0x35:
                    case 0x36:
                    case 0x38:
                    case 0x39:
                    case 0x3F:
                    case 0x40:
                    case 0x41:
                    case 0x42:
                    case 0x51:
                    case 0x63:
                    case 0x71:
                    case 0x73:
                    case 0x84:
                    case 0x86:
                    case 0x93:
                    case 0xE3:
                    case 0xE4:
                    case 0xE5:
                    case 0xE6:
                    case 0xEB:
                    case 0xF1:
                        {
                            // Only Snr's low byte is sent: 300 goes out as 44.
                            buffer[j++] = Convert.ToByte(Snr % 256);
                            break;
                        }
                    #endregion
                    #region
                    case 0x2D:
                        {
                            buffer[j++] = Convert.ToByte(Snr >> 8);
                            // Same as 0x22, but the low byte is multiplied by 10, so Snr % 256 can
                            // be at most 25.
                            buffer[j++] = Convert.ToByte((Snr % 256) * 10);
                            break;
                        }
                    case 0x32:
                    case 0xc0:
                    case 0xc1:
                        {
                            // Three bytes big-endian when the HW32 test passes, otherwise two. The
                            // length byte in the first switch follows the same test.
                            if (NormalFunction.inTheHW32List(xInnerVersion))
                            {
                                buffer[j++] = Convert.ToByte((Snr >> 8 >> 8) % 256);
                                buffer[j++] = Convert.ToByte((Snr >> 8) % 256);
                                buffer[j++] = Convert.ToByte(Snr % 256);
                            }
                            else
                            {
                                buffer[j++] = Convert.ToByte(Snr >> 8);
                                buffer[j++] = Convert.ToByte(Snr % 256);
                            }
                            break;
                        }
                    case 0x33:
                        {
                            // Only the low 24 bits of Snr are sent, big-endian: 0x123456 gives 12
                            // 34 56.
                            buffer[j++] = Convert.ToByte((Snr >> 8 >> 8) % 256);
                            buffer[j++] = Convert.ToByte((Snr >> 8) % 256);
                            buffer[j++] = Convert.ToByte(Snr % 256);
                            break;
                        }
                    case 0xD0:
                        {
                            if (NormalFunction.inTheHW32List(xInnerVersion))
                            {
                                // The HW32 form puts Snr's top byte in front, giving four bytes
                                // instead of three.
                                buffer[j++] = Convert.ToByte(Snr >> 8 >> 8 >> 8);
                            }
                            buffer[j++] = Convert.ToByte((Snr >> 8 >> 8) % 256);
                            buffer[j++] = Convert.ToByte((Snr >> 8) % 256);
                            buffer[j++] = Convert.ToByte(Snr % 256);
                            break;
                        }
                    #endregion
                    #region
                    default:
                        {
                            // Any other code carries DataBuff unchanged, or no data when DataBuff
                            // is null.
                            if (DataBuff != null)
                            {
                                for (int i = 0; i < DataBuff.Length; i++)
                                {
                                    buffer[j++] = DataBuff[i];
                                }
                            }
                            break;
                        }
                    #endregion
                }

            #region 计算校验并插入数据包
            // Sums every byte from the control byte through the last data byte, before escaping,
            // and stores its low 16 bits big-endian.
            int checkSum = CheckSum(buffer, 1, j - 1);
            // Checksum high byte, then low byte. CheckSum already keeps the value below 0x10000,
            // so both parts fit a byte.
            buffer[j++] = Convert.ToByte((checkSum >> 8) % 256);
            buffer[j++] = Convert.ToByte(checkSum % 256);
            buffer[j++] = 0xB7;

            //转义
            for (int i = 1; i < j - 1; i++)
            {
                // Scans from the control byte through the last checksum byte, leaving both flags
                // alone; the bound j - 1 is re-read on each pass, so it grows as bytes are
                // inserted. A 0xB7 becomes 0xBE 0xBF and a 0xBE becomes 0xBE 0xBD. The inserted
                // 0xBF or 0xBD is visited next and needs no escape.
                if (buffer[i] == 0xB7)
                {
                    buffer[i] = 0xBE;
                    // Shifts everything from i through the end flag one place right, freeing index
                    // i + 1 for the second escape byte; j then grows by one.
                    for (int x = j; x > i; x--)
                    {
                        buffer[x] = buffer[x - 1];
                    }
                    buffer[i + 1] = 0xBF;
                    j++;
                }
                else if (buffer[i] == 0xBE)
                {
                   
                    for (int x = j; x > i; x--)
                    {
                        buffer[x] = buffer[x - 1];
                    }
                    buffer[i + 1] = 0xBD;
                    j++;
                }
            }

            // Copies the first j bytes, so the returned array is exactly the escaped frame.
            byte[] frame = new byte[j];
            for (int i = 0; i < j; i++)
            {
                frame[i] = buffer[i];
            }
            return frame;
            #endregion
        }

        /// <summary>
        /// 取Buffer[]中某段范围的数据累加求和 
        /// </summary>
        /// <param name="Buffer">Byte数组</param>
        /// <param name="StartP">起止位置</param>
        /// <param name="EndP">结束位置</param>
        /// <returns>截取数据段的累加和（低16位，帧中校验字段的宽度）</returns>
        public int CheckSum(byte[] Buffer, int StartP, int EndP)
        {
            int CheckSum = 0;

            // Both bounds are inclusive. Encoder passes 1 and the last data index; Decoder passes
            // 1 and the index just before the checksum.
            for (int i = StartP; i <= EndP; i++)
            {
                CheckSum += Convert.ToInt32(Buffer[i]);
            }
            // Keeps the low 16 bits: a sum of 70000 gives 4464.
            return CheckSum % 0x10000;
        }

        /// <summary>
        /// 解码应答包
        /// </summary>
        /// <param name="Buffer">传入数组</param>
        /// <param name="DeviceNum">设备号</param>
        /// <param name="DataBuffer">返回数据字节.</param>
        /// <returns></returns>
        public string Decoder(byte[] Buffer, int DeviceNum, ref byte[] DataBuffer)
        {
            try
            {
                //解码应答包，得到相应信息数据
                #region
                if (Buffer.Length == 0)
                {
                    return "Err:设备无应答！";
                }
                // Any buffer under seven bytes is rejected before the code indexes into it.
                if (Buffer.Length < 7)
                {
                    return "Err:非Castle应答包！";
                }

                #endregion

                #region
                int TempLen = Buffer.Length;
                // Undoes Encoder's escaping in place on the caller's array: BE BF becomes B7, and
                // BE BD becomes BE, each time shifting the rest left by one. TempLen tracks the
                // unescaped length; bytes past it are left as stale copies. The first and last
                // bytes are never scanned.
                for (int i = 1; i < TempLen - 1; i++)
                {
                    if (Buffer[i] == 0xBE && Buffer[i + 1] == 0xBF)
                    {
                        Buffer[i] = 0xB7;
                        for (int x = i + 1; x < TempLen - 1; x++)
                        {
                            Buffer[x] = Buffer[x + 1];
                        }
                        TempLen--;

                    }
                    else if (Buffer[i] == 0xBE && Buffer[i + 1] == 0xBD)
                    {
                        
                        for (int x = i + 1; x < TempLen - 1; x++)
                        {
                            Buffer[x] = Buffer[x + 1];
                        }
                        TempLen--;
                    }
                }
            #endregion

                #region
                if (Buffer[0] != 0xB7)
                {
                    return "Err:首标记错误！";
                }
                // The end flag is checked at TempLen - 1, the end of the unescaped frame, not at
                // Buffer.Length - 1.
                if (Buffer[TempLen - 1] != 0xB7)
                {
                    return "Err:结束符错误！";
                }
            #endregion
                // Pads to five digits before taking the prefix, as Encoder does; the reply address
                // must equal it.
                int tempDevice = Convert.ToInt32(DeviceNum.ToString().PadLeft(5, '0').Substring(0, 5));//使用前5位作为设备地址01-99999
                // Address bytes 2 and 3, big-endian, must equal the padded five-digit prefix of
                // DeviceNum. For DeviceNum 1234567 that is 12345, so the bytes must be 0x30 0x39.
                if (tempDevice != (Buffer[2] << 8) + Buffer[3])
                {
                    return "Err:非请求终端的应答包！";
                }
                // The two bytes before the end flag must equal the sum of bytes 1 through TempLen
                // - 4, stored high byte first.
                int CheckSum1 = (Buffer[TempLen - 3] << 8) + Buffer[TempLen - 2];
                if (CheckSum(Buffer, 1, TempLen - 4) != CheckSum1)
                {
                    return "Err:校验和错误！";
                }
                
                string strBuffer = "";
                // The length byte holds only the low eight bits; the frame's overall length
                // supplies the rest. A 300-byte frame with length byte 36 gives 36 + 256 = 292 and
                // passes, because 292 + 8 = 300.
                int DataLen = Buffer[4];
                
                if (TempLen >= 520)
                {
                    DataLen = DataLen + 512;
                }
                else if (TempLen >= 264)
                {
                    DataLen = DataLen + 256;
                }
                // Eight framing bytes surround the counted part: start, control, two address
                // bytes, length, two checksum bytes and end.
                if (TempLen != DataLen + 8)
                {
                    return "Err:应答包长度与应答包中指示的包长度不相符！";
                }
               
                // Returns DataLen bytes starting at index 5, the position Encoder uses for the
                // code. They come back both as bytes and as uppercase hex with two digits each, so
                // 0x1C 0x05 gives "1C05".
                DataBuffer = new byte[DataLen];
                for (int i = 0; i < DataLen; i++)
                {
                    
                    DataBuffer[i] = Buffer[5 + i];
                    strBuffer = strBuffer + Buffer[5 + i].ToString("X").PadLeft(2, '0');

                }
                return strBuffer;
            }
            catch (System.Exception)
            {
                // Any exception, such as an out-of-range index on a malformed buffer, becomes this
                // message instead of propagating.
                return "Err:译码错误！";
            }

        }

        /// <summary>
        /// 将两位16进制数字串转换为Byte
        /// </summary>
        /// <param name="Str">16进制字符串（A-F）</param>
        /// <returns>Byte</returns>
        public byte String2Byte(string Str)
        {
            // Upper-casing lets "a" to "f" parse the same as "A" to "F".
            Str = Str.ToUpper();
            int RT = 0;

            // Reads the string as hexadecimal digits, with characters from 'A' on counting as 10
            // and up, so "1F" gives 31. The result must fit a byte, so only two digits fit before
            // Convert.ToByte throws.
            for (int i = 0; i < Str.Length; i++)
            {
                if (Convert.ToChar(Str.Substring(i, 1)) >= Convert.ToChar("A"))
                {
                    RT = (RT << 4) + Convert.ToChar(Str.Substring(i, 1)) - Convert.ToChar("A") + 10;

                }
                else
                {
                    RT = (RT << 4) + Convert.ToChar(Str.Substring(i, 1)) - Convert.ToChar("0");
                }
            }
            return Convert.ToByte(RT);
        }
        #region
        /// <summary>
        /// Produces packed BCD: the decimal digits of the value are read back as hex digits, so 59
        /// becomes 0x59 and 7 becomes 0x07. Only 0 to 99 fit; 100 would become 0x100, and
        /// Convert.ToByte throws.
        /// </summary>
        public byte String2Byte(Int32 Str)
        {
            string str10to16 = Str.ToString();
            int RT = 0;

            for (int i = 0; i < str10to16.Length; i++)
            {
                if (Convert.ToChar(str10to16.Substring(i, 1)) >= Convert.ToChar("A"))
                {
                    RT = (RT << 4) + Convert.ToChar(str10to16.Substring(i, 1)) - Convert.ToChar("A") + 10;

                }
                else
                {
                    RT = (RT << 4) + Convert.ToChar(str10to16.Substring(i, 1)) - Convert.ToChar("0");
                }
            }
            return Convert.ToByte(RT);
        }
        #endregion
        #region
        /// <summary>
        /// Turns an event code into text through one of two tables, chosen by whether
        /// NormalFunction.GetVersion() starts with the tested prefix. The code is padded to two
        /// digits first, so 5 is looked up as "05".
        /// </summary>
        public string ParseOperaCode(Int32 OperaCode)
        {
            NormalFunction nf = new NormalFunction();
            if (nf.GetVersion().StartsWith("78786"))
            {
                string OpRes = Convert.ToString(OperaCode).PadLeft(2, '0');
                // Each Replace swaps a matching two-digit substring for its text. A code missing
                // from the table, such as 20 here, comes back as its digits.
                OpRes = OpRes.Replace("01", "红外闭合");
                OpRes = OpRes.Replace("02", "红外断开");
                OpRes = OpRes.Replace("03", "防拆开");
                OpRes = OpRes.Replace("04", "防拆关");
                OpRes = OpRes.Replace("05", "上锁");
                OpRes = OpRes.Replace("06", "开锁");
                OpRes = OpRes.Replace("07", "闭锁进门按钮");
                OpRes = OpRes.Replace("08", "闭锁出门按钮");
                // Code 09 maps to an empty string in this table.
                OpRes = OpRes.Replace("09", "");
                OpRes = OpRes.Replace("10", "紧急按钮");
                OpRes = OpRes.Replace("11", "两人同时进仓");
                OpRes = OpRes.Replace("12", "两人解锁");
                OpRes = OpRes.Replace("13", "外部报警触发");
                OpRes = OpRes.Replace("14", "外部报警解除");
                OpRes = OpRes.Replace("15", "门锁异常-长时间未关门");
                OpRes = OpRes.Replace("16", "舱内有人倒地");
                OpRes = OpRes.Replace("17", "人员超时");
                OpRes = OpRes.Replace("18", "进门按钮");
                OpRes = OpRes.Replace("19", "出门按钮");
                return OpRes;
            }
            {
                // Reached only when the prefix test fails, since the branch above returns. Codes
                // 08 and 48 share text, as do 27 and 39, and 43 and 49.
                string OpRes = Convert.ToString(OperaCode).PadLeft(2, '0');
                OpRes = OpRes.Replace("00", "正常通过");
                OpRes = OpRes.Replace("01", "超级密码开门");
                OpRes = OpRes.Replace("03", "组合卡①");
                OpRes = OpRes.Replace("04", "组合卡②");
                OpRes = OpRes.Replace("05", "胁迫码开门");
                OpRes = OpRes.Replace("06", "卡过期");
                OpRes = OpRes.Replace("07", "读头被拆");
                OpRes = OpRes.Replace("08", "互锁错");
                OpRes = OpRes.Replace("09", "无此卡");
                OpRes = OpRes.Replace("10", "防反潜，无法开门");
                OpRes = OpRes.Replace("11", "卡无权");
                OpRes = OpRes.Replace("12", "门常闭");
                OpRes = OpRes.Replace("13", "密码错");
                OpRes = OpRes.Replace("14", "开门超时报警");
                OpRes = OpRes.Replace("15", "非法开门报警");
                OpRes = OpRes.Replace("16", "另一扇门未关");
                OpRes = OpRes.Replace("17", "另一扇门未锁");
                OpRes = OpRes.Replace("18", "出门按钮开门");
                OpRes = OpRes.Replace("24", "出门按钮互锁错");
                OpRes = OpRes.Replace("26", "出门按钮防反潜错");
                OpRes = OpRes.Replace("27", "等待确认");
                OpRes = OpRes.Replace("32", "紧急闭锁事件发生");
                OpRes = OpRes.Replace("33", "双开发生");
                OpRes = OpRes.Replace("34", "复位按钮发生");
                OpRes = OpRes.Replace("35", "紧急闭锁状态下刷卡");
                OpRes = OpRes.Replace("36", "双开状态下刷卡");
                OpRes = OpRes.Replace("37", "当前锁处于闭锁状态");
                OpRes = OpRes.Replace("38", "常开状态");
                OpRes = OpRes.Replace("39", "等待确认");
                OpRes = OpRes.Replace("40", "确认通过");
                OpRes = OpRes.Replace("41", "正常进门");
                OpRes = OpRes.Replace("42", "正常出门");
                OpRes = OpRes.Replace("43", "胁迫卡事件");
                OpRes = OpRes.Replace("44", "组合卡④");
                OpRes = OpRes.Replace("45", "组合卡⑤");
                OpRes = OpRes.Replace("46", "紧急闭锁无法开门");
                OpRes = OpRes.Replace("48", "互锁错");
                OpRes = OpRes.Replace("49", "胁迫卡事件");
                OpRes = OpRes.Replace("50", "确认模式打开");
                OpRes = OpRes.Replace("51", "确认模式关闭");
                OpRes = OpRes.Replace("52", "双开模式打开");
                OpRes = OpRes.Replace("53", "双开模式关闭");
                return OpRes;
            }
        }
        #endregion
        /// <summary>
        /// 解码应答包
        /// </summary>
        /// <param name="Buffer">传入数组</param>
        /// <param name="DataBuffer">返回数据字节</param>
        /// <returns></returns>
        public string Decoder(byte[] Buffer, ref byte[] DataBuffer)
        {
            try
            {
                //解码应答包，得到相应信息数据
                #region
                if (Buffer.Length == 0)
                {
                    return "Err:设备无应答！";
                }
                if (Buffer.Length < 7)
                {
                    return "Err:非Castle应答包！";
                }

                #endregion

                #region
                // Same in-place unescaping as the overload that takes DeviceNum.
                int TempLen = Buffer.Length;
                for (int i = 1; i < TempLen - 1; i++)
                {
                    if (Buffer[i] == 0xBE && Buffer[i + 1] == 0xBF)
                    {
                        Buffer[i] = 0xB7;
                        for (int x = i + 1; x < TempLen - 1; x++)
                        {
                            Buffer[x] = Buffer[x + 1];
                        }
                        TempLen--;

                    }
                    else if (Buffer[i] == 0xBE && Buffer[i + 1] == 0xBD)
                    {
                        for (int x = i + 1; x < TempLen - 1; x++)
                        {
                            Buffer[x] = Buffer[x + 1];
                        }
                        TempLen--;
                    }
                }
                #endregion

                #region
                if (Buffer[0] != 0xB7)
                {
                    return "Err:首标记错误！";
                }
                if (Buffer[TempLen - 1] != 0xB7)
                {
                    return "Err:结束符错误！";
                }
                #endregion
                // Only the flags and the checksum are checked here; the address and the length
                // byte are not compared with anything.
                int CheckSum1 = (Buffer[TempLen - 3] << 8) + Buffer[TempLen - 2];
                if (CheckSum(Buffer, 1, TempLen - 4) != CheckSum1)
                {
                    return "Err:校验和错误！";
                }
                string strBuffer = "";
            
                // Unlike the other overload, this returns the whole unescaped frame, flags and
                // checksum included, so a nine-byte frame gives 18 hex digits.
                DataBuffer = new byte[TempLen];
                for (int i = 0; i < TempLen; i++)
                {

                    DataBuffer[i] = Buffer[i];
                    strBuffer = strBuffer + Buffer[i].ToString("X").PadLeft(2, '0');

                }
                return strBuffer;
            }
            catch (System.Exception)
            {
                return "Err:译码错误！";
            }
        }
    }
}
