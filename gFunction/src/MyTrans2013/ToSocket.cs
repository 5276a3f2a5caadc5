/*
 * Sends request frames to a device over a TCP connection and collects its replies.
 * csjConnectSocket must run first: it builds the endpoint, creates the socket with a 3000 ms
 * receive timeout and connects within a one-second limit. The request/response csjSendTrans sends
 * a frame, gathers incoming chunks until the accumulated data ends in 0xB7, and retries a given
 * number of times; the one-argument overload only sends. csjDisConnectSocket shuts the connection
 * down and ignores any error.
 */
using System;
using System.Text;

using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;

namespace MyTrans2013
{
    /// <summary>
    /// 通过以太网实现通讯
    /// </summary>
    public class ToSocket
    {
        private Socket xSocket;

        private IPAddress remoteAddress;
        private IPEndPoint remoteEndPoint;
        /// <summary>
        /// tempRemoteEP is passed by ref to ReceiveFrom, so each receive can replace it with the
        /// endpoint of the sender.
        /// </summary>
        private EndPoint tempRemoteEP;

        /// <summary>
        /// ReceiveBuf holds only the latest chunk received; csjSendTrans assembles the full reply
        /// in a separate array.
        /// </summary>
        private byte[] ReceiveBuf = new byte[1024];
        private int ReceiveBufLen;

        /// <summary>
        /// 通讯对象
        /// </summary>
        public byte[] csjSendTrans(int csjTerminalNum,byte[] xDataBuff, int xRepeatCount)
        {
            for (int x = 1; x <= xRepeatCount; x++)
            {
                ReceiveBuf.Initialize();
                ReceiveBufLen = 0;
                try
                {
                    xSocket.SendTo(xDataBuff, 0, xDataBuff.Length, SocketFlags.None, tempRemoteEP);
                    //传感器设备需要等待一定的时间
                    if (csjTerminalNum.ToString().PadRight(2, '0').Substring(1, 1) != "7") System.Threading.Thread.Sleep(125);

                    #region 接收返回数据
                    DateTime t1 = DateTime.Now;
                    byte[] newByte = new byte[1024];
                    int Range = 0;
                    // The receive window is the socket's ReceiveTimeout read as milliseconds (3000
                    // from csjConnectSocket). Each ReceiveFrom can also block up to that timeout
                    // and throw, which ends the attempt through the catch.
                    while (DateTime.Now.Subtract(t1).TotalMilliseconds < xSocket.ReceiveTimeout)
                    {
                        ReceiveBufLen = xSocket.ReceiveFrom(ReceiveBuf, ReceiveBuf.Length, SocketFlags.None, ref tempRemoteEP);
                        // A zero-length read adds nothing, and the loop keeps waiting until the
                        // window ends.
                        if (ReceiveBufLen > 0)
                        {
                            // A chunk that would overflow the 1024-byte assembly buffer abandons
                            // this attempt without the 1 s pause, and the next attempt starts.
                            if (ReceiveBufLen > newByte.Length - Range) break;
                            for (int xj = 0; xj < ReceiveBufLen; xj++) newByte[Range++] = ReceiveBuf[xj];
                            // Only the last accumulated byte is tested. For example, chunks of 5
                            // and 4 bytes where the ninth byte is 0xB7 return a 9-byte copy.
                            if (newByte[Range - 1] == 0xb7)
                            {
                                byte[] tempByte = new byte[Range];
                                for (int xj = 0; xj < Range; xj++) tempByte[xj] = newByte[xj];
                                return tempByte;
                            }
                        }
                    }
                    #endregion
                }
                catch( Exception)
                {
                    if( x != xRepeatCount ) System.Threading.Thread.Sleep(1000);
                }
            }
            return null;
        }

        /// <summary>
        /// 只要发送，不要接收：在从起进行不能包(比如说续航指令)时使用这个
        /// </summary>
        public int csjSendTrans(byte[] xDataBuff)
        {
            // Returns the number of bytes sent. Exceptions are not caught here.
            return xSocket.SendTo(xDataBuff, 0, xDataBuff.Length, SocketFlags.None, tempRemoteEP);
        }

        /// <summary>
        /// 自检指令校验返回成功
        /// </summary>
        private bool ParseReceivedData(int xTerminalNum)
        {
            byte[] obj = new byte[this.ReceiveBufLen];
            int i;
            for (i = 0; i < this.ReceiveBufLen; i++) obj[i] = this.ReceiveBuf[i];

            gFunction.Trade pTrade = new gFunction.Trade();
            byte[] send = null;
            String strCommand = pTrade.Decoder(obj, xTerminalNum, ref send);
            if (send == null) { return false; }
            if (strCommand.Equals("0533")) { return true; }
            return false;
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        public bool csjConnectSocket(String xIP,int xPortNum)
        {
            // IPAddress.Parse throws on malformed text, and since this runs before the try block,
            // the error reaches the caller.
            this.remoteAddress=IPAddress.Parse(xIP);
            this.remoteEndPoint = new IPEndPoint(remoteAddress, xPortNum);
            this.tempRemoteEP = this.remoteEndPoint;

            this.xSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this.xSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);
            // In non-blocking mode Connect returns at once with WouldBlock, so the wait can be
            // bounded by Poll below.
            this.xSocket.Blocking = false;
            try
            {
                this.xSocket.Connect(this.tempRemoteEP);
            }
            catch (SocketException ex)
            {
                if (ex.NativeErrorCode.Equals((int)SocketError.WouldBlock))
                {
                    // Poll waits up to 1,000,000 microseconds (1 s) for the socket to become
                    // writable, and success also requires Connected. Blocking mode is then
                    // restored, so ReceiveFrom blocks up to the receive timeout.
                    if (this.xSocket.Poll(1000000, SelectMode.SelectWrite) && this.xSocket.Connected)
                    {
                        this.xSocket.Blocking = true;
                        return true;
                    }
                    else
                    {
                        this.xSocket.Close();
                        return false;
                    }
                }
                else
                {
                    this.xSocket.Close();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 从服务器断开
        /// </summary>
        public void csjDisConnectSocket()
        {
            // Errors are swallowed, including calling this before any connect, when xSocket is
            // still null.
            try
            {
                this.xSocket.Shutdown(SocketShutdown.Both);
                this.xSocket.Close();
            }
            catch
            {
            }
        }
    }
}
