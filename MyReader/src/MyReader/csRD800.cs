/*
 * Drives a card reader through the dcrf32.dll native library. The constructor opens the device
 * with dc_init and keeps the returned handle in IcDevCpu, which every instance wrapper passes as
 * the first native argument. Sector reads, writes and access-bit changes follow the same order:
 * load the sector's hex key into the reader, authenticate against that sector, then run the
 * operation. Each returns an "Err:" message at the first nonzero status. ReSet_RD800M and
 * dc_reStart release the handle, and dc_reStart reopens it with the stored port and baud.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using jaldeTro;

namespace MyReader
{
    public class csRD800
    {
        [DllImport("dcrf32.dll", EntryPoint = "dc_init")]
        private static extern int dc_init(Int32 Port, Int32 Baud);

        [DllImport("dcrf32.dll", EntryPoint = "dc_load_key")]
        public static extern int dc_load_key(Int64 icdev, int mode, int secnr, [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)]byte[] nkey);

        [DllImport("dcrf32.dll", EntryPoint = "dc_load_key_hex")]
        private static extern int dc_load_key_hex(Int32 IcDev, int mode, int secnr, string nkey);

        [DllImport("dcrf32.dll", EntryPoint = "dc_card")]
        private static extern int dc_card(Int32 IcDev, int mode, ref Int32 Snr);

        [DllImport("dcrf32.dll", EntryPoint = "dc_cardAB", CharSet = CharSet.Ansi)]
        private static extern Int32 dc_cardAB(Int32 IcDev, ref Byte rlen, [Out][MarshalAs(UnmanagedType.LPArray, SizeConst = 128)]byte[] rbuf, ref Byte type);

        [DllImport("dcrf32.dll", EntryPoint = "dc_beep")]
        private static extern Int32 dc_beep(Int32 IcDev, Int32 time1);

        [DllImport("dcrf32.dll", EntryPoint = "dc_authentication")]
        private static extern int dc_authentication(Int32 IcDev, int mode, int scenr);

        [DllImport("dcrf32.dll", EntryPoint = "dc_write")]
        public static extern int dc_write(Int32 icdev, int adr, [MarshalAs(UnmanagedType.LPArray, SizeConst = 16)]byte[] sdata);

        [DllImport("dcrf32.dll", EntryPoint = "dc_write_hex", CharSet = CharSet.Ansi)]
        public static extern int dc_write_hex(Int32 icdev, int adr, string sdata);

        [DllImport("dcrf32.dll", EntryPoint = "dc_read")]
        public static extern int dc_read(Int32 icdev, int adr, [Out][MarshalAs(UnmanagedType.LPArray, SizeConst = 16)]byte[] sdata);

        [DllImport("dcrf32.dll", EntryPoint = "dc_read_hex", CharSet = CharSet.Ansi)]
        public static extern int dc_read_hex(Int32 icdev, int adr, [Out][MarshalAs(UnmanagedType.LPArray, SizeConst = 33)]byte[] sdata);

        [DllImport("dcrf32.dll", EntryPoint = "a_hex", CharSet = CharSet.Ansi)]
        public static extern int a_hex(string oldValue, ref string newValue, Int16 len);

        [DllImport("dcrf32.dll", EntryPoint = "hex_a", CharSet = CharSet.Ansi)]
        public static extern void hex_a(ref string oldValue, ref string newValue, int len);

        [DllImport("dcrf32.dll", EntryPoint = "dc_halt")]
        private static extern Int32 dc_halt(Int32 IcDev);

        [DllImport("dcrf32.dll", EntryPoint = "dc_reset")]
        private static extern Int32 dc_reset(Int32 IcDev, Int32 msec);

        [DllImport("dcrf32.dll", EntryPoint = "dc_exit")]
        private static extern Int32 dc_exit(Int32 IcDev);

        [DllImport("dcrf32.dll", EntryPoint = "dc_authentication_pass")]
        private static extern int dc_authentication_pass(Int32 IcDev, int mode, int adrSec, string nkey);

        [DllImport("dcrf32.dll", EntryPoint = "dc_changeb3")]
        private static extern int dc_changeb3(Int32 IcDev, int adrSec, [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)]byte[] nKeyA, int B0, int B1, int B2, int B3, int Bk, [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)]byte[] nKeyB);

        [DllImport("dcrf32.dll", EntryPoint = "dc_pro_commandlink")]
        private static extern Int32 dc_pro_commandlink(Int32 IcDev, Byte slen, [MarshalAs(UnmanagedType.LPArray)]byte[] sbuff, ref Byte rlen,
                                           [Out][MarshalAs(UnmanagedType.LPArray)]byte[] rbuff, Byte tt, Byte FG);
        

        /// <summary>
        /// Device handle from dc_init; it is -1 until the constructor runs and again after
        /// ReSet_RD800M. The code beeps and resets only when it is positive.
        /// </summary>
        public int IcDevCpu = -1;
        private Int32 _Port, _Baud;

        /// <summary>
        /// Port and baud are kept so dc_reStart can reopen the device; a short beep confirms a
        /// positive handle.
        /// </summary>
        public csRD800(Int32 Port, Int32 Baud)
        {
            _Port = Port;
            _Baud = Baud;
            IcDevCpu = dc_init(Port, Baud);           
            if (IcDevCpu > 0)
                dc_beep(IcDevCpu, 10);
        }
        /// <summary>
        /// Each wrapper below has the native call's name and signature minus the handle. Overload
        /// resolution picks the extern because the call passes the handle as an extra first
        /// argument.
        /// </summary>
        public int dc_card(int cardmode, ref Int32 Snr)
        {
            return dc_card(IcDevCpu, cardmode, ref Snr);
        }
        /// <summary>
        /// The native call fills the caller's existing rbuf array rather than replacing it.
        /// </summary>
        public Int32 dc_cardAB(ref Byte rlen, ref Byte[] rbuf, ref Byte type)
        {
            return dc_cardAB(IcDevCpu, ref rlen, rbuf, ref type);
        }
        public Int32 dc_pro_commandlink(Byte slen, Byte[] sbuf, ref Byte rlen, ref Byte[] rbuff, Byte rtimeout, Byte rFG)
        {
            return dc_pro_commandlink(IcDevCpu, slen, sbuf, ref rlen, rbuff, rtimeout, rFG);
        }
        public Int32 dc_halt()
        {
            return dc_halt(IcDevCpu);
        }
        public int dc_beep(int time1)
        {
            return dc_beep(IcDevCpu, time1);
        }
        /// <summary>
        /// Returns "0" on success, otherwise an error message naming the sector. Key mode 0 is used
        /// for both loading and authentication.
        /// </summary>
        public string dc_changeb3(Int32 adrSec, string hexKey, [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)]byte[] nKeyA, int B0, int B1, int B2, int B3, int Bk, [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)]byte[] nKeyB)
        {
            int st = dc_load_key_hex(IcDevCpu, 0, adrSec, hexKey);
            if (st != 0)
                return "Err:扇区" + adrSec + "密码下载错误！";
            st = dc_authentication(IcDevCpu, 0, adrSec);
            if (st != 0)
                return "Err:扇区" + adrSec + "密码验证错误！";
            st = dc_changeb3(IcDevCpu, adrSec, nKeyA, B0, B1, B2, B3, Bk, nKeyB);
            if (st != 0)
                return "Err:扇区" + adrSec + "加密错误！";
            return "0";

        }

        public Int32 dc_authentication(Int32 mode, Int32 adrSec)
        {
            return dc_authentication(IcDevCpu, mode, adrSec);
        }

        /// <summary>
        /// The absolute block number is adrSec * 4 + adrBlock; for example, sector 2, block 1 gives
        /// block 9. The block data lands in DataBuff, and on success it is also decoded with the
        /// system ANSI code page and returned.
        /// </summary>
        public string dc_Read_Data(Int32 adrSec, string hexKey, int adrBlock, ref byte[] DataBuff)
        {
            int st = dc_load_key_hex(IcDevCpu, 0, adrSec, hexKey);
            if (st != 0)
                return "Err:扇区密码下载错误！";
            st = dc_authentication(IcDevCpu, 0, adrSec);
            if (st != 0)
                return "Err:扇区密码验证错误！";
            st = dc_read(IcDevCpu, adrSec * 4 + adrBlock, DataBuff);
            if (st != 0)
                return "Err:读扇区信息错误！";
            return Encoding.Default.GetString(DataBuff);
        }

        /// <summary>
        /// Uses the same key load, authentication and block address as dc_Read_Data; xData supplies
        /// the 16 bytes written.
        /// </summary>
        public string dc_Write_Data(Int32 adrSec, string hexKey, int adrBlock, byte[] xData)
        {
            int st = dc_load_key_hex(IcDevCpu, 0, adrSec, hexKey);
            if (st != 0)
                return "Err:扇区密码下载错误！";
            st = dc_authentication(IcDevCpu, 0, adrSec);
            if (st != 0)
                return "Err:扇区密码验证错误！";
            st = dc_write(IcDevCpu, adrSec * 4 + adrBlock, xData);
            if (st != 0)
                return "Err:写扇区信息错误！";
            return "写扇区信息成功！"; ;
        }

        /// <summary>
        /// 重新初始化RD800
        /// </summary>
        public void dc_reStart()
        {
            // Status codes are discarded. The old handle is closed, a new one is opened with the
            // saved port and baud, and a mode-0 card request follows without checking the new
            // handle.
            int st = dc_exit(IcDevCpu);
            IcDevCpu = dc_init(_Port, _Baud);
            Int32 snr = new Int32();
            st = dc_card(0, ref snr);
        }

        public void ReSet_RD800M()
        {
            // Only a positive handle is halted, reset and closed; setting -1 afterwards makes a
            // second call do nothing.
            if (IcDevCpu > 0)
            {
                int st = dc_halt(IcDevCpu);
                st = dc_reset(IcDevCpu, 10);
                st = dc_exit(IcDevCpu);
                IcDevCpu = -1;
            }
        }

        public int dc_reset()
        {

            // Resets the current handle with the fixed argument 10, without closing it.
            return dc_reset(IcDevCpu, 10);
        }
        
    }
}
