/*
 * Wraps calls into mwrf32.dll to test for a reader on a serial port and to read a serial number.
 * Each public method opens the device with rf_init, works with the handle it returns, and calls
 * rf_exit before returning, so no handle is kept between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace gFunction
{
    public class Reader
    {
        [DllImport("mwrf32.dll")]
        private static extern Int32 rf_init(Int32 Port, Int32 Baud);

        [DllImport("mwrf32.dll")]
        private static extern Int32 rf_reset(Int32 IcDev, Int32 Msec);

        [DllImport("mwrf32.dll")]
        private static extern Int32 rf_exit(Int32 IcDev);

        [DllImport("mwrf32.dll")]
        private static extern Int32 rf_beep(Int32 IcDev, Int32 BeepTime);

        [DllImport("mwrf32.dll")]
        private static extern Int32 rf_card(Int32 IcDev, Int32 Mode, ref Int32 Snr);

        [DllImport("mwrf32.dll")]
        private static extern Int32 rf_halt(Int32 IcDev);

        [DllImport("mwrf32.dll")]
        private static extern Int32 rf_authentication(Int32 IcDev, Int32 Mode, Int32 SecNr);

        /// <summary>
        /// 测试某串口是否存在Reader设备
        /// </summary>
        /// <param name="Port">端口号（1，2，3，...）</param>
        /// <param name="Baud">波特率</param>
        /// <returns></returns>
        public static Boolean TestReader(Int32 Port, Int32 Baud)
        {
            // Port is 1-based but rf_init gets Port - 1, so port 3 is passed as 2. Only a handle
            // greater than zero counts as success; otherwise the method returns false and has
            // nothing to close.
            Int32 iDev = rf_init(Port - 1, Baud);
            if (iDev > 0)
            {
                rf_reset(iDev, 10);
                rf_exit(iDev);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Snr is filled by rf_card. The result of rf_authentication is ignored, and success means
        /// only that rf_card returned 0. The device is reset and closed either way.
        /// </summary>
        public static Boolean GetSnr(Int32 Port, Int32 Baud, ref Int32 Snr)
        {
            Int32 iDev = rf_init(Port - 1, Baud);
            if (iDev > 0)
            {
                rf_authentication(iDev, 0, 0);
                Int32 st = rf_card(iDev, 0, ref Snr);
                rf_reset(iDev, 10);
                rf_exit(iDev);
                return st == 0;
            }
            else
            {
                return false;
            }
        }
    }
}
