/*
 * Checks printing triggered by Kiosk ticks, MQTT messages and page calls. Receipts after a payment
 * or from a page URL become PDFs that KioskFixture.Pdfs lists, KPay receipts go to
 * kpay_receipts.txt, and wristbands are written as TSPL commands to the spool file. Each test sets
 * the shared StaffInfo.CurrentUser and triggers a TimeEvent tick or a call. It then compares the
 * new output with what existed before and with the backend requests the fixture records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Helper;
using Model;
using Newtonsoft.Json.Linq;
using SoldaTro;
using Xunit;

namespace Tests
{
    [Collection("Kiosk")]
    public class PrintTests
    {
        /// <summary>
        /// TSPL labels are written here; several labels from one tick end up in it together.
        /// </summary>
        const string Spool = "data/spool/label.tspl";
        readonly KioskFixture k;
        readonly StaffInfo u = StaffInfo.CurrentUser;

        /// <summary>
        /// Runs before each test: removes the previous label so Label sees only this test's, and
        /// leaves a pending success page call in WBJSFunctionName and objArray.
        /// </summary>
        public PrintTests(KioskFixture fixture)
        {
            k = fixture;
            if (File.Exists(Spool)) File.Delete(Spool);
            u.EnableOctopus = u.IsUseA8Pay = false; // no settlement on the ticks
            u.AppMerchantId = "M0001";
            u.WBJSFunctionName = "ShowSuccessResult";
            u.objArray = new object[] { "paid", "1001" };
        }

        /// <summary>
        /// Returns an empty string when nothing was spooled, so DoesNotContain checks still work.
        /// </summary>
        static string Label() => File.Exists(Spool) ? File.ReadAllText(Spool) : "";
        /// <summary>
        /// Recorded lines hold the request JSON, whose Request.JsonData is itself a JSON string
        /// that is parsed a second time.
        /// </summary>
        static JObject Sent(string line) => JObject.Parse((string)JObject.Parse(line)["Request"]["JsonData"]);

        [Fact]
        public void ReceiptAfterPaymentIsPrintedAsOftenAsAskedAndRecorded()
        {
            // Auto print with two copies after an Octopus payment (OctopusDoType 1) for invoice
            // 5001 with receipt R0001.
            u.AutoPrint = true;
            u.PrintInvoiceQuantity = 2;
            u.IsPayment = true;
            u.OctopusDoType = 1;
            u.BookPayList = null;
            u.txtOctopusReceiptNo = "R0001";
            u.txtInvoiceId = "5001";
            u.OctopusParameters = new OctopusParam { OctopusReceiptNo = "R0001", InvoiceIdList = "5001" };
            // PDFs that already exist are listed first, so the set difference is only this tick's
            // output.
            var before = KioskFixture.Pdfs();
            k.Call(k.Kiosk, "TimeEvent", null, null);
            var printed = KioskFixture.Pdfs().Except(before).ToArray();
            Assert.Equal(2, printed.Length);
            Assert.All(printed, f => Assert.Contains("InvoiceNo: INV-5001", File.ReadAllText(f)));
            Assert.Equal("R0001", (string)Sent(k.Recorded("AddPrintRecord").Last())["OctopusReceiptNo"]);
            // The tick clears the payment flag after printing, so later ticks don't print again.
            Assert.False(u.IsPayment);
        }

        [Fact]
        public void KPayReceiptShowsTheTimeOfTheSaleInTheKiosksZone()
        {
            // a kiosk in Hong Kong (UTC+8 all year): the card payment of 12:00 UTC was made at 20:00 there
            Assert.True(KioskFixture.Until(() => TelriRixJSEvent.Instance.mqttService?.service?._mqttClient.IsConnected == true));
            // Waits first for the MQTT client to connect. TZ is saved and restored in finally, and
            // ClearCachedData makes TimeZoneInfo read the local zone again each time.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Hong_Kong");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Feeds a KPay callback as if it arrived over MQTT; the receipt is written
                // asynchronously, so the test waits for its barcode line.
                k.Call(k.Kiosk, "MqttService_UpdateAfterReceive", new MQMessageEventArgs("business/device/x/ThirdUpdateStatus",
                    "{\"apiMethod\":\"Monitor4KPayCallbackUrl\",\"mqttUUId\":\"paid-at-noon\",\"body\":{\"transactionType\":1,\"payResult\":2,\"payMethod\":1," +
                    "\"outTradeNO\":\"KP-NOON\",\"kpayOutTradeNo\":\"T0000001KPNOON\",\"payAmount\":\"000000001250\",\"commitTime\":1717243200000}}"));
                Assert.True(KioskFixture.Until(() => File.Exists("kpay_receipts.txt") && File.ReadAllText("kpay_receipts.txt").Contains("[barcode T0000001KPNOON]")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
            // The expected text uses the same dd/MM/yyyy HH:mm:ss format as the receipt.
            Assert.Contains("Txn time:  " + new DateTime(2024, 6, 1, 20, 0, 0).ToString("dd/MM/yyyy HH:mm:ss"), File.ReadAllText("kpay_receipts.txt"));
        }

        [Fact]
        public void ReceiptByUrlFromThePageIsPrintedOnTheNextTick()
        {
            u.AutoPrint = true;
            u.PrintInvoiceQuantity = 1;
            u.IsPayment = false;
            u.txtOctopusReceiptNo = "";
            // The id is DES-encoded as the page would send it; PrintWebUrl only stores the URL
            // until the next tick.
            TelriRixJSEvent.Instance.PrintWebUrl("http://127.0.0.1:18080/Invoice/PrintInvoice/?id=" + CryptoUtils.DESEncode("5002") + "&Language=2&ClientType=5");
            var before = KioskFixture.Pdfs();
            k.Call(k.Kiosk, "TimeEvent", null, null);
            Assert.Contains("InvoiceNo: INV-5002", File.ReadAllText(KioskFixture.Pdfs().Except(before).Single()));
            // The stored URL is cleared after printing, so the next tick does not print it again.
            Assert.Equal("", u.PrintWebUrl);
        }

        [Fact]
        public void ReceiptPageWithAFrameIsPrintedOnce()
        {
            u.AutoPrint = true;
            u.PrintInvoiceQuantity = 1;
            u.IsPayment = false;
            u.txtOctopusReceiptNo = "";
            File.WriteAllText("receipt-notice.html", "<html><body><p>Opening hours</p></body></html>");
            // The outer page embeds a second local page in an iframe; only one PDF, holding the
            // outer page's text, may result.
            File.WriteAllText("receipt-framed.html", "<html><body><p>InvoiceNo: INV-FRAMED</p><iframe src=\"receipt-notice.html\"></iframe></body></html>");
            TelriRixJSEvent.Instance.PrintWebUrl(new Uri(Path.GetFullPath("receipt-framed.html")).AbsoluteUri);
            var before = KioskFixture.Pdfs();
            k.Call(k.Kiosk, "TimeEvent", null, null);
            Thread.Sleep(3000); // time for a second print of the same page
            Assert.Contains("InvoiceNo: INV-FRAMED", File.ReadAllText(KioskFixture.Pdfs().Except(before).Single()));
        }

        [Fact]
        public void WristbandsAfterPaymentForFlaggedBookingsWithTheLockerLineOnlyWhenBothNamesAreThere()
        {
            u.AutoPrint = false;
            u.CanPrintWristband = true;
            u.IsPayment = true;
            u.OctopusDoType = 1;
            // Three bookings: two are flagged for a band and one is not; only the first has both
            // lift and locker names and a QR code keyed by its credential id.
            u.BookPayList = new List<BookPay>
            {
                new BookPay { IsPrintHandBelt = true, AccessCredentialsId = 9101, HandBeltImage = "1", Title = "兒童 Child", Remarks = "2024-06-01", LockerGroupLiftName = "Lift A", LockerGroupLockerName = "L12", AccessCredentialsQRCode = new Dictionary<long, string> { { 9101, "QR-9101" } } },
                new BookPay { IsPrintHandBelt = true, AccessCredentialsId = 9102, HandBeltImage = "0", Title = "Adult", Remarks = "2024-06-01", LockerGroupLiftName = "Lift A" },
                new BookPay { IsPrintHandBelt = false, AccessCredentialsId = 9103, Title = "No band" },
            };
            int operations = k.Recorded("DeviceOperation").Length;
            k.Call(k.Kiosk, "TimeEvent", null, null);
            string label = Label();
            // Each label ends with PRINT 1,1, so the count is the number of bands.
            Assert.Equal(2, label.Split('\n').Count(l => l.StartsWith("PRINT 1,1")));
            Assert.Contains("QRCODE 35,944,Q,5,A,0,M2,S7,\"QR-9101\"", label);
            Assert.Contains("WINDOWSFONT 37,1724,16,90,2,0,\"黑體\",\"兒童 Child\"", label);
            // HandBeltImage "1" picks Child.PCX and "0" picks Adult.PCX.
            Assert.Contains("PUTPCX 42,1163,\"Child.PCX\"", label);
            Assert.Contains("PUTPCX 42,1163,\"Adult.PCX\"", label);
            // Exactly one Lift A(L12) line: the second booking has a lift but no locker, so it
            // gets none.
            Assert.Single(label.Split('\n'), l => l.StartsWith("WINDOWSFONT 53,1724,24,90,2,0,\"黑體\",\"Lift A(L12)\""));
            Assert.DoesNotContain("No band", label);
            // At least one DeviceOperation record for each band printed.
            Assert.True(k.Recorded("DeviceOperation").Length >= operations + 2);
        }

        [Fact]
        public void WristbandsAfterPaymentUseTheOlderRoutineForItsMerchant()
        {
            // This merchant id selects the older routine; the merchant is set back after the tick.
            u.AppMerchantId = "BA0E9620C0B2FA2B";
            u.AutoPrint = false;
            u.CanPrintWristband = true;
            u.IsPayment = true;
            u.OctopusDoType = 1;
            u.BookPayList = new List<BookPay> { new BookPay { IsPrintHandBelt = true, AccessCredentialsId = 9201, HandBeltImage = "0", Title = "Adult Pass", Remarks = "Today" } };
            k.Call(k.Kiosk, "TimeEvent", null, null);
            u.AppMerchantId = "M0001";
            string label = Label();
            // The older routine's QR payload is the encrypted M003||credential id, with Arial text
            // and the image at 26,1188 instead of 42,1163.
            Assert.Contains("QRCODE 35,944,Q,5,A,0,M2,S7,\"" + CryptoUtils.Encrypt("M003||9201", "QR_ENCRYPTION_KEY_PLACEHOLDER") + "\"", label);
            Assert.Contains("WINDOWSFONT 37,1724,16,90,2,0,\"Arial\",\"Adult Pass\"", label);
            Assert.Contains("PUTPCX 26,1188,\"Adult.PCX\"", label);
        }

        [Fact]
        public void WristbandsByReceiptFromThePageAskTheBackendForCredentials()
        {
            // BookIdList#DoType#UserId#UserToken
            TelriRixJSEvent.Instance.PrintWristband("101#2#7#tok");
            // The backend is asked for credentials for booking 101 with DoType 2.
            var sent = Sent(k.Recorded("CreateAccessCredentials").Last());
            Assert.Equal("101", (string)sent["BookIdList"]);
            Assert.Equal(2, (long)sent["DoType"]);
            // booking 101 is for two persons: one band per QR code, each with the lift and locker
            string[] lines = Label().Split('\n');
            Assert.Equal(2, lines.Count(l => l.StartsWith("PRINT 1,1")));
            // Splitting on \n leaves the \r of each CRLF command line, hence the EndsWith with \r.
            Assert.Equal(2, lines.Count(l => l.StartsWith("QRCODE 35,944,Q,5,A,0,M2,S7,\"AC") && l.EndsWith("-B101-D2\"\r")));
            Assert.Equal(2, lines.Count(l => l.Contains(",24,90,2,0,\"黑體\",\"Lift A(L12)\"")));
        }

        [Fact]
        public void QrPayloadsOver32CharactersGetTheSmallQrCode()
        {
            // isUsePrintWristBandWidth is 0 here: up to 32 characters keep size 5 at 35, longer ones get 3 at 58
            TSCLIB_Print.PrintWristbandByAccessCredentialsV3("E1", "2", "9301", "T", "R", new KeyValuePair<long, string>(9301, new string('S', 32)));
            TSCLIB_Print.PrintWristbandByAccessCredentialsV3("E1", "3", "9302", "T", "R", new KeyValuePair<long, string>(9302, new string('L', 33)));
            string label = Label();
            Assert.Contains("QRCODE 35,944,Q,5,A,0,M2,S7,\"" + new string('S', 32) + "\"", label);
            Assert.Contains("QRCODE 58,944,Q,3,A,0,M2,S7,\"" + new string('L', 33) + "\"", label);
            Assert.Contains("PUTPCX 42,1163,\"Visitor.PCX\"", label);
        }
    }
}
