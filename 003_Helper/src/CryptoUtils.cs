/*
 * Two pairs of DES helpers turn text into ciphertext strings and back. Encrypt and Decrypt build
 * the key from the first eight characters of the key string, use a fixed IV and exchange
 * ciphertext as Base64. The DESEncode and DESDecode family uses those same eight characters as
 * both key and IV and exchanges ciphertext as uppercase hex. Each decoder reads only the format
 * and key derivation of its own encoder, so output from one pair cannot be fed to the other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Helper
{
    public class CryptoUtils

    {

        /// <summary>

        /// DES加密

        /// </summary>

        public static string Encrypt(string strText, string strEncrKey)
        {
            byte[] byKey = new byte[0];
            byte[] iv = new byte[]
            {
                0x7C, 0x2F, 0x16, 0x1B, 0x99, 0x82, 0xF1, 0xF2
            };
            try
            {
                // Only the first eight characters count. A shorter key makes Substring throw, and
                // non-ASCII characters make UTF-8 yield more than the eight bytes a DES key needs,
                // so CreateEncryptor fails.
                byKey = Encoding.UTF8.GetBytes(strEncrKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] inputByteArray = Encoding.UTF8.GetBytes(strText);
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, des.CreateEncryptor(byKey, iv), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock writes the padded last block. With the default PKCS7 padding, a
                // 5-byte text gives 8 cipher bytes and an 8-byte text gives 16.
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch (System.Exception e)
            {
                // Errors reach the caller unchanged, while Decrypt turns every failure into null.
                throw;
            }
        }

        /// <summary>

        /// DES解密

        /// </summary>

        public static string Decrypt(string strText, string sDecrKey)
        {
            byte[] byKey = new byte[0];
            byte[] iv = new byte[]
            {
                0x7C, 0x2F, 0x16, 0x1B, 0x99, 0x82, 0xF1, 0xF2
            };
            byte[] inputByteArray = new byte[strText.Length];
            try
            {
                byKey = Encoding.UTF8.GetBytes(sDecrKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                inputByteArray = Convert.FromBase64String(strText);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(byKey, iv), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (System.Exception e)
            {
                // Any failure ends here as null, such as invalid Base64, a key shorter than eight
                // characters, or a wrong key that breaks the padding.
                return null;
            }
        }



        /// <summary>
        /// DES加密，密鑰為 appSettings 的 MasterSecretCode
        /// </summary>
        public static string DESEncode(string strTxt)
        {
            // If the MasterSecretCode setting is missing, Get returns null and the Substring call
            // in the overload throws.
            return DESEncode(strTxt, System.Configuration.ConfigurationManager.AppSettings.Get("MasterSecretCode"));
        }

        public static string DESEncodeWithUTF8(string strTxt, string strKey)
        {
            return DESEncode(strTxt, strKey, Encoding.UTF8);
        }

        public static string DESEncode(string strTxt, string strKey, Encoding encoding = null)
        {
            DESCryptoServiceProvider descsp = new DESCryptoServiceProvider();
            descsp.Key = Encoding.ASCII.GetBytes(strKey.Substring(0, 8));
            descsp.IV = Encoding.ASCII.GetBytes(strKey.Substring(0, 8));
            // Without an explicit encoding the text is encoded as GB2312, which is the encoding
            // DESDecode always uses to read plaintext back.
            byte[] btEnEncrptBytes = (encoding ?? Encoding.GetEncoding("GB2312")).GetBytes(strTxt);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, descsp.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(btEnEncrptBytes, 0, btEnEncrptBytes.Length);
            cs.FlushFinalBlock();

            StringBuilder sbEncrt = new StringBuilder();
            foreach (Byte b in ms.ToArray())
            {
                // Each cipher byte becomes two uppercase hex digits, so 0x0A becomes "0A" and 16
                // cipher bytes give 32 characters.
                sbEncrt.AppendFormat("{0:X2}", b);
            }
            ms.Close();

            return sbEncrt.ToString();
        }

        public static string DESDecode(string strTxt, string strKey)
        {
            DESCryptoServiceProvider descsp = new DESCryptoServiceProvider();
            descsp.Key = Encoding.ASCII.GetBytes(strKey.Substring(0, 8));
            descsp.IV = Encoding.ASCII.GetBytes(strKey.Substring(0, 8));
            // Hex pairs are read left to right. An odd trailing character is dropped by the
            // integer division, and a non-hex pair makes Convert.ToInt32 throw.
            byte[] btDecreptBytes = new byte[strTxt.Length / 2];
            for (int x = 0; x < strTxt.Length / 2; x++)
            {
                btDecreptBytes[x] = (byte)Convert.ToInt32(strTxt.Substring(x * 2, 2), 16);
            }
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, descsp.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(btDecreptBytes, 0, btDecreptBytes.Length);
            cs.FlushFinalBlock();

            // MemoryStream.ToArray still returns the data after Close, so the plaintext can be
            // read on the next line.
            ms.Close();
            return Encoding.GetEncoding("GB2312").GetString(ms.ToArray());
        }
    }
}
