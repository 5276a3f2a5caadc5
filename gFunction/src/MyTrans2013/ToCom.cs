/*
 * Runs request/response exchanges over a serial port. ComOpen configures and opens the port and
 * starts a background thread running ReadPort, which appends incoming bytes to the shared
 * ReceiveBuf under a lock on that array. SendMsg and SendMsgNoClose reset the buffer length, write
 * a request and poll the buffer until it holds a reply ending in 0xB7 or the wait runs out; they
 * return a copy of the reply, or null. SendMsg then stops the reader and closes the port, so
 * ComOpen must be called again before the next send, while SendMsgNoClose leaves both running.
 */
using System;
using System.Text;

using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace MyTrans2013
{
    /// <summary>
    /// 通过串行端口通讯
    /// </summary>
    public class ToCom
    {
        public delegate byte[] getDate(byte[] bts);

        /// <summary>  
        /// 定义变量  
        /// </summary>  
        SerialPort MySerialPort = new SerialPort();

        /// <summary>
        /// The port number maps straight to a name, so 3 becomes "COM3". Data bits and handshake
        /// keep the SerialPort defaults. ReadTimeOut, in milliseconds, bounds each blocking Read in
        /// the reader thread. Any failure, such as a missing or busy port, returns false, and in
        /// that case no reader thread is started.
        /// </summary>
        public bool ComOpen(int xPortNum, int xBaudRate,int ReadTimeOut)
        {
            
            try
            {
                // Closing first lets ComOpen switch to another port or rate on an instance that is
                // already open. The old reader thread then exits, because _readThread no longer
                // refers to it.
                if (MySerialPort.IsOpen)
                {
                    MySerialPort.Close();
                }
                MyCom = xPortNum;
                MySerialPort.PortName = "COM" + xPortNum.ToString();
                MySerialPort.BaudRate = xBaudRate;
                MySerialPort.Parity = Parity.None;
                MySerialPort.StopBits = StopBits.One;
                MySerialPort.ReadTimeout = ReadTimeOut;

                MySerialPort.Open();

                // The flag is set before the thread starts, so a false value left by ComClose or
                // SendMsg cannot make the new reader exit at once.
                this._keepReading = true;
                _readThread = new Thread(new ThreadStart(ReadPort));
                _readThread.IsBackground = true;
                _readThread.Start();

                return true;
            }
            catch
            {
                return false;
            }
        }

        public void ComClose()
        {
            try
            {
                // Clearing the flag makes the reader leave its loop after its current Read returns
                // or times out. Any exception from Close is discarded.
                this._keepReading = false;
                MySerialPort.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// ReceiveBuf is also the lock that guards ReceiveBufLen. It holds at most 1024 bytes; once
        /// it is full, further bytes are dropped until a send resets the length.
        /// </summary>
        private byte[] ReceiveBuf = new byte[1024];
        private int MyCom=0;
        private int ReceiveBufLen = 0;

        private void MySerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
           string readstring= e.ToString();
        }

        private Thread _readThread;
        // Flag to control the reading thread
        private bool _keepReading;

        /// <summary>
        /// Any exception other than a read timeout, such as the port closing during a Read, ends
        /// the thread silently through the outer catch.
        /// </summary>
        private void ReadPort()
        {
            try
            {
                // A reader started by a later ComOpen takes over from this one.
                while (_keepReading && _readThread == Thread.CurrentThread)
                {
                    if (MySerialPort.IsOpen)
                    {
                        byte[] readBuffer = new byte[this.MySerialPort.ReadBufferSize + 1];
                        int count;
                        // A read timeout only restarts the loop, so the flag and the thread check
                        // are tested again.
                        try { count = MySerialPort.Read(readBuffer, 0, MySerialPort.ReadBufferSize); }
                        catch (TimeoutException) { continue; }
                        if (count > 0)
                        {
                            // The check on ReceiveBufLen stops copying at 1024 bytes, and the rest
                            // of the chunk is discarded.
                            lock (this.ReceiveBuf)
                                for (int j = 0; j < count && this.ReceiveBufLen < this.ReceiveBuf.Length; j++)
                                    this.ReceiveBuf[this.ReceiveBufLen++] = readBuffer[j];
                        }
                    }
                    else
                    {
                        // While the port is closed, the thread sleeps 50 ms between checks so it
                        // does not spin.
                        TimeSpan waitTime = new TimeSpan(0, 0, 0, 0, 50);
                        Thread.Sleep(waitTime);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 带超时的发送指令
        /// </summary>
        /// <param name="xSendBuff">Byte数组</param>
        /// <param name="WaitSecond">超时时间(单位秒)</param>
        /// <returns></returns>
        public byte[] SendMsg(byte[] xSendBuff, int WaitSecond)
        {
            this.ReceiveBuf.Initialize();
            // The length is reset under the lock before the write, so bytes left from an earlier
            // exchange are not counted as part of this reply. Only ReceiveBufLen decides which
            // bytes count.
            lock (this.ReceiveBuf) this.ReceiveBufLen = 0;

            byte[] TempBuff = null;

            // Write sits outside any try block, so an error such as writing to a closed port
            // reaches the caller.
            this.MySerialPort.Write(xSendBuff, 0, xSendBuff.Length);

            DateTime t1 = DateTime.Now;
            // WaitSecond is compared with the elapsed time in fractional seconds, so 2 waits up to
            // about 2 s. A value of 0 or less skips the loop entirely.
            while (DateTime.Now.Subtract(t1).TotalSeconds < WaitSecond)
            {
                lock (this.ReceiveBuf)
                if (this.ReceiveBufLen > 7 && this.ReceiveBuf[ReceiveBufLen - 1] == 0xb7)
                {
                    this._keepReading = false;
                    TempBuff = new Byte[this.ReceiveBufLen];
                    for (int j = 0; j < this.ReceiveBufLen; j++)
                        TempBuff[j] = this.ReceiveBuf[j];
                    break;
                }
            }
            // The reader is stopped and the port closed whether or not a reply arrived; after a
            // timeout the method returns null.
            this._keepReading = false;
            MySerialPort.Close();

            return TempBuff;
        }

        /// <summary>
        /// Runs the same exchange as SendMsg but leaves the port and the reader thread open, so
        /// calls can repeat without a new ComOpen.
        /// </summary>
        public byte[] SendMsgNoClose(byte[] xSendBuff, int WaitSecond)
        {
            this.ReceiveBuf.Initialize();
            lock (this.ReceiveBuf) this.ReceiveBufLen = 0;

            byte[] TempBuff = null;

            this.MySerialPort.Write(xSendBuff, 0, xSendBuff.Length);

            DateTime t1 = DateTime.Now;
            while (DateTime.Now.Subtract(t1).TotalSeconds < WaitSecond)
            {
                lock (this.ReceiveBuf)
                if (this.ReceiveBufLen > 7 && this.ReceiveBuf[ReceiveBufLen - 1] == 0xb7)
                {
                    TempBuff = new Byte[this.ReceiveBufLen];
                    for (int j = 0; j < this.ReceiveBufLen; j++)
                        TempBuff[j] = this.ReceiveBuf[j];
                    break;
                }
            }
            return TempBuff;
        }
        
    }
}
