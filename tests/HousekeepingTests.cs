using System;
using System.IO;
using System.Linq;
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
        readonly string notice = Path.Combine(Settings.LogFolderPath, "RequestData" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
        readonly string jsonData = CryptoUtils.DESEncode(JsonConvert.SerializeObject(new OctopusParam { InvoiceIdList = "5002", OctopusReceiptNo = "R0002", AddTime = DateTime.Now }), Settings.MasterSecretCode);

        public HousekeepingTests(KioskFixture fixture) { k = fixture; }

        /// <summary>A payment notice that could not be sent, kept as the log folder's RequestData file.</summary>
        void KeepNotice()
        {
            Directory.CreateDirectory(Settings.LogFolderPath);
            File.WriteAllText(notice, "CreateHttpResponse---KioskHasPaySuccessInvoiceByOctopus---{\"JsonData\":\"" + jsonData + "\"}\r\n");
        }

        [Fact]
        public void KeptPaymentNoticeIsResentAndItsFileRemoved()
        {
            KeepNotice();
            k.Call(k.Kiosk, "InterfaceTimeEvent", null, null);
            Assert.Contains(k.Recorded("KioskHasPaySuccessInvoiceByOctopus"), l => (string)JObject.Parse(l)["Request"]["JsonData"] == jsonData);
            Assert.False(File.Exists(notice));
        }

        [Fact]
        public void FailedResendKeepsTheNoticeFile()
        {
            KeepNotice();
            string url = StaffInfo.CurrentUser.InterfaceUrl;
            StaffInfo.CurrentUser.InterfaceUrl = "http://127.0.0.1:1/MerchantService.svc";
            k.Call(k.Kiosk, "InterfaceTimeEvent", null, null);
            StaffInfo.CurrentUser.InterfaceUrl = url;
            Assert.True(File.Exists(notice));
            File.Delete(notice);
        }

        [Fact]
        public void ReceiptFilesOlderThanAMinuteAreDeleted()
        {
            Directory.CreateDirectory(Settings.ReceiptFolderPath);
            string old = Path.Combine(Settings.ReceiptFolderPath, "old.pdf"), recent = Path.Combine(Settings.ReceiptFolderPath, "recent.pdf");
            File.WriteAllText(old, "%PDF");
            File.WriteAllText(recent, "%PDF");
            File.SetLastWriteTime(old, DateTime.Now.AddMinutes(-2));
            Kiosk.DeleteReceiptFile();
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
    }
}
