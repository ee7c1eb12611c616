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
                c["AccessCredentialsQRCode"] = new JObject(ids.Select(id => new JProperty(id.ToString(), "AC" + id + "-B" + p["BookIdList"] + "-D" + p["DoType"])));
                return Ok(c);
            };
        }

        /// <summary>The receipt pages: the invoice (or add value) whose id is DES-encoded in "id", every value of its data as a line; null for other paths.</summary>
        static string PrintPage(string path, NameValueCollection query)
        {
            bool invoice = path.Contains("/Invoice/PrintInvoice");
            if (!invoice && !path.Contains("/OctopusManage/PrintDetails")) return null;
            string id = Helper.CryptoUtils.DESDecode(query["id"] ?? "", (string)data["MasterSecretCode"]);
            var found = (invoice ? new[] { data["Invoices"]?[id], data["OctopusInvoices"]?[id] } : new[] { recharges[id] }).OfType<JContainer>().ToList();
            string rows = found.Count == 0 ? "<p>No record for " + WebUtility.HtmlEncode(id) + "</p>"
                : string.Concat(found.SelectMany(t => t.DescendantsAndSelf().OfType<JProperty>()).Where(x => x.Value is JValue).Select(x => "<p>" + x.Name + ": " + WebUtility.HtmlEncode(x.Value.ToString()) + "</p>"));
            return "<html><head><title>Receipt</title></head><body><h1>" + (invoice ? "Receipt" : "Add Value Receipt") + "</h1><p>Id: " + WebUtility.HtmlEncode(id)
                + "</p>" + rows + "<p>Language " + query["Language"] + " ClientType " + query["ClientType"] + " PrintType " + query["PrintType"] + "</p></body></html>";
        }
    }
}
