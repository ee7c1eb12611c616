// Stand-in for the Octopus server API (Kinetics_URL, Life_URL, Swisn_URL; SoldaTro.Api.OctopusRequest, Helper.Constant.PushTerminalMessage).
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Backend
{
    public static partial class Program
    {
        const int OctopusMachine = 0x5E01; // the machine id of the server's own card transactions
        static readonly Dictionary<string, JObject> octopusTrans = new Dictionary<string, JObject>();
        static readonly List<JObject> octopusUnsettled = new List<JObject>();
        static readonly Dictionary<string, string> octopusXFiles = new Dictionary<string, string>();
        static long octopusSeq;

        /// <summary>
        /// A charge opens a transaction (processing) and offers it to the reader; the kiosk's PushTerminalMessage after the
        /// reader performed it makes it done with the card. Add value and enquiry work on the card of the reader stand-ins'
        /// card state file; settlement writes the completed transactions into an X-file kept for GetSettlementFile.
        /// </summary>
        static void RegisterOctopusApi()
        {
            rest["HandheldSameTransaction"] = r =>
            {
                lock (octopusTrans)
                {
                    decimal amount = r.Value<decimal?>("DeductAmount") ?? 0;
                    string invoices = (string)r["InvoiceIdList"] ?? "";
                    var same = octopusTrans.Values.FirstOrDefault(t => (string)t["InvoiceIdList"] == invoices && (string)t["TransactionStatus"] != "cancelled");
                    if (same != null) return Ok(same, 1130, "[\"These invoices already have an Octopus transaction\",\"此賬單已有八達通交易\"]");
                    if (amount <= 0 || invoices == "") return Ok(new { }, 1000, "[\"Invalid amount\",\"金額無效\"]");
                    string id = DateTime.Now.ToString("yyyyMMddHHmmss") + (++octopusSeq % 1000).ToString("000");
                    var tr = new JObject { ["TransactionId"] = "OT" + id, ["TransID"] = id, ["DeductAmount"] = amount, ["InvoiceIdList"] = invoices, ["TransactionStatus"] = "processing" };
                    octopusTrans[id] = tr;
                    OfferToReader(tr);
                    return Ok(tr);
                }
            };
            // processing is offered to the reader again, so the kiosk can perform it once more
            rest["PerformStatus"] = r =>
            {
                lock (octopusTrans)
                {
                    if (!octopusTrans.TryGetValue((string)r["TransID"] ?? "", out var tr)) return Ok(null, 1000, "[\"No such transaction\",\"查無此交易\"]");
                    if ((string)tr["TransactionStatus"] == "cancelled") return Ok(tr, 1000, "[\"Transaction cancelled\",\"交易已取消\"]");
                    if ((string)tr["TransactionStatus"] == "processing") OfferToReader(tr);
                    return Ok(tr);
                }
            };
            rest["CancelPerform"] = r =>
            {
                lock (octopusTrans)
                {
                    if (!octopusTrans.TryGetValue((string)r["TransID"] ?? "", out var tr)) return Ok(null, 1000, "[\"No such transaction\",\"查無此交易\"]");
                    if ((string)tr["TransactionStatus"] == "done") return Ok(tr, 1000, "[\"Transaction completed\",\"交易已完成，無法取消\"]");
                    tr["TransactionStatus"] = "cancelled";
                    WithdrawFromReader(tr);
                    return Ok(tr);
                }
            };
            rest["PushTerminalMessage"] = r =>
            {
                lock (octopusTrans)
                {
                    if (!octopusTrans.TryGetValue((string)r["TransID"] ?? "", out var tr) || (string)tr["TransactionStatus"] != "processing") return Ok(null, 1000, "[\"No such transaction\",\"查無此交易\"]");
                    int[] card = Card(CardLines());
                    tr["TransactionStatus"] = "done";
                    WithdrawFromReader(tr);
                    tr["CardId"] = card[0];
                    tr["RemainingValue"] = card[1] / 10m;
                    octopusUnsettled.Add(tr);
                    return Ok(null);
                }
            };
            rest["EnquireOctopus"] = r =>
            {
                if (!File.Exists(CardFile)) return Ok(null, 1000, NoCard);
                int[] card = Card(CardLines());
                return Ok(new { CardId = card[0], IDm = "0101" + card[0].ToString("X12"), RemainingValue = card[1] / 10m });
            };
            rest["AddValue"] = r =>
            {
                lock (octopusTrans)
                {
                    decimal amount = r.Value<decimal?>("AddValueAmount") ?? 0;
                    int value = (int)Math.Round(amount * 10);
                    if (!File.Exists(CardFile)) return Ok(null, 1000, NoCard);
                    List<string> lines = CardLines();
                    int[] card = Card(lines);
                    if (value <= 0) return Ok(null, 1000, "[\"Invalid amount\",\"金額無效\"]");
                    if (card[1] + value > 10000) return Ok(null, 1000, "[\"Over the stored value limit\",\"超出儲值上限\"]");
                    // the card state file's lines: "cardId balance", then "time amount spType machineId serviceInfo settled", newest first
                    lines[0] = card[0] + " " + (card[1] + value);
                    lines.Insert(1, (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 946684800L) + " " + value + " 1 " + OctopusMachine + " 0 0");
                    File.WriteAllLines(CardFile, lines);
                    var tr = new JObject { ["TransID"] = DateTime.Now.ToString("yyyyMMddHHmmss") + (++octopusSeq % 1000).ToString("000"), ["CardId"] = card[0], ["AddValueAmount"] = amount, ["RemainingValue"] = (card[1] + value) / 10m };
                    octopusUnsettled.Add(tr);
                    return Ok(tr);
                }
            };
            rest["Settlement"] = r =>
            {
                lock (octopusTrans)
                {
                    string name = "XF" + OctopusMachine.ToString("X") + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
                    var file = new StringBuilder("DEVICE " + OctopusMachine.ToString("X") + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
                    decimal sum = 0;
                    foreach (var tr in octopusUnsettled)
                    {
                        decimal amount = (decimal?)tr["AddValueAmount"] ?? -(decimal)tr["DeductAmount"];
                        file.Append("TXN " + tr["TransID"] + " " + tr["CardId"] + " " + amount + "\n");
                        sum += amount;
                    }
                    file.Append("END " + octopusUnsettled.Count + " " + sum + "\n");
                    octopusXFiles[name] = file.ToString();
                    var result = new[] { new { XFileName = name, Count = octopusUnsettled.Count, Total = sum } };
                    octopusUnsettled.Clear();
                    return Ok(result);
                }
            };
            rest["GetSettlementFile"] = r =>
            {
                lock (octopusTrans)
                {
                    string name = (string)r["XFileName"] ?? "";
                    if (!octopusXFiles.TryGetValue(name, out string text)) return Ok(null, 1000, "[\"No such settlement file\",\"查無此結算文件\"]");
                    byte[] content = Encoding.UTF8.GetBytes(text);
                    return Ok(new[] { new { Name = name, Length = content.Length, FileContent = content } });
                }
            };
        }

        /// <summary>The reader stand-ins' card state file (env OCTOPUS_CARD_STATE, as stubs/native/card.h reads it).</summary>
        static string CardFile => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OCTOPUS_CARD_STATE")) ? "octopus_card.txt" : Environment.GetEnvironmentVariable("OCTOPUS_CARD_STATE");

        /// <summary>No card state file: no card on the reader (as stubs/native/ocrl.c answers).</summary>
        const string NoCard = "[\"Please tap card\",\"請拍卡\"]";

        static List<string> CardLines() => File.ReadAllLines(CardFile).ToList();

        /// <summary>Card id and balance (tenths) from the first line.</summary>
        static int[] Card(List<string> lines) => lines[0].Split(' ').Select(int.Parse).ToArray();

        /// <summary>Offers the charge to the reader (stubs/native/ocrl.c takes it when the kiosk performs its TransID): "id deduct tenths receipt".</summary>
        static void OfferToReader(JObject tr) => File.WriteAllText(CardFile + ".trans", tr["TransID"] + " deduct " + (int)Math.Round((decimal)tr["DeductAmount"] * 10) + " " + tr["TransID"] + "\n");

        /// <summary>Takes back an offer the reader has not taken (a done or cancelled transaction is not performed again).</summary>
        static void WithdrawFromReader(JObject tr)
        {
            string offer = CardFile + ".trans";
            if (File.Exists(offer) && File.ReadAllText(offer).StartsWith(tr["TransID"] + " ")) File.Delete(offer);
        }
    }
}
