// Stand-in for the backend's A8 terminal calls: the signed REST api/AposA8 GetA8LoginInfo, GetA8Instructions (queued in
// data.a8.json), A8RequestData, GetAposTransaction, GetAposSummary, and SOAP PayInvoiceByA8 (the invoices' BookPayList).
using Helper;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    public static partial class Program
    {
        static void RegisterA8()
        {
            rest["GetA8LoginInfo"] = r => A8Reply(r, data["A8Login"]);
            // each queued instruction is served once, then an empty one
            rest["GetA8Instructions"] = r =>
            {
                lock (gate)
                {
                    JToken next = (data["A8Instructions"] as JArray)?.FirstOrDefault();
                    next?.Remove();
                    return A8Reply(r, next ?? new JObject());
                }
            };
            rest["A8RequestData"] = r => A8Reply(r, null);
            rest["GetAposTransaction"] = r => A8Reply(r, null);
            rest["GetAposSummary"] = r => A8Reply(r, null);
            // JsonData is the OctopusParam DES-encoded with the master secret; every invoice of InvoiceIdList must exist
            soap["PayInvoiceByA8"] = r =>
            {
                var param = JObject.Parse(CryptoUtils.DESDecode((string)r["JsonData"], (string)data["MasterSecretCode"]));
                var ids = ((string)param["InvoiceIdList"] ?? "").Split(',');
                string missing = ids.FirstOrDefault(id => data["Invoices"]?[id] == null);
                if (missing != null) return Ok(null, 2001, "賬單不存在：" + missing);
                return Ok(new JArray(ids.SelectMany(id => (IEnumerable<JToken>)data["Invoices"][id]["BookPayList"] ?? new JArray())));
            };
        }

        /// <summary>The api/AposA8 reply (iA8InstructionsRs needs every member, "sign" included); 1002 when the request's sign is wrong.</summary>
        static JObject A8Reply(JObject request, JToken resultData)
        {
            JObject reply = Reply(Verified(request) ? 1001 : 1002, resultData);
            reply["sign"] = "";
            return reply;
        }
    }
}
