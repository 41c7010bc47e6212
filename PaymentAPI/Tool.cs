/*
 * Hashes UTF-8 text with MD5 and returns the 16 digest bytes as lowercase hexadecimal.
 */
using System.Security.Cryptography;
using System.Text;

namespace PaymentAPI
{
    public class Tool
    {
        /// <summary>
        /// 报文的 MD5 摘要，32 位十六进制
        /// </summary>
        public static string GetMD5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    // "x2" keeps leading zeros, so byte 0x0A becomes "0a" and the result is always
                    // 32 characters.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
