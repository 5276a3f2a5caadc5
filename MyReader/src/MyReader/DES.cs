/*
 * Derives 12-character hex keys from a card ID with DES. Encrypt returns the whole ciphertext as
 * uppercase hex and copies its leading bytes into the caller's array. GetUserKey chains two
 * Encrypt calls, using the first result's leading 8 bytes as the second key, while GetSecKey0
 * makes one call.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Data;
using gFunction;
using ADODAL;
using System.Windows.Forms;

namespace MyReader
{
    public class DES
    {
        /// <summary>
        /// MyKey must be 8 bytes for DES. With the default CBC mode, PKCS7 padding and a zero IV, 8
        /// input bytes give 16 ciphertext bytes, so 32 hex characters. desKey must not be longer
        /// than the ciphertext.
        /// </summary>
        public static string Encrypt(Byte[] MyKey, Byte[] EncryptArray, ref Byte[] desKey)
        {


            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            //设置密钥
            des.Key = MyKey;

            des.IV = new Byte[8];

            //创建一个内存写入流
            MemoryStream ms = new MemoryStream();

            //创建一个加密流
            CryptoStream cs =
                new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);

            //写入加密数组
            cs.Write(EncryptArray, 0, EncryptArray.Length);
            cs.FlushFinalBlock();

            for (int i = 0; i < desKey.Length; i++)
                desKey[i] = ms.ToArray()[i];

            StringBuilder strBuilder = new StringBuilder();

            foreach (byte b in ms.ToArray())
                strBuilder.AppendFormat("{0:X2}", b);

            return (strBuilder.ToString());
        }

        public static string GetUserKey(string xXQDM, string xCardID)
        {
            byte[] MyKey = Encoding.Default.GetBytes(xXQDM.PadRight(8, '0').Substring(0, 8));
            byte[] EncryptArray = Encoding.Default.GetBytes("CHANGEME");
            byte[] desKey = new byte[8];
            // The fixed literal's bytes are the key here and the padded code is the data; only
            // desKey, the first 8 ciphertext bytes, is kept.
            DES.Encrypt(EncryptArray, MyKey, ref desKey);

            byte[] MyckKey = new byte[8];
            strHex2arrayByte(xCardID, ref MyckKey);
            byte[] desckKey = new byte[8];
            string KeyStr = DES.Encrypt(desKey, MyckKey, ref desckKey);
            // Hex characters 4 to 15, that is, ciphertext bytes 2 to 7.
            return KeyStr.Substring(4, 12);
        }
        public static string GetSecKey0(string xCardID)
        {
            byte[] EncryptArray = Encoding.Default.GetBytes("CHANGEME");
            byte[] MyckKey = new byte[8];
            strHex2arrayByte(xCardID, ref MyckKey);
            byte[] desKey = new byte[8];
            string st = DES.Encrypt(EncryptArray, MyckKey, ref desKey);
            return st.Substring(4, 12);
        }

        /// <summary>
        /// Each pair of hex digits fills one byte, so 16 digits fill 8 bytes and fewer leave
        /// trailing zeros; an odd count throws on the last Substring.
        /// </summary>
        public static void strHex2arrayByte(string strHex, ref byte[] OutArray)
        {
            for (int i = 0; i < strHex.Length; i = i + 2)
                OutArray[i / 2] = Convert.ToByte(strHex.Substring(i, 2), 16);
        }
    }
}
