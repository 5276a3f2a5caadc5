/*
 * Lists serial port names through the print spooler's EnumPorts call, which reports every port
 * type. ListSerialPorts calls EnumPorts twice, first to learn the buffer size and then to fill an
 * unmanaged buffer. It walks the returned PORT_INFO_1 records, keeps names starting with "COM" and
 * strips their last character. When no name qualifies, or on an error, it falls back to a single
 * "COM1"; an error also shows a message box.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace gFunction
{
    /// <summary>
    /// 枚举系统所具有的串口！
    /// </summary>
    public class EnumSerialPort
    {
        /// <summary>
        /// Mirrors the level-1 record, which holds a single string pointer, so Marshal.SizeOf gives
        /// the stride between records in the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PORT_INFO_1
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public String pName;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Auto)]
        public static extern bool EnumPorts(string pName,       // 打印服务器名
                                            int level,          // 信息级别
                                            IntPtr bufptr,      // 返回结果缓冲区
                                            int cbBuf,          // 缓冲区最大值
                                            out int pcbNeeded,  // 下一个可用缓冲区提示
                                            out int pcReturned  // 返回缓冲区实际使用值
                                            );

        public static String[] ListSerialPorts()
        {
            int cbNeeded = 0;
            int cReturned = 0;
            int i;
            IntPtr pPorts = IntPtr.Zero ;
            
            String[] strSelfPort = new String[1]; strSelfPort[0] = "COM1";

            try
            {

                // Sizing call: with a zero-length buffer only cbNeeded is filled in, and the
                // return value is not checked.
                EnumSerialPort.EnumPorts(null, 1, pPorts, 0, out cbNeeded, out cReturned);

                pPorts = Marshal.AllocHGlobal(cbNeeded + 1);
                EnumSerialPort.EnumPorts(null, 1, pPorts, cbNeeded, out cbNeeded, out cReturned);

                #region 所有串口信息结构体
                EnumSerialPort.PORT_INFO_1[] ports = new EnumSerialPort.PORT_INFO_1[cReturned];
                IntPtr pTemp = pPorts;
                String[] strSerialPortName = new String[cReturned];
                // No ports at all returns null rather than the "COM1" fallback; the finally block
                // still frees the buffer.
                if (cReturned == 0)
                {
                    return null;
                }
                int j = 0;
                //结构体数组！！！！！
                for (i = 0; i < cReturned; i++)
                {
                    ports[i] = (EnumSerialPort.PORT_INFO_1)Marshal.PtrToStructure(pTemp, typeof(EnumSerialPort.PORT_INFO_1));
                    // Moves the pointer forward by one record size to reach the next entry.
                    pTemp = new IntPtr(pTemp.ToInt64() + Marshal.SizeOf(typeof(EnumSerialPort.PORT_INFO_1)));

                    if (ports[i].pName.StartsWith("COM"))
                    {
                        // Removes the last character after trimming; for example, "COM3:" becomes
                        // "COM3" and "COM10:" becomes "COM10".
                        strSerialPortName[j] = ports[i].pName.Trim().Substring(0, ports[i].pName.Trim().Length - 1).Trim();
                        j++;
                    }
                }
                #endregion

                #region 全部串口信息
                // The array always has at least one slot, so the "COM1" fallback fits. Any name of
                // 3 characters or fewer after trimming leaves its slot null, so callers can
                // receive null entries.
                String[] strPortName = new String[Math.Max(j, 1)];
                if (j > 0)
                {
                    for (i = 0; i < j; i++)
                    {
                        if (strSerialPortName[i] != null && strSerialPortName[i].Trim().Length > 3)
                        {
                            strPortName[i] = strSerialPortName[i];
                        }
                    }
                }
                else
                {
                    strPortName[0] = "COM1";
                }
                #endregion

                return strPortName;
            }
            catch(Exception Ex)
            {
                MessageBox.Show("请开启Print Spooler服务！具体错误表现为：\r\n" + Ex.Message, "系统故障！", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After the error dialog, the caller gets the one-element array holding "COM1".
                return strSelfPort;
            }
            finally
            {
                // Runs on every path. If a failure happens before allocation, pPorts is still
                // IntPtr.Zero, which FreeHGlobal ignores.
                Marshal.FreeHGlobal(pPorts);
            }
        }
    }
}
