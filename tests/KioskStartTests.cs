using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Model;
using SoldaTro;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The collection gives every class in it the same KioskFixture, and xUnit runs a collection's
    /// classes one after another, never alongside each other.
    /// </summary>
    [Collection("Kiosk")]
    public class KioskStartTests
    {
        readonly KioskFixture k;
        public KioskStartTests(KioskFixture fixture) { k = fixture; }

        [Fact]
        public void StartTakesTheServedConfigurationBindsThePageAndStartsTheJobs()
        {
            Assert.Equal("Test Estate", StaffInfo.CurrentUser.AppEstateName);
            Assert.Equal("http://127.0.0.1:18080/MerchantService.svc", StaffInfo.CurrentUser.InterfaceUrl);
            // Requests.jsonl holds every request the backend took, so any DeviceOperation line
            // shows the Kiosk asked for its setup at start.
            Assert.NotEmpty(k.Recorded("DeviceOperation"));
            // the page's call reached the object bound as TelriRixJSObj
            Assert.True(k.Saw("page -> \"false\""));
            // the window's Load: the device's state log, the four timers, the V2 reader opened, KPay on the broker
            Assert.True(KioskFixture.Until(() => k.Recorded("DeviceStateLog").Any(l => l.Contains("設備打開"))));
            // TimersStarted lists, in this order, only the timers that were enabled when Load ran,
            // so equality means all four had been started.
            Assert.Equal(new[] { "time", "A8time", "ORtime", "Interfacetime" }, k.TimersStarted);
            var reader = (OctopusFunction)typeof(Kiosk).GetField("octopusFunction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(k.Kiosk);
            var version = new TimeVerPollData();
            // The reader is read from the private octopusFunction field; a zero return is taken as
            // the reader being open.
            Assert.Equal(0, reader.DoTimeVer(ref version, out _));
            // The broker connection can finish after Load, so this polls for up to Until's default
            // of 10 s.
            Assert.True(KioskFixture.Until(() => TelriRixJSEvent.Instance.mqttService?.service?._mqttClient.IsConnected == true));
        }

        [Fact]
        public void TimerDeliversAQueuedResultToThePageOnce()
        {
            // One chained assignment sets all three flags false before the tick.
            StaffInfo.CurrentUser.EnableOctopus = StaffInfo.CurrentUser.IsUseA8Pay = StaffInfo.CurrentUser.IsPayment = false;
            // WBJSFunctionName and objArray form the mailbox: the name of the page function and
            // its arguments.
            StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
            StaffInfo.CurrentUser.objArray = new object[] { "queued", "1001" };
            // TimeEvent is private, so it is invoked by reflection with a null sender and null
            // args, standing in for the timer the fixture stopped.
            k.Call(k.Kiosk, "TimeEvent", null, null);
            Assert.True(k.Saw("page <- ShowSuccessResult(\"queued\", \"1001\")", 1000));
            // The tick empties the mailbox after delivering, so a later tick has nothing left to
            // send again.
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
            // only the cutoff's hour and minute count: 23:59 is ahead but in its own minute, which this waits out
            if (DateTime.Now.TimeOfDay >= new TimeSpan(23, 59, 0)) Thread.Sleep(DateTime.Today.AddDays(1).AddSeconds(1) - DateTime.Now);
            // 23 * 60 + 59 = 1439 minutes gives 23:59 today, which is still ahead, so the check is
            // false.
            StaffInfo.CurrentUser.CutoffTime = DateTime.Today.AddMinutes(23 * 60 + 59);
            Assert.False((bool)k.Call(k.Kiosk, "CheckTime", 1L));
            // Midnight today has already passed, and no settlement is recorded, so the check is
            // true.
            StaffInfo.CurrentUser.CutoffTime = DateTime.Today;
            Assert.True((bool)k.Call(k.Kiosk, "CheckTime", 1L));
            // A settlement recorded now makes the same passed cutoff give false.
            StaffInfo.CurrentUser.OctopusSettlementLastAddTime = DateTime.Now;
            Assert.False((bool)k.Call(k.Kiosk, "CheckTime", 1L));
        }
    }
}
