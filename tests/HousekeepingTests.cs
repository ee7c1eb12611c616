/*
 * Checks the kiosk's housekeeping: on the interface timer event, a payment notice kept in the log
 * folder's daily RequestData file is sent again and the file is deleted, and when that resend
 * fails the failure is logged and the file is still deleted. Receipt PDFs older than a minute are
 * also deleted. The tests share the "Kiosk" xUnit collection, so they never run in parallel with
 * other classes in that collection. The failing-resend test swaps App.config values through
 * Setting and restores them, along with the interface URL, in a finally block.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Helper;
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldaTro;
using Xunit;

namespace Tests
{
    [Collection("Kiosk")]
    public class HousekeepingTests
    {
        readonly KioskFixture k;
        /// <summary>
        /// The encoded payload the tests look for: the serialized OctopusParam, DES-encoded with
        /// the master secret code; xUnit builds a new instance for each test, so AddTime is taken
        /// when that test starts.
        /// </summary>
        readonly string jsonData = CryptoUtils.DESEncode(JsonConvert.SerializeObject(new OctopusParam { InvoiceIdList = "5002", OctopusReceiptNo = "R0002", AddTime = DateTime.Now }), Settings.MasterSecretCode);

        public HousekeepingTests(KioskFixture fixture) { k = fixture; }

        /// <summary>A payment notice that could not be sent, kept as the log folder's RequestData file.</summary>
        string KeepNotice()
        {
            // The name carries the current day as yyyyMMdd, so the notice lands in the file for
            // today.
            string notice = Path.Combine(Settings.LogFolderPath, "RequestData" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            // One line with three "---"-separated parts: the response method, the interface name,
            // and a JSON body whose JsonData is the encoded payload; it ends in CRLF.
            File.WriteAllText(notice, "CreateHttpResponse---KioskHasPaySuccessInvoiceByOctopus---{\"JsonData\":\"" + jsonData + "\"}\r\n");
            return notice;
        }

        [Fact]
        public void KeptPaymentNoticeIsResentAndItsFileRemoved()
        {
            string notice = KeepNotice();
            // Runs the timer handler directly by name instead of waiting for the timer to fire.
            k.Call(k.Kiosk, "InterfaceTimeEvent", null, null);
            // At least one recorded request to that interface must carry exactly the same encoded
            // JsonData.
            Assert.Contains(k.Recorded("KioskHasPaySuccessInvoiceByOctopus"), l => (string)JObject.Parse(l)["Request"]["JsonData"] == jsonData);
            Assert.False(File.Exists(notice));
        }

        [Fact]
        public void FailedResendIsLoggedAndItsFileRemoved()
        {
            // logs on, in a log folder of this test's own
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName + "/";
            // Each Setting call returns the value it replaced, and those values are restored in
            // the finally block below.
            string logs = Setting("LogFolderPath", folder), save = Setting("IsSaveLog", "true"), url = StaffInfo.CurrentUser.InterfaceUrl;
            string notice = KeepNotice();
            // Nothing is expected to answer on loopback port 1, so the resend fails.
            StaffInfo.CurrentUser.InterfaceUrl = "http://127.0.0.1:1/MerchantService.svc";
            try { k.Call(k.Kiosk, "InterfaceTimeEvent", null, null); }
            finally { Setting("LogFolderPath", logs); Setting("IsSaveLog", save); StaffInfo.CurrentUser.InterfaceUrl = url; }
            // The notice file is removed even though it could not be delivered.
            Assert.False(File.Exists(notice));
            // the log writer joins its folder with '\\': on Mono the file name starts with it
            Assert.Contains(jsonData, File.ReadAllText(Directory.GetFiles(folder, "*TransactionDataInterface*.txt").Single()));
        }

        /// <summary>Sets an App.config setting for this process and gives the one it replaces (Mono's configuration system: AppSettings is read-only).</summary>
        static string Setting(string key, string value)
        {
            // ConfigurationManager's private static configSystem holds a private cfg Configuration
            // whose AppSettings collection can be written; the key must already exist, or
            // settings[key] is null and .Value throws.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var settings = ((Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system)).AppSettings.Settings;
            string old = settings[key].Value;
            settings[key].Value = value;
            return old;
        }

        [Fact]
        public void ReceiptFilesOlderThanAMinuteAreDeleted()
        {
            Directory.CreateDirectory(Settings.ReceiptFolderPath);
            string old = Path.Combine(Settings.ReceiptFolderPath, "old.pdf"), recent = Path.Combine(Settings.ReceiptFolderPath, "recent.pdf");
            File.WriteAllText(old, "%PDF");
            File.WriteAllText(recent, "%PDF");
            // Back-dates only old by two minutes, so it alone is past the one-minute limit, while
            // recent keeps its current write time.
            File.SetLastWriteTime(old, DateTime.Now.AddMinutes(-2));
            Kiosk.DeleteReceiptFile();
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
    }
}
