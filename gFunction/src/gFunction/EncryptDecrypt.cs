/*
 * Converts strings to uppercase hex DES ciphertext and back. Both methods share one static key and
 * IV, so Decrypt reverses Encrypt. Text goes through Encoding.Default, so both sides must use the
 * same system code page.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace gFunction
{
    public class EncryptDecrypt
    {
        /// <summary>
        /// DES needs exactly 8 key bytes; setting Key throws if the encoded string yields another
        /// length.
        /// </summary>
        private static readonly byte[] Key = System.Text.Encoding.Default.GetBytes("CHANGEME");
        private static readonly byte[] IV = new byte[8];

        //加密字符串

        public static string Encrypt(string EncryptStr)
        {

            byte[] bytEncryptStr = System.Text.Encoding.Default.GetBytes(EncryptStr);

            DESCryptoServiceProvider desEncrypt = new DESCryptoServiceProvider();

            desEncrypt.Key = Key;

            desEncrypt.IV = IV;

            MemoryStream mstrm = new MemoryStream();

            CryptoStream cstrm = new CryptoStream(mstrm, desEncrypt.CreateEncryptor(), CryptoStreamMode.Write);

            cstrm.Write(bytEncryptStr, 0, bytEncryptStr.Length);

            // FlushFinalBlock adds the default PKCS7 padding, which rounds the output up to the
            // next multiple of 8 bytes. For example, 5 input bytes give 8 bytes (16 hex
            // characters), and 8 input bytes give 16 bytes (32 hex characters).
            cstrm.FlushFinalBlock();

            //将Byte[]转换为16进制的string并返回

            StringBuilder sb = new StringBuilder();

            foreach (byte b in mstrm.ToArray())

            {

                sb.AppendFormat("{0:X2}", b);

            }

            return sb.ToString();

        }

        //解密字符串

        public static string Decrypt(string DecryptStr)
        {

            DESCryptoServiceProvider desDecrypt = new DESCryptoServiceProvider();

            //将16进制的string转换为Byte[],然后再解密

            byte[] inputByteArray = new byte[DecryptStr.Length / 2];
            // Each pair of hex characters becomes one byte; for example "3F" gives 63. An odd
            // final character is ignored, and non-hex text throws FormatException.
            for (int x = 0; x < DecryptStr.Length / 2; x++)
            {
                int i = (Convert.ToInt32(DecryptStr.Substring(x * 2, 2), 16));
                inputByteArray[x] = (byte)i;
            }

            desDecrypt.Key = Key;

            desDecrypt.IV = IV;

            MemoryStream mstrm = new MemoryStream();

            CryptoStream cstrm = new CryptoStream(mstrm, desDecrypt.CreateDecryptor(), CryptoStreamMode.Write);

            cstrm.Write(inputByteArray, 0, inputByteArray.Length);

            // Throws CryptographicException when the input is not a whole number of 8-byte blocks
            // or its padding does not check out.
            cstrm.FlushFinalBlock();
            return Encoding.Default.GetString(mstrm.ToArray());
        }

    }
}
