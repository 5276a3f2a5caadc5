/*
 * Talks to a networked terminal over TCP. A csjConnectSocket overload stores the endpoint,
 * connects with a one-second wait and clears xInnerVersion. It then asks the terminal for its
 * version and logs in when the version's second character compares at or above "5". For such
 * versions, the repeat overload of csjSendTrans wraps each outgoing buffer through
 * jaldeTro.evneVo, unwraps replies, and carries _CommID and _TerminalSnr from each reply into the
 * next request. Version, login and logout replies are decoded with gFunction.Trade and count as
 * successful when the state is "0533"; the sTerminal table supplies stored credentials and caches
 * the version.
 */
using System;
using System.Data;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace MyTrans2013
{
    public class ToSocket
    {
        private Socket xSocket = null;
        private IPAddress remoteAddress = null;
        private IPEndPoint remoteEndPoint = null;
        private EndPoint tempRemoteEP = null;
        private byte[] ReceiveBuf = new byte[2048];
        private int ReceiveBufLen = 0;
        /// <summary>
        /// Receive timeout in milliseconds, applied when a socket is created; the receive loops
        /// also stop after this long.
        /// </summary>
        public int recTimeOut = 1000;
        public string xInnerVersion = "";
        public int _TerminalNum = 0;
        public string _IP = "127.0.0.1";
        public int _PortNum = 15000;
        public string _UserName = "admin";
        public string _UserPwd = "admin";
        public byte[] _CommID = new byte[8];
        public byte[] _TerminalSnr = new byte[16];
        private ADODAL.ADOFactory dal = new ADODAL.ADOFactory();


        /// <summary>
        /// 发送socket数据后等待数据返回
        /// </summary>
        /// <param name="xDataBuff">待发送的数据</param>
        /// <returns>返回数据，不成功则返回null</returns>
        public byte[] csjSendTrans(int csjTerminalNum, byte[] xDataBuff, int xRepeatCount)
        {
            // Example: version "15A0" pads to "15A0000000000000" and character 1 is "5", so the
            // buffer is wrapped. An empty version pads to zeros and is sent as is.
            if (xInnerVersion.PadRight(16, '0').Substring(1, 1).CompareTo("5") >= 0)
                xDataBuff = new jaldeTro.evneVo().GetSendDataBuff(xDataBuff, _TerminalSnr, ref _CommID, Convert.ToInt32(xInnerVersion, 16));

            // Each attempt resends the whole buffer. An exception, including a receive timeout,
            // ends the attempt; the loop then waits one second and retries, except after the last
            // attempt.
            for (int xlpi = 1; xlpi <= xRepeatCount; xlpi++)
            {
                ReceiveBuf.Initialize();
                ReceiveBufLen = 0;
                try
                {
                    xSocket.SendTo(xDataBuff, 0, xDataBuff.Length, SocketFlags.None, tempRemoteEP);
                    // Terminal 27 gives "27", whose second digit is 7, so there is no 125 ms
                    // pause; terminal 5 gives "50" and pauses.
                    if (csjTerminalNum.ToString().PadRight(2, '0').Substring(1, 1) != "7")
                        System.Threading.Thread.Sleep(125);
                    DateTime dt1 = DateTime.Now;
                    byte[] csjRecvBuff = new byte[2048];
                    int jj = 0;
                    // Chunks accumulate in csjRecvBuff until one of the two frame shapes below is
                    // complete, and a partial frame keeps the loop reading. More than 2048 bytes
                    // in total throws and is handled like any failed attempt.
                    while (DateTime.Now.Subtract(dt1).TotalMilliseconds < xSocket.ReceiveTimeout)
                    {
                        ReceiveBufLen = xSocket.ReceiveFrom(ReceiveBuf, ReceiveBuf.Length, SocketFlags.None, ref tempRemoteEP);
                        if (ReceiveBufLen <= 0)
                            continue;
                        for (int xlpJ = 0; xlpJ < ReceiveBufLen; xlpJ++)
                            csjRecvBuff[jj++] = ReceiveBuf[xlpJ];

                        // This frame is returned as received, without the evneVo unwrapping used
                        // below.
                        if (csjRecvBuff[0].Equals((byte)0xB7) && csjRecvBuff[jj - 1].Equals((byte)0xB7))
                        {
                            byte[] rBuff = new byte[jj];
                            for (int xx = 0; xx < jj; xx++)
                                rBuff[xx] = csjRecvBuff[xx];
                            return rBuff;
                        }
                        if (csjRecvBuff[0].Equals((byte)0x02) && (csjRecvBuff[1].Equals((byte)0x03) || csjRecvBuff[1].Equals((byte)0x04)))
                        {
                            // Bytes 2 and 3 hold a big-endian length of everything after the
                            // 4-byte header. For example, 02 03 00 0A followed by 10 bytes gives
                            // jj 14 and length 10, a complete frame.
                            int xLen1 = (csjRecvBuff[2] << 8) + csjRecvBuff[3];
                            if (xLen1 == jj - 4)
                            {
                                byte[] rBuff = new byte[jj];
                                Array.Copy(csjRecvBuff, 0, rBuff, 0, rBuff.Length);
                                jaldeTro.evneVo.TransRecvData rKeyBuff = default(jaldeTro.evneVo.TransRecvData);
                                // The version argument is built from the second byte: 3 gives
                                // "2503", parsed as hex 0x2503. The returned CommID and
                                // TerminalSnr replace the fields so the next wrapped send uses
                                // them.
                                rKeyBuff = new jaldeTro.evneVo().GetRecvDataBuff(rBuff, rBuff.Length, Convert.ToInt32((2500 + csjRecvBuff[1]).ToString(), 16));
                                _CommID = rKeyBuff.CommID;
                                _TerminalSnr = rKeyBuff.TerminalSnr;
                                rBuff = rKeyBuff.RealDataBuff;
                                return rBuff;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    if (xlpi == xRepeatCount)
                        break;
                    else
                        System.Threading.Thread.Sleep(1000);
                }
            }
            return null;
        }
        /// <summary>
        /// 发送socket数据后不等待数据返回，直接返回发送长度
        /// </summary>
        /// <param name="xDataBuff">待发送的数据</param>
        public int csjSendTrans(byte[] xDataBuff)
        {
            // Sends raw bytes, without evneVo wrapping or any retry, and returns the count from
            // SendTo.
            return xSocket.SendTo(xDataBuff, 0, xDataBuff.Length, SocketFlags.None, tempRemoteEP);

        }
        /// <summary>
        /// 发送socket数据后等待数据返回
        /// </summary>
        /// <param name="xDataBuff">待发送的数据</param>
        /// <param name="xRetBuff">返回的数据</param>
        public void csjSendTrans(byte[] xDataBuff, ref byte[] xRetBuff)
        {
            xSocket.SendTo(xDataBuff, 0, xDataBuff.Length, SocketFlags.None, tempRemoteEP);

            DateTime dt1 = DateTime.Now;
            // Returns after the first non-empty read, or with xRetBuff null after an exception.
            // Empty reads keep looping, and if the timeout passes first, xRetBuff keeps whatever
            // the caller passed in.
            while (DateTime.Now.Subtract(dt1).TotalMilliseconds < xSocket.ReceiveTimeout)
            {
                try
                {
                    int iRecv = xSocket.ReceiveFrom(ReceiveBuf, ReceiveBuf.Length, SocketFlags.None, ref tempRemoteEP);
                    if (iRecv <= 0)
                        continue;
                    xRetBuff = new byte[iRecv];
                    Array.Copy(ReceiveBuf, 0, xRetBuff, 0, iRecv);
                }
                catch (Exception)
                {
                    xRetBuff = null;
                }
                return;
            }
            return;
        }

        /// <summary>
        /// 获取联网机版本信息
        /// </summary>
        public string getInnerVersion(int xTerminalNum)
        {
            string xRet = "";
            #region 查找版本信息
            {
                gFunction.Trade xTrade = new gFunction.Trade();
                // Command 0xf0 is encoded with an empty version, and csjSendTrans wraps it only if
                // xInnerVersion already qualifies. During connect it has just been cleared, so the
                // query goes out unwrapped.
                byte[] sendBuf1 = xTrade.Encoder(xTerminalNum, (byte)0xf0, 0, null, "");
                byte[] recvBuf1 = csjSendTrans(xTerminalNum, sendBuf1, 3);
                if (recvBuf1 != null)
                {
                    xTrade.Decoder(recvBuf1, xTerminalNum, ref recvBuf1);
                    for (int ff = 0; ff < recvBuf1.Length; ff++)
                        xRet += recvBuf1[ff].ToString("X2");
                }
                // No reply, or an empty payload, falls back to the version stored for this
                // terminal; a fresh reply overwrites the stored one.
                if (xRet.Equals(""))
                {
                    DataSet ds = dal.GetDataSet("Select * from sTerminal Where TerminalNum = " + xTerminalNum);
                    if (ds.Tables[0].Rows.Count > 0)
                        xRet = ds.Tables[0].Rows[0]["InnerVersion"].ToString();
                    ds.Dispose();
                }
                else
                {
                    string[] sql = { "Update sTerminal Set InnerVersion = '" + xRet + "' where TerminalNum = " + xTerminalNum };
                    dal.ExecSQL(sql);
                }
            }
            #endregion
            return xRet;
        }
        /// <summary>
        /// 终端登录
        /// </summary>
        /// <param name="UserName">登录用户名</param>
        /// <param name="UserPwd">登录密  码</param>
        public bool DeviceLogin(int xTerminalNum, string UserName, string UserPwd)
        {
            byte[] xArray = System.Text.Encoding.Default.GetBytes(UserName);
            byte[] yArray = System.Text.Encoding.Default.GetBytes(UserPwd);
            // A 32-byte payload: user name in bytes 0-15 and password in bytes 16-31, each cut to
            // 16 bytes and zero-filled.
            byte[] datastr = new byte[32];
            Array.Copy(xArray, 0, datastr, 0, Math.Min(xArray.Length, 16));
            Array.Copy(yArray, 0, datastr, 16, Math.Min(yArray.Length, 16));
            gFunction.Trade xTrade = new gFunction.Trade();
            byte[] CmdBuf = xTrade.Encoder(xTerminalNum, (byte)0xff, 0, datastr, xInnerVersion); ;
            //发送命令
            byte[] retBuf = csjSendTrans(xTerminalNum, CmdBuf, 3);
            if (retBuf != null)
            {
                string xRetState = new gFunction.Trade().Decoder(retBuf, xTerminalNum, ref retBuf);
                if (xRetState.Equals("0533"))
                    return true;
            }
            return false;

        }
        /// <summary>
        /// 终端请求退出
        /// </summary>
        public bool DeviceLogOut(int xTerminalNum)
        {
            // Command 0x00 with no payload; a missing reply counts as failure.
            byte[] CmdBuf = new gFunction.Trade().Encoder(xTerminalNum, (byte)0x00, 0, null, xInnerVersion);
            byte[] retBuf = csjSendTrans(xTerminalNum, CmdBuf, 3);
            if (retBuf != null)
            {
                string ResultState = new gFunction.Trade().Decoder(retBuf, xTerminalNum, ref retBuf);
                if (ResultState.Equals("0533"))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
        /// <summary>
        /// 解析收到的数据包
        /// 用于检验响应包的有效性
        /// </summary>
        private bool ParseReceivedData(int xTerminalNum)
        {
            // Decodes the bytes that the last csjSendTrans read left in ReceiveBuf; the result is
            // true only when decoding yields a payload and the state is "0533".
            byte[] xBuffer = new byte[ReceiveBufLen];
            for (int lpI = 0; lpI < ReceiveBufLen; lpI++)
                xBuffer[lpI] = ReceiveBuf[lpI];
            gFunction.Trade xTrade = new gFunction.Trade();
            byte[] xDataCmd = null;
            string ResultState = xTrade.Decoder(xBuffer, xTerminalNum, ref xDataCmd);
            if (xDataCmd == null)
            {
                return false;
            }
            else if (ResultState.Equals("0533"))
                return true;
            else
                return false;
        }
        /// <summary>
        /// 连接终端进行数据交换
        /// </summary>
        /// <param name="xIP">IP地址</param>
        /// <param name="xPortNum">端口号</param>
        public bool csjConnectSocket(string xIP, int xPortNum)
        {
            remoteAddress = IPAddress.Parse(xIP);
            remoteEndPoint = new IPEndPoint(remoteAddress, xPortNum);
            tempRemoteEP = remoteEndPoint;
            _IP = xIP;
            _PortNum = xPortNum;
            xInnerVersion = "";
            // The socket starts non-blocking so Connect returns at once. The expected WouldBlock
            // error leads to a one-second Poll for writability, after which the socket switches
            // back to blocking. Any other error, or no connection after the poll, closes the
            // socket and returns false.
            xSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            xSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, recTimeOut);
            xSocket.Blocking = false;

            try
            {
                xSocket.Connect(tempRemoteEP);
            }
            catch (SocketException ex)
            {
                if (ex.NativeErrorCode.Equals((int)SocketError.WouldBlock))
                {
                    if (xSocket.Poll(1000000, SelectMode.SelectWrite) && xSocket.Connected)
                        xSocket.Blocking = true;
                    else
                    {
                        xSocket.Close();
                        return false;
                    }
                }
                else
                {
                    xSocket.Close();
                    return false;
                }
            }
            // Uses the terminal number, user name and password already in the fields; this
            // overload does not change them.
            xInnerVersion = getInnerVersion(_TerminalNum);
            if (xInnerVersion.PadRight(16, '0').Substring(1, 1).CompareTo("5") >= 0)
                return DeviceLogin(_TerminalNum, _UserName, _UserPwd);
            else
                return true;

        }
        /// <summary>
        /// 连接终端进行数据交换
        /// </summary>
        /// <param name="xIP">IP地址</param>
        /// <param name="xPortNum">端口号</param>
        public bool csjConnectSocket(string xIP, int xPortNum, int xTerminalNum, string xUserName, string xUserPwd)
        {
            remoteAddress = IPAddress.Parse(xIP);
            remoteEndPoint = new IPEndPoint(remoteAddress, xPortNum);
            tempRemoteEP = remoteEndPoint;
            // Keeps the first five digits after right-padding to ten: 123 becomes "1230000000" and
            // then 12300, while 1234567 becomes 12345.
            _TerminalNum = Convert.ToInt32(xTerminalNum.ToString().PadRight(10, '0').Substring(0, 5));
            _IP = xIP;
            _PortNum = xPortNum;
            _UserName = xUserName;
            if (_UserName.Length == 0)
                _UserName = "admin";
            _UserPwd = xUserPwd;
            if (_UserPwd.Length == 0)
                _UserPwd = "admin";
            xInnerVersion = "";
            xSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            xSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, recTimeOut);
            xSocket.Blocking = false;

            try
            {
                xSocket.Connect(tempRemoteEP);
            }
            catch (SocketException ex)
            {
                if (ex.NativeErrorCode.Equals((int)SocketError.WouldBlock))
                {
                    if (xSocket.Poll(1000000, SelectMode.SelectWrite) && xSocket.Connected)
                        xSocket.Blocking = true;
                    else
                    {
                        xSocket.Close();
                        return false;
                    }
                }
                else
                {
                    xSocket.Close();
                    return false;
                }
            }
            xInnerVersion = getInnerVersion(_TerminalNum);
            if (xInnerVersion.PadRight(16, '0').Substring(1, 1).CompareTo("5") >= 0)
                return DeviceLogin(_TerminalNum, _UserName, _UserPwd);
            else
                return true;
        }
        /// <summary>
        /// 连接终端进行数据交换
        /// </summary>
        /// <param name="xIP">IP地址</param>
        /// <param name="xPortNum">端口号</param>
        public bool csjConnectSocket(string xIP, int xPortNum, int xTerminalNum)
        {
            ADODAL.ADOFactory xTermDal = new ADODAL.ADOFactory();
            DataSet ds = xTermDal.GetDataSet("Select * from sTerminal Where TerminalNum = " + xTerminalNum);
            // With several rows the last one wins; with none, the current fields are passed on.
            // The stored password is decrypted as two parts, its first 16 characters and the rest.
            // If that throws, as it does for a value shorter than 16 characters, the stored text
            // is kept.
            foreach (DataRow xDr in ds.Tables[0].Rows)
            {
                _UserName = xDr["UserName"].ToString().Trim();
                _UserPwd = xDr["UserPwd"].ToString();
                try
                {
                    _UserPwd = gFunction.EncryptDecrypt.Decrypt(_UserPwd.Substring(0, 16)) + gFunction.EncryptDecrypt.Decrypt(_UserPwd.Substring(16));
                }
                catch
                { }
                // Leading and trailing nulls and spaces are stripped from the result either way.
                _UserPwd = _UserPwd.Trim('\0').Trim();
            }
            ds.Dispose();
            return csjConnectSocket(xIP, xPortNum, xTerminalNum, _UserName, _UserPwd);
        }
        /// <summary>
        /// 关闭socket
        /// </summary>
        public void csjDisConnectSocket()
        {
            try
            {
                // Logs out only for the same versions that log in at connect. Every failure,
                // including a socket that was never created, is ignored.
                if (xInnerVersion.PadRight(16, '0').Substring(1, 1).CompareTo("5") >= 0)
                    DeviceLogOut(_TerminalNum);
                xSocket.Shutdown(SocketShutdown.Both);
                xSocket.Close();
            }
            catch { }
        }

    }
}
