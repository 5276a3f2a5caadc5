using System;

namespace jaldeTro
{
    /// <summary>
    /// Wraps and unwraps the frames of controllers of version x5 and up: 0x02, the version's low
    /// byte, the length of the rest (big-endian), the 8-byte CommID, the 16-byte TerminalSnr, then
    /// the B7 frame.
    /// </summary>
    public class evneVo
    {
        private const int HeadLength = 28;

        public struct TransRecvData
        {
            public byte[] CommID;
            public byte[] TerminalSnr;
            public byte[] RealDataBuff;
        }

        /// <summary>
        /// Counts CommID up by one (big-endian) and wraps data with it and terminalSnr.
        /// </summary>
        public byte[] GetSendDataBuff(byte[] data, byte[] terminalSnr, ref byte[] commID, int version)
        {
            for (int i = commID.Length - 1; i >= 0; i--)
            {
                if (++commID[i] != 0)
                    break;
            }
            byte[] rBuff = new byte[HeadLength + data.Length];
            rBuff[0] = 0x02;
            rBuff[1] = (byte)(version & 0xFF);
            rBuff[2] = (byte)((rBuff.Length - 4) >> 8);
            rBuff[3] = (byte)((rBuff.Length - 4) & 0xFF);
            Array.Copy(commID, 0, rBuff, 4, 8);
            Array.Copy(terminalSnr, 0, rBuff, 12, 16);
            Array.Copy(data, 0, rBuff, HeadLength, data.Length);
            return rBuff;
        }

        public TransRecvData GetRecvDataBuff(byte[] buffer, int length, int version)
        {
            TransRecvData rData = new TransRecvData();
            rData.CommID = new byte[8];
            rData.TerminalSnr = new byte[16];
            rData.RealDataBuff = new byte[length - HeadLength];
            Array.Copy(buffer, 4, rData.CommID, 0, 8);
            Array.Copy(buffer, 12, rData.TerminalSnr, 0, 16);
            Array.Copy(buffer, HeadLength, rData.RealDataBuff, 0, rData.RealDataBuff.Length);
            return rData;
        }
    }
}
