using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SoldaTro
{
    /// <summary>
    /// RSA 簽名：PEM 密鑰轉 .NET XML 密鑰，SHA256withRSA 簽名
    /// </summary>
    public static class SignatureUtils
    {
        /// <summary>
        /// Reads a PEM (or bare base64) RSA key: PKCS#1 "RSA PRIVATE KEY"/"RSA PUBLIC KEY", PKCS#8 "PRIVATE KEY"
        /// or X.509 "PUBLIC KEY", and returns it as an RSA XML key string.
        /// </summary>
        public static string PemToXml(string pem, bool isPrivate)
        {
            byte[] der = Convert.FromBase64String(Regex.Replace(pem, "-----[^-]*-----|\\s", ""));
            int pos = 0;
            int Len(byte tag)
            {
                if (der[pos++] != tag) throw new FormatException("Not an RSA key");
                int len = der[pos++];
                if (len > 0x80)
                {
                    int n = len & 0x7F;
                    for (len = 0; n > 0; n--) len = (len << 8) | der[pos++];
                }
                return len;
            }
            // An INTEGER without its leading zeros, left-padded to size bytes.
            byte[] Int(int size = 0)
            {
                int len = Len(0x02), skip = 0;
                while (skip < len - 1 && der[pos + skip] == 0) skip++;
                byte[] value = new byte[Math.Max(len - skip, size)];
                Array.Copy(der, pos + skip, value, value.Length - (len - skip), len - skip);
                pos += len;
                return value;
            }
            Len(0x30);
            if (isPrivate) Int();
            if (der[pos] == 0x30)
            {
                // PKCS#8 / X.509: skip the AlgorithmIdentifier, open the OCTET STRING / BIT STRING holding the PKCS#1 key.
                int algorithmLength = Len(0x30);
                pos += algorithmLength;
                if (isPrivate) Len(0x04);
                else { Len(0x03); pos++; }
                Len(0x30);
                if (isPrivate) Int();
            }
            RSAParameters p = new RSAParameters { Modulus = Int(), Exponent = Int() };
            if (isPrivate)
            {
                int half = (p.Modulus.Length + 1) / 2;
                p.D = Int(p.Modulus.Length);
                p.P = Int(half);
                p.Q = Int(half);
                p.DP = Int(half);
                p.DQ = Int(half);
                p.InverseQ = Int(half);
            }
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(p);
                return rsa.ToXmlString(isPrivate);
            }
        }

        /// <summary>
        /// Signs the fields sorted by key (ordinal) as "key=value&amp;key=value..." (UTF-8) with SHA256withRSA;
        /// returns the signature in base64.
        /// </summary>
        public static string RSA_Sha256_Signature(Dictionary<string, object> dic, string xmlPrivateKey)
        {
            string content = string.Join("&", dic.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + Convert.ToString(k.Value)));
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(xmlPrivateKey);
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }
    }
}
