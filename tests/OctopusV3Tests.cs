/*
 * Drives the Octopus V3 reader through the entry points the page and the Kiosk timers use. A page
 * call on TelriRixJSEvent starts an operation and leaves the pending page function in
 * StaffInfo.CurrentUser.WBJSFunctionName, with the transaction id in objArray[2]. PerformStatus
 * carries that id back, and a Kiosk TimeEvent tick delivers the queued page call. The card is a
 * text file of card number and balance in tenths, so balances are read straight from it. Results
 * are checked in captured page output (Saw), recorded backend requests (Recorded) and the shared
 * StaffInfo.CurrentUser.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Helper;
using Model;
using Newtonsoft.Json.Linq;
using SoldaTro;
using Xunit;

namespace Tests
{
    /// <summary>The Octopus V3 reader (ocrl stand-in) driven as the page and the Kiosk timers drive it.</summary>
    [Collection("Kiosk")]
    public class OctopusV3Tests
    {
        /// <summary>
        /// Each line is card number then balance in tenths, so 1000 shows as 100.0.
        /// </summary>
        const string Card = "octopus_card.txt";
        readonly KioskFixture k;
        readonly TelriRixJSEvent js = TelriRixJSEvent.Instance;

        /// <summary>
        /// xUnit builds a new instance for every test, so before each test this resets the shared
        /// user to an enabled V3 reader on port 1 with comm not yet initialised, and rewrites the
        /// card with 100.0.
        /// </summary>
        public OctopusV3Tests(KioskFixture fixture)
        {
            k = fixture;
            StaffInfo.CurrentUser.EnableOctopus = true;
            StaffInfo.CurrentUser.EnableOctopusV3 = true;
            StaffInfo.CurrentUser.IsInitComm = false;
            StaffInfo.CurrentUser.OctopusChargesReaderPort = 1;
            // far from the payment pause around the cutoff, and uploaded, should it have passed today
            StaffInfo.CurrentUser.CutoffTime = DateTime.Now.AddHours(12);
            StaffInfo.CurrentUser.LastUploadTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            File.WriteAllText(Card, "12345678 1000\n");
        }

        /// <summary>The Kiosk timer's tick: delivers the queued page call.</summary>
        void Deliver() => k.Call(k.Kiosk, "TimeEvent", null, null);

        /// <summary>
        /// Latest ORRequestData record of the given RequestType that also contains text, usually
        /// the test's token; null when none matches.
        /// </summary>
        string Report(string type, string text) =>
            k.Recorded("ORRequestData").LastOrDefault(l => l.Contains("\"RequestType\":\"" + type + "\"") && l.Contains(text));

        [Fact]
        public void OpenReaderIsShownAndReported()
        {
            Assert.Equal("true", js.GetEnableOctopusV3());
            // The argument is UserId#Token; the success message is queued and reaches the page
            // only on the next tick.
            js.OctopusInitComm("7#tok-init");
            Deliver();
            Assert.True(k.Saw("page <- ShowFailResult(\"八達通機與COM口連接成功\", \"1001\""));
            Assert.True(StaffInfo.CurrentUser.IsInitComm);
            Assert.Contains("\"SignatureVerified\":true", Report("InitComm", "tok-init"));
        }

        [Fact]
        public async Task DeductEndsWhenTheCardIsTapped()
        {
            // With no card file, the first PerformStatus finds no card and asks the customer to
            // tap.
            File.Delete(Card);
            // Baseline count, since records from earlier tests stay in the fixture.
            int paid = k.Recorded("KioskHasPaySuccessInvoiceByOctopus").Length;
            await js.KioskHasPaySuccessInvoiceByOctopus("106", 12.3m, 7, "tok-deduct");
            Assert.Equal("ShowSuccessResult", StaffInfo.CurrentUser.WBJSFunctionName);
            // PerformStatus takes InvoiceId#UserId#Token#TransactionId#Type, with the transaction
            // id taken from objArray[2].
            string id = (string)StaffInfo.CurrentUser.objArray[2];
            js.PerformStatus("106#7#tok-deduct#" + id + "#Deduct");
            Assert.True(k.Saw("page <- ShowWaitResult(\"Please tap card / 請拍卡\", 0)"));
            // The card reappears, so the repeated PerformStatus completes the deduct.
            File.WriteAllText(Card, "12345678 1000\n");
            js.PerformStatus("106#7#tok-deduct#" + id + "#Deduct");
            Deliver();
            // 100.0 − 12.3 leaves 87.7, which is written back to the card as 877 tenths.
            Assert.True(k.Saw("<p>扣除金額：$12.3</p><p>餘額：$87.7</p>\", \"1001\", \"87.7\")"));
            Assert.StartsWith("12345678 877", File.ReadAllText(Card));
            // The payment record reaches the backend asynchronously, so poll until exactly one
            // more arrives.
            Assert.True(KioskFixture.Until(() => k.Recorded("KioskHasPaySuccessInvoiceByOctopus").Length == paid + 1));
        }

        [Fact]
        public async Task EnquiryShowsTheCardItsLogAndItsIDm()
        {
            await js.StartEnquiryOctopus(7, "tok-enq");
            Assert.Equal("ShowEnquiryResult", StaffInfo.CurrentUser.WBJSFunctionName);
            // An enquiry has no invoice, so the first field of the argument is empty.
            js.PerformStatus("#7#tok-enq#" + StaffInfo.CurrentUser.objArray[2] + "#Enquiry");
            Deliver();
            Assert.True(k.Saw("page <- ShowPerformStatusResult(\"獲取交易記錄成功\", \"1001\", 12345678, \"100.0\""));
            // The IDm enquiry needs its own tick to deliver its page call.
            js.EnquiryOctopusIDm();
            Deliver();
            Assert.True(k.Saw("page <- ShowSuccessResult(12345678, \"100.0\", \"01 01 00 00 00 BC 61 4E \")"));
            Assert.NotNull(Report("Enquiry", "tok-enq"));
        }

        [Fact]
        public async Task AddValueAndCancel()
        {
            int recharges = k.Recorded("OctopusRecharge").Length;
            await js.StartAddValueOctopus(7, "tok-add", 50m);
            Assert.Equal("ShowAddValueResult", StaffInfo.CurrentUser.WBJSFunctionName);
            // Adding 50 takes the card from 1000 to 1500 tenths and records one OctopusRecharge
            // without waiting for a tick.
            js.PerformStatus("#7#tok-add#" + StaffInfo.CurrentUser.objArray[2] + "#AddValue");
            Assert.Equal("ShowPerformStatusResult", StaffInfo.CurrentUser.WBJSFunctionName);
            Assert.StartsWith("12345678 1500", File.ReadAllText(Card));
            Assert.Equal(recharges + 1, k.Recorded("OctopusRecharge").Length);
            // The shared payment flag is cleared before the next StartAddValueOctopus.
            StaffInfo.CurrentUser.IsPayment = false;

            await js.StartAddValueOctopus(7, "tok-add", 50m);
            // Cancels the add value just started, by its transaction id; the cancel message is
            // queued for the tick.
            await js.StartCancelOctopus(7, "tok-add", "", (string)StaffInfo.CurrentUser.objArray[2]);
            Deliver();
            Assert.True(k.Saw("page <- ShowCancelResult(\"已取消八達通機上一步操作\", \"1001\")"));

            // the page's cancel while a deduct waits for the card
            await js.KioskHasPaySuccessInvoiceByOctopus("502", 1m, 7, "tok-add");
            // The page cancel comes before PerformStatus, so the 1.0 deduct is not taken and the
            // balance stays at 1500; the cancel flag is reset once used.
            js.CancelPerformV3("");
            js.PerformStatus("502#7#tok-add#" + StaffInfo.CurrentUser.objArray[2] + "#Deduct");
            Assert.StartsWith("12345678 1500", File.ReadAllText(Card));
            Assert.False(js.isCancelPayment);
            // Splitting on the message gives one more piece than there are occurrences: one cancel
            // from StartCancelOctopus and one from CancelPerformV3.
            Assert.Equal(2, k.Output.ToString().Split(new[] { "ShowCancelResult(\"已取消八達通機上一步操作\"" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public async Task AddValueTheBackendDidNotRecordShowsItFailed()
        {
            await js.StartAddValueOctopus(7, "tok-add-down", 50m);
            string url = StaffInfo.CurrentUser.InterfaceUrl;
            StaffInfo.CurrentUser.InterfaceUrl = "http://127.0.0.1:1/MerchantService.svc"; // the recharge gets no reply
            // The finally restores the backend URL so later tests can reach it.
            try { js.PerformStatus("#7#tok-add-down#" + StaffInfo.CurrentUser.objArray[2] + "#AddValue"); }
            finally { StaffInfo.CurrentUser.InterfaceUrl = url; }
            // The card is still credited 50 although the recharge record failed; only the page
            // result reports the failure.
            Assert.StartsWith("12345678 1500", File.ReadAllText(Card));
            Assert.Equal("ShowFailResult", StaffInfo.CurrentUser.WBJSFunctionName);
            Assert.Equal("增值失敗。", StaffInfo.CurrentUser.objArray[0]);
        }

        [Fact]
        public void SettlementAfterTheCutoffAndByHand()
        {
            // Resets the private time of the last settlement attempt through reflection so the
            // tick does not skip settlement as too recent.
            typeof(Kiosk).GetField("_lastOctopusSettlementAttempt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(k.Kiosk, DateTime.MinValue);
            StaffInfo.CurrentUser.LastUploadTime = null;
            StaffInfo.CurrentUser.CutoffTime = DateTime.Today; // 00:00 has passed at any hour
            Deliver();
            Assert.True(k.Saw("page <- TelriRixShowMessage(\"上數成功\")"));
            // The settlement notice is sent encrypted in Request.JsonData and is decrypted with
            // the merchant call key to check the uploaded file name.
            string notice = CryptoUtils.Decrypt((string)JObject.Parse(k.Recorded("DeviceOperationEncrypt").Last())["Request"]["JsonData"], Settings.MerchantCallKey);
            Assert.Contains("XfileName：XF12AB34_", notice);

            // SubmitOctopusManualSettlement blocks until a tick handles it, so it runs on its own
            // thread while the test polls up to 10 s (100 × 100 ms) for the request flag, then
            // ticks.
            var page = new Thread(() => js.SubmitOctopusManualSettlement());
            page.Start();
            for (int i = 0; i < 100 && !StaffInfo.CurrentUser.OctopusManualSettlement; i++) Thread.Sleep(100);
            Deliver();
            Assert.True(page.Join(10000));
            // One AutoSettle record comes from the cutoff settlement and one from the manual
            // request.
            Assert.Equal(2, k.Recorded("ORRequestData").Count(l => l.Contains("\"RequestType\":\"AutoSettle\"") && l.Contains("XF12AB34_")));
        }

        [Fact]
        public void SchemeEnquiryAndTheQueuedReaderInstructions()
        {
            // a tick whose reader does not open gives up; the later ticks still run
            StaffInfo.CurrentUser.OctopusChargesReaderPort = 0;
            // ORTimeEvent is the reader tick; port 0 makes it fail to open the reader.
            k.Call(k.Kiosk, "ORTimeEvent", null, null);
            StaffInfo.CurrentUser.OctopusChargesReaderPort = 1;
            js.SchemeEnquiryPerform("7#tok-scheme");
            Assert.Equal("ShowSuccessResult", StaffInfo.CurrentUser.WBJSFunctionName);
            Assert.NotNull(Report("SchemeEnquiryPerform", "tok-scheme"));
            // Eight ticks are enough to run all seven queued instructions; each finished one
            // records its RequestParameters and ResponseData, in queue order.
            for (int i = 0; i < 8; i++) k.Call(k.Kiosk, "ORTimeEvent", null, null);
            var done = k.Recorded("ORRequestData").Where(l => l.Contains("\"RequestType\":\"ORInstructions\""))
                .Select(l => (JObject)JObject.Parse(l)["Request"]).Select(r => r["RequestParameters"] + "=" + r["ResponseData"]);
            Assert.Equal(new[] { "Settle=上數成功", "SystemUpgrade=系統/固件更新成功", "GetConfig=獲取配置成功", "SetOnWifi=配置成功",
                "SetOffWifi=配置成功", "SetOnIP=配置成功", "SetOffIP=配置成功" }, done);
            Assert.Contains("KioskWifi", Report("SetOnWifi", "wifi-pin"));
        }

        [Fact]
        public async Task FailedPerformAsksToRetryOnlyWhenTheReaderAllowsIt()
        {
            // A balance of 5 tenths (0.5) is below the 12.3 deduct, so the perform fails and
            // offers a retry.
            File.WriteAllText(Card, "12345678 5\n");
            await js.KioskHasPaySuccessInvoiceByOctopus("503", 12.3m, 7, "tok-retry");
            string id = (string)StaffInfo.CurrentUser.objArray[2];
            // PerformStatus blocks in the modal retry box, so it runs on its own thread.
            var page = new Thread(() => js.PerformStatus("503#7#tok-retry#" + id + "#Deduct"));
            page.Start();
            Form box = null;
            // ToArray copies OpenForms before searching, because the other thread adds the form
            // while the loop runs; polls for up to 10 s.
            for (int i = 0; i < 100 && (box = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Text == "OctopusPayRetry")) == null; i++) Thread.Sleep(100);
            Assert.NotNull(box);
            // Invoke sets the result on the thread that owns the box, which closes the modal and
            // lets PerformStatus return.
            box.Invoke(new Action(() => box.DialogResult = DialogResult.Retry));
            Assert.True(page.Join(5000));
            Assert.True(k.Saw("page <- ShowWaitResult(\"\", -1)"));

            // a transaction the reader no longer holds: no retry offered
            js.PerformStatus("503#7#tok-retry#" + id + "0#Deduct");
            Assert.True(k.Saw("page <- ShowFailResult(\"No such transaction\", \"1000\")"));
        }
    }
}
