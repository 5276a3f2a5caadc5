/*
 * Encoder builds a request frame for a numbered device from a one-byte function code, an integer
 * argument Snr and optional raw bytes: a 0xB7 start mark, a source address, a two-byte destination
 * address, a length byte, the function code, a data field, a 16-bit checksum and a 0xB7 end mark,
 * with any inner 0xB7 or 0xBE escaped. The data field comes from the caller's bytes, from Snr
 * split into big-endian bytes, from the system clock in BCD, or from the first row of an ADODAL
 * query keyed by Snr. Decoder reverses the escaping and checks both marks and the checksum; one
 * overload also checks the address and declared length, and it returns the payload as hex text or
 * an "Err:" string. Both directions use CheckSum, so a frame built here passes the checks there.
 * ParseOperaCode turns numeric event codes into text labels from one of two tables, chosen by the
 * program version.
 */
using System;
using System.Text;
using System.Data;

  namespace gFunction
{
    /// <summary>
    /// The only instance state is the data-layer object, so each call builds or parses its frame
    /// from its own arguments.
    /// </summary>
    public class Trade
    {
        /// <summary>
        /// Used by Encoder alone, for codes 0x15, 0x95, 0x19 and 0x1F. Each of these reads only the
        /// first row of a query whose ID is Snr.
        /// </summary>
        private ADODAL.ADOFactory dal = new ADODAL.ADOFactory();

