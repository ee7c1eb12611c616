// Stand-in for the merchant interface's Octopus V2 calls (TelriRixJSEvent.OctopusCharge, .OctopusAddValue and their ends): invoice check, receipt
// sequence numbers, paid invoices and recharges; invoices come from data.octopus.json, paid ones and recharges are kept in memory.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    public static partial class Program
    {
        static int octopusSequence, octopusRecharge;
        static readonly HashSet<string> paidInvoices = new HashSet<string>();
        static readonly JObject recharges = new JObject();

        /// <summary>JsonData as the kiosk DES-encodes it with its MasterSecretCode.</summary>
        static JObject Decoded(JObject req) => JObject.Parse(Helper.CryptoUtils.DESDecode((string)req["JsonData"], (string)data["OctopusSecretCode"]));

        /// <summary>The invoice ids of the request, or null when one is unknown or already paid.</summary>
        static string[] UnpaidInvoices(JObject p)
        {
            string[] ids = ((string)p["InvoiceIdList"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            lock (paidInvoices)
                return ids.Length > 0 && ids.All(id => data["OctopusInvoices"]?[id] != null && !paidInvoices.Contains(id)) ? ids : null;
        }

        static void RegisterOctopus()
        {
            soap["CheckInvoiceByOctopus"] = r => UnpaidInvoices(Json(r)) != null ? Ok(new { ResultType = 1 }) : Ok(null, 1000, "存在已失效的未繳費帳單");
            // receipt numbers: date and a counter; the kiosk writes digits 9-12 into the card's AI bytes
            soap["GetOctopusSequenceNo"] = r =>
            {
                lock (paidInvoices) return Ok(new { ResultType = 1, OctopusSequenceNo = DateTime.Now.ToString("yyyyMMdd") + (++octopusSequence).ToString("D5") });
            };
            soap["KioskHasPaySuccessInvoiceByOctopus"] = r =>
            {
                string[] ids = UnpaidInvoices(Decoded(r));
                if (ids == null) return Ok(null, 1000, "存在已失效的未繳費帳單");
                lock (paidInvoices) paidInvoices.UnionWith(ids);
                return Ok(ids.SelectMany(id => data["OctopusInvoices"][id]));
            };
            soap["OctopusRecharge"] = r =>
            {
                JObject p = Decoded(r);
                lock (paidInvoices)
                {
                    string id = "R" + (++octopusRecharge).ToString("D6");
                    // kept for the add-value receipt (PrintDetails); the amount is in tenths of a dollar
                    recharges[id] = new JObject { ["RechargeNo"] = id, ["Amount"] = "HKD " + (((int?)p["AmountOfRecharge"] ?? 0) / 10m).ToString("0.00"), ["Time"] = p["AddTime"], ["ReceiptNo"] = p["OctopusReceiptNo"] };
                    return Ok(new { ResultType = 1, ChargeTime = p["AddTime"], OctopusSequenceNo = p["OctopusReceiptNo"], OctopusRechargeId = id });
                }
            };
        }
    }
}
