/*
 * Converts strings to and from Triple DES ciphertext. Encryption turns the text into UTF-8 bytes,
 * encrypts it and returns Base64, and decryption runs the same steps in reverse. Both directions
 * get their cipher from Create, so the same key text must be passed on both sides.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DORTATIA.WMApp.Comm.Helper.Encrypt
{
    /// <summary>
    /// 3DES 加解密（ECB，PKCS7），密钥为密钥字符串的 MD5 摘要，密文为 Base64
    /// </summary>
    public class DES3Helper
    {
        public static string EncryStr3DES(string text, string key)
        {
            using (ICryptoTransform transform = Create(key).CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string DecryStr3DES(string text, string key)
        {
            using (ICryptoTransform transform = Create(key).CreateDecryptor())
            {
                // Input that is not valid Base64 throws FormatException here, before any
                // decryption.
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static TripleDES Create(string key)
        {
            TripleDES des = TripleDES.Create();
            using (MD5 md5 = MD5.Create())
            {
                // MD5 always yields 16 bytes, which TripleDES takes as a two-key 3DES key, so a
                // key string of any length is accepted.
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            // ECB uses no IV, so the same text and key always give the same Base64 output.
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.PKCS7;
            return des;
        }
    }
}
