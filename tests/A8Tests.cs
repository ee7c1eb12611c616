/*
 * Exercises the kiosk's A8 terminal page calls on TelriRixJSEvent over serial ptys made by socat.
 * A8Tests runs EFT-ECR and spos jobs against the Python terminal program on ./COM3. Where that
 * program gives no suitable reply, OnScriptedTerminal lets the test play the terminal itself on a
 * second pty. A8FramingEdgeTests drives ComPortController and OBDEVANInvoke directly to check how
 * replies are framed, acknowledged and timed out. Page turns what a call queued in
 * StaffInfo.CurrentUser into a "Fn(args)" string, and During picks out the backend requests the
 * KioskFixture recorded while a call ran. StaffInfo.CurrentUser is shared by every test in the
 * "Kiosk" collection, so several tests restore the port, token or payment flags they change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EFTECRCOMDLL;
using Model;
using Newtonsoft.Json.Linq;
using SerialPortRequest;
using SoldaTro;
using Xunit;

namespace Tests
{
    /// <summary>A pty made by socat and linked at <c>link</c>; its other side is a program (<c>exec</c>) or a second pty linked at <c>otherLink</c>.</summary>
    public sealed class Pty : IDisposable
    {
        /// <summary>
        /// Resolved four folders above the test's output folder, so it only holds while the build
        /// output stays at that depth below the folder that contains stubs.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        readonly Process socat;
        readonly string[] links;

        public Pty(string link, string exec = null, string otherLink = null)
        {
            links = new[] { link, otherLink }.Where(l => l != null).ToArray();
            // Links left by an earlier run are removed first; otherwise the wait below could find
            // an old link at once and return before socat has made the new one.
            foreach (var l in links) File.Delete(l);
            // Quoting EXEC keeps a command with spaces as one socat address; without exec, the
            // other side is a second raw pty with echo off, which a test can open as the terminal.
            string other = exec != null ? "\"EXEC:" + exec + "\"" : "pty,raw,echo=0,link=" + otherLink;
            // The shell's exec replaces sh with socat, so socat.Id is socat's own pid and Dispose
            // can kill it; socat's errors are appended to terminal.log in the working folder.
            socat = Process.Start(new ProcessStartInfo("sh", "-c 'exec socat pty,raw,echo=0,link=" + link + " " + other + " 2>>terminal.log'") { UseShellExecute = false });
            // Waits up to 50 × 100 ms, five seconds, for each link and goes on even if a link
            // never appears.
            foreach (var l in links)
                for (int i = 0; i < 50 && !File.Exists(l); i++) Thread.Sleep(100);
        }

        public void Dispose()
        {
            // Waits for the kill command and then for socat itself, so a later Pty on the same
            // link name does not start while this one still runs.
            Process.Start("kill", socat.Id.ToString()).WaitForExit();
            socat.WaitForExit();
        }
    }

    /// <summary>The terminal stand-in (stubs/Terminal) on ./COM3, where the kiosk opens its A8Port.</summary>
    public sealed class A8Terminal : IDisposable
    {
        /// <summary>
        /// As a class fixture it starts once for A8Tests and is disposed after the last test; socat
        /// runs terminal.py with data.json and links its pty as COM3 in the working folder.
        /// </summary>
        readonly Pty pty = new Pty("COM3", "python3 " + Pty.Stubs + "/Terminal/terminal.py " + Pty.Stubs + "/Terminal/data.json");
        public void Dispose() => pty.Dispose();
    }

    /// <summary>The A8 terminal jobs of TelriRixJSEvent.ReaderConfigAndA8EftEcr to .A8ReprintAndRequestLog and Kiosk.A8TimeEvent, over EFT-ECR and spos, with the terminal stand-in.</summary>
    [Collection("Kiosk")]
    public class A8Tests : IClassFixture<A8Terminal>
    {
        /// <summary>
        /// Injected through the "Kiosk" collection, so one kiosk and its record of backend requests
        /// serve every class in that collection.
        /// </summary>
        readonly KioskFixture k;
        readonly TelriRixJSEvent js = TelriRixJSEvent.Instance;
        const string Who = "1#tok#", Where = "#127.0.0.1#kiosk#M0001#E0001";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the A8 port on COM3
        /// and no page call pending.
        /// </summary>
        public A8Tests(KioskFixture fixture, A8Terminal terminal)
        {
            k = fixture;
            StaffInfo.CurrentUser.A8Port = "COM3";
            StaffInfo.CurrentUser.WBJSFunctionName = "";
        }

        /// <summary>Runs a page call (each finishes before it returns) and gives what it queued for the page: "Fn(arg0, arg1)".</summary>
        static string Page(Action call)
        {
            // Cleared first so that a call which queues nothing gives "()" instead of the previous
            // call's name.
            StaffInfo.CurrentUser.WBJSFunctionName = "";
            call();
            // For name ShowPortSuccess and arguments 測試成功 and 1001, this gives
            // "ShowPortSuccess(測試成功, 1001)"; arguments are joined by their ToString, so strings
            // appear without quotes.
            string result = StaffInfo.CurrentUser.WBJSFunctionName + "(" + string.Join(", ", StaffInfo.CurrentUser.objArray ?? new object[0]) + ")";
            StaffInfo.CurrentUser.WBJSFunctionName = "";
            return result;
        }

        /// <summary>The requests named so that the backend recorded while the call ran.</summary>
        JObject[] During(string name, Action call)
        {
            // Counted before the call so that Skip(before) leaves only the lines appended while it
            // ran; each line is JSON whose "Request" object is returned.
            int before = k.Recorded(name).Length;
            call();
            return k.Recorded(name).Skip(before).Select(l => (JObject)JObject.Parse(l)["Request"]).ToArray();
        }

        /// <summary>
        /// Opens the EFT-ECR port before each call; both run inside one Page, so the result is the
        /// call's page function, or the open's if the call queues none.
        /// </summary>
        string Ecr(Action call) => Page(() => { js.A8OpenPortCharge("1#tok#127.0.0.1#kiosk"); call(); });

        void LoggedIn()
        {
            // Logs in only when no token is held, so the first test that needs it pays for the
            // login and later ones reuse the token.
            if (string.IsNullOrEmpty(StaffInfo.CurrentUser.A8Token)) js.A8LoginCharge(Who + "0#0");
        }

        // --- EFT-ECR (ComPortController) ---

        [Fact]
        public void OpenPortTestsTheLink()
        {
            // Either page message is accepted; the OpenPortTaskCharge request must carry ErrorCode
            // 1001 inside its JsonData string.
            var soap = During("OpenPortTaskCharge", () => Assert.Matches("^ShowPortSuccess\\((測試成功|鏈接成功), 1001\\)$", Page(() => js.A8OpenPortCharge("1#tok#127.0.0.1#kiosk"))));
            Assert.Equal("1001", (string)JObject.Parse((string)soap.Single()["JsonData"])["ErrorCode"]);
        }

        [Fact]
        public void SaleSendsEachPayTypeAndShowsTheTerminalsVerdict()
        {
            // Each pair holds the page's pay type and the TYPE the terminal is expected to report
            // for it.
            foreach (var pay in new[] { "Credit Card:EDC", "WeChat:EWALLET", "Alipay:EWALLET", "OCTOPUS:OCTOPUS", "Cash:GENERAL" })
            {
                string result = null;
                var sent = During("GetAposTransaction", () => result = Ecr(() => js.A8InitiatePayment(pay.Split(':')[0] + "#12.5#" + Who + Where)));
                Assert.StartsWith("ShowSuccessResult(交易成功", result);
                // Matched as a raw substring, so the key order of the recorded JSON matters.
                Assert.Contains("\"AMT\":12.5,\"TYPE\":\"" + pay.Split(':')[1] + "\",\"STATUS\":\"Approved\"", (string)sent.Single()["ResponseData"]);
            }
            // the terminal's data file declines 66.6
            Assert.StartsWith("ShowFailResult(A8設備拒絕交易", Ecr(() => js.A8InitiatePayment("Credit Card#66.6#" + Who + Where)));
            Assert.NotEmpty(k.Recorded("InitiatePayment"));
        }

        [Fact]
        public void RefundIsApproved()
        {
            Assert.StartsWith("ShowSuccessResult(交易成功", Ecr(() => js.A8Refund("Credit Card#8#" + Who + Where)));
            Assert.NotEmpty(k.Recorded("Refund"));
        }

        [Fact]
        public void RetrievalFindsASaleByItsTrace()
        {
            var sale = During("GetAposTransaction", () => Ecr(() => js.A8InitiatePayment("Credit Card#20#" + Who + Where)));
            // The TRACE of the sale just made is fed back to find it; 999999 is used as a trace
            // with no sale behind it.
            string trace = (string)JObject.Parse((string)sale.Single()["ResponseData"])["TRACE"];
            Assert.StartsWith("ShowSuccessResult(交易成功", Ecr(() => js.A8TransactionOrder("Credit Card#" + trace + "#否#" + Who + Where)));
            Assert.StartsWith("ShowFailResult(其他未列出的拒絕原因", Ecr(() => js.A8TransactionOrder("Credit Card#999999#否#" + Who + Where)));
            Assert.NotEmpty(k.Recorded("TransactionOrder"));
        }

        [Fact]
        public void SettlementClosesTheBatch()
        {
            // A sale comes first so the batch is not empty; the BATCH pattern wants six digits,
            // then SALE and a count that does not start with zero.
            Ecr(() => js.A8InitiatePayment("Credit Card#5#" + Who + Where));
            var summary = During("GetAposSummary", () => Assert.StartsWith("ShowSuccessResult(交易成功", Ecr(() => js.A8Settlement("Credit Card#N#" + Who + Where))));
            string batch = (string)JObject.Parse((string)summary.Single()["ResponseData"])["BATCH"];
            Assert.Matches("^\\d{6} SALE [1-9]", batch);
            // Totals asked for after the settlement must show zero sales and refunds.
            summary = During("GetAposSummary", () => Ecr(() => js.A8GetTotal("ALL#" + Who + Where)));
            Assert.EndsWith(" SALE 0 0.00 REFUND 0 0.00", (string)JObject.Parse((string)summary.Single()["ResponseData"])["BATCH"]);
            Assert.NotEmpty(k.Recorded("Settlement"));
        }

        [Fact]
        public void TotalsOfTheOpenBatch()
        {
            var summary = During("GetAposSummary", () => Assert.StartsWith("ShowSuccessResult(交易成功", Ecr(() => js.A8GetTotal("Credit Card#" + Who + Where))));
            Assert.Contains("\"CMD\":\"GET_TOTAL\",\"ACQNAME\":\"EDC\"", (string)summary.Single()["ResponseData"]);
            Assert.NotEmpty(k.Recorded("GetTotal"));
        }

        // --- spos (OBDEVANInvoke) ---

        [Fact]
        public void PortCheckOpensAndClosesThePort()
        {
            Assert.Equal("ShowPortCheck(串口連接成功, 1001)", Page(() => js.A8PortCheck("")));
        }

        [Fact]
        public void LoginWithTheBackendsAccountSignsInAndSettles()
        {
            StaffInfo.CurrentUser.A8Token = null;
            string result = null;
            var reports = During("A8RequestData", () => result = Page(() => js.A8LoginCharge(Who + "0#0")));
            Assert.Equal("ShowLoginSuccess(簽到成功, 1001, COM3)", result);
            Assert.NotEmpty(k.Recorded("GetA8LoginInfo"));
            // Exactly these steps, in this order; the first report must mask the password and
            // carry the new token in its response.
            Assert.Equal(new[] { "Login", "SignIn", "spos.poll", "AutoSettle" }, reports.Select(r => (string)r["RequestType"]));
            Assert.Contains("\"password\":\"******\"", (string)reports[0]["RequestParameters"]);
            Assert.Contains(StaffInfo.CurrentUser.A8Token, (string)reports[0]["ResponseData"]);
            Assert.Contains("\"name\": \"spos.settle\", \"result\": 200", (string)reports[3]["ResponseData"]);
            Assert.All(reports, r => Assert.True((bool)r["SignatureVerified"]));
            Assert.Equal("ShowLoginCheck(1001, a8kiosk, COM3)", Page(() => js.A8LoginCheck("")));
        }

        [Fact]
        public void SaleIsPolledUntilDoneThenPaysTheInvoiceAndQueuesTheReceipt()
        {
            LoggedIn();
            Assert.StartsWith("ShowSalesSuccess(發起支付成功", Page(() => js.A8SalesCharge(Who + "12.5#2#M5001")));
            string result = null;
            var polls = During("A8RequestData", () => result = Page(() => js.A8PollStatusCharge(Who + "Alipay(線下支付終端)#5001#M5001")));
            Assert.StartsWith("ShowPollStatusSuccess(交易成功, ", result);
            // the loop polls again while the terminal says state.accept and ends on state.done
            Assert.Equal(new[] { "[交易進行中]||tok", "[交易成功]||tok", "tok" }, polls.Select(r => (string)r["UserToken"]));
            // Takes the last PayInvoiceByA8 request and DES-decodes its JsonData; 12.5 must arrive
            // as 1250, in hundredths.
            var paid = JObject.Parse(Helper.CryptoUtils.DESDecode((string)k.Recorded("PayInvoiceByA8").Select(JObject.Parse).Last()["Request"]["JsonData"], Settings.MasterSecretCode));
            Assert.Equal(1250, (int)paid["AmountOfRecharge"]);
            Assert.Equal("M5001", (string)paid["OrdersNo"]);
            Assert.StartsWith("OT", (string)paid["OutOrdersNo"]);
            Assert.True(StaffInfo.CurrentUser.IsPayment);
            Assert.Equal("5001", StaffInfo.CurrentUser.txtInvoiceId);
            // Reset so that later tests start without this payment in the shared StaffInfo.
            StaffInfo.CurrentUser.IsPayment = false;
            StaffInfo.CurrentUser.txtInvoiceId = "";
        }

        [Fact]
        public void ExpiredTokenLogsInAgainAndRetriesTheSale()
        {
            LoggedIn();
            // A token the terminal program is expected to refuse with 401; the kiosk must cancel,
            // fail the sale, log in, sign in and retry the sale with the new token.
            StaffInfo.CurrentUser.A8Token = "A8T00001-0";
            string result = null;
            var reports = During("A8RequestData", () => result = Page(() => js.A8SalesCharge(Who + "3#1#M5009")));
            Assert.StartsWith("ShowSalesSuccess(", result);
            Assert.Equal(new[] { "Cancel", "Sales", "Login", "SignIn", "Sales" }, reports.Select(r => (string)r["RequestType"]));
            Assert.Contains("401", (string)reports[1]["ResponseData"]);
            Assert.NotEqual("A8T00001-0", StaffInfo.CurrentUser.A8Token);
            Assert.Contains(StaffInfo.CurrentUser.A8Token, (string)reports[4]["RequestParameters"]);
        }

        [Fact]
        public void VoidIsAccepted()
        {
            LoggedIn();
            Assert.Equal("ShowVoidSuccess(撤銷訂單成功, 1001)", Page(() => js.A8VoidCharge(Who + "M5001")));
        }

        [Fact]
        public void RefundByOrderIsAccepted()
        {
            LoggedIn();
            Assert.Equal("ShowRefundSuccess(退款成功, 1001)", Page(() => js.A8RefundCharge(Who + "M5001")));
        }

        [Fact]
        public void QueryFindsThePaidSaleAndRelinksTheInvoice()
        {
            LoggedIn();
            // With no sale on M5077 the query finds nothing. After a sale and a poll it finds one,
            // and with an invoice and a pay method added it re-links and pays that invoice, 7
            // arriving as 700.
            Assert.StartsWith("ShowQuerySuccess(未查詢到支付成功的訂單", Page(() => js.A8QueryCharge(Who + "M5077")));
            js.A8SalesCharge(Who + "7#3#M5077");
            js.A8PollStatusCharge(Who + "WeChat(線下支付終端)#5001#M5077");
            StaffInfo.CurrentUser.IsPayment = false;
            Assert.StartsWith("ShowQuerySuccess(查詢成功", Page(() => js.A8QueryCharge(Who + "M5077")));
            var paid = During("PayInvoiceByA8", () => Assert.StartsWith("ShowPollStatusSuccess(重新關聯交易成功", Page(() => js.A8QueryCharge(Who + "M5077#5001#WeChat"))));
            var param = JObject.Parse(Helper.CryptoUtils.DESDecode((string)paid.Single()["JsonData"], Settings.MasterSecretCode));
            Assert.Equal("WeChat(線下支付終端)", (string)param["ChargeMethod"]);
            Assert.Equal(700, (int)param["AmountOfRecharge"]);
            StaffInfo.CurrentUser.IsPayment = false;
        }

        [Fact]
        public void SettleIsAccepted()
        {
            LoggedIn();
            Assert.StartsWith("ShowSettleSuccess(結算成功", Page(() => js.A8SettleCharge(Who + "2")));
        }

        [Fact]
        public void CancelIsAccepted()
        {
            LoggedIn();
            Assert.StartsWith("ShowCancelSuccess(取消成功", Page(() => js.A8CancelCharge("1#tok")));
        }

        [Fact]
        public void ReprintIsAccepted()
        {
            LoggedIn();
            Assert.StartsWith("ShowReprintSuccess(打印收據成功", Page(() => js.A8ReprintCharge(Who + "M5001")));
        }

        [Fact]
        public void TimerSendsTheQueuedInstructionAndReportsItsAnswer()
        {
            LoggedIn();
            // Runs the kiosk's A8TimeEvent once through the fixture with two null arguments.
            var reports = During("A8RequestData", () => k.Call(k.Kiosk, "A8TimeEvent", null, null));
            var sent = reports.Single(r => (string)r["RequestType"] == "A8Instructions");
            Assert.Contains("\"token\":\"" + StaffInfo.CurrentUser.A8Token + "\"", (string)sent["RequestParameters"]);
            Assert.StartsWith("{\"name\": \"spos.query\", \"result\": 200", (string)sent["ResponseData"]);
            Assert.NotEmpty(k.Recorded("GetA8Instructions"));
        }

        [Fact]
        public void RequestLogUploadsTheLogFoldersAndMovesThemAside()
        {
            // Ticks make the file names unique to this run, so the listing and the data folder
            // each hold one match despite earlier runs.
            string stamp = DateTime.Now.Ticks.ToString();
            foreach (var d in new[] { "Error", "Response" })
            {
                Directory.CreateDirectory("A8Logs/" + d);
                File.WriteAllText("A8Logs/" + d + "/" + d + stamp + ".txt", d + " log");
            }
            // the FTP server of the device configuration (127.0.0.1:2121), with the folder the uploads go under
            Directory.CreateDirectory("ftp");
            // Serves ./ftp, writable, with the device configuration's account; stderr is
            // redirected and read asynchronously so a full pipe cannot stall the server.
            var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 2121 -w -d ftp -u Octopus001 -P octopus") { UseShellExecute = false, RedirectStandardError = true });
            ftp.BeginErrorReadLine();
            try
            {
                Thread.Sleep(1000);
                // The folder may exist from an earlier run; the WebException MakeDirectory then
                // throws is ignored.
                try { Ftp("A8RequestLog", WebRequestMethods.Ftp.MakeDirectory).Close(); } catch (WebException) { }
                Assert.Equal("RequestLogSuccess(上傳成功, 1001)", Page(() => js.A8RequestLog("Test Estate")));
                foreach (var d in new[] { "Error", "Response" })
                {
                    string list = new StreamReader(Ftp("A8RequestLog/" + d + "/", WebRequestMethods.Ftp.ListDirectory).GetResponseStream()).ReadToEnd();
                    // Lines are trimmed of the \r left by CRLF line ends and matched by prefix.
                    string name = list.Split('\n').Select(l => l.Trim()).Single(l => l.StartsWith(d + stamp + ".txt"));
                    Assert.Equal(d + " log", new StreamReader(Ftp("A8RequestLog/" + d + "/" + name, WebRequestMethods.Ftp.DownloadFile).GetResponseStream()).ReadToEnd());
                    // The upload moves the files: the local folder must end empty and each file
                    // must appear once under data/A8Log at any depth.
                    Assert.Empty(Directory.GetFiles("A8Logs/" + d));
                    Assert.Equal(d + " log", File.ReadAllText(Directory.GetFiles("data/A8Log/" + d, d + stamp + ".txt", SearchOption.AllDirectories).Single()));
                }
            }
            finally
            {
                // Killed in finally so the server does not outlive a failing test and keep port
                // 2121.
                ftp.Kill();
            }
        }

        static WebResponse Ftp(string path, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create("ftp://127.0.0.1:2121/" + path);
            request.Method = method;
            request.Credentials = new NetworkCredential("Octopus001", "octopus");
            return request.GetResponse();
        }

        // --- the terminal played by the test on its own pty, for answers the stand-in does not give ---

        /// <summary>Runs the call with the kiosk's A8Port on a pty where <c>answer</c> plays the terminal: it gets each request's bytes and writes to the port.</summary>
        static void OnScriptedTerminal(Action<byte[], SerialPort> answer, Action call)
        {
            // The kiosk opens A8SCRIPT while the test holds the other end, A8SCRIPT.term, at 9600
            // baud.
            using (new Pty("A8SCRIPT", otherLink: "A8SCRIPT.term"))
            using (var terminal = new SerialPort("A8SCRIPT.term", 9600))
            {
                terminal.Open();
                StaffInfo.CurrentUser.A8Port = "A8SCRIPT";
                bool stop = false;
                var player = Task.Run(() =>
                {
                    while (!stop)
                    {
                        // Polls every 20 ms. Once bytes arrive it waits 100 ms so the whole
                        // request is likely in, then hands all buffered bytes to answer, so a
                        // request split by a longer pause arrives in two parts.
                        if (terminal.BytesToRead == 0) { Thread.Sleep(20); continue; }
                        Thread.Sleep(100);
                        var request = new byte[terminal.BytesToRead];
                        terminal.Read(request, 0, request.Length);
                        answer(request, terminal);
                    }
                });
                try { call(); }
                finally { stop = true; player.Wait(); StaffInfo.CurrentUser.A8Port = "COM3"; }
            }
        }

        /// <summary>The spos terminal's "H" acknowledgement and its reply frame.</summary>
        static byte[] Spos(string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // Four bytes of acknowledgement (CA, 00, 01, H), then CA, the body length as two
            // big-endian bytes, and the body; a 35-byte body gets the length bytes 00 23.
            return new byte[] { 0xCA, 0x00, 0x01, 0x48, 0xCA, (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray();
        }

        /// <summary>
        /// Skips the three header bytes and the trailing byte of a request frame, laid out as CA,
        /// 00, length, body and FE.
        /// </summary>
        static string SposName(byte[] request) => (string)JObject.Parse(Encoding.UTF8.GetString(request, 3, request.Length - 4))["name"];

        static void Write(SerialPort port, byte[] bytes) => port.Write(bytes, 0, bytes.Length);

        [Fact]
        public void SignInRefusedShowsTheSignInsError()
        {
            string result = null;
            // spos.pin gets a token; every other request, the sign-in, gets result 207, which the
            // page message must show.
            OnScriptedTerminal((request, terminal) => Write(terminal, Spos(SposName(request) == "spos.pin"
                ? "{\"name\":\"spos.pin\",\"result\":200,\"payload\":{\"token\":\"T-1\"}}" : "{\"name\":\"spos.signin\",\"result\":207}")),
                () => result = Page(() => js.A8LoginCharge(Who + "a8kiosk#pw")));
            Assert.StartsWith("ShowLoginFail(簽到失敗，", result);
            Assert.Contains("(207)", result);
        }

        [Fact]
        public void PollGivesUpWhenTheTerminalKeepsWaitingForTheCustomer()
        {
            string token = StaffInfo.CurrentUser.A8Token, result = null;
            StaffInfo.CurrentUser.A8Token = "T-1";
            try
            {
                // Every request gets state.accept, so the kiosk keeps waiting; the five-minute
                // Wait on a task turns a poll that never ends into a failure rather than a hang.
                OnScriptedTerminal((request, terminal) => Write(terminal, Spos("{\"name\":\"state.accept\",\"result\":200,\"payload\":{\"processname\":\"spos.sales\",\"amount\":100,\"status\":2,\"msg\":\"\"}}")),
                    () => Assert.True(Task.Run(() => result = Page(() => js.A8PollStatusCharge(Who + "Alipay(線下支付終端)#5001#M5100"))).Wait(TimeSpan.FromMinutes(5))));
                Assert.StartsWith("ShowPollStatusFail(交易失敗，請重新發起支付", result);
            }
            finally { StaffInfo.CurrentUser.A8Token = token; }
        }

        [Fact]
        public void RefundWhoseReplyComesInTooLateToReadIsShownAsFailed()
        {
            string token = StaffInfo.CurrentUser.A8Token, result = null;
            StaffInfo.CurrentUser.A8Token = "T-1";
            try
            {
                // the terminal is slow to finish its reply: the kiosk reads only its start
                OnScriptedTerminal((request, terminal) =>
                {
                    // The reply is 42 bytes: 7 of framing and a 35-byte body. The first 17 hold
                    // the acknowledgement, the header and 10 body bytes; the rest follows 2.5 s
                    // later.
                    byte[] reply = Spos("{\"name\":\"spos.refund\",\"result\":200}");
                    terminal.Write(reply, 0, 17);
                    Thread.Sleep(2500);
                    terminal.Write(reply, 17, reply.Length - 17);
                }, () => result = Page(() => js.A8RefundCharge(Who + "M5001")));
                Assert.StartsWith("ShowRefundFail(退款失敗，", result);
            }
            finally { StaffInfo.CurrentUser.A8Token = token; }
        }

        [Fact]
        public void SaleWhoseReplyCannotBeReadIsShownAsFailed()
        {
            // Reads the private NewObject field to reach the kiosk's ComPortController, whose port
            // is closed before the call and again afterwards.
            var ecr = (ComPortController)typeof(TelriRixJSEvent).GetField("NewObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(js);
            string result = null;
            ecr.portClose();
            try
            {
                // a sale the terminal timed out, answered with no amount
                string reply = "{\"CMD\":\"SALE\",\"AMT\":\"\",\"TYPE\":\"EDC\",\"STATUS\":\"Timeout\"}";
                // Only frames that start with '@' are answered: '*', then '@', the reply's MD5 and
                // the reply; the empty AMT must be shown as 數據異常 with 1000.
                OnScriptedTerminal((request, terminal) => { if (request[0] == '@') terminal.Write("*@" + A8FramingEdgeTests.Md5(reply) + reply); },
                    () => result = Ecr(() => js.A8InitiatePayment("Credit Card#12.5#" + Who + Where)));
                Assert.Equal("ShowFailResult(數據異常, 1000)", result);
            }
            finally { ecr.portClose(); }
        }

        [Fact]
        public void PaidSaleWhoseInvoiceIsMissingMailsTheAlertWithoutTheSecrets()
        {
            LoggedIn();
            js.A8SalesCharge(Who + "4#2#M5102");
            foreach (Action call in new Action[] {
                () => js.A8PollStatusCharge(Who + "Alipay(線下支付終端)#999999#M5102"),
                () => js.A8QueryCharge(Who + "M5102#999999#Alipay") }) // the paid sale re-linked to the missing invoice
            {
                int mails = k.Recorded("SendMail").Length;
                Assert.StartsWith("ShowPollStatusFail(扣費成功，設施預訂失敗", Page(call));
                // This JsonData is read as plain JSON, not DES-decoded like PayInvoiceByA8; its
                // Content must hold a null UserToken and must not hold the master secret.
                string content = (string)JObject.Parse((string)JObject.Parse(k.Recorded("SendMail").Skip(mails).Single())["Request"]["JsonData"])["Content"];
                Assert.Contains("\"UserToken\":null", content);
                Assert.DoesNotContain(Settings.MasterSecretCode, content);
                StaffInfo.CurrentUser.IsPayment = false;
            }
        }
    }

    /// <summary>The framing rules of the two terminal paths at their edges, with the test playing the terminal on a pty.</summary>
    public class A8FramingEdgeTests
    {
        static byte[] Take(SerialPort terminal, int atLeast)
        {
            // Polls up to 100 × 50 ms for atLeast bytes, waits 100 ms more, and returns whatever
            // is buffered, possibly fewer bytes, which then fails the comparison.
            for (int i = 0; i < 100 && terminal.BytesToRead < atLeast; i++) Thread.Sleep(50);
            Thread.Sleep(100);
            var b = new byte[terminal.BytesToRead];
            terminal.Read(b, 0, b.Length);
            return b;
        }

        static SerialPort Open(string name)
        {
            var port = new SerialPort(name, 9600);
            port.Open();
            return port;
        }

        internal static string Md5(string s) => string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("X2")));

        [Fact]
        public void EcrReplyWithAWrongMd5GetsANakAndIsReadAgainAndNoReplyTimesOut()
        {
            using (new Pty("A8ECR", otherLink: "A8ECR.term"))
            using (var terminal = Open("A8ECR.term"))
            {
                var ecr = new ComPortController(false);
                Assert.True(ecr.portOpen("A8ECR", 0));
                string reply = "{\"CMD\":\"SALE\",\"AMT\":12.5,\"STATUS\":\"Approved\"}";
                // Written before the read starts, with 32 zeros for the MD5; the controller must
                // answer '#', read the resent frame, and then answer '*'.
                terminal.Write("@" + new string('0', 32) + reply);
                // SerialRead blocks until it gets a reply, so it runs on a task while the test
                // plays the terminal.
                var read = Task.Run(() => ecr.SerialRead(10));
                Assert.Equal("#", Encoding.ASCII.GetString(Take(terminal, 1)));
                terminal.Write("@" + Md5(reply) + reply);
                Assert.Equal(reply, read.Result);
                Assert.Equal("*", Encoding.ASCII.GetString(Take(terminal, 1)));
                // nothing comes back: after its polls the read gives up with nothing (the kiosk then shows "A8響應未返回結果")
                Assert.Null(ecr.SerialRead(2));
                ecr.portClose();
            }
        }

        [Fact]
        public void SposReplyIsReadWithAndWithoutTheHAckFrames()
        {
            using (new Pty("A8SPOS", otherLink: "A8SPOS.term"))
            using (var terminal = Open("A8SPOS.term"))
            {
                Assert.True(OBDEVANInvoke.OpenPort("A8SPOS"));
                string reply = "{\"name\":\"spos.cancel\",\"result\":200,\"payload\":{\"msg\":\"成功\"}}";
                byte[] body = Encoding.UTF8.GetBytes(reply), ack = { 0xCA, 0x00, 0x01, 0x48 };
                // the second request carries a cashier name typed in Chinese: its length counts UTF-8 bytes, not characters
                foreach (var request in new[] { "{\"name\":\"spos.cancel\",\"token\":\"t\"}", "{\"name\":\"spos.pin\",\"payload\":{\"username\":\"收銀員\",\"password\":\"1234\"}}" })
                foreach (var head in new[] { ack, ack.Concat(ack).ToArray(), new byte[0] })
                {
                    // Six exchanges: each request with a reply led by one acknowledgement, by two,
                    // or by none. Each character of 收銀員 takes three UTF-8 bytes, so the length
                    // byte exceeds the character count by six.
                    byte[] sentBody = Encoding.UTF8.GetBytes(request);
                    var sent = Task.Run(() => OBDEVANInvoke.SendData(request, 300));
                    // CA, 00, one length byte, the body and FE, hence sentBody.Length + 4 bytes.
                    Assert.Equal(new byte[] { 0xCA, 0x00, (byte)sentBody.Length }.Concat(sentBody).Concat(new byte[] { 0xFE }), Take(terminal, sentBody.Length + 4));
                    var frame = head.Concat(new byte[] { 0xCA, 0x00, (byte)body.Length }).Concat(body).ToArray();
                    terminal.Write(frame, 0, frame.Length);
                    Assert.Equal(reply, sent.Result);
                }
                OBDEVANInvoke.ClosePort();
            }
        }

        [Fact]
        public void SposOpeningThePortAgainReleasesTheOneOpenedBefore()
        {
            using (new Pty("A8SPOS", otherLink: "A8SPOS.term"))
            {
                Assert.True(OBDEVANInvoke.OpenPort("A8SPOS"));
                var first = OBDEVANInvoke.serialport;
                Assert.True(OBDEVANInvoke.OpenPort("A8SPOS"));
                OBDEVANInvoke.ClosePort();
                Assert.False(first.IsOpen);
            }
        }
    }
}
