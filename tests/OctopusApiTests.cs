/*
 * Each test calls a V3 page entry on TelriRixJSEvent with '#'-separated arguments. It then waits
 * for the job to put its page call in the StaffInfo mailbox and checks that call against the card
 * file and the backend's recorded requests. The constructor resets the shared user fields and
 * rewrites the card before every test, because all Kiosk tests share one Kiosk and one StaffInfo.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Model;
using SoldaTro;
using Xunit;

namespace Tests
{
    /// <summary>The Octopus server API jobs (TelriRixJSEvent.OctopusV3 → SoldaTro.Api.OctopusRequest) against the backend stand-in.</summary>
    [Collection("Kiosk")]
    public class OctopusApiTests
    {
        const string Card = "octopus_card.txt";
        readonly KioskFixture k;
        readonly TelriRixJSEvent js = TelriRixJSEvent.Instance;

        public OctopusApiTests(KioskFixture fixture)
        {
            k = fixture;
            // V3 starts off for every test; the waiting-charge test switches it on itself.
            StaffInfo.CurrentUser.EnableOctopusV3 = false;
            StaffInfo.CurrentUser.IsInitComm = false;
            StaffInfo.CurrentUser.OctopusChargesReaderPort = 1;
            StaffInfo.CurrentUser.WBJSFunctionName = "";
            File.WriteAllText(Card, "12345678 1000\n");
        }

        /// <summary>The page call the job queued, as "Fn(arg0, arg1)"; taken off the mailbox.</summary>
        static string Result()
        {
            // This waits up to 200 × 100 ms = 20 s for a function name to appear.
            for (int i = 0; i < 200 && string.IsNullOrEmpty(StaffInfo.CurrentUser.WBJSFunctionName); i++) Thread.Sleep(100);
            // A further 100 ms passes before the arguments that go with the name are read.
            Thread.Sleep(100);
            // For example, "ShowFailResult" with arguments "x" and "1000" becomes
            // "ShowFailResult(x, 1000)".
            string result = StaffInfo.CurrentUser.WBJSFunctionName + "(" + string.Join(", ", StaffInfo.CurrentUser.objArray) + ")";
            // Clearing the name takes the call off the mailbox, so the next Result waits for a new
            // call; objArray is left as it is.
            StaffInfo.CurrentUser.WBJSFunctionName = "";
            return result;
        }

        /// <summary>
        /// This takes the digits of the first "TransID" in the page text, or an empty string when
        /// there are none.
        /// </summary>
        static string TransID(string page) => Regex.Match(page, "\"TransID\":\"(\\d+)\"").Groups[1].Value;

        [Fact]
        public void ChargeWaitsForTheCardThenItsStatusIsDone()
        {
            // the server's transaction on the V3 reader: its status is asked of the server, not of the reader
            StaffInfo.CurrentUser.EnableOctopusV3 = true;
            // With no card file there is no card to read, so the charge stays in processing.
            File.Delete(Card);
            js.OctopusChargeV3("INV-A1#1.5#7#tok");
            // The 1.5 in the arguments is the amount that later shows as DeductAmount.
            string page = Result();
            Assert.Contains("\"TransactionStatus\":\"processing\"}}; RegisterCloseWindowListener(false);", page);
            string id = TransID(page);
            // The card is put back before the status is asked.
            File.WriteAllText(Card, "12345678 1000\n");
            js.PerformStatus("INV-A1#7#tok#" + id + "#Deduct");
            // This status call returns code 1001 and re-enables the close-window listener.
            Assert.Contains("RegisterCloseWindowListener(true);, 1001)", Result());
            Assert.Contains(k.Recorded("PushTerminalMessage"), l => l.Contains(id) && l.Contains("INV-A1"));
            // A second status call reports done: 100 − 1.5 = 98.5 remaining, which the card file
            // stores as 985.
            js.PerformStatus("INV-A1#7#tok#" + id + "#Deduct");
            Assert.Contains("\"DeductAmount\":1.5,\"InvoiceIdList\":\"INV-A1\",\"TransactionStatus\":\"done\",\"CardId\":12345678,\"RemainingValue\":98.5", Result());
            Assert.StartsWith("12345678 985", File.ReadAllText(Card));
        }

        [Fact]
        public void ChargeTheCardCannotPayIsCancelled()
        {
            // 500 is more than the card's 100, so the charge cannot complete and stays open.
            js.OctopusChargeV3("INV-A2#500#7#tok");
            string page = Result();
            Assert.Contains("RegisterCloseWindowListener(false)", page);
            js.CancelPerform("INV-A2#7#tok#" + TransID(page));
            Assert.Contains("\"TransactionStatus\":\"cancelled\"", Result());
            // After the cancel the stored value is still 1000.
            Assert.StartsWith("12345678 1000", File.ReadAllText(Card));
            Assert.Contains(k.Recorded("CancelPerform"), l => l.Contains(TransID(page)));
        }

        [Fact]
        public void CardNumberAndBalance()
        {
            // The leading field reaches the backend as UserId; the other tests here pass 7, so
            // exactly these two lines carry 8.
            js.EnquiryOctopusNoV3("8#tok");
            Assert.Contains("\"CardId\":12345678,\"IDm\":\"0101000000BC614E\"", Result());
            js.EnquiryPerform("8#tok");
            Assert.Contains("\"RemainingValue\":100", Result());
            Assert.Equal(2, k.Recorded("EnquireOctopus").Count(l => l.Contains("\"UserId\":8,")));
        }

        [Fact]
        public void AddValueGoesOntoTheCard()
        {
            // The first field is empty; 100 + 20 = 120, stored as 1200.
            js.AddValuePerform("#20#7#tok");
            Assert.Contains("\"AddValueAmount\":20.0,\"RemainingValue\":120", Result());
            Assert.StartsWith("12345678 1200", File.ReadAllText(Card));
        }

        [Fact]
        public void SettlementFetchesItsFileWhenAsked()
        {
            // This flag makes the settlement job fetch its settlement file.
            StaffInfo.CurrentUser.IsDownloadSettlementFile = true;
            js.SettlePerform("7#tok");
            string name = Regex.Match(Result(), "\"XFileName\":\"([^\"]+)\"").Groups[1].Value;
            // The fetched file lands under Settings.UploadPath with the name that was reported.
            Assert.Contains("END ", File.ReadAllText(Path.Combine(Settings.UploadPath, name)));
            Assert.Contains(k.Recorded("GetSettlementFile"), l => l.Contains(name));
        }

        [Fact]
        public void SecondChargeOfTheSameInvoicesGivesTheOpenTransaction()
        {
            // A second charge for the same invoices does not open a new transaction; the page is
            // given the open one, with its ID and no listener call.
            js.OctopusChargeV3("INV-A3#500#7#tok");
            string id = TransID(Result());
            js.OctopusChargeV3("INV-A3#500#7#tok");
            string page = Result();
            Assert.StartsWith("eval(var model = {\"StateList\":[{\"StateCode\":1130", page);
            Assert.Contains(id, page);
            Assert.DoesNotContain("RegisterCloseWindowListener", page);
        }

        [Fact]
        public void StatusOfAnUnknownTransactionFails()
        {
            // ID 999 matches no transaction, so the job fails with code 1000.
            js.PerformStatus("INV-A4#7#tok#999#Deduct");
            Assert.Equal("ShowFailResult(No such transaction / 查無此交易, 1000)", Result());
        }
    }
}
