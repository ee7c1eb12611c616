/*
 * Runs the V2 reader paths end to end. The page entries on TelriRixJSEvent start reader jobs whose
 * page calls land in the StaffInfo mailbox. Settlement, uploads and receipt printing run only when
 * a test ticks the Kiosk's TimeEvent by hand. OctopusFtp gives the class one FTP folder that
 * settlement uploads to and downloads from. Results are read from the card file, the console's
 * page lines, the recorded requests, the FTP folder and the spooled PDFs. Since these accumulate
 * across tests, tests compare counts taken before and after.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Helper;
using Model;
using Newtonsoft.Json.Linq;
using SoldaTro;
using Xunit;

namespace Tests
{
    /// <summary>The FTP server of the device configuration (127.0.0.1:2121, Octopus001): Debian's pyftpdlib on a fresh folder.</summary>
    public class OctopusFtp : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each instance a fresh folder that no earlier run has touched.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "octopus-ftp-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public OctopusFtp()
        {
            foreach (string dir in new[] { "upload", "log", "download" }) Directory.CreateDirectory(Path.Combine(Root, dir));
            // The download folder holds an ACTIONLIST.DAT dated today; the settlement test later
            // finds this file copied into data/download.
            File.WriteAllText(Path.Combine(Root, "download", "ACTIONLIST.DAT"), "ACTIONLIST " + DateTime.Now.ToString("yyyyMMdd") + "\n");
            // -w gives the login write access so uploads can land; -d serves Root.
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 2121 -u Octopus001 -P octopus -w -d " + Root) { UseShellExecute = false, RedirectStandardError = true });
            // Stderr is redirected and read asynchronously with an empty handler, so the server's
            // log output is drained and the pipe never fills.
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            // This polls the port for up to 50 × 200 ms = 10 s and then goes on even if the server
            // never answered.
            for (int i = 0; i < 50; i++)
            {
                try { new TcpClient("127.0.0.1", 2121).Close(); break; }
                catch (SocketException) { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Only file names are returned, for matching against the expected upload name.
        /// </summary>
        public string[] Uploaded() => Directory.GetFiles(Path.Combine(Root, "upload")).Select(Path.GetFileName).ToArray();

        public void Dispose()
        {
            // The server is killed before its folder tree is deleted.
            server.Kill();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>The Octopus V2 reader (rwl stand-in), the access reader (select stand-in) and the daily settlement, as the page and the Kiosk timer drive them.</summary>
    [Collection("Kiosk")]
    public class OctopusV2Tests : IClassFixture<OctopusFtp>, IDisposable
    {
        const string Card = "octopus_card.txt";
        readonly KioskFixture k;
        readonly OctopusFtp ftp;
        readonly TelriRixJSEvent js = TelriRixJSEvent.Instance;
        readonly StaffInfo u = StaffInfo.CurrentUser;

        public OctopusV2Tests(KioskFixture fixture, OctopusFtp ftp)
        {
            k = fixture;
            this.ftp = ftp;
            u.EnableOctopus = true;
            u.EnableOctopusV3 = false;
            u.IsUseA8Pay = false;
            u.AppMerchantId = "M0001";
            u.OctopusChargesReaderPort = 1;
            u.OctopusAccessReaderPort = 2;
            u.FTPHostname = "127.0.0.1";
            u.CutoffTime = DateTime.Now.AddHours(12); // far from the payment pause around the cutoff
            u.OctopusSettlementLastAddTime = DateTime.Now; // and settled, should it have passed today
            u.WBJSFunctionName = "";
            File.WriteAllText(Card, "12345678 1000\n");
            // Any .tear marker left by a retry test is removed, so each charge here starts whole.
            File.Delete(Card + ".tear");
        }

        public void Dispose()
        {
            // no payment, settlement or upload left for the other tests' timer ticks
            u.IsPayment = u.IsManualSettlement = u.EnableOctopus = false;
            u.BookPayList = null;
        }

        /// <summary>The page call a reader job queued for the Kiosk timer.</summary>
        object[] Queued(string function)
        {
            // This waits up to 100 × 100 ms = 10 s for this function name and fails the test
            // otherwise.
            for (int i = 0; i < 100 && u.WBJSFunctionName != function; i++) Thread.Sleep(100);
            Assert.Equal(function, u.WBJSFunctionName);
            // The name is left set; the constructor clears it before the next test.
            return u.objArray;
        }

        void Tick() => k.Call(k.Kiosk, "TimeEvent", null, null);

        /// <summary>
        /// This counts every matching page line the console has received so far, across all tests.
        /// </summary>
        int Shown(string message) => Regex.Matches(k.Output.ToString(), Regex.Escape("page <- TelriRixShowMessage(\"" + message + "\")")).Count;

        void SetKiosk(string field, object value)
        {
            FieldInfo f = typeof(Kiosk).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            // A TextBox field gets the string as its Text, so the control stays in place; any
            // other field is replaced by the value.
            if (f.GetValue(k.Kiosk) is TextBox box) box.Text = (string)value;
            else f.SetValue(k.Kiosk, value);
        }

        /// <summary>Today's cutoff has passed and nothing is settled or uploaded yet.</summary>
        void NewDayAfterCutoff()
        {
            // Midnight today has already passed, so settlement is due.
            u.CutoffTime = DateTime.Today;
            u.LastUploadTime = null;
            u.OctopusSettlementLastAddTime = DateTime.MinValue;
            u.OctopusManualSettlement = u.IsManualSettlement = false;
            SetKiosk("_lastOctopusSettlementAttempt", DateTime.MinValue);
            SetKiosk("txtXFileTime", "");
            SetKiosk("txtUploadResult", "");
            // Emptying the local and FTP folders makes the single-file asserts count only this
            // test's files.
            foreach (string dir in new[] { "data/upload", "data/download", Path.Combine(ftp.Root, "upload") })
                if (Directory.Exists(dir)) foreach (string file in Directory.GetFiles(dir)) File.Delete(file);
        }

        /// <summary>
        /// The recorded request's JsonData is decrypted with MerchantCallKey, and its DoType is
        /// read.
        /// </summary>
        static int NoticeType(string line) =>
            (int)JObject.Parse(CryptoUtils.Decrypt((string)JObject.Parse(line)["Request"]["JsonData"], SoldaTro.Settings.MerchantCallKey))["DoType"];

        [Fact]
        public void EnquiryShowsTheBalanceAndTheLastTransactions()
        {
            // The card's log times are seconds since 2000-01-01 UTC.
            long now = (long)(DateTime.UtcNow - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // a deduct on this reader (machine AB34 of device 12AB34) and an add value elsewhere
            File.WriteAllText(Card, "12345678 1000\n" + now + " -125 0 43828 12 1\n" + (now - 60) + " 200 1 4660 0 1\n");
            js.Enquiry();
            object[] shown = Queued("EnquiryShowSuccessResult");
            // 1000 tenths is shown as "100.0".
            Assert.Equal(new object[] { "12345678", "100.0" }, shown.Take(2));
            JArray log = JArray.Parse((string)shown[2]);
            // The row for the deduct made on this reader is numbered "1 #"; the other row is "2".
            Assert.Equal(new[] { "1 #", "2" }, log.Select(t => (string)t["No"]));
            // Amounts are in tenths: -125 gives "-12.5" and 200 gives "+20.0".
            Assert.Equal(new[] { "-12.5", "+20.0" }, log.Select(t => (string)t["TransactionAmt"]));
        }

        [Fact]
        public void CardNumberAndIDm()
        {
            js.EnquiryOctopusNo();
            Assert.Equal(new object[] { "12345678", "100.0", "00 00 00 00 00 BC 61 4E |01 01 00 00 00 BC 61 4E " }, Queued("ShowSuccessResult"));
        }

        [Fact]
        public void ChargeDeductsThePaidInvoicesFromTheCard()
        {
            // Counts are taken first, because the recorded file keeps growing across tests.
            int numbers = k.Recorded("GetOctopusSequenceNo").Length, paid = k.Recorded("KioskHasPaySuccessInvoiceByOctopus").Length;
            js.OctopusCharge("101#12.5#7#tok-charge");
            // 100 − 12.5 = 87.5, which the card file stores as 875.
            Assert.Equal("87.5", Queued("ShowSuccessResult")[1]);
            Assert.StartsWith("12345678 875\n", File.ReadAllText(Card));
            Assert.Contains("tok-charge", k.Recorded("CheckInvoiceByOctopus").Last());
            Assert.Equal(numbers + 1, k.Recorded("GetOctopusSequenceNo").Length);
            Assert.Equal(paid + 1, k.Recorded("KioskHasPaySuccessInvoiceByOctopus").Length);
            Assert.Equal(5001, u.BookPayList.Single().BookId);
            // The charge leaves OctopusDoType at 1, while the add-value test expects 2.
            Assert.Equal(1, u.OctopusDoType);
        }

        [Fact]
        public void ChargeOverTheBalanceGetsTheReadersInsufficientValue()
        {
            // 200 is over the card's 100, so the reader refuses and the card is left unchanged.
            js.OctopusCharge("102#200#7#tok-over");
            object[] shown = Queued("ShowFailResult");
            Assert.Contains("卡內餘額不足", (string)shown[0]);
            Assert.Equal("100048", shown[1]);
            Assert.StartsWith("12345678 1000\n", File.ReadAllText(Card));
            Assert.Contains("tok-over", k.Recorded("UploadErrorMessageByOctopus").Last());
        }

        [Fact]
        public void AddValueRaisesTheBalanceAndIsRecorded()
        {
            // 100 + 50 = 150, stored as 1500.
            int recharges = k.Recorded("OctopusRecharge").Length;
            js.OctopusAddValue("103#50#7#tok-add");
            Assert.Equal("150.0", Queued("ShowSuccessResult")[1]);
            Assert.StartsWith("12345678 1500\n", File.ReadAllText(Card));
            Assert.Equal(recharges + 1, k.Recorded("OctopusRecharge").Length);
            Assert.Equal(2, u.OctopusDoType);
            // the add-value receipt, printed on the next tick, shows the recharge the backend took
            string id = u.OctopusRechargeId;
            u.AutoPrint = true;
            // A snapshot taken before the tick lets Except find the new PDFs; Single requires
            // exactly one of them.
            var before = KioskFixture.Pdfs();
            Tick();
            string receipt = File.ReadAllText(KioskFixture.Pdfs().Except(before).Single());
            Assert.Contains("RechargeNo: " + id, receipt);
            Assert.Contains("Amount: HKD 50.00", receipt);
        }

        [Fact]
        public void AccessReaderGivesTheCardId()
        {
            // The access reader on port 2 returns the ID as one string.
            Assert.Equal("0101000000BC614E00BC614E", js.EnquiryOctopusCardNo());
        }

        [Fact]
        public void SettlementAfterTheCutoffUploadsDownloadsIsConfirmedAndRunsOnceADay()
        {
            NewDayAfterCutoff();
            // Three before-counts are taken: encrypted notices, settlement messages and upload
            // messages.
            int notices = k.Recorded("DeviceOperationEncrypt").Length, settled = Shown("結數成功"), uploaded = Shown("上數成功");
            // The first tick settles. It shows the message once, uploads one XF file (the device
            // name, then 14 digits), empties data/upload, downloads ACTIONLIST.DAT and records
            // today.
            Tick();
            Assert.Equal(settled + 1, Shown("結數成功"));
            Assert.Matches("^XF12AB34_\\d{14}\\.txt$", ftp.Uploaded().Single());
            Assert.Empty(Directory.GetFiles("data/upload"));
            Assert.True(File.Exists("data/download/ACTIONLIST.DAT"));
            Assert.Equal(DateTime.Today, u.OctopusSettlementLastAddTime.Date);
            // The second tick shows the upload message.
            Tick();
            Assert.Equal(uploaded + 1, Shown("上數成功"));
            // The two encrypted notices are sent in order, with DoType 1 and then DoType 2.
            Assert.Equal(new[] { 1, 2 }, k.Recorded("DeviceOperationEncrypt").Skip(notices).Select(NoticeType));
            // A third tick the same day neither uploads again nor settles again.
            Tick();
            Assert.Single(ftp.Uploaded());
            Assert.Equal(settled + 1, Shown("結數成功"));
        }

        [Fact]
        public void ManualSettlementRunsAgainAfterTodaysUpload()
        {
            NewDayAfterCutoff();
            // An upload already recorded today makes the automatic settlement skip, so nothing
            // reaches the FTP folder.
            u.LastUploadTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            int settled = Shown("結數成功"), uploaded = Shown("上數成功");
            Tick();
            Assert.Empty(ftp.Uploaded());
            // The manual request is acted on by the next two ticks, which settle and upload once.
            js.SubmitOctopusManualSettlement();
            Tick();
            Tick();
            Assert.Single(ftp.Uploaded());
            Assert.Equal(new[] { settled + 1, uploaded + 1 }, new[] { Shown("結數成功"), Shown("上數成功") });
            // The manual flag is cleared once it has run.
            Assert.False(u.IsManualSettlement);
        }

        [Fact]
        public void ReaderThatCannotSettleIsMailedOnceADay()
        {
            NewDayAfterCutoff();
            // Clearing the sent-date lets this test's failure send a mail today.
            SetKiosk("_octopusSettlementFailureEmailSentDate", "");
            int mails = k.Recorded("SendMail").Length;
            Environment.SetEnvironmentVariable("OCTOPUS_UPLOAD_DIR", "/proc/no-such-folder"); // the reader cannot write its file
            try
            {
                // Both the automatic attempt and the manual one fail; Single below requires
                // exactly one mail between them.
                Tick();
                js.SubmitOctopusManualSettlement();
                Tick();
            }
            finally { Environment.SetEnvironmentVariable("OCTOPUS_UPLOAD_DIR", null); }
            Assert.Contains("90002", k.Recorded("SendMail").Skip(mails).Single());
            // Nothing settled, so the last settlement time stays at MinValue.
            Assert.Equal(DateTime.MinValue, u.OctopusSettlementLastAddTime);
        }

        [Fact]
        public void ClosingBeforeTodaysUploadAsksAndUploadsOnRequest()
        {
            NewDayAfterCutoff();
            var e = new FormClosingEventArgs(CloseReason.UserClosing, false);
            // Kiosk_FormClosing runs on this test thread and only returns after its boxes close,
            // so a second thread finds and answers them.
            var staff = new Thread(() =>
            {
                // The box is matched by its title together with its button text.
                Form box = WaitForm(f => f.Text == "上數提醒" && f.Controls.OfType<Button>().Any(b => b.Text == "進行上數"));
                // The click goes through Invoke onto the thread that owns the box.
                box.Invoke(new Action(() => ((Button)box.AcceptButton).PerformClick()));
                // after the reader check, the upload box waits for the Kiosk timer's settlement to close it
                WaitForm(f => f.Text == "八達通上數" && f.Controls.OfType<Label>().Any(l => l.Text.StartsWith("八達通上數中")));
                // The tick's settlement is what closes the upload box.
                Tick();
            });
            staff.Start();
            k.Call(k.Kiosk, "Kiosk_FormClosing", k.Kiosk, e);
            staff.Join();
            // Cancel is set, so closing is held back.
            Assert.True(e.Cancel);
            Assert.Single(ftp.Uploaded());
            Assert.Equal(DateTime.Today, u.OctopusSettlementLastAddTime.Date);
        }

        static Form WaitForm(Func<Form, bool> which)
        {
            Form form = null;
            // This polls the open forms for up to 20 s, copying them with ToArray first because
            // other threads can open or close forms meanwhile.
            for (int i = 0; i < 200 && (form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(which)) == null; i++) Thread.Sleep(100);
            Assert.NotNull(form);
            return form;
        }

        [Fact]
        public void IncompleteDeductIsRetriedWithTheSameCard()
        {
            // A ".tear" marker holding "1" makes the first deduct incomplete, so the charge is
            // retried.
            File.WriteAllText(Card + ".tear", "1");
            int paid = k.Recorded("KioskHasPaySuccessInvoiceByOctopus").Length;
            js.OctopusCharge("104#20#7#tok-retry");
            // The retry deducts once: 100 − 20 = 80, stored as 800.
            Assert.Equal("80.0", Queued("ShowSuccessResult")[1]);
            Assert.StartsWith("12345678 800\n", File.ReadAllText(Card));
            Assert.False(File.Exists(Card + ".tear"));
            // The backend is told of exactly one payment, even though the charge was retried.
            Assert.Equal(paid + 1, k.Recorded("KioskHasPaySuccessInvoiceByOctopus").Length);
            // the retried charge keeps its receipt number: the next tick prints its receipt
            u.AutoPrint = true;
            var before = KioskFixture.Pdfs();
            Tick();
            Assert.Contains(KioskFixture.Pdfs().Except(before), f => File.ReadAllText(f).Contains("Squash Court 1"));
        }

        [Fact]
        public void IncompleteAddValueIsRetriedAndItsReceiptPrinted()
        {
            File.WriteAllText(Card + ".tear", "1");
            js.OctopusAddValue("103#30#7#tok-add-retry");
            // The retried add value is applied once: 100 + 30 = 130.
            Assert.Equal("130.0", Queued("ShowSuccessResult")[1]);
            Assert.StartsWith("12345678 1300\n", File.ReadAllText(Card));
            string id = u.OctopusRechargeId;
            u.AutoPrint = true;
            var before = KioskFixture.Pdfs();
            Tick();
            Assert.Contains(KioskFixture.Pdfs().Except(before), f => File.ReadAllText(f).Contains("RechargeNo: " + id));
        }

        [Fact]
        public void AddValueWithTheBackendDownShowsItFailed()
        {
            // The URL is restored in finally so later tests reach the backend again.
            string url = u.InterfaceUrl;
            u.InterfaceUrl = "http://127.0.0.1:1/MerchantService.svc"; // nothing listens: no receipt number
            try
            {
                js.OctopusAddValue("103#30#7#tok-add-down");
                // Without a receipt number the add value fails with code "0", and the card's value
                // stays at 1000.
                Assert.Equal(new object[] { "增值失敗。", "0" }, Queued("ShowFailResult"));
            }
            finally { u.InterfaceUrl = url; }
            Assert.StartsWith("12345678 1000\n", File.ReadAllText(Card));
        }

        [Fact]
        public void NoChargeInThePauseAroundTheCutoff()
        {
            u.CutoffTime = DateTime.Now; // now is 0-60 s past the cutoff minute, inside its pause (30 s before to 60 s after)
            int checks = k.Recorded("CheckInvoiceByOctopus").Length;
            js.OctopusCharge("105#10#7#tok-pause");
            Assert.StartsWith("非常抱歉，當前處於上數中", (string)Queued("ShowFailResult")[0]);
            Assert.StartsWith("12345678 1000\n", File.ReadAllText(Card));
            // An unchanged count shows the charge was refused before any invoice check reached the
            // backend.
            Assert.Equal(checks, k.Recorded("CheckInvoiceByOctopus").Length);
        }
    }
}
