// Stand-in for the POS backend: the IoT and merchant SOAP interfaces, the REST api/AposA8 interface and the
// kiosk's start page. Every request is appended as one JSON line to the request file; answers come from the
// request, from data.json (the device configuration, invoices) or from counters.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Backend
{
    public static partial class Program
    {
        static JObject data;
        static string requestFile;
        static readonly object gate = new object();
        static readonly Dictionary<string, Func<JObject, object>> soap = new Dictionary<string, Func<JObject, object>>();
        static readonly Dictionary<string, Func<JObject, object>> rest = new Dictionary<string, Func<JObject, object>>();

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18080/";
            // data.json and every other *.json beside it (one per area) make the data
            data = new JObject();
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "*.json"))
                data.Merge(JObject.Parse(File.ReadAllText(file)));
            requestFile = args.Length > 2 ? args[2] : "requests.jsonl";
            Register();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("backend on " + prefix + ", requests in " + Path.GetFullPath(requestFile));
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            string reply, type = "application/json; charset=utf-8";
            try
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = ctx.Request.Url.AbsolutePath;
                string name = path.Substring(path.LastIndexOf('/') + 1);
                JObject req;
                if (body.Contains("Envelope"))
                {
                    var call = XDocument.Parse(body).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
                    name = call.Name.LocalName;
                    req = new JObject(call.Elements().Select(e => new JProperty(e.Name.LocalName, e.Value)));
                    object result = soap.TryGetValue(name, out var f) ? f(req) : Ok(null);
                    string text = result as string ?? JsonConvert.SerializeObject(result);
                    type = "text/xml; charset=utf-8";
                    // The reply's Envelope and Body elements carry no namespace, unlike SOAP,
                    // whose envelope elements always belong to the SOAP envelope namespace; a
                    // client that checks that namespace would not accept this reply.
                    reply = new XElement("Envelope", new XElement("Body", new XElement(name + "Response", new XElement(name + "Result", text)))).ToString(SaveOptions.DisableFormatting);
                }
                else if (path.Contains("/api/") || path.Contains("/OctopusApi/"))
                {
                    req = body.TrimStart().StartsWith("{") ? JObject.Parse(body) : new JObject();
                    object result = rest.TryGetValue(name, out var f) ? f(req) : Ok(null);
                    reply = result as string ?? JsonConvert.SerializeObject(result);
                }
                else
                {
                    req = new JObject { ["Query"] = ctx.Request.Url.Query };
                    type = "text/html; charset=utf-8";
                    reply = Page(path, ctx.Request.QueryString);
                }
                Record(ctx.Request.HttpMethod, path, name, req);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                ctx.Response.StatusCode = 500;
                // A failure is answered with status 500 and the bare exception message, not with
                // the SOAP Fault envelope that a SOAP service sends with that status.
                reply = ex.Message;
            }
            byte[] buf = Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = buf.Length;
            ctx.Response.OutputStream.Write(buf, 0, buf.Length);
            ctx.Response.Close();
        }

        static void Record(string method, string path, string name, JObject req)
        {
            var line = new JObject { ["Time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), ["Method"] = method, ["Path"] = path, ["Name"] = name, ["Request"] = req };
            lock (gate) File.AppendAllText(requestFile, line.ToString(Formatting.None) + "\n");
            Console.WriteLine("backend: " + method + " " + name);
        }

        /// <summary>The usual reply: StateList with 1001 and the given ResultData.</summary>
        static JObject Ok(object resultData, int code = 1001, string msg = "成功")
        {
            var r = new JObject { ["StateList"] = new JArray(new JObject { ["StateCode"] = code, ["StateMsg"] = msg, ["Message"] = msg }) };
            if (resultData != null) r["ResultData"] = JToken.FromObject(resultData);
            return r;
        }

        static JObject Json(JObject req, string key = "JsonData")
        {
            string s = (string)req[key];
            return string.IsNullOrEmpty(s) || !s.TrimStart().StartsWith("{") ? new JObject() : JObject.Parse(s);
        }

        static string Page(string path, System.Collections.Specialized.NameValueCollection query)
        {
            return PrintPage(path, query) ?? "<html><head><title>POS</title></head><body><h1>" + (string)data["StartPageTitle"] + "</h1><p>" + WebUtility.HtmlEncode(path) + "</p></body></html>";
        }

        static void Register()
        {
            // each area registers its handlers in a static method named Register<Area>
            foreach (var m in typeof(Program).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Where(m => m.Name.StartsWith("Register") && m.Name != "Register"))
                m.Invoke(null, null);
            // The IoT interface: DoType 0 asks for this device's configuration; the others are records.
            soap["DeviceOperation"] = r => Json(r).Value<long?>("DoType") == 0 ? Ok(data["Device"]) : Ok(new { ResultType = 1 });
            soap["DeviceOperationEncrypt"] = r => Ok(new { ResultType = 1 });
            soap["DeviceStateLog"] = r => Ok(new { ResultType = 1 });
        }
    }
}
