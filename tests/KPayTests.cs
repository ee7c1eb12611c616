/*
 * Runs the KPay terminal flows through the MQTT broker the fixture starts: port check, sale,
 * close, query, void, refund, reprint, replies for other requests, a stalled broker, and
 * reconnecting with a heartbeat. Each test calls a KPay entry point of TelriRixJSEvent with a
 * '#'-separated argument string. It then polls the fixture's captured output until a page call
 * appears more times than it did before the action, so output from earlier tests cannot satisfy
 * the wait. The constructor blocks until the client is connected and subscribed. Tests that stop
 * or kill the broker resume or restart it and wait for the client to reconnect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Helper;
using Model;
using Newtonsoft.Json.Linq;
using SoldaTro;
using Xunit;

namespace Tests
{
    /// <summary>KPay over the broker with the terminal stand-in (<see cref="KioskFixture"/>), as the Kiosk's start connects it.</summary>
    [Collection("Kiosk")]
    public class KPayTests
    {
        readonly KioskFixture k;
        /// <summary>
        /// Read on every access, so it follows the field being set to null and restored in the port
        /// check test.
        /// </summary>
        static MqttService Mqtt => TelriRixJSEvent.Instance.mqttService;

        public KPayTests(KioskFixture fixture)
        {
            k = fixture;
            // connected and the reply topic subscribed
            Assert.True(Until(() => Mqtt?.service?._mqttClient.IsConnected == true && typeof(MqttService).GetField("topics", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Mqtt) != null));
        }

        static bool Until(Func<bool> done, int ms = 10000) => KioskFixture.Until(done, ms);

        /// <summary>
        /// Counts literal, regex-escaped occurrences in all output captured so far, not only new
        /// output.
        /// </summary>
        int Count(string text) => Regex.Matches(k.Output.ToString(), Regex.Escape(text)).Count;

        /// <summary>
        /// True once the count rises above the snapshot taken before the action, or false after ms
        /// milliseconds.
        /// </summary>
        bool SawMore(string text, int before, int ms = 10000) => Until(() => Count(text) > before, ms);

        /// <summary>A sale of invoice 5001 that the customer pays; returns the payment the backend recorded (PayInvoiceByA8).</summary>
        JObject PaidSale(string outTradeNo)
        {
            // The counts are taken before the sale starts, so each wait below needs a new page
            // call.
            int sales = Count("ShowSalesSuccess"), paid = Count("ShowPollStatusSuccess"), printed = Count("ShowPrintSuccess");
            // Fields used here: user id 7, token "token7", amount 12.50, out trade number, and
            // invoice 5001; the assertions in the sale test trace these into the recorded payment.
            TelriRixJSEvent.Instance.KPaySalesCharge("7#token7#12.50#1#" + outTradeNo + "#5001");
            Assert.True(SawMore("page <- ShowSalesSuccess(\"發起支付成功，請提示用戶進行繳費\", \"1001\")", sales));
            Assert.True(SawMore("page <- ShowPollStatusSuccess(\"交易成功\", \"1001\", \"0\")", paid));
            Assert.True(SawMore("page <- ShowPrintSuccess(\"打印成功\", \"1001\")", printed));
            // Clears the payment flag before the next test starts a sale.
            StaffInfo.CurrentUser.IsPayment = false;
            // Takes the most recent PayInvoiceByA8 request, DES-decodes its JsonData with the
            // master secret code, and parses it as JSON.
            return JObject.Parse(CryptoUtils.DESDecode((string)JObject.Parse(k.Recorded("PayInvoiceByA8").Last())["Request"]["JsonData"], Settings.MasterSecretCode));
        }

        [Fact]
        public void PortCheckTellsConnectedOrNotConfigured()
        {
            TelriRixJSEvent.Instance.KPayPortCheck("");
            Assert.Equal("KPayShowPortCheck", StaffInfo.CurrentUser.WBJSFunctionName);
            Assert.Equal(new object[] { "MQTT已連接，可以發起KPay綫下支付終端", "1001" }, StaffInfo.CurrentUser.objArray);
            var service = Mqtt;
            // With the service set to null the port check gives the not-configured reply; it is
            // restored before the assert, so a failing assert cannot leave it null.
            TelriRixJSEvent.Instance.mqttService = null;
            TelriRixJSEvent.Instance.KPayPortCheck("");
            TelriRixJSEvent.Instance.mqttService = service;
            Assert.Equal(new object[] { "未開啓KPay依賴配置，請聯係系統管理員", "1000" }, StaffInfo.CurrentUser.objArray);
        }

        [Fact]
        public void SalePaidRecordsTheInvoicePaymentAndPrintsTheReceipt()
        {
            var paid = PaidSale("KP-SALE");
            Assert.Equal("5001", (string)paid["InvoiceIdList"]);
            Assert.Equal(7, (long)paid["UserId"]);
            Assert.Equal("token7", (string)paid["UserToken"]);
            // The amount is recorded in cents: 12.50 becomes 1250.
            Assert.Equal(1250, (int)paid["AmountOfRecharge"]);
            Assert.Equal("VISA(線下支付終端)", (string)paid["ChargeMethod"]);
            // Receipts are appended to kpay_receipts.txt in the working directory.
            Assert.Contains("TOTAL 總額  HKD 12.50", File.ReadAllText("kpay_receipts.txt"));
        }

        [Fact]
        public void PaidSaleWhoseInvoiceIsMissingMailsTheAlertWithoutTheSecrets()
        {
            int mails = k.Recorded("SendMail").Length;
            // Invoice 999999 is used as one the backend lacks; the mail wait below allows 20
            // seconds.
            TelriRixJSEvent.Instance.KPaySalesCharge("7#token7#12.50#1#KP-LOST#999999");
            Assert.True(Until(() => k.Recorded("SendMail").Length > mails, 20000));
            // The SendMail JsonData is parsed directly as JSON, without DES-decoding, to read its
            // Content.
            string content = (string)JObject.Parse((string)JObject.Parse(k.Recorded("SendMail").Last())["Request"]["JsonData"])["Content"];
            Assert.Contains("\"UserToken\":null", content);
            Assert.DoesNotContain(Settings.MasterSecretCode, content);
            StaffInfo.CurrentUser.IsPayment = false;
        }

        [Fact]
        public void CloseOfAnUnpaidSale()
        {
            int sales = Count("ShowSalesSuccess"), closed = Count("ShowCancelSuccess(\"取消成功\"");
            // A sale of 5 with no invoice field, closed before it is paid.
            TelriRixJSEvent.Instance.KPaySalesCharge("7#token7#5#1#KP-CLOSE");
            Assert.True(SawMore("ShowSalesSuccess", sales));
            TelriRixJSEvent.Instance.KPayCancelCharge("7#token7#KP-CLOSE");
            Assert.True(SawMore("page <- ShowCancelSuccess(\"取消成功\", \"1001\")", closed));
        }

        [Fact]
        public void QueryOfAPaidSale()
        {
            PaidSale("KP-QUERY");
            int found = Count("ShowQuerySuccess");
            TelriRixJSEvent.Instance.KPayQueryCharge("7#token7#KP-QUERY");
            Assert.True(SawMore("page <- ShowQuerySuccess(\"查詢成功\", \"1001\")", found));
        }

        [Fact]
        public void VoidOfAPaidSale()
        {
            PaidSale("KP-VOID");
            int started = Count("ShowCancelSuccess(\"發起撤銷交易成功\""), done = Count("ShowCancelResultSuccess(\"撤銷成功\"");
            // The void gets its own out trade number, KP-VOID-1, and names the paid sale KP-VOID.
            TelriRixJSEvent.Instance.KPayCancel("7#token7#KP-VOID-1#KP-VOID");
            Assert.True(SawMore("page <- ShowCancelSuccess(\"發起撤銷交易成功\", \"1001\")", started));
            Assert.True(SawMore("page <- ShowCancelResultSuccess(\"撤銷成功\", \"1001\")", done));
        }

        [Fact]
        public void RefundOfAPaidSale()
        {
            var paid = PaidSale("KP-REFUND");
            int started = Count("ShowCancelSuccess(\"發起退款交易成功\""), done = Count("ShowCancelResultSuccess(\"退款成功\"");
            // The refund sends the channel trade number and commit time taken from the recorded
            // payment of the sale.
            TelriRixJSEvent.Instance.KPayRefund("7#token7#KP-REFUND-1#12.50#2#" + paid["Channeltradeno"] + "#" + paid["commitTime"]);
            Assert.True(SawMore("page <- ShowCancelSuccess(\"發起退款交易成功\", \"1001\")", started));
            Assert.True(SawMore("page <- ShowCancelResultSuccess(\"退款成功\", \"1001\")", done));
        }

        [Fact]
        public void ReprintOfAPaidSale()
        {
            PaidSale("KP-PRINT");
            // Counts the "Customer Copy" blocks before the reprint; the reprint must add exactly
            // one.
            int printed = Count("ShowPrintSuccess"), copies = Regex.Matches(File.ReadAllText("kpay_receipts.txt"), "Customer Copy").Count;
            TelriRixJSEvent.Instance.KPayReprintReceipt("KP-PRINT");
            Assert.True(SawMore("page <- ShowPrintSuccess(\"打印成功\", \"1001\")", printed));
            Assert.Equal(copies + 1, Regex.Matches(File.ReadAllText("kpay_receipts.txt"), "Customer Copy").Count);
        }

        [Fact]
        public void ClosingASaleBeingPaidOrPaidIsRefused()
        {
            int sales = Count("ShowSalesSuccess"), paid = Count("ShowPollStatusSuccess");
            TelriRixJSEvent.Instance.KPaySalesCharge("7#token7#5#1#KP-CODES");
            Assert.True(SawMore("ShowSalesSuccess", sales));
            // Waits 2.5 seconds so the sale is being processed: the first close is refused with
            // 20011, and once the poll reports success a second close is refused with 20010.
            Thread.Sleep(2500);
            TelriRixJSEvent.Instance.KPayCancelCharge("7#token7#KP-CODES");
            Assert.True(k.Saw("page <- ShowCancelFail(\"交易處理中，請等待或主動查詢交易結果\", \"20011\")"));
            Assert.True(SawMore("ShowPollStatusSuccess", paid));
            TelriRixJSEvent.Instance.KPayCancelCharge("7#token7#KP-CODES");
            Assert.True(k.Saw("page <- ShowCancelFail(\"交易已完成，無法關閉，請等待結果返回或主動查詢交易結果\", \"20010\")"));
        }

        [Fact]
        public void AReplyToAnotherRequestIsIgnored()
        {
            // Only a reply whose mqttUUId matches currentSalesId is acted on; this reply, for
            // "sale-before", must show no page and leave the id unchanged, and the id is cleared
            // afterwards.
            Mqtt.currentSalesId = "sale-now";
            int shown = Count("ShowSalesSuccess");
            k.Call(k.Kiosk, "MqttService_UpdateAfterReceive", new MQMessageEventArgs("business/device/x/ThirdUpdateStatus",
                "{\"apiMethod\":\"Response4KPayRestApi\",\"mqttUUId\":\"sale-before\",\"resultData\":{\"code\":10000}}"));
            Assert.Equal(shown, Count("ShowSalesSuccess"));
            Assert.Equal("sale-now", Mqtt.currentSalesId);
            Mqtt.currentSalesId = "";
        }

        [Fact]
        public void ARequestTheStalledBrokerNeverTakesIsReportedAsFailed()
        {
            string failed = "page <- ShowQueryFail(\"系統異常\", \"1000\")";
            int fails = Count(failed);
            // SIGSTOP freezes the broker process without closing its socket; the wait allows 45
            // seconds because of the keep-alive noted below.
            Process.Start("kill", "-STOP " + k.Broker.Id).WaitForExit();
            try
            {
                // the kiosk still counts as connected until its keep-alive goes unanswered
                TelriRixJSEvent.Instance.KPayQueryCharge("7#token7#KP-STALLED");
                Assert.True(SawMore(failed, fails, 45000));
            }
            finally
            {
                // SIGCONT resumes the broker even when the assert fails, and the client must then
                // reconnect within 20 seconds.
                Process.Start("kill", "-CONT " + k.Broker.Id).WaitForExit();
            }
            Assert.True(Until(() => Mqtt.service._mqttClient.IsConnected, 20000));
        }

        [Fact]
        public void ReconnectsAfterTheBrokerRestartsAndSendsTheHeartbeat()
        {
            // Waits for the broker to exit before checking that the client sees the disconnect and
            // that the port check reports it.
            k.Broker.Kill();
            k.Broker.WaitForExit();
            Assert.True(Until(() => !Mqtt.service._mqttClient.IsConnected));
            TelriRixJSEvent.Instance.KPayPortCheck("");
            Assert.Equal(new object[] { "MQTT斷連，無法正常發起綫下支付終端操作", "1000" }, StaffInfo.CurrentUser.objArray);
            k.StartBroker();
            Assert.True(Until(() => Mqtt.service._mqttClient.IsConnected, 20000));
            // Subscribes to every device's UpdateStatus topic; -C 1 exits after one message, -W 10
            // gives up after ten seconds, and -v prints the topic before the payload.
            var sub = Process.Start(new ProcessStartInfo("mosquitto_sub", "-h 127.0.0.1 -t business/device/+/UpdateStatus -C 1 -W 10 -v") { UseShellExecute = false, RedirectStandardOutput = true });
            // Gives the subscriber time to subscribe before the heartbeat is published.
            Thread.Sleep(500);
            k.Call(Mqtt, "MqttTimer_Elapsed", null, null);
            string beat = sub.StandardOutput.ReadToEnd();
            // The device segment of the topic is "E0001-" followed by the local MAC address.
            Assert.StartsWith("business/device/E0001-" + SoldaTro.PublishFunction.GetMacAddr_Local() + "/UpdateStatus ", beat);
            Assert.Contains("\"EstateId\":\"EE48F8980B31C506\"", beat);
            // the reply topic is subscribed again
            int fails = Count("ShowQueryFail");
            TelriRixJSEvent.Instance.KPayQueryCharge("7#token7#KP-NONE");
            // The 40004 not-found reply can only reach the page if the reply topic was subscribed
            // again after the reconnect.
            Assert.True(SawMore("page <- ShowQueryFail(\"outTradeNo not found(code:40004)\", \"1000\")", fails));
        }
    }
}
