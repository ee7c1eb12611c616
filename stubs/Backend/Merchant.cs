// Stands in for the merchant REST interface api/AposA8 (TelriRixJSEvent.RequestMerchant, Kiosk.ORTimeEvent): GetPublicKey,
// the signed ORRequestData reports and GetORInstructions (the reader instructions queued in data.merchant.json).
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Backend
{
    public static partial class Program
    {
        /// <summary>The key pair made at start: GetPublicKey hands out its PEM keys, its public key checks each "sign".</summary>
        static readonly RSA merchantKey = new RSACryptoServiceProvider(2048);

        static void RegisterMerchant()
        {
            // BACKEND_DATA: JSON merged over the data files for one run, e.g. {"Device":{"EnableOctopusV3":true}}
            string over = Environment.GetEnvironmentVariable("BACKEND_DATA");
            if (!string.IsNullOrEmpty(over)) data.Merge(JObject.Parse(over));
            RSAParameters p = merchantKey.ExportParameters(true);
            string publicPem = Pem("RSA PUBLIC KEY", p.Modulus, p.Exponent);
            string privatePem = Pem("RSA PRIVATE KEY", new byte[] { 0 }, p.Modulus, p.Exponent, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ);
            rest["GetPublicKey"] = r => Reply(1001, new JObject { ["ServicePublicKey"] = publicPem, ["ClientPrivateKey"] = privatePem });
            rest["ORRequestData"] = r => Verified(r) ? Reply(1001, null) : Reply(1002, null);
            // each queued instruction is served once
            rest["GetORInstructions"] = r =>
            {
                if (!Verified(r)) return Reply(1002, null);
                lock (gate)
                {
                    var queue = data["ORInstructions"] as JArray;
                    JToken next = queue?.FirstOrDefault();
                    next?.Remove();
                    return Reply(1001, next);
                }
            };
        }

        static JObject Reply(int code, JToken resultData) =>
            new JObject { ["Code"] = code, ["Message"] = code == 1001 ? "成功" : "簽名錯誤", ["sign"] = "", ["ResultData"] = resultData };

        /// <summary>
        /// Checks "sign" against the other fields signed as the kiosk signs them (sorted "key=value" joined by '&amp;',
        /// UTF-8, SHA256withRSA) and records the outcome in the request as SignatureVerified.
        /// </summary>
        static bool Verified(JObject r)
        {
            string content = string.Join("&", r.Properties().Where(x => x.Name != "sign").OrderBy(x => x.Name, StringComparer.Ordinal).Select(x => x.Name + "=" + (string)x.Value));
            bool ok;
            try { ok = merchantKey.VerifyData(Encoding.UTF8.GetBytes(content), Convert.FromBase64String((string)r["sign"] ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
            catch (FormatException) { ok = false; }
            r["SignatureVerified"] = ok;
            return ok;
        }

        /// <summary>A PKCS#1 key: the DER SEQUENCE of the INTEGERs, base64 between the PEM lines.</summary>
        static string Pem(string label, params byte[][] ints)
        {
            byte[] der = Der(0x30, ints.SelectMany(i => Der(0x02, i[0] >= 0x80 ? new byte[] { 0 }.Concat(i) : i)));
            return "-----BEGIN " + label + "-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-----END " + label + "-----\n";
        }

        static byte[] Der(byte tag, IEnumerable<byte> body)
        {
            byte[] b = body.ToArray();
            byte[] len = BitConverter.GetBytes(b.Length).Reverse().SkipWhile(x => x == 0).ToArray();
            return new[] { tag }.Concat(b.Length < 0x80 ? new[] { (byte)b.Length } : new[] { (byte)(0x80 | len.Length) }.Concat(len)).Concat(b).ToArray();
        }
    }
}