        /// <summary>
        /// Returns the escaped frame in a new array of exactly its length. The version string goes
        /// to NormalFunction.inTheHW32List, and when that accepts it, some codes get a different
        /// source address, length byte and data width. The two switches below must stay in step:
        /// the length byte chosen by the first must equal one plus the number of data bytes the
        /// second writes for the same code.
        /// </summary>
        public byte[] Encoder(int DeviceNum, byte Txcode, int Snr, byte[] DataBuff, string xInnerVersion)    //编码签名数据
        {
          
            // A null version throws NullReferenceException here, before any frame is built.
            if (xInnerVersion.Length == 0) xInnerVersion = "0"; 

            // The destination address is the first five decimal digits of DeviceNum, padded to
            // five as the Decoder does (1234 gives 1234). Example: 123456 gives 12345 =
            // 0x3039, sent as 0x30 0x39. dn must stay below 65536, because Convert.ToByte throws
            // above 255.
            int dn = System.Convert.ToInt32(DeviceNum.ToString().PadLeft(5, '0').Substring(0, 5));
            // Size is both the next write index and the frame length so far.
            int Size = 0;
            // Scratch buffer for the frame. The frame plus every escape byte added later must fit
            // in 1024 bytes, or an IndexOutOfRangeException is thrown.
            byte[] Result = new byte[1024];
            Result[Size++] = (byte)0xB7;            //首标记
            // Source address 1, which may become 0x11 just below.
            Result[Size++] = (byte)1;             //指令源地址
            Result[Size++] = System.Convert.ToByte(dn >> 8);    //目的地址高字节
            Result[Size++] = System.Convert.ToByte(dn % 0x100);    //目的地址低字节

            //确定指令包中包长度

            if (NormalFunction.inTheHW32List(xInnerVersion))
            {
               // For these codes, when the version is on the HW32 list, the source address already
               // written at index 1 is replaced with 0x11. All other codes keep 1.
               byte[] ByteArray = { (byte)0x10, (byte)0x11, (byte)0x33, (byte)0x3B, (byte)0xC0, (byte)0xC1, (byte)0xD1, (byte)0x31, (byte)0x32, (byte)0xD0 };
                for(int i=0;i<ByteArray.Length;i++)
                {
                    if(Txcode.Equals(ByteArray[i]))
                    {
                        Result[1] = (byte)0x11;
                        break;
                    }
                }
                
            }

            // The length byte counts the function code plus the data field, and Decoder reads it
            // back at offset 4. Example: 0x26 sends Snr as two bytes, so its length byte is 3.
            switch (Txcode) 
            {
                case 0x10:
                case 0x11:
                    // The HW32 layout carries 32 data bytes (0x21), the other 16 (0x11). The data
                    // switch copies all of DataBuff, so it should hold exactly that many.
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                        Result[Size++] = (byte)0x21;
                    else
                        Result[Size++] = (byte)0x11;
                    break;
                case 0x01:
                case 0x05:
                case 0x08:
                    // The modulo keeps the value in byte range, so 255 data bytes give 0. A null
                    // DataBuff throws NullReferenceException here.
                    Result[Size++] = System.Convert.ToByte((DataBuff.Length + 1) % 256);
                    break;
                case 0x15:
                    // Fixed at 33: the function code plus the 32-byte time-table field built
                    // below.
                    Result[Size++] = (byte)0x21;
                    break;
                case 0x95:
                    // 130 = the function code, one count byte and 8×4 periods of four bytes each.
                    Result[Size++] = (byte)0x82;
                    break;
                // These codes carry no data field. The data switch sends them to its default
                // branch, which still appends a non-null DataBuff, so callers pass null or an
                // empty array to keep the length byte at 1.
                case 0x00:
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
                case 0xF0:
                case 0xF2:
                    Result[Size++] = (byte)0x01;    //从上下文确定包长度
                    break;
                // One data byte. Most of these codes send the low byte of Snr, while 0x23 sends
                // Snr/5.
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
                case 0x54:
                case 0x55:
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
                    Result[Size++] = (byte)0x02;    //从上下文确定包长度
                    break;
                // Two data bytes: Snr as a 16-bit big-endian value, scaled for 0x22 and 0x2D.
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
                    Result[Size++] = (byte)0x03;    //从上下文确定包长度
                    break;
                case 0x32:
                case 0xC0:
                case 0xC1:
                    // On the HW32 list Snr goes out as three bytes (length 4), otherwise as two
                    // (length 3).
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                        Result[Size++] = (byte)0x04;
                    else
                        Result[Size++] = (byte)0x03;
                    break;
                case 0x33:
                    Result[Size++] = (byte)0x04;
                    break;
                // 0x19 sends four holiday bytes, while 0x24 and 0x25 send Snr as four bytes.
                case 0x19:
                case 0x24:
                case 0x25:
                    Result[Size++] = (byte)0x05;
                    break;
                // Six data bytes from the door row: door number, four BCD digit pairs and a
                // weekend flag.
                case 0x1F:
                    Result[Size++] = (byte)0x07;
                    break;
                // Seven clock bytes: year, month, day, weekday, hour, minute and second.
                case 0x1C:
                    Result[Size++] = (byte)0x08;
                    break;
                // 16 data bytes. 0xEA copies DataBuff in the data switch, and 0x61 gets it through
                // the default branch.
                case 0x61:
                case 0xEA:
                    Result[Size++] = (byte)0x11;
                    break;
                case 0xD0:				//读动作记录
                    // On the HW32 list Snr goes out as four bytes, otherwise as three.
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                    {
                        Result[Size++] = (byte)0x05;
                    }
                    else
                    {
                        Result[Size++] = (byte)0x04;    //从上下文确定包长度
                    }
                    break;
                case 0xD1:
                    // The cast after the modulo truncates the same way as the 0x01 group, so 255
                    // data bytes give a length byte of 0.
                    Result[Size++] = (byte)(((DataBuff.Length + 1) % 256));
                    break;
                case 0xEC:
                case 0xED:
                case 0xEE:
                case 0xEF:
                // Any other code takes its length from DataBuff. Convert.ToByte throws
                // OverflowException once DataBuff has 255 or more bytes, and a null DataBuff gives
                // 1, the function code alone.
                default:
                    if (DataBuff != null)
                        Result[Size++] = System.Convert.ToByte(DataBuff.Length + 1);
                    else
                        Result[Size++] = (byte)(1);

                    break;
            }

            // The function code sits at offset 5, right after the length byte. Decoder copies from
            // that offset.
            Result[Size++] = Txcode;    //指令包功能码

          
            // Replaced by the query result in the database cases and disposed there. Other codes
            // leave this empty set unused.
            DataSet TempDS  = new DataSet();

            // Writes exactly as many bytes as the length byte above promised, less one for the
            // function code.
            switch (Txcode)     //按照命令类型填写数据域
            {
                case 0x01:
                case 0x05:
                case 0x08:
                case 0x10:
                case 0x11:
                case 0xD1:
                case 0xEA:
                    // Copies the caller's bytes unchanged. DataBuff must not be null for these
                    // codes, or the loop throws.
                    for (int i = 0; i < DataBuff.Length; i++)
                        Result[Size++] = DataBuff[i];
                    break;
                case 0x15:
                    // Snr is concatenated into the SQL text as the row ID. With no matching row
                    // the data field that the length byte counts is sent as zeros.
                    TempDS = dal.GetDataSet("Select * from sTimeArea Where ID = " + Snr);
                    if (TempDS.Tables[0].Rows.Count > 0)
                    {
                        DataRow dr = TempDS.Tables[0].Rows[0];
                        // Convert.ToByte throws if TimeNum is above 255 or negative.
                        Result[Size++] = System.Convert.ToByte (dr["TimeNum"]);          //有效时间表个数
                        int HolidayAndWeek = System.Convert.ToInt32(dr["Holiday"]);     //是否允许在节假日刷卡
                        // Shifts in Week7 down to Week1 after the holiday flag, so Holiday ends up
                        // in bit 7 and Week1 in bit 0, as long as each column holds 0 or 1.
                        // Example: Holiday 1, Week1 to Week5 1, Week6 and Week7 0 runs 1, 2, 4, 9,
                        // 19, 39, 79, 159, which is 0x9F.
                        for (int j = 7; j > 0; j--)
                        {
                            HolidayAndWeek = (HolidayAndWeek << 1) + System.Convert.ToInt32(dr["Week" + j]);
                        }
                        Result[Size++] = System.Convert.ToByte(HolidayAndWeek);  //周标资与节日标志
                        // The two reserved bytes stay 0 because Result was freshly allocated.
                        Size++;                                                         //保留备用
                        Size++;                                                         //保留备用

                        // Seven periods of four BCD bytes fill 28 bytes. Whether the loop ends
                        // early or not, the field is 1 + 1 + 2 + 28 = 32 bytes, matching the
                        // length byte 0x21.
                        for (int j = 0; j < 7; j++)     //时段设置
                        {
                            //如果指定时段的起止时间均为00:00则跳出循环
                            if ((System.Convert.ToDateTime(dr["sTime" + (j + 1)]).ToString("HH:mm").Equals("00:00"))
                                && (System.Convert.ToDateTime(dr["eTime" + (j + 1)]).ToString("HH:mm").Equals("00:00")))
                            {
                                // Example: if the first all-zero period is at j = 2, periods 1 and
                                // 2 (8 bytes) are already written and 28 - 8 = 20 zero bytes are
                                // skipped. Periods after it are not read even if they are set.
                                Size += 28 - (j * 4);   //跳过本条记录内尚未设置的部分
                                break;
                            }
                            else
                            {
                                // String2Byte(int) turns a decimal value into BCD, so a start of
                                // 08:30 goes out as 0x08 0x30.
                                Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["sTime" + (j + 1)]).Hour); //写第(j+1)段开始时间
                                Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["sTime" + (j + 1)]).Minute);
                                Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["eTime" + (j + 1)]).Hour); //写第(j+1)段结束时间
                                Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["eTime" + (j + 1)]).Minute);
                            }
                        }
                    }
                    else
                        Size += 32;
                    TempDS.Dispose();
                    break;
                case 0x95:
                    // Same pattern as 0x15 on the expanded table. A missing row leaves the
                    // 129-byte field as zeros.
                    TempDS = dal.GetDataSet("Select * from sTimeAreaExpand Where ID = " + Snr);
                    if (TempDS.Tables[0].Rows.Count > 0)
                    {
                        DataRow dr = TempDS.Tables[0].Rows[0];
                        Result[Size++] = System.Convert.ToByte (dr["TimeNum"]);          //有效时间表个数
                        // Reads columns TimeArea11 through TimeArea84, with i = 1..8 and j = 1..4.
                        // Each must read as "HH:MM-HH:MM".
                        for (int i = 1; i < 9; i++)
                        {
                            for (int j = 1; j < 5; j++)
                            {
                                // Parsing the decimal digits in base 16 yields BCD directly, so
                                // "08:30-17:45" gives 0x08 0x30 0x17 0x45. A value without "-" or
                                // ":" makes an index into the Split result throw
                                // IndexOutOfRangeException.
                                Result[Size++] = System.Convert.ToByte(dr["TimeArea" + i + j].ToString().Split('-')[0].Split(':')[0],16);     //时
                                Result[Size++] = System.Convert.ToByte(dr["TimeArea" + i + j].ToString().Split('-')[0].Split(':')[1],16);     //分
                                Result[Size++] = System.Convert.ToByte(dr["TimeArea" + i + j].ToString().Split('-')[1].Split(':')[0],16);     //时
                                Result[Size++] = System.Convert.ToByte(dr["TimeArea" + i + j].ToString().Split('-')[1].Split(':')[1],16);     //分
                            }  
                        }

                    }
                    else
                        Size += 129;
                    TempDS.Dispose();
                    break;
                case 0x19:
                    TempDS = dal.GetDataSet("Select * from sHoliday Where ID = " + Snr);
                    if (TempDS.Tables[0].Rows.Count > 0)
                    {
                        DataRow dr = TempDS.Tables[0].Rows[0];
                        // Month and day of each date go out as BCD, so month 11 becomes 0x11. A
                        // missing row leaves four zero bytes.
                        Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["StartDate"]).Month);         //节假日开始月
                        Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["StartDate"]).Day);           //节假日开始日
                        Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["EndDate"]).Month);           //节假日结束月
                        Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["EndDate"]).Day);             //节假日结束日
                    }
                    else
                        Size += 4;
                    TempDS.Dispose();
                    break;
                case 0x1C:
                    System.DateTime now = System.DateTime.Now;  // one reading, so the fields agree
                    // Two-digit year in BCD.
                    Result[Size++] = String2Byte(now.Year % 100);           //年
                    Result[Size++] = String2Byte(now.Month);                //月
                    Result[Size++] = String2Byte(now.Day);                  //日
                    // DayOfWeek numbers Sunday 0 and Monday through Saturday 1 to 6. Sunday is
                    // sent as 7 so the week runs 1 to 7, and Saturday stays 6.
                    if (now.DayOfWeek == System.DayOfWeek.Sunday) //周
                        Result[Size++] = (byte)7;
                    else
                        Result[Size++] = System.Convert.ToByte (now.DayOfWeek);
                    Result[Size++] = String2Byte(now.Hour);                 //时
                    Result[Size++] = String2Byte(now.Minute);                 //分
                    Result[Size++] = String2Byte(now.Second);                 //秒
                    break;
                case 0x1F:
                    TempDS = dal.GetDataSet("Select * from mDoorOftenStatus Where ID = " + Snr);
                    if (TempDS.Tables[0].Rows.Count > 0)
                    {
                        DataRow dr = TempDS.Tables[0].Rows[0];
                        Result[Size++] = System.Convert.ToByte (dr["DoorNumCmb"]);    //常开时门编号
                        // OftenTime is an eight-digit integer split into four two-digit groups,
                        // each sent as BCD: 12345678 gives 0x12 0x34 0x56 0x78.
                        Result[Size++] = String2Byte(System.Convert.ToInt32(dr["OftenTime"]) / 10000 / 100);     //年高两位
                        Result[Size++] = String2Byte(System.Convert.ToInt32(dr["OftenTime"]) / 10000 % 100);     //年低两位
                        Result[Size++] = String2Byte((System.Convert.ToInt32(dr["OftenTime"]) % 10000) / 100);   //月
                        Result[Size++] = String2Byte((System.Convert.ToInt32(dr["OftenTime"]) % 10000) % 100);   //日
                        Result[Size++] = System.Convert.ToByte (dr["WeekHoliday"]);   //常开时周六日标志
                    }
                    else
                        Size += 6;
                    TempDS.Dispose();
                    break;
                case 0x22:
                    // High byte of Snr, then the low byte times 5 over 10 in integer division.
                    // Example: Snr 0x0214 gives 0x02, then 20*5/10 = 10, which is 0x0A.
                    Result[Size++] = System.Convert.ToByte(Snr >> 8);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100 * 5 / 10);
                    break;
                case 0x23:
                    // Snr divided by 5, low byte only. Example: Snr 100 gives 20 = 0x14, and Snr
                    // 1300 gives 260 % 256 = 4.
                    Result[Size++] = System.Convert.ToByte(Snr / 5 % 0x100);
                    break;
                case 0x24:
                case 0x25:
                    // Big-endian 32-bit Snr. A negative Snr makes the shifted values negative, and
                    // Convert.ToByte throws.
                    Result[Size++] = System.Convert.ToByte(Snr >> 0x18);
                    Result[Size++] = System.Convert.ToByte((Snr >> 0x10) % 0x100);
                    Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
                case 0x26:
                case 0x27:
                case 0x28:
                case 0x2B:
                case 0x2E:
                case 0xE8:
                    // Big-endian 16-bit Snr. The high byte is not masked, so Snr must be 0 to
                    // 65535.
                    Result[Size++] = System.Convert.ToByte(Snr >> 8);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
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
                case 0x54:
                case 0x55:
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
                    // Low byte of Snr only, so higher bits are dropped: 300 sends 44.
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
                case 0x2D:
                    Result[Size++] = System.Convert.ToByte(Snr >> 8);
                    // The low byte times 10 must stay at or below 255, so it can be 0 to 25.
                    // Example: 0x0103 sends 0x01, then 30.
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100 * 10);
                    break;
                case 0xC3:
                case 0xE0:
                case 0xE1:
                case 0xE2:
                    Result[Size++] = System.Convert.ToByte(Snr >> 8);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
                case 0x32:
                case 0xC0:
                case 0xC1:
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                    {
                        // Three big-endian bytes from the low 24 bits: 0x012345 gives 01 23 45.
                        Result[Size++] = System.Convert.ToByte((Snr >> 8 >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    }
                    else
                    {
                        Result[Size++] = System.Convert.ToByte(Snr >> 8);
                        Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    }
                    break;
                case 0xD0:
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                    {
                        // Four big-endian bytes on the HW32 list, three otherwise, matching the
                        // length byte set above.
                        Result[Size++] = System.Convert.ToByte(Snr >> 0x18);
                        Result[Size++] = System.Convert.ToByte((Snr >> 0x10) % 0x100);
                        Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    }
                    else
                    {
                        Result[Size++] = System.Convert.ToByte((Snr >> 8 >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    }
                    break;
                case 0x33:
                    Result[Size++] = System.Convert.ToByte((Snr >> 8 >> 8) % 0x100);
                    Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
                default:
                    // Appends DataBuff when given. Codes that got a fixed length byte in the first
                    // switch but no case here still take these bytes, so both sides must agree.
                    if (DataBuff != null)
                    {
                        for (int i = 0; i < DataBuff.Length; i++)
                            Result[Size++] = DataBuff[i];
                    }
                    break;
            }
            //计算校验和
            int Check = CheckSum(Result, 1, Size - 1);

            //校验和
            Result[Size++] = System.Convert.ToByte((Check >> 8) % 0x100);
            // The checksum covers the source address through the last data byte and leaves out the
            // start mark. It is written high byte first, and this is the low byte.
            Result[Size++] = System.Convert.ToByte(Check % 0x100);
            //包尾
            Result[Size++] = 0xB7;
            //转义
            for (int i = 1; i < Size - 1; i++)//略过首尾标记
            {
                // Escaping runs after the checksum, so the checksum is over unescaped bytes, which
                // is what Decoder checks after undoing this. 0xB7 becomes BE BF and 0xBE becomes
                // BE BD. Each insertion shifts the tail, end mark included, one place right and
                // grows Size, so the end mark stays last and the loop bound follows it. Example:
                // checksum bytes 01 B7 go out as 01 BE BF.
                if (Result[i] == 0xB7)
                {
                    Result[i] = 0xBE;   //变换为BE BF
                    for (int j = Size; j > i; j--)
                        Result[j] = Result[j - 1];
                    // The byte inserted at i+1 is BF or BD, so the next pass moves over it without
                    // escaping it again.
                    Result[i + 1] = 0xBF;
                    Size++;
                }
                else if (Result[i] == 0xBE)
                {
                    for (int j = Size; j > i; j--)
                        Result[j] = Result[j - 1];
                    Result[i + 1] = 0xBD;
                    Size++;
                }
            }

            // Copies exactly Size bytes, so callers get no trailing scratch space.
            byte[] TempResult = new byte[Size];
            for (int i = 0; i < Size; i++) TempResult[i] = Result[i];
            //返回请求帧
            return TempResult;
            
        }

        /// <summary>
        /// Same frame layout without a version argument; an empty version string is passed to
        /// inTheHW32List instead. It differs in that 0x00, 0x54, 0x55 and 0xF0 are absent from its
        /// fixed lists and so take the default length and data rules. It also sends DataBuff as
        /// given for 0x1F, and scales 0x22 by 5 alone.
        /// </summary>
        public byte[] Encoder(int DeviceNum, byte Txcode, int Snr, byte[] DataBuff)    //编码签名数据
        {
            string xInnerVersion = "";

            int dn = System.Convert.ToInt32(DeviceNum.ToString().PadLeft(5, '0').Substring(0, 5));
            int Size = 0;
            // Same 1024-byte scratch limit as the version-aware overload, escape bytes included.
            byte[] Result = new byte[1024];
            Result[Size++] = (byte)0xB7;            //首标记
            Result[Size++] = (byte)1;             //指令源地址
            Result[Size++] = System.Convert.ToByte(dn >> 8);    //目的地址高字节
            Result[Size++] = System.Convert.ToByte(dn % 0x100);    //目的地址低字节

            //确定指令包中包长度

            if (NormalFunction.inTheHW32List(xInnerVersion))
            {
                byte[] ByteArray = { (byte)0x10, (byte)0x11, (byte)0x33, (byte)0x3B, (byte)0xC0, (byte)0xC1, (byte)0xD1, (byte)0x31, (byte)0x32, (byte)0xD0 };
                for (int i = 0; i < ByteArray.Length; i++)
                {
                    if (Txcode.Equals(ByteArray[i]))
                    {
                        Result[1] = (byte)0x11;
                        break;
                    }
                }

            }

            switch (Txcode)
            {
                case 0x10:
                case 0x11:
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                        Result[Size++] = (byte)0x21;
                    else
                        Result[Size++] = (byte)0x11;
                    break;
                case 0x01:
                case 0x05:
                case 0x08:
                    Result[Size++] = System.Convert.ToByte((DataBuff.Length + 1) % 256);
                    break;
                case 0x15:
                    Result[Size++] = (byte)0x21;
                    break;
                case 0x95:
                    Result[Size++] = (byte)0x82;
                    break;
                // 0x00 is not listed here, so it falls to default and takes its length from
                // DataBuff.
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
                    Result[Size++] = (byte)0x01;    //从上下文确定包长度
                    break;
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
                // 0x54 and 0x55 are missing from this list and from the single-byte data list, so
                // they follow the default DataBuff rules.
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
                    Result[Size++] = (byte)0x02;    //从上下文确定包长度
                    break;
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
                    Result[Size++] = (byte)0x03;    //从上下文确定包长度
                    break;
                case 0x32:
                case 0xC0:
                case 0xC1:
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                        Result[Size++] = (byte)0x04;
                    else
                        Result[Size++] = (byte)0x03;
                    break;
                case 0x33:
                    Result[Size++] = (byte)0x04;
                    break;
                case 0x19:
                case 0x24:
                case 0x25:
                    Result[Size++] = (byte)0x05;
                    break;
                case 0x1F:
                    Result[Size++] = (byte)0x07;
                    break;
                case 0x1C:
                    Result[Size++] = (byte)0x08;
                    break;
                case 0x61:
                case 0xEA:
                    Result[Size++] = (byte)0x11;
                    break;
                case 0xD0:				//读动作记录
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                    {
                        Result[Size++] = (byte)0x05;
                    }
                    else
                    {
                        Result[Size++] = (byte)0x04;    //从上下文确定包长度
                    }
                    break;
                case 0xD1:
                    Result[Size++] = (byte)(((DataBuff.Length + 1) % 256));
                    break;
                case 0xEC:
                case 0xED:
                case 0xEE:
                case 0xEF:
                // 0xF0 takes its length from DataBuff here, where the other overload fixes it at
                // 1.
                case 0xF0:
                default:
                    if (DataBuff != null)
                        Result[Size++] = System.Convert.ToByte(DataBuff.Length + 1);
                    else
                        Result[Size++] = (byte)(1);

                    break;
            }

            Result[Size++] = Txcode;    //指令包功能码
            DataSet TempDS = new DataSet();

            switch (Txcode)     //按照命令类型填写数据域
            {
                case 0x01:
                case 0x05:
                case 0x08:
                case 0x10:
                case 0x11:
                case 0xD1:
                case 0xEA:
                    for (int i = 0; i < DataBuff.Length; i++)
                        Result[Size++] = DataBuff[i];
                    break;
                case 0x15:
                    TempDS = dal.GetDataSet("Select * from sTimeArea Where ID = " + Snr);
                    if (TempDS.Tables[0].Rows.Count > 0)
                    {
                        DataRow dr = TempDS.Tables[0].Rows[0];
                        Result[Size++] = System.Convert.ToByte(dr["TimeNum"]);          //有效时间表个数
                        int HolidayAndWeek = System.Convert.ToInt32(dr["Holiday"]);     //是否允许在节假日刷卡
                        for (int j = 7; j > 0; j--)
                        {
                            HolidayAndWeek = (HolidayAndWeek << 1) + System.Convert.ToInt32(dr["Week" + j]);
                        }
                        Result[Size++] = System.Convert.ToByte(HolidayAndWeek);  //周标资与节日标志
                        Size++;                                                         //保留备用
                        Size++;                                                         //保留备用

                        for (int j = 0; j < 7; j++)     //时段设置
                        {
                            //如果指定时段的起止时间均为00:00则跳出循环
                            if ((System.Convert.ToDateTime(dr["sTime" + (j + 1)]).ToString("HH:mm").Equals("00:00"))
                                && (System.Convert.ToDateTime(dr["eTime" + (j + 1)]).ToString("HH:mm").Equals("00:00")))
                            {
                                Size += 28 - (j * 4);   //跳过本条记录内尚未设置的部分
                                break;
                            }
                            else
                            {
                                Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["sTime" + (j + 1)]).Hour); //写第(j+1)段开始时间
                                Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["sTime" + (j + 1)]).Minute);
                                Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["eTime" + (j + 1)]).Hour); //写第(j+1)段结束时间
                                Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["eTime" + (j + 1)]).Minute);
                            }
                        }
                    }
                    else
                        Size += 32;
                    TempDS.Dispose();
                    break;
                case 0x95:
                    TempDS = dal.GetDataSet("Select * from sTimeAreaExpand Where ID = " + Snr);
                    if (TempDS.Tables[0].Rows.Count > 0)
                    {
                        DataRow dr = TempDS.Tables[0].Rows[0];
                        Result[Size++] = System.Convert.ToByte(dr["TimeNum"]);          //有效时间表个数
                        for (int i = 1; i < 9; i++)
                        {
                            for (int j = 1; j < 5; j++)
                            {
                                Result[Size++] = System.Convert.ToByte(dr["TimeArea" + i + j].ToString().Split('-')[0].Split(':')[0], 16);     //时
                                Result[Size++] = System.Convert.ToByte(dr["TimeArea" + i + j].ToString().Split('-')[0].Split(':')[1], 16);     //分
                                Result[Size++] = System.Convert.ToByte(dr["TimeArea" + i + j].ToString().Split('-')[1].Split(':')[0], 16);     //时
                                Result[Size++] = System.Convert.ToByte(dr["TimeArea" + i + j].ToString().Split('-')[1].Split(':')[1], 16);     //分
                            }
                        }

                    }
                    else
                        Size += 129;
                    TempDS.Dispose();
                    break;
                case 0x19:
                    TempDS = dal.GetDataSet("Select * from sHoliday Where ID = " + Snr);
                    if (TempDS.Tables[0].Rows.Count > 0)
                    {
                        DataRow dr = TempDS.Tables[0].Rows[0];
                        Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["StartDate"]).Month);         //节假日开始月
                        Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["StartDate"]).Day);           //节假日开始日
                        Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["EndDate"]).Month);           //节假日结束月
                        Result[Size++] = String2Byte(System.Convert.ToDateTime(dr["EndDate"]).Day);             //节假日结束日
                    }
                    else
                        Size += 4;
                    TempDS.Dispose();
                    break;
                case 0x1C:
                    System.DateTime now = System.DateTime.Now;  // one reading, so the fields agree
                    Result[Size++] = String2Byte(now.Year % 100);           //年
                    Result[Size++] = String2Byte(now.Month);                //月
                    Result[Size++] = String2Byte(now.Day);                  //日
                    if (now.DayOfWeek == System.DayOfWeek.Sunday) //周
                        Result[Size++] = (byte)7;
                    else
                        Result[Size++] = System.Convert.ToByte(now.DayOfWeek);
                    Result[Size++] = String2Byte(now.Hour);                 //时
                    Result[Size++] = String2Byte(now.Minute);                 //分
                    Result[Size++] = String2Byte(now.Second);                 //秒
                    break;
                case 0x1F:
                    // When DataBuff is given, its bytes replace the database row, but the length
                    // byte stays 7, so it should hold six bytes.
                    if (DataBuff != null)
                    {
                        for (int i = 0; i < DataBuff.Length; i++) Result[Size++] = DataBuff[i];
                    }
                    else
                    {
                        TempDS = dal.GetDataSet("Select * from mDoorOftenStatus Where ID = " + Snr);
                        if (TempDS.Tables[0].Rows.Count > 0)
                        {
                            DataRow dr = TempDS.Tables[0].Rows[0];
                            Result[Size++] = System.Convert.ToByte(dr["DoorNumCmb"]);    //常开时门编号
                            Result[Size++] = String2Byte(System.Convert.ToInt32(dr["OftenTime"]) / 10000 / 100);     //年高两位
                            Result[Size++] = String2Byte(System.Convert.ToInt32(dr["OftenTime"]) / 10000 % 100);     //年低两位
                            Result[Size++] = String2Byte((System.Convert.ToInt32(dr["OftenTime"]) % 10000) / 100);   //月
                            Result[Size++] = String2Byte((System.Convert.ToInt32(dr["OftenTime"]) % 10000) % 100);   //日
                            Result[Size++] = System.Convert.ToByte(dr["WeekHoliday"]);   //常开时周六日标志
                        }
                        else
                            Size += 6;
                        TempDS.Dispose();
                    }
                    break;
                case 0x22:
                    Result[Size++] = System.Convert.ToByte(Snr >> 8);
                    // Low byte times 5 with no division. Snr 0x0214 gives 0x02, then 100 = 0x64,
                    // and a low byte above 51 overflows Convert.ToByte.
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100 * 5);
                    break;
                case 0x23:
                    Result[Size++] = System.Convert.ToByte(Snr / 5 % 0x100);
                    break;
                case 0x24:
                case 0x25:
                    Result[Size++] = System.Convert.ToByte(Snr >> 0x18);
                    Result[Size++] = System.Convert.ToByte((Snr >> 0x10) % 0x100);
                    Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
                case 0x26:
                case 0x27:
                case 0x28:
                case 0x2B:
                case 0x2E:
                case 0xE8:
                    Result[Size++] = System.Convert.ToByte(Snr >> 8);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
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
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
                case 0x2D:
                    Result[Size++] = System.Convert.ToByte(Snr >> 8);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100 * 10);
                    break;
                case 0xC3:
                case 0xE0:
                case 0xE1:
                case 0xE2:
                    Result[Size++] = System.Convert.ToByte(Snr >> 8);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
                case 0x32:
                case 0xC0:
                case 0xC1:
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                    {
                        Result[Size++] = System.Convert.ToByte((Snr >> 8 >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    }
                    else
                    {
                        Result[Size++] = System.Convert.ToByte(Snr >> 8);
                        Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    }
                    break;
                case 0xD0:
                    if (NormalFunction.inTheHW32List(xInnerVersion))
                    {
                        Result[Size++] = System.Convert.ToByte(Snr >> 0x18);
                        Result[Size++] = System.Convert.ToByte((Snr >> 0x10) % 0x100);
                        Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    }
                    else
                    {
                        Result[Size++] = System.Convert.ToByte((Snr >> 8 >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                        Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    }
                    break;
                case 0x33:
                    Result[Size++] = System.Convert.ToByte((Snr >> 8 >> 8) % 0x100);
                    Result[Size++] = System.Convert.ToByte((Snr >> 8) % 0x100);
                    Result[Size++] = System.Convert.ToByte(Snr % 0x100);
                    break;
                default:
                    if (DataBuff != null)
                    {
                        for (int i = 0; i < DataBuff.Length; i++)
                            Result[Size++] = DataBuff[i];
                    }
                    break;
            }
            //计算校验和
            int Check = CheckSum(Result, 1, Size - 1);

            //校验和
            Result[Size++] = System.Convert.ToByte((Check >> 8) % 0x100);
            Result[Size++] = System.Convert.ToByte(Check % 0x100);
            //包尾
            Result[Size++] = 0xB7;
            //转义
            for (int i = 1; i < Size - 1; i++)//略过首尾标记
            {
                // Same escaping as in the version-aware overload: B7 becomes BE BF and BE becomes
                // BE BD.
                if (Result[i] == 0xB7)
                {
                    Result[i] = 0xBE;   //变换为BE BF
                    for (int j = Size; j > i; j--)
                        Result[j] = Result[j - 1];
                    Result[i + 1] = 0xBF;
                    Size++;
                }
                else if (Result[i] == 0xBE)
                {
                    for (int j = Size; j > i; j--)
                        Result[j] = Result[j - 1];
                    Result[i + 1] = 0xBD;
                    Size++;
                }
            }

            byte[] TempResult = new byte[Size];
            for (int i = 0; i < Size; i++) TempResult[i] = Result[i];
            //返回请求帧
            return TempResult;

        }

        /// <summary>
        /// Sums Buffer[StartP] through Buffer[EndP], both ends included, and keeps the low 16 bits,
        /// the width of a frame's checksum field. Example: bytes 01 30 39 02 29 05 sum to 0x9A.
        /// </summary>
        public int CheckSum(byte[] Buffer,int StartP,int EndP)      //计算校验码
        {
            
            int CheckNum = 0;
            for ( int i=StartP;i<=EndP;i++)
                    CheckNum += System.Convert.ToInt32(Buffer[i]);
            // The result fits 16 bits. Encoder splits it into two bytes, and Decoder compares it
            // with the two bytes before the end mark.
            return CheckNum % 0x10000;
        }

        /// <summary>
        /// Returns the payload as uppercase hex, two digits per byte, and fills DataBuffer with the
        /// same bytes. A failed check returns an "Err:" string before DataBuffer is assigned.
        /// </summary>
        public string Decoder(byte[] Buffer,int DeviceNum ,ref byte[] DataBuffer)      //对控制器应答包进行解码
        {
            // Any exception, for example from a null Buffer, becomes the decode-error string in
            // the catch below.
            try
            {
                if (Buffer.Length==0) return "Err:设备无应答！";
                if (Buffer.Length<7 ) return "Err:非Castle应答包！";
                int BufferSize = Buffer.Length;
                //转义
                for (int i = 1; i < BufferSize-1; i++)//略过首尾标记
                {
                    // Unescaping works in place on the caller's array and keeps the real length in
                    // BufferSize. BE BF collapses to B7 and BE BD to BE by shifting the rest left
                    // one place. Bytes past BufferSize are left stale and ignored.
                    if (Buffer[i] == 0xBE && Buffer[i+1]==0xBF)	//变换为B7
                    {
                        Buffer[i] = 0xB7;
                        for (int j = i + 1; j <BufferSize - 1; j++)
                            Buffer[j] = Buffer[j + 1];
                        BufferSize--;
                    }
                    else if (Buffer[i] == 0xBE && Buffer[i + 1] == 0xBD)
                    {
                        for (int j = i + 1; j < BufferSize - 1; j++)
                            Buffer[j] = Buffer[j + 1];
                        BufferSize--;
                    }
                }

                //检查是否是Castle通信协议
                if (Buffer[0] != 0xB7) return "Err:首标记错误！";                           //检查首标记
                // The end mark is checked at the unescaped length, not at Buffer.Length.
                if (Buffer[BufferSize - 1] != 0xB7) return "Err:结束符错误！";              //检查尾标记

                // The reply address must equal the first five digits of DeviceNum, padded as in
                // Encoder.
                int DeviceNumInPackage = (Buffer[2] << 8) + Buffer[3];              //计算包内的终端地址

                //检查是否是请求终端应答
                if (System.Convert.ToInt32(DeviceNum.ToString().PadLeft(5, '0').Substring(0, 5)) != DeviceNumInPackage) return "Err:非请求终端的应答包！";     
                //检查校验和
                int CheckValue = ((Buffer[BufferSize - 3] << 8) + Buffer[BufferSize - 2]);
                // The checksum runs over bytes 1 to BufferSize-4, from the source address to the
                // last data byte, the same span Encoder sums.
                if (CheckValue != CheckSum(Buffer, 1, BufferSize - 4)) return "Err:校验和错误！";

                //返回读取结果
                string Result="";
                // Buffer[4] holds only the low eight bits of the declared length, and the frame
                // size supplies the rest. Example: a 300-byte frame with Buffer[4] = 36 is at
                // least 264, so Index is 292, and 292 + 8 = 300 passes. The 8 counts the start
                // mark, source, two address bytes, length byte, two checksum bytes and end mark.
                int Index = Buffer[4]; //当前长度
                if (BufferSize >= (512 + 8))
                    Index += 512;
                else if (BufferSize >= (256 + 8))
                    Index += 256;
                if (BufferSize != Index + 8) return "Err:应答包长度与应答包中指示的包长度不相符！";       //应答包长度检查
                // Index bytes starting at offset 5, so the function code is the first byte of
                // DataBuffer.
                DataBuffer = new byte[Index];
                  
                for (int i = 0; i < Index; i++)
                {
                    DataBuffer[i] = Buffer[i+5];
                    // Two hex digits per byte, so 0x0A gives "0A".
                    Result += Buffer[i+5].ToString("X").PadLeft(2, '0');
                }



                return Result;
            }
            catch (Exception )
            {
                return "Err:译码错误！";
            }
        }

        /// <summary>
        /// Reads Str as hex digits after upper-casing: "3a" gives 0x3A. Any character at or above
        /// 'A' is treated as a letter digit. A value above 0xFF makes Convert.ToByte throw
        /// OverflowException.
        /// </summary>
        public byte String2Byte(string Str)
        {
            Str =Str.ToUpper();
            int Result = 0;
            for ( int i=0; i<Str.Length ;i++ )
                if (System.Convert.ToChar( Str.Substring (i,1))>=System.Convert.ToChar ("A"))
                    Result = (Result << 4) + System.Convert.ToChar(Str.Substring(i, 1)) - System.Convert.ToChar("A") + 10;
                else
                    Result = (Result << 4) + System.Convert.ToChar(Str.Substring(i, 1)) - System.Convert.ToChar("0");
            return System.Convert.ToByte(Result);
        }

        /// <summary>
        /// Turns a decimal number into BCD by reading its decimal digits as hex: 45 gives 0x45. The
        /// input must be 0 to 99, since 100 gives 0x100 and Convert.ToByte throws. An int's digits
        /// never reach the letter branch.
        /// </summary>
        public byte String2Byte(int Str)    //十进制转换为16进制后数值函数
        {
            string str10to16 = Str.ToString();
            int Result = 0;
            for (int i = 0; i < str10to16.Length; i++)
                if (System.Convert.ToChar(str10to16.Substring(i, 1)) >= System.Convert.ToChar("A"))
                    Result = (Result << 4) + System.Convert.ToChar(str10to16.Substring(i, 1)) - System.Convert.ToChar("A") + 10;
                else
                    Result = (Result << 4) + System.Convert.ToChar(str10to16.Substring(i, 1)) - System.Convert.ToChar("0");
            return System.Convert.ToByte(Result);
        }

        public string ParseOperaCode(int OperaCode)
        {
            NormalFunction nf = new NormalFunction();
            // The version is read afresh on each call through a new NormalFunction, and its prefix
            // picks the table below.
            if (nf.GetVersion().StartsWith("78786"))
            {

                // The code is padded to two digits, and labels are swapped in by successive
                // Replace calls. Labels hold no ASCII digits, so a later call cannot rewrite an
                // earlier label. A code with no key, such as 20, comes back as its digits, and 0
                // gives "00" because this table has no "00" key.
                string OpRes = System.Convert.ToString(OperaCode).PadLeft(2, '0');


                OpRes = OpRes.Replace("01", "红外闭合");
                OpRes = OpRes.Replace("02", "红外断开");
                OpRes = OpRes.Replace("03", "防拆开");
                OpRes = OpRes.Replace("04", "防拆关");
                OpRes = OpRes.Replace("05", "上锁");
                OpRes = OpRes.Replace("06", "开锁");
                OpRes = OpRes.Replace("07", "闭锁进门按钮");
                OpRes = OpRes.Replace("08", "闭锁出门按钮");
                // Code 9 maps to an empty string.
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
            else
            {
                // Same scheme with the second table. Gaps such as 2 return "02", and 39 gets the
                // same label as 27.
                string OpRes = System.Convert.ToString(OperaCode).PadLeft(2, '0');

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

        /// <summary>
        /// Unlike the other Decoder, this one skips the address and length checks. It returns the
        /// whole unescaped frame, marks and checksum included, as both hex text and DataBuffer.
        /// </summary>
        public string Decoder(byte[] Buffer, ref byte[] DataBuffer)      //对控制器应答包进行解码
        {
            try
            {
                if (Buffer.Length == 0) return "Err:设备无应答！";
                if (Buffer.Length < 7) return "Err:非Castle应答包！";
                int BufferSize = Buffer.Length;
                //转义
                for (int i = 1; i < BufferSize - 1; i++)//略过首尾标记
                {
                    if (Buffer[i] == 0xBE && Buffer[i + 1] == 0xBF)	//变换为B7
                    {
                        Buffer[i] = 0xB7;
                        for (int j = i + 1; j < BufferSize - 1; j++)
                            Buffer[j] = Buffer[j + 1];
                        BufferSize--;
                    }
                    else if (Buffer[i] == 0xBE && Buffer[i + 1] == 0xBD)
                    {
                        for (int j = i + 1; j < BufferSize - 1; j++)
                            Buffer[j] = Buffer[j + 1];
                        BufferSize--;
                    }
                }

                //检查是否是Castle通信协议
                if (Buffer[0] != 0xB7) return "Err:首标记错误！";                           //检查首标记
                if (Buffer[BufferSize - 1] != 0xB7) return "Err:结束符错误！";              //检查尾标记

                //检查校验和
                int CheckValue = ((Buffer[BufferSize - 3] << 8) + Buffer[BufferSize - 2]);
                if (CheckValue != CheckSum(Buffer, 1, BufferSize - 4)) return "Err:校验和错误！";

                //返回读取结果
                string Result = "";
                // Sized to the unescaped length, so stale bytes left behind by unescaping are
                // dropped.
                DataBuffer = new byte[BufferSize];

                for (int i = 0; i < BufferSize; i++)
                {
                    DataBuffer[i] = Buffer[i];
                    Result += Buffer[i].ToString("X").PadLeft(2, '0');
                }



                return Result;
            }
            catch (Exception)
            {
                return "Err:译码错误！";
            }
        }
    }
    
}
