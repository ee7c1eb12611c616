// Stands in for the backend's printing side: the receipt pages (PrintInvoice, PrintDetails), AddPrintRecord and CreateAccessCredentials.
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading;

namespace Backend
{
    public static partial class Program
    {
        static int printRecords, credentials = 9000;

        static void RegisterPrint()
        {
            soap["AddPrintRecord"] = r => Ok(new { ResultType = 1, PrintRecordId = Interlocked.Increment(ref printRecords), OctopusReceiptNo = (string)Json(r)["OctopusReceiptNo"] });
            // one credential per person of the booking, each with its QR code
            soap["CreateAccessCredentials"] = r =>
            {
                var p = Json(r);
                var book = data["Bookings"]?[(string)p["BookIdList"] ?? ""] as JObject;
                if (book == null) return Ok(new { ResultType = 2, ResultMessage = "no booking " + p["BookIdList"] }, 1002, "no booking");
                var ids = Enumerable.Range(0, (int?)book["Persons"] ?? 1).Select(_ => (long)Interlocked.Increment(ref credentials)).ToList();
                var c = (JObject)book.DeepClone();
                c["ResultType"] = 1;
                c["AccessCredentialsId"] = ids[0];
                c["AccessCredentialsIdList"] = string.Join(",", ids);
                c["AccessCredentialsQRCode"] = new JObject(ids.Select(id => new JProperty(id.ToString(), "AC" + id + "-B" + p["BookIdList"] + "-D" + p["DoType"] + "-" + p["StartTime"])));
                return Ok(c);
            };
        }

        /// <summary>The receipt pages: the invoice (or add value) whose id is DES-encoded in "id"; null for other paths.</summary>
        static string PrintPage(string path, NameValueCollection query)
        {
            string kind = path.Contains("/Invoice/PrintInvoice") ? "Invoices" : path.Contains("/OctopusManage/PrintDetails") ? "Recharges" : null;
            if (kind == null) return null;
            string id = Helper.CryptoUtils.DESDecode(query["id"] ?? "", (string)data["MasterSecretCode"]);
            var item = data[kind]?[id] as JObject;
            string rows = item == null ? "<p>Not found: " + WebUtility.HtmlEncode(id) + "</p>"
                : string.Concat(item.Properties().Select(x => "<p>" + x.Name + ": " + WebUtility.HtmlEncode(x.Value.ToString()) + "</p>"));
            return "<html><head><title>Receipt</title></head><body><h1>" + (kind == "Invoices" ? "Receipt" : "Add Value Receipt") + "</h1><p>Id: " + WebUtility.HtmlEncode(id)
                + "</p>" + rows + "<p>Language " + query["Language"] + " ClientType " + query["ClientType"] + " PrintType " + query["PrintType"] + "</p></body></html>";
        }
    }
}
