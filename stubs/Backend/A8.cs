// Stand-in for the backend's A8 terminal calls: REST api/AposA8 GetA8LoginInfo, GetA8Instructions, A8RequestData,
// GetAposTransaction, GetAposSummary and SOAP PayInvoiceByA8, answered from data.a8.json and the request.
using Helper;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Backend
{
    public static partial class Program
    {
        static int a8InstructionsGiven;

        static void RegisterA8()
        {
            rest["GetA8LoginInfo"] = r => A8Reply(data["A8Login"]);
            // each queued instruction is handed out once, then an empty one
            rest["GetA8Instructions"] = r =>
            {
                var queue = (JArray)data["A8Instructions"];
                lock (gate) return A8Reply(a8InstructionsGiven < queue.Count ? queue[a8InstructionsGiven++] : new JObject());
            };
            rest["A8RequestData"] = r => A8Reply(1);
            rest["GetAposTransaction"] = r => A8Reply(1);
            rest["GetAposSummary"] = r => A8Reply(1);
            // JsonData is the DES-encoded OctopusParam; the answer is the BookPayList of each invoice in InvoiceIdList
            soap["PayInvoiceByA8"] = r =>
            {
                var param = JObject.Parse(CryptoUtils.DESDecode((string)r["JsonData"], (string)data["MasterSecretCode"]));
                var ids = ((string)param["InvoiceIdList"] ?? "").Split(',');
                var missing = ids.FirstOrDefault(id => data["Invoices"]?[id] == null);
                if (missing != null) return Ok(null, 2001, "賬單不存在：" + missing);
                return Ok(new JArray(ids.SelectMany(id => data["Invoices"][id]["BookPayList"])));
            };
        }

        /// <summary>The api/AposA8 reply: Code, Message, sign and ResultData.</summary>
        static JObject A8Reply(object resultData) =>
            new JObject { ["Code"] = 1001, ["Message"] = "成功", ["sign"] = "", ["ResultData"] = JToken.FromObject(resultData) };
    }
}
