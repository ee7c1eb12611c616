using System;
using Helper;
using Model;
using Xunit;

namespace Tests
{
    [Collection("Kiosk")]
    public class KioskStartTests
    {
        readonly KioskFixture k;
        public KioskStartTests(KioskFixture fixture) { k = fixture; }

        [Fact]
        public void StartTakesTheServedDeviceConfigurationAndBindsThePage()
        {
            Assert.Equal("Test Estate", StaffInfo.CurrentUser.AppEstateName);
            Assert.Equal("http://127.0.0.1:18080/MerchantService.svc", StaffInfo.CurrentUser.InterfaceUrl);
            Assert.Equal("KPAY001", StaffInfo.CurrentUser.MQTTKPayId);
            Assert.NotEmpty(k.Recorded("DeviceOperation"));
            // the page's call reached the object bound as TelriRixJSObj
            Assert.True(k.Saw("page -> \"false\""));
        }

        [Fact]
        public void TimerDeliversAQueuedResultToThePageOnce()
        {
            StaffInfo.CurrentUser.EnableOctopus = StaffInfo.CurrentUser.IsUseA8Pay = StaffInfo.CurrentUser.IsPayment = false;
            StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
            StaffInfo.CurrentUser.objArray = new object[] { "queued", "1001" };
            k.Call(k.Kiosk, "TimeEvent", null, null);
            Assert.True(k.Saw("page <- ShowSuccessResult(\"queued\", \"1001\")", 1000));
            Assert.Equal("", StaffInfo.CurrentUser.WBJSFunctionName);
            Assert.Null(StaffInfo.CurrentUser.objArray);
        }

        [Fact]
        public void SettlementIsDueOnlyAfterTodaysCutoffAndOnlyOnce()
        {
            StaffInfo.CurrentUser.EnableOctopus = true;
            StaffInfo.CurrentUser.EnableOctopusV3 = false;
            StaffInfo.CurrentUser.LastUploadTime = null;
            StaffInfo.CurrentUser.OctopusSettlementLastAddTime = DateTime.MinValue;
            StaffInfo.CurrentUser.CutoffTime = DateTime.Now.AddHours(1);
            Assert.False((bool)k.Call(k.Kiosk, "CheckTime", 1L));
            StaffInfo.CurrentUser.CutoffTime = DateTime.Now.AddMinutes(-2);
            Assert.True((bool)k.Call(k.Kiosk, "CheckTime", 1L));
            StaffInfo.CurrentUser.OctopusSettlementLastAddTime = DateTime.Now;
            Assert.False((bool)k.Call(k.Kiosk, "CheckTime", 1L));
        }

        [Fact]
        public void DesRoundTripWithTheMasterSecret()
        {
            string json = "{\"InvoiceIdList\":\"1,2\",\"Remark\":\"八達通\"}";
            string encoded = CryptoUtils.DESEncode(json);
            Assert.Equal(encoded, CryptoUtils.DESEncode(json, SoldaTro.Settings.MasterSecretCode));
            Assert.Equal(json, CryptoUtils.DESDecode(encoded, SoldaTro.Settings.MasterSecretCode));
            Assert.NotEqual(encoded, CryptoUtils.DESEncodeWithUTF8(json, SoldaTro.Settings.MasterSecretCode));
        }

        [Fact]
        public void ErrorMessagesFromJsonArraysAndPlainText()
        {
            Assert.Equal("卡無效 / 請重試", SoldaTro.PublishFunction.FormatErrMsg("[\"卡無效\",\"請重試\"]"));
            Assert.Equal("數據異常|timeout", SoldaTro.PublishFunction.FormatErrMsg("數據異常|timeout", "數據異常|"));
            Assert.Equal("結算異常|", SoldaTro.PublishFunction.FormatErrMsg("", "結算異常|"));
        }
    }
}
