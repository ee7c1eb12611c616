// Stands in for the KPay payment terminal on the MQTT broker: answers the kiosk's Request4KPayRestApi with Response4KPayRestApi and reports payments, voids and refunds with Monitor4KPayCallbackUrl, from the sales it took.
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace KPayTerminal
{
    public static class Program
    {
        class Sale { public JObject Data; public bool Processing; }

        static IMqttClient client;
        static readonly object gate = new object();
        static readonly ConcurrentDictionary<string, Sale> sales = new ConcurrentDictionary<string, Sale>();
        static int waitMs, processMs, count;
        static string receiptFile;
        static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            [10000] = "success", [20010] = "transaction finished, cannot close", [20011] = "transaction processing",
            [40001] = "original transaction not found or not paid", [40004] = "outTradeNo not found", [40400] = "unknown path",
        };

        /// <summary>Args: broker host, port, seconds until the customer presents the card, seconds the payment takes, receipt file.</summary>
        public static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 1883;
            waitMs = (int)(1000 * (args.Length > 2 ? double.Parse(args[2]) : 5));
            processMs = (int)(1000 * (args.Length > 3 ? double.Parse(args[3]) : 3));
            receiptFile = args.Length > 4 ? args[4] : "kpay_receipts.txt";
            client = new MqttFactory().CreateMqttClient();
            client.ConnectedAsync += e => client.SubscribeAsync("business/device/+/ThirdPostData", MqttQualityOfServiceLevel.ExactlyOnce);
            client.DisconnectedAsync += e =>
            {
                Task.Run(async () => { await Task.Delay(1000); try { await client.ReconnectAsync(); } catch (Exception) { } });
                return Task.CompletedTask;
            };
            client.ApplicationMessageReceivedAsync += e =>
            {
                Handle(e.ApplicationMessage.Topic.Split('/')[2], JObject.Parse(Encoding.UTF8.GetString(e.ApplicationMessage.Payload)));
                return Task.CompletedTask;
            };
            try { client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(host, port).WithClientId("kpay_terminal").WithCleanSession(true).Build()).Wait(); }
            catch (Exception) { }
            Console.WriteLine("kpay terminal on " + host + ":" + port + ", receipts in " + Path.GetFullPath(receiptFile));
            Thread.Sleep(Timeout.Infinite);
        }

        static void Handle(string terminalId, JObject req)
        {
            string path = (string)req["reqPath"];
            var body = req["reqBody"] as JObject ?? new JObject();
            string no = (string)body["outTradeNo"] ?? Regex.Match(path, "outTradeNo=([^&]*)").Groups[1].Value;
            Console.WriteLine("kpay <- " + req["reqMethod"] + " " + path + " " + body.ToString(Formatting.None));
            int code = 10000;
            JToken data = new JObject { ["outTradeNo"] = no };
            JObject callback = null;
            lock (gate)
            {
                sales.TryGetValue(no, out Sale sale);
                switch (path.Split('?')[0])
                {
                    case "/v2/pos/sales":
                        sale = sales[no] = new Sale { Data = NewSale(terminalId, body) };
                        data["payAmount"] = body["payAmount"];
                        Task.Run(() => Pay(req, sale));
                        break;
                    case "/v2/pos/sales/close":
                        code = sale == null ? 40004 : sale.Processing ? 20011 : (int)sale.Data["payResult"] != 1 ? 20010 : 10000;
                        if (code == 10000) sale.Data["payResult"] = 6;
                        break;
                    case "/v2/pos/query":
                        if (sale != null) data = sale.Data.DeepClone(); else code = 40004;
                        break;
                    case "/v2/pos/sales/cancel":
                    case "/v2/pos/sales/refund":
                        bool refund = path.EndsWith("refund");
                        string key = (long?)body["refundType"] == 2 ? "transactionNo" : "refNo";
                        sale = refund ? sales.Values.FirstOrDefault(s => (string)s.Data[key] == (string)body[key])
                            : sales.TryGetValue((string)body["originOutTradeNo"] ?? "", out var origin) ? origin : null;
                        if (sale == null || (int)sale.Data["payResult"] != 2 || refund && long.Parse((string)body["refundAmount"]) > long.Parse((string)sale.Data["payAmount"]))
                        {
                            code = 40001;
                            break;
                        }
                        sale.Data["payResult"] = refund ? 4 : 5;
                        callback = (JObject)sale.Data.DeepClone();
                        callback["transactionType"] = refund ? 2 : 6;
                        callback["payResult"] = 2;
                        callback["outTradeNO"] = no;
                        callback["orgTransactionNo"] = sale.Data["transactionNo"];
                        callback["orgTraceNo"] = sale.Data["traceNo"];
                        callback["commitTime"] = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                        if (refund) callback["payAmount"] = body["refundAmount"];
                        break;
                    case "/v2/pos/print":
                        File.AppendAllLines(receiptFile, body["steps"].Select(s => (string)s["printType"] switch
                        {
                            "LR_TEXT" => s["leftTextContent"] + "  " + s["rightTextContent"],
                            "BAR_CODE" => "[barcode " + s["barcodeContent"] + "]",
                            "FEED" => new string('\n', Math.Max(0, (int)s["feedLine"] - 1)),
                            _ => (string)s["textContent"],
                        }));
                        break;
                    default:
                        code = 40400;
                        break;
                }
            }
            Send(req, new JObject { ["apiMethod"] = "Response4KPayRestApi", ["resultData"] = new JObject { ["code"] = code, ["message"] = messages[code], ["data"] = code == 10000 ? data : null } });
            if (callback != null) Send(req, new JObject { ["apiMethod"] = "Monitor4KPayCallbackUrl", ["body"] = callback });
        }

        /// <summary>The sale as the terminal reports it (CallBackData), pending until the customer pays.</summary>
        static JObject NewSale(string terminalId, JObject body)
        {
            int n = Interlocked.Increment(ref count);
            string transactionNo = DateTime.Now.ToString("yyyyMMddHHmmss") + n.ToString("D4");
            return new JObject
            {
                ["outTradeNO"] = body["outTradeNo"], ["payAmount"] = body["payAmount"], ["payCurrency"] = body["payCurrency"],
                ["payMethod"] = body["paymentType"], ["transactionType"] = 1, ["payResult"] = 1, ["description"] = "Approved",
                ["transactionNo"] = transactionNo, ["refNo"] = n.ToString("D12"), ["paymentId"] = transactionNo,
                ["kpayOutTradeNo"] = terminalId.PadRight(8, '0') + transactionNo, ["kpayMerchantNo"] = terminalId, ["deviceID"] = terminalId,
                ["cardNo"] = "************" + (n % 10000).ToString("D4"), ["cardInputCode"] = "C", ["batchNo"] = "000001",
                ["traceNo"] = n.ToString("D6"), ["authCode"] = n.ToString("D6"), ["commitTime"] = 0L,
                ["terminalType"] = "KPay stand-in", ["appVersion"] = "1.0.0", ["receiptDisclaimersEN"] = "Thank you for your payment",
                ["receiptNoSignatureEN"] = "NO SIGNATURE REQUIRED", ["receiptSignatureConfirmEN"] = "I ACKNOWLEDGE SATISFACTORY RECEIPT OF RELATIVE GOODS/SERVICES",
            };
        }

        /// <summary>The customer presents the card after waitMs unless the sale was closed; the payment then takes processMs.</summary>
        static async Task Pay(JObject req, Sale sale)
        {
            await Task.Delay(waitMs);
            lock (gate)
            {
                if ((int)sale.Data["payResult"] != 1) return;
                sale.Processing = true;
            }
            await Task.Delay(processMs);
            JObject paid;
            lock (gate)
            {
                sale.Processing = false;
                sale.Data["payResult"] = 2;
                sale.Data["commitTime"] = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                paid = (JObject)sale.Data.DeepClone();
            }
            Send(req, new JObject { ["apiMethod"] = "Monitor4KPayCallbackUrl", ["body"] = paid });
        }

        /// <summary>Publishes to the topic the kiosk subscribes: business/device/{mqttUserName}/ThirdUpdateStatus.</summary>
        static void Send(JObject req, JObject message)
        {
            message["mqttUUId"] = req["mqttUUId"];
            message["mqttUserName"] = req["mqttUserName"];
            message["addTime"] = DateTime.Now;
            Console.WriteLine("kpay -> " + message["apiMethod"] + " " + ((string)message["resultData"]?["code"] ?? message["body"]["transactionType"] + "/" + message["body"]["outTradeNO"]));
            client.PublishAsync(new MqttApplicationMessage
            {
                Topic = "business/device/" + req["mqttUserName"] + "/ThirdUpdateStatus",
                Payload = Encoding.UTF8.GetBytes(message.ToString(Formatting.None)),
                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
            });
        }
    }
}
