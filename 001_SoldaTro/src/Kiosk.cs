/*
 * Hosts the kiosk's embedded Chromium page in a WinForms window and runs card-reader settlement,
 * upload and printing from a one-second timer. The constructor loads device settings into
 * StaffInfo.CurrentUser before the form loads, so Kiosk_Load and TimeEvent already see flags such
 * as EnableOctopus, EnableOctopusV3, IsUseA8Pay and the cutoff time. The page calls back through
 * the registered TelriRixJSObj and leaves work in StaffInfo.CurrentUser: scripts to run, payments
 * to print and settlement requests, which TimeEvent picks up and clears. The upload and settlement
 * time markers set by TimeEvent decide whether closing the form first prompts for an upload.
 */
using CefSharp;
using CefSharp.WinForms;
using CefSharp.WinForms.Internals;
using EFTECRCOMDLL;
using Helper;
using Model;
using StateLog = Model.StateLog;
using MQTTnet.Client.Receiving;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows.Forms;

namespace SoldaTro
{
    public partial class Kiosk : System.Windows.Forms.Form
    {
        /// <summary>
        /// Title shared by the "checking" and "uploading" message boxes and by every FindWindow
        /// lookup, so background code can find and close those boxes by title; changing it in one
        /// place only would leave boxes open.
        /// </summary>
        private const string OCTOPUS_BOXTITLE = "八達通上數";
        /// <summary>
        /// isRunning keeps TimeEvent from overlapping itself: System.Timers.Timer raises Elapsed on
        /// pool threads, so a slow tick, such as a settlement with its sleeps, would otherwise
        /// start again one second later.
        /// </summary>
        private bool isRunning, A8isRunning, ORisRunning, InterfaceisRunning;
        /// <summary>
        /// RunCount counts ticks in synchronization mode for display; XFileErrorCount counts failed
        /// V2 settlements.
        /// </summary>
        private int RunCount, XFileErrorCount;
        /// <summary>
        /// Request body for the HTTP helper; every caller replaces it with a new dictionary holding
        /// one "JsonData" entry before posting, so no values carry over between requests.
        /// </summary>
        private Dictionary<object, object> parameters = new Dictionary<object, object>();
        /// <summary>
        /// COM port number of the V2 reader, copied from OctopusChargesReaderPort before each
        /// DoInitComm call.
        /// </summary>
        private byte cPort;
        private OctopusFunction octopusFunction = new OctopusFunction();
        /// <summary>
        /// Receives the text output of reader calls; shared by all of them and overwritten on each
        /// call.
        /// </summary>
        private string Message;
        private MqttService mqttService;
        /// <summary>
        /// Time of the last settlement attempt started by TimeEvent; MinValue means none yet, which
        /// turns the 600-second throttle off.
        /// </summary>
        private DateTime _lastOctopusSettlementAttempt = DateTime.MinValue;
        /// <summary>
        /// Holds the yyyy-MM-dd date on which a settlement failure email was last sent; a
        /// successful settlement empties it so the next failure sends again.
        /// </summary>
        private string _octopusSettlementFailureEmailSentDate = string.Empty;
        private ChromiumWebBrowser chromeBrowser;

        /// <summary>
        /// Finds a top-level window by its title; used with OCTOPUS_BOXTITLE to locate the open
        /// message box.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// Queues a message without waiting for it; here it posts 0x0010, the Win32 close message,
        /// to the box found by FindWindow.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto)]
        private static extern int PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, ShowCommands nShowCmd);
        /// <summary>
        /// Only SW_HIDE is declared, with the value 0 it has in the Win32 show-window constants.
        /// </summary>
        private enum ShowCommands { SW_HIDE = 0 }

        /// <summary>
        /// 今日結數時間（CutoffTime 的時分）
        /// </summary>
        private DateTime GetTodayCutoffTime()
        {
            // Keeps only the hour and minute of CutoffTime and pins them to today: CutoffTime
            // 23:30:45 on any date gives today at 23:30:00. The round trip through "yyyy-MM-dd
            // HH:mm" text is parsed by Convert.ToDateTime under the current culture.
            return Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + StaffInfo.CurrentUser.CutoffTime.ToString("HH:mm"));
        }

        private void UpdateLastUploadTimeMarker(DateTime uploadTime)
        {
            // Stored as text with seconds so TryGetTodayLastUploadTime can parse it back and
            // compare it with the cutoff.
            StaffInfo.CurrentUser.LastUploadTime = uploadTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private bool TryGetTodayLastUploadTime(out DateTime uploadTime)
        {
            // False when the marker is empty, unparsable or from an earlier day, so a marker left
            // over from yesterday never counts as today's upload.
            return DateTime.TryParse(StaffInfo.CurrentUser.LastUploadTime, out uploadTime) && uploadTime.Date == DateTime.Today;
        }

        private bool IsUploadCompletedForTodayCutoff()
        {
            // The upload counts only at or after today's cutoff: with cutoff 22:00, an upload
            // today at 21:59 gives false and one at 22:00 gives true.
            return TryGetTodayLastUploadTime(out DateTime uploadTime) && uploadTime >= GetTodayCutoffTime();
        }

        private bool IsOctopusV2SettlementCompletedForTodayCutoff()
        {
            // TimeEvent sets OctopusSettlementLastAddTime only after a successful V2 DoXFile, so
            // this test is meaningful for V2 setups.
            return StaffInfo.CurrentUser.OctopusSettlementLastAddTime >= GetTodayCutoffTime();
        }

        /// <summary>
        /// 今日結數時間後已結數或已上數，則不再觸發
        /// </summary>
        private bool ShouldSkipOctopusUploadForTodayCutoff()
        {
            // V3 setups count only the upload marker, since the V3 path in TimeEvent records only
            // that marker; V2 setups also accept a settlement made after the cutoff.
            return IsUploadCompletedForTodayCutoff() || (!StaffInfo.CurrentUser.EnableOctopusV3 && IsOctopusV2SettlementCompletedForTodayCutoff());
        }

        private bool IsOctopusSettlementEnabled()
        {
            return StaffInfo.CurrentUser.EnableOctopus;
        }

        public Kiosk()
        {
            // Device configuration is loaded here, before Load fires, so the StaffInfo flags read
            // in Kiosk_Load are already filled; if loading fails they keep whatever StaffInfo
            // held.
            InitializeComponent();
            LoadDeviceConfiguration();
            // CefSharp allows Cef.Initialize only once per process, so a second Kiosk in the same
            // process skips it.
            if (!Cef.IsInitialized)
            {
                Cef.Initialize(new CefSettings() { Locale = "zh-tw" });
            }
            chromeBrowser = new ChromiumWebBrowser(Settings.StartPageUrl);
            // Legacy binding lets page script use TelriRixJSObj directly, without first calling
            // CefSharp.BindObjectAsync.
            chromeBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            CefSharpSettings.WcfEnabled = true;
            // A null NameConverter keeps .NET member names unchanged in JavaScript instead of
            // CefSharp's default camel-casing, so page scripts must call members with their C#
            // casing.
            chromeBrowser.JavascriptObjectRepository.NameConverter = null;
            // isAsync false registers a synchronous object: page calls block until the .NET method
            // returns and receive its value directly.
            chromeBrowser.JavascriptObjectRepository.Register("TelriRixJSObj", TelriRixJSEvent.Instance, isAsync: false, options: new BindingOptions());
            chromeBrowser.Dock = DockStyle.Fill;
            this.Controls.Add(chromeBrowser);
            // Puts the browser above the designer controls such as WBPrint and the status text
            // boxes, which code still reads and writes.
            chromeBrowser.BringToFront();
            // The JS object is a singleton; it gets the form and the browser here so its methods
            // can reach back into both.
            TelriRixJSEvent.ParentForm = this;
            TelriRixJSEvent.Instance.chromeBrowser = chromeBrowser;
            this.Load += Kiosk_Load;
        }

        private void Kiosk_Load(object sender, EventArgs e)
        {
            // These steps run in order on the UI thread; the V2 reader is opened before the timers
            // start so the first TimeEvent tick finds the port already open.
            StartUp("1");
            ClearWebBrowser();
            DeleteReceiptFile();
            DeleteFilesOlderThan(Settings.Old_LogFolderPath, TimeSpan.FromDays(30));
            StartKiller();
            CheckWebBrowser();
            ShowServiceCall();
            // the V2 reader is opened once at the start (the settlement re-opens it on cPort)
            if (StaffInfo.CurrentUser.EnableOctopus && !StaffInfo.CurrentUser.EnableOctopusV3)
            {
                cPort = (byte)StaffInfo.CurrentUser.OctopusChargesReaderPort;
                octopusFunction.DoInitComm(cPort, 115200, out Message);
            }
            // Starts the settlement and printing timer first, then the A8, OR, interface and KPay
            // tasks.
            StartTask();
            A8StartTask();
            ORStartTask();
            InterfaceStartTask();
            KPayStartTask();
            // The opening state log is posted on a pool thread so a slow endpoint, with its
            // 60-second timeout, does not hold up the form.
            Task.Run(() => UploadPOSStateLog(0));
        }

        /// <summary>
        /// 從 IoT 接口取得本設備的配置（DeviceOperation, DoType 0），寫入 StaffInfo.CurrentUser
        /// </summary>
        private void LoadDeviceConfiguration()
        {
            // Any failure, such as no network or an unexpected reply, is logged and the form opens
            // with the existing StaffInfo values.
            try
            {
                OctopusParam data = new OctopusParam();
                data.Version = "1.0.0";
                data.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                data.Language = 1;
                data.ClientType = 5;
                data.Location = PublishFunction.GetMacAddr_Local();
                data.MacAdd = data.Location;
                // DoType 0 selects the device configuration query on the DeviceOperation endpoint.
                data.DoType = 0;
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(data));
                string back = HttpWebRequestHelper.CreateHttpResponse(Settings.IoTInterfaceUrl, Settings.IoTInterfaceStartHeader, parameters, "DeviceOperation", 60000);
                Model.ReturnData.SubmitDeviceOperationResult result = JsonConvert.DeserializeObject<Model.ReturnData.SubmitDeviceOperationResult>(back);
                // Only the first state entry is checked; a null or empty StateList throws into the
                // catch.
                if (result.StateList[0].StateCode == State.Success)
                {
                    // Copies by name: each public property of SubmitDeviceOperation is written to
                    // the StaffInfo property of the same name, names StaffInfo lacks are skipped
                    // by ?., and a type mismatch makes SetValue throw, stopping the copy with the
                    // earlier properties already set.
                    foreach (var property in typeof(Model.ReturnData.SubmitDeviceOperation).GetProperties())
                    {
                        typeof(StaffInfo).GetProperty(property.Name)?.SetValue(StaffInfo.CurrentUser, property.GetValue(result.ResultData));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }

        private void Kiosk_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Logged before any prompt, so the close attempt is recorded even when the user then
            // cancels it.
            Log.Instance.SaveLogAtByFtp(LogType.INFO, string.Format("[{0}][{1}][{2}] 用戶關閉 TelriRix Limited Admin POS System ！！！", StaffInfo.CurrentUser.AppEstateName, PublishFunction.GetMacAddr_Local(), StaffInfo.CurrentUser.OctopusChargesReaderPort));

            // The upload reminder applies only when the reader is enabled and the reminder setting
            // is on; otherwise the plain exit confirmation follows.
            if (StaffInfo.CurrentUser.EnableOctopus && Settings.EnableOctopusReminder)
            {
				bool isTodayUploadDone;
				// After today's cutoff the strict test applies: upload after the cutoff, or for V2
				// a settlement after it. Before the cutoff, today's date in txtUploadResult or any
				// upload time today is enough.
				if (DateTime.Now > GetTodayCutoffTime())
				{
					isTodayUploadDone = ShouldSkipOctopusUploadForTodayCutoff();
				}
				else
				{
					isTodayUploadDone = this.txtUploadResult.Text == DateTime.Now.ToString("yyyy-MM-dd") || this.TryGetTodayLastUploadTime(out _);
				}

                // An upload already done for today leads to the plain exit confirmation; otherwise
                // the user chooses between uploading now and closing anyway.
                if (null != isTodayUploadDone && true == isTodayUploadDone)
                {
                    CloseRemind(e);
                }
                else
                {
                    DialogResult DR = MyMsgBox.Show("八達通未上數，是否立即上數?", "上數提醒", MyMsgBox.MyButtons.OKCancel, MyMsgBox.MyIcon.Information, new string[] { "進行上數", "關閉POS" });
                    if (DR == DialogResult.OK)
                    {
                        // The close is cancelled first so the form stays open while the upload
                        // runs.
                        e.Cancel = true;
                        cPort = (byte)StaffInfo.CurrentUser.OctopusChargesReaderPort;
                        var ResultDoInitComm1 = -1;
                        //初始化8port
                        Task.Run(async () =>
                        {
                            await Task.Delay(500);
                            try
                            {
                                if (StaffInfo.CurrentUser.EnableOctopusV3)
                                {
                                    ResultDoInitComm1 = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + cPort);
                                }
                                else
                                {
                                    ResultDoInitComm1 = octopusFunction.DoInitComm(cPort, 115200, out Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Instance.SaveLog(ex);
                            }
                            var WindowFront = FindWindow(null, OCTOPUS_BOXTITLE);
                            if (WindowFront != IntPtr.Zero)
                            {
                                PostMessage(WindowFront, 0x0010, IntPtr.Zero, IntPtr.Zero);
                            }
                        });
                        MyMsgBox.ShowMessageBox("八達通檢測中...", OCTOPUS_BOXTITLE);
                        // ResultDoInitComm1 stays -1 when the init threw, so an exception also
                        // shows the port warning; only 0 counts as connected.
                        if (ResultDoInitComm1 != 0)
                        {
                            MessageBox.Show("請檢查八達通設備是否已經連接電源以及是否連接在正確的端口上，本系統支持最大端口10");
                        }
                        else
                        {
                            // Manual settlement is requested only after a successful port init.
                            TelriRixJSEvent.Instance.SubmitOctopusManualSettlement();

                            // A Windows Forms timer ticks on the UI thread, which the modal box
                            // keeps pumping; after 300000 ms (5 minutes) it closes the box whether
                            // or not the upload has ended. TimeEvent's finally also closes any box
                            // with this title when a settlement attempt ends.
                            var AutoCloseTimer = new System.Windows.Forms.Timer();
                            AutoCloseTimer.Interval = 300000;//5MIN改取消
                            AutoCloseTimer.Tick += new System.EventHandler((s, a) =>
                            {
                                var WindowFront1 = FindWindow(null, OCTOPUS_BOXTITLE);
                                if (WindowFront1 != IntPtr.Zero)
                                {
                                    PostMessage(WindowFront1, 0x0010, IntPtr.Zero, IntPtr.Zero);
                                }
                                AutoCloseTimer.Stop();
                            });
                            AutoCloseTimer.Start();
                            MyMsgBox.ShowMessageBoxWithTimer("八達通上數中,請勿關閉POS,此過程預計最多持續5分鐘", OCTOPUS_BOXTITLE);
                            // Stopped again once the box has closed, so a tick left pending cannot
                            // close a later box with the same title.
                            if (null != AutoCloseTimer) AutoCloseTimer.Stop();
                        }
                    }
                    else
                    {
                        // Closing without upload: Cef shuts down, the closing state log is sent
                        // synchronously, then Environment.Exit ends the process without returning
                        // to the form.
                        CefSharp.Cef.Shutdown();
                        UploadPOSStateLog(1);
                        Environment.Exit(0);
                    }
                }
            }
            else
            {
                CloseRemind(e);
            }
        }

        private void CloseRemind(FormClosingEventArgs e)
        {
            DialogResult DR = MyMsgBox.Show("是否退出POS程式?", "關閉提醒", MyMsgBox.MyButtons.OKCancel, MyMsgBox.MyIcon.Information, new string[] { "確認", "取消" });

            // Cancel keeps the form open; the other button shuts Cef down, sends the closing state
            // log and exits the process.
            if (DR == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
            else
            {
                CefSharp.Cef.Shutdown();
                UploadPOSStateLog(1);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// POS打開/關閉 上送日誌
        /// </summary>
        /// <param name="state">0/1</param>
        private void UploadPOSStateLog(int state = 0)
        {
            try
            {
                // state 0 logs the device as opened; any other value logs it as closed.
                StateLog.StateLogRequest model = new StateLog.StateLogRequest();
                model.AppMerchantId = StaffInfo.CurrentUser.AppMerchantId;
                model.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                model.MasterSecret = "YOUR_MASTER_SECRET";
                model.Version = "1.0.0";
                model.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                model.Language = 1;
                model.ClientType = 5;
                string MAC = PublishFunction.GetMacAddr_Local();
                StateLog.DeviceStateLogData stateLog = new StateLog.DeviceStateLogData()
                {
                    DataType = 0,
                    MacAdd = MAC,
                    Source = "POS",
                    Type = 0,
                    Name = state == 0 ? "設備打開" : "設備關閉",
                    Detail = state == 0 ? "設備打開" : "設備關閉",
                    Level = 0,
                    Time = DateTime.Now
                };
                model.UserToken = "";
                model.CurrentServerTime = DateTime.Now;
                model.MacAdd = MAC;

                model.DeviceStateLogData = JsonConvert.SerializeObject(stateLog);
                // DoType 8 with the DeviceStateLog operation posts this state entry to the IoT
                // interface.
                model.DoType = 8;

                parameters = new Dictionary<object, object>();
                string requestJson = JsonConvert.SerializeObject(model);
                parameters.Add("JsonData", requestJson);
                // The request is logged with the master secret replaced by "***"; the empty check
                // is needed because string.Replace throws on an empty old value.
                Helper.Log.Instance.SaveLogAt(LogType.INCOMING, string.IsNullOrEmpty(model.MasterSecret) ? requestJson : requestJson.Replace(model.MasterSecret, "***"));
                var result = HttpWebRequestHelper.CreateHttpResponse(Settings.IoTInterfaceUrl, Settings.IoTInterfaceStartHeader, parameters, "DeviceStateLog", 60000);
                // The server reply is logged as it is; errors are logged in the catch and never
                // thrown, so the load and close paths carry on.
                Log.Instance.SaveLog(result);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }

        private void BindWBPrint(long OctopusDoType)
        {
            var url = "";
            // OctopusDoType 1 prints the invoice for txtInvoiceId; any other value prints recharge
            // details for OctopusRechargeId by swapping the path segment in OctopusChargePrintUrl
            // (left unchanged if that segment is absent). The id is DES-encoded before it goes
            // into the query string.
            if (OctopusDoType == 1)
            {
                if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.txtInvoiceId))
                {
                    url = StaffInfo.CurrentUser.OctopusChargePrintUrl + "?id=" + CryptoUtils.DESEncode(StaffInfo.CurrentUser.txtInvoiceId) + "&Language=2&ClientType=5";
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.OctopusRechargeId))
                {
                    url = StaffInfo.CurrentUser.OctopusChargePrintUrl.Replace("/Invoice/PrintInvoice/", "/OctopusManage/PrintDetails/") + "?id=" + CryptoUtils.DESEncode(StaffInfo.CurrentUser.OctopusRechargeId) + "&Language=2&ClientType=5";
                }
            }
            // An empty id leaves url empty, so nothing is logged or navigated.
            if (!string.IsNullOrEmpty(url))
            {
                var LogMessage = "<Date & Time><" +
                                 DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") +
                                 ">\r\n";
                LogMessage = LogMessage + url;
                // With ProhibitWritingToLogOctopus set, the line goes to the general log instead
                // of the dedicated log.
                if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Log.Instance.SaveLog(LogMessage);
                }
                else
                {
                    Log.Instance.OctopusSaveLog(LogMessage, DateTime.Now);
                }
                // Navigation is asynchronous; WaitWebPageLoad can be used to wait for the page to
                // settle.
                WBPrint.Navigate(url);
            }
        }

        private bool WaitWebPageLoad()
        {
            // Polls every 50 ms while pumping messages and returns only after two polls with
            // ReadyState Complete and not busy; a busy poll resets the count, a poll with another
            // ReadyState leaves it unchanged. There is no time limit. The result is false when the
            // final URL contains "res" anywhere, true otherwise.
            int Count = 0;
            while (true)
            {
                Delay(50);

                if (WBPrint.ReadyState == WebBrowserReadyState.Complete)
                {
                    if (!WBPrint.IsBusy)
                    {
                        Count++;
                        if (Count == 2)
                        {
                            var Url = WBPrint.Url.ToString();
                            if (Url.Contains("res"))
                            {
                                return false;
                            }
                            return true;
                        }
                    }
                    else
                        Count = 0;
                }
            }
        }

        private void Delay(int Millisecond)
        {
            // Waits by spinning on the wall clock while DoEvents keeps UI messages, including
            // WBPrint events, flowing; other handlers can therefore run inside the wait, and a
            // clock change alters its length.
            DateTime ThisMoment = DateTime.Now;
            while (ThisMoment.AddMilliseconds(Millisecond) > DateTime.Now)
            {
                Application.DoEvents();
            }
        }

        private void StartTask()
        {
            // The handler is attached only while the interval is still 100 and the interval then
            // becomes 1000, so a later call only re-enables the timer without subscribing twice;
            // at any other starting interval no handler is attached.
            if (time.Interval.ToString() == "100")
            {
                time.Elapsed += new System.Timers.ElapsedEventHandler(TimeEvent);
                time.Interval = 1000; // In milliseconds
            }

            time.Enabled = true;
        }

        /// <summary>
        /// Rerun in every 1000 milliseconds
        /// Time event is start by Timer
        /// Purpose : For stay the webbrowser to get the data which js callback.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void TimeEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                // A tick still in progress makes this one return at once; isRunning is cleared at
                // the end and in the catch.
                if (isRunning)
                {
                    return;
                }

                isRunning = true;
                CheckWindowFront();

                // Synchronization mode shows the tick count and last tick time each second.
                if (Settings.IsSynchronization == true)
                {
                    this.txtRunCount.Text = RunCount.ToString();
                    this.txtEndTime.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    RunCount++;
                    CallClose(); // For closing the browser while not used
                }

                // The page leaves a script to run or a URL to print in StaffInfo.CurrentUser; each
                // is handled once and then cleared.
                if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.WBJSFunctionName) || !string.IsNullOrEmpty(StaffInfo.CurrentUser.PrintWebUrl))
                {
                    if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.WBJSFunctionName))
                    {
                        // Runs the queued function with objArray as its arguments, then clears the
                        // name so the next tick does not run it again.
                        chromeBrowser.ExecuteScriptAsync(StaffInfo.CurrentUser.WBJSFunctionName, StaffInfo.CurrentUser.objArray);
                        StaffInfo.CurrentUser.WBJSFunctionName = "";
                    }

                    if (StaffInfo.CurrentUser.IsPayment == true)
                    {
                        // Wristbands print only for OctopusDoType 1 with CanPrintWristband set;
                        // each BookPay item flagged IsPrintHandBelt prints one, with info
                        // "Lift(Locker)" when both names are non-blank and empty otherwise.
                        if (StaffInfo.CurrentUser.OctopusDoType == 1)
                        {
                            if (StaffInfo.CurrentUser.CanPrintWristband)
                            {
                                if (StaffInfo.CurrentUser.BookPayList != null)
                                {
                                    foreach (BookPay item in StaffInfo.CurrentUser.BookPayList)
                                    {
                                        if (item.IsPrintHandBelt == true)
                                        {
                                            string info = "";
                                            if (!String.IsNullOrWhiteSpace(item.LockerGroupLiftName) && !String.IsNullOrWhiteSpace(item.LockerGroupLockerName))
                                                info = item.LockerGroupLiftName + "(" + item.LockerGroupLockerName + ")";
                                            // One listed merchant id uses
                                            // PrintWristbandByAccessCredentials; every other
                                            // merchant uses the V3 label routine with the first QR
                                            // code (null when the list is null or empty) and the
                                            // location info.
                                            if (StaffInfo.CurrentUser.AppMerchantId == "BA0E9620C0B2FA2B")
                                            {
                                                PrintWristbandByAccessCredentials(item.HandBeltImage, item.AccessCredentialsId.ToString(), item.Title, item.Remarks);
                                            }
                                            else
                                            {
                                                TSCLIB_Print.PrintWristbandByAccessCredentialsV3(StaffInfo.CurrentUser.AppEstateId, item.HandBeltImage, item.AccessCredentialsId.ToString(), item.Title, item.Remarks, item.AccessCredentialsQRCode?.FirstOrDefault(), info);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The payment fields are cleared only after this print call, and cleared
                        // at all so the same payment is not handled again on the next tick.
                        CallTelriRixWBPrint(); //預先打印字條
                        StaffInfo.CurrentUser.txtOctopusReceiptNo = "";
                        StaffInfo.CurrentUser.txtInvoiceId = "";
                        StaffInfo.CurrentUser.IsPayment = false;
                        StaffInfo.CurrentUser.BookPayList = null;
                        StaffInfo.CurrentUser.OctopusParameters = null;
                        StaffInfo.CurrentUser.OctopusRechargeId = "";
                    }

                    if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.PrintWebUrl))
                    {
                        // A separate print request from the page; the URL is cleared after one
                        // print.
                        CallTelriRixWBPrint();
                        StaffInfo.CurrentUser.PrintWebUrl = "";
                    }
                    StaffInfo.CurrentUser.objArray = null;
                }

                // Settlement work runs only when the reader or A8 payment is enabled and
                // synchronization mode is off.
                if ((StaffInfo.CurrentUser.EnableOctopus || StaffInfo.CurrentUser.IsUseA8Pay) && Settings.IsSynchronization == false)
                {
                    // Non-master V2 machines download once per calendar day; the day is marked in
                    // txtDownload, so a restart downloads again the same day. The special-hostname
                    // and API-settlement setups download nothing here.
                    if (false == CheckIsMaster() && false == StaffInfo.CurrentUser.EnableOctopusV3)
                    {
                        if (this.txtDownload.Text != DateTime.Now.ToString("yyyy-MM-dd"))
                        {
                            this.txtDownload.Text = DateTime.Now.ToString("yyyy-MM-dd");

                            //21/03/2018
                            if (StaffInfo.CurrentUser.FTPHostname == "203.0.113.10")
                            {
                            }
                            else if (StaffInfo.CurrentUser.IsAPISettlement)
                            {
                            }
                            else
                            {
                                DownloadFile();
                            }
                        }
                    }

                    String OctopusLogMessageTag = "【自動結數】";
                    // 600 seconds is the retry window quoted as 10 minutes in the failure message
                    // below.
                    const int OctopusSettlementThrottleSeconds = 600;
                    if (CheckTime(1) || StaffInfo.CurrentUser.OctopusManualSettlement)
                    {
                        DateTime now = DateTime.Now;
                        // 600 秒內做過還沒成功 → 這次跳過不觸發（true）；其餘情況都觸發（false）
                        bool shouldSkipDueToThrottle = !StaffInfo.CurrentUser.OctopusManualSettlement
                            && _lastOctopusSettlementAttempt != DateTime.MinValue
                            && (now - _lastOctopusSettlementAttempt).TotalSeconds < OctopusSettlementThrottleSeconds
                            && !IsOctopusV2SettlementCompletedForTodayCutoff()
                            && !IsUploadCompletedForTodayCutoff();

                        if (shouldSkipDueToThrottle)
                        {
                        }
                        else
                        {
                            // Recorded before any work, so a failing attempt still starts the
                            // 600-second window.
                            _lastOctopusSettlementAttempt = now;
                            //手工結數
                            if (StaffInfo.CurrentUser.OctopusManualSettlement)
                            {
                                if (Settings.EnableDEBUG)
                                {
                                    var LogMessageStart = "<Date & Time><" +
                                                 DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") +
                                                 ">\r\n";
                                    LogMessageStart = LogMessageStart + "<Log Message,Parameters><【手動結數開始Start】>\r\n";
                                    Log.Instance.SaveLog(LogMessageStart);
                                }

                                OctopusLogMessageTag = "【手動結數】";
                                // The manual request is consumed at once; IsManualSettlement stays
                                // set so the upload check in the non-settlement branch runs once
                                // for it.
                                StaffInfo.CurrentUser.OctopusManualSettlement = false;
                                StaffInfo.CurrentUser.IsManualSettlement = true;
                            }
                            else
                            {
                                // Marks today's automatic settlement; the upload check in the
                                // non-settlement branch requires this date.
                                this.txtXFileTime.Text = DateTime.Now.ToString("yyyy-MM-dd");
                            }

                            try
                            {
                                //17/05/2018
                                if (StaffInfo.CurrentUser.EnableOctopus)
                                {
                                //EnableOctopusV3
                                if (StaffInfo.CurrentUser.EnableOctopusV3)
                                    {
                                        String XFileName = "";
                                        string OctopusLogMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                        // The V3 path settles through AutoSettlePerform, which
                                        // also fills XFileName; on success the upload marker is
                                        // set to now, which FormClosing and
                                        // ShouldSkipOctopusUploadForTodayCutoff read.
                                        var result = TelriRixJSEvent.Instance.AutoSettlePerform(ref XFileName);
                                        if (result)
                                        {
                                            //更新時間
                                            string OctopusLogMessageTitle = "【通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統上數成功：" + DateTime.Now.ToString();
                                            string OctopusLogMessageBody = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統上數成功。<br/>";
                                            OctopusLogMessageBody = OctopusLogMessageBody + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                            OctopusLogMessageBody = OctopusLogMessageBody + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                            OctopusLogMessageBody = OctopusLogMessageBody + "XfileName：" + XFileName + "<br/>";
                                            OctopusLogMessageBody = OctopusLogMessageBody + "上數時間：" + DateTime.Now.ToString() + "<br/>";
                                            // 0x02 is the code sent with upload-success messages
                                            // here; settlement success uses 0x01.
                                            UploadOctopusMessage(0x02, OctopusLogMessageBody);
                                            UpdateLastUploadTimeMarker(DateTime.Now);
                                            CallTelriRixShowMessage("上數成功");
                                        }
                                        else
                                        {
                                            CallTelriRixShowMessage("上數失敗，請檢查電腦與八達通機的連接正常後，再進行手動上數");
                                        }
                                    }
                                    else
                                    {
                                        IntPtr LogArr;
                                        if (Settings.EnableDEBUG)
                                        {
                                            var LogMessageStart = "<Date & Time><" +
                                                             DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") +
                                                             ">\r\n";
                                            LogMessageStart = LogMessageStart + "<Log Message,Parameters><【進行結數Start】>\r\n";
                                            Log.Instance.SaveLog(LogMessageStart);
                                        }

                                        // This 1024-byte unmanaged buffer is passed to each
                                        // DoXFile call for its log output and freed after the last.
                                        LogArr = Marshal.AllocHGlobal(1024);
                                        String sHex = "";

                                        //結數
                                        int ResultIdDoXFile = octopusFunction.DoXFile(LogArr, out sHex);
                                        //10001/08009/08011連不上
                                        if (ResultIdDoXFile == 100001)
                                        {
                                            Thread.Sleep(3000);
                                            //再次初始化8port
                                            cPort = (byte)StaffInfo.CurrentUser.OctopusChargesReaderPort;
                                            var ResultDoInitComm = octopusFunction.DoInitComm(cPort, 115200, out Message);
                                            //連接成功所做的事
                                            if (ResultDoInitComm == 0)
                                            {
                                                TimeVerPollData timeVer = new TimeVerPollData();
                                                octopusFunction.DoTimeVer(ref timeVer, out Message);

                                                //結數
                                                ResultIdDoXFile = octopusFunction.DoXFile(LogArr, out sHex);
                                            }
                                        }
                                        if (ResultIdDoXFile == 100001)
                                        {
                                            Thread.Sleep(3000);
                                            //再次初始化8port
                                            cPort = (byte)StaffInfo.CurrentUser.OctopusChargesReaderPort;
                                            var ResultDoInitComm = octopusFunction.DoInitComm(cPort, 115200, out Message);
                                            //連接成功所做的事
                                            if (ResultDoInitComm == 0)
                                            {
                                                TimeVerPollData timeVer = new TimeVerPollData();
                                                octopusFunction.DoTimeVer(ref timeVer, out Message);

                                                //結數
                                                ResultIdDoXFile = octopusFunction.DoXFile(LogArr, out sHex);
                                            }
                                        }
                                        if (ResultIdDoXFile == 100001)
                                        {
                                            Thread.Sleep(3000);
                                            //再次初始化8port
                                            cPort = (byte)StaffInfo.CurrentUser.OctopusChargesReaderPort;
                                            var ResultDoInitComm = octopusFunction.DoInitComm(cPort, 115200, out Message);
                                            //連接成功所做的事
                                            if (ResultDoInitComm == 0)
                                            {
                                                TimeVerPollData timeVer = new TimeVerPollData();
                                                octopusFunction.DoTimeVer(ref timeVer, out Message);

                                                //結數
                                                ResultIdDoXFile = octopusFunction.DoXFile(LogArr, out sHex);
                                            }

                                        }
                                        // Freed after the last DoXFile; the DoTimeVer calls below
                                        // do not use this buffer.
                                        Marshal.FreeHGlobal(LogArr);
                                        //結數成功
                                        if (ResultIdDoXFile == 0)
                                        {
                                            string OctopusLogMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                            try
                                            {
                                                //結數成功后獲取Device ID
                                                TimeVerPollData timeVer = new TimeVerPollData();
                                                octopusFunction.DoTimeVer(ref timeVer, out Message);
                                                // The device id from DoTimeVer is turned into a hex
                                                // string and passed to the file uploads.
                                                var Device = PublishFunction.StrToHex(timeVer.DevID.ToString());
                                                //從八達通上傳成功EOD File到FTP
                                                if (false == CheckIsMaster())
                                                {
                                                    if (StaffInfo.CurrentUser.FTPHostname == "203.0.113.10")
                                                    {
                                                        //21/03/2018
                                                        UploadFileByAPI();//FTPHostname
                                                        UploadLogFileByAPI();
                                                        DownloadFileByAPI();
                                                    }
                                                    else
                                                    {
                                                        if (StaffInfo.CurrentUser.IsAPISettlement == true)
                                                        {
                                                            UploadFileByAPIV2();
                                                            UploadLogFileByAPIV2(Device);
                                                            DownloadFileByAPIV2();
                                                        }
                                                        else
                                                        {
                                                            // FTP upload is tried up to four times with attempt
                                                            // numbers 1 to 4 and 20 s between tries, up to 60 s
                                                            // of waiting; download then gets its own four tries
                                                            // whatever the upload result. isRunning stays set
                                                            // throughout, so other ticks return early.
                                                            bool IsSuccessUpload = UploadFile(1, Device);
                                                            if (!IsSuccessUpload)
                                                            {
                                                                //Sleep 20s If no success then run again
                                                                Thread.Sleep(20000);
                                                                IsSuccessUpload = UploadFile(2, Device);
                                                                if (!IsSuccessUpload)
                                                                {
                                                                    //Sleep 20s If no success then run again
                                                                    Thread.Sleep(20000);
                                                                    IsSuccessUpload = UploadFile(3, Device);
                                                                    if (!IsSuccessUpload)
                                                                    {
                                                                        //Sleep 20s If no success then run again
                                                                        Thread.Sleep(20000);
                                                                        IsSuccessUpload = UploadFile(4, Device);
                                                                    }
                                                                }
                                                            }

                                                            bool IsSuccessDownload = DownloadFile();
                                                            if (!IsSuccessDownload)
                                                            {
                                                                //Sleep 20s If no success then run again
                                                                Thread.Sleep(20000);
                                                                IsSuccessDownload = DownloadFile();
                                                                if (!IsSuccessDownload)
                                                                {
                                                                    //Sleep 20s If no success then run again
                                                                    Thread.Sleep(20000);
                                                                    IsSuccessDownload = DownloadFile();
                                                                    if (!IsSuccessDownload)
                                                                    {
                                                                        //Sleep 20s If no success then run again
                                                                        Thread.Sleep(20000);
                                                                        IsSuccessDownload = DownloadFile();
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                Log.Instance.SaveLog(ex);
                                            }

                                            if (Settings.EnableDEBUG)
                                            {
                                                var LogMessage = "<Log Message,ResultIdDoXFile><【八達通结数成功】>\r\n";
                                                Log.Instance.SaveLog(LogMessage);
                                            }
                                            //Device ID
                                            TimeVerPollData timeVer1 = new TimeVerPollData();
                                            // The device id is read again for the notification,
                                            // outside the try above.
                                            octopusFunction.DoTimeVer(ref timeVer1, out Message);
                                            //更新時間
                                            string OctopusLogMessageTitle = "【通知】" + OctopusLogMessageTag + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統結數成功：" + DateTime.Now.ToString();
                                            string OctopusLogMessageBody = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統結數成功。<br/>";
                                            OctopusLogMessageBody = OctopusLogMessageBody + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                            OctopusLogMessageBody = OctopusLogMessageBody + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                            OctopusLogMessageBody = OctopusLogMessageBody + "Device：" + PublishFunction.StrToHex(timeVer1.DevID.ToString()) + "<br/>";
                                            OctopusLogMessageBody = OctopusLogMessageBody + "結數時間：" + OctopusLogMessage + "<br/>";
                                            // 0x01 marks the settlement-success message, sent with
                                            // the settlement time text.
                                            UploadOctopusMessage(0x01, OctopusLogMessageBody, OctopusLogMessage);
                                            DateTime temmpDateTime;
                                            // Parses the time text formatted at the start of this
                                            // success branch, falling back to now; this marker
                                            // lets ShouldSkipOctopusUploadForTodayCutoff treat a
                                            // V2 settlement after the cutoff as done.
                                            if (DateTime.TryParse(OctopusLogMessage, out temmpDateTime))
                                            {
                                                StaffInfo.CurrentUser.OctopusSettlementLastAddTime = temmpDateTime;
                                            }
                                            else
                                                StaffInfo.CurrentUser.OctopusSettlementLastAddTime = DateTime.Now;
                                            // The port is reopened after settlement; its result is
                                            // not checked.
                                            int OctopusResultIdDoInitComm = octopusFunction.DoInitComm(cPort, 115200, out Message);
                                            // Cleared so a later failure on the same day sends a
                                            // new email.
                                            this._octopusSettlementFailureEmailSentDate = string.Empty;
                                            CallTelriRixShowMessage("結數成功");
                                        }
                                        else
                                        {
                                            if (Settings.EnableDEBUG)
                                            {
                                                var LogMessage = "<Log Message,ResultIdDoXFile><【八達通结数失敗執行電郵通知】>\r\n";
                                                Log.Instance.SaveLog(LogMessage);
                                            }

                                            XFileErrorCount++;
                                            var currentDate = DateTime.Now.ToString("yyyy-MM-dd");
                                            // The first failure of a day sends the email and
                                            // stores the date; later failures that day are only
                                            // logged. A success in between clears the date, so the
                                            // next failure emails again.
                                            if (this._octopusSettlementFailureEmailSentDate != currentDate)
                                            {
                                                //更新時間
                                                string OctopusLogMessageTitle = "【通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統結數失敗：" + DateTime.Now.ToString();
                                                string OctopusLogMessageBody = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統結數失敗。<br/>";
                                                OctopusLogMessageBody = OctopusLogMessageBody + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                                OctopusLogMessageBody = OctopusLogMessageBody + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                                OctopusLogMessageBody = OctopusLogMessageBody + "Error Code：" + ResultIdDoXFile.ToString() + "<br/>";
                                                String EmaiObject = "結數時間：" + DateTime.Now.ToString() + "<br/>";
                                                OctopusParam octopusParam = new OctopusParam();
                                                octopusParam.MasterSecret = Settings.MasterSecretEnCode;
                                                octopusParam.UserId = StaffInfo.CurrentUser.UserId;
                                                octopusParam.UserToken = StaffInfo.CurrentUser.UserToken;
                                                octopusParam.Version = "1.0.0";
                                                octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                                                octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                                                octopusParam.Location = PublishFunction.GetMacAddr_Local();
                                                octopusParam.Language = 1;
                                                octopusParam.ClientType = 5;
                                                octopusParam.EmaiList = "N/A";
                                                octopusParam.Title = OctopusLogMessageTitle;
                                                octopusParam.CallHi = "系統管理員：";
                                                octopusParam.Content = OctopusLogMessageBody + "<br>";
                                                octopusParam.Content += EmaiObject;
                                                string ResultBodystr = "";
                                                var OctopusParamEmailUrl = "SendMail";
                                                // The two listed merchant ids use the SendMailVJ
                                                // operation, all others SendMail; the email goes
                                                // through the merchant's InterfaceUrl, not the IoT
                                                // interface.
                                                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                                {
                                                    OctopusParamEmailUrl = "SendMailVJ";
                                                }
                                                parameters = new Dictionary<object, object>();
                                                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                                                ResultBodystr = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, OctopusParamEmailUrl, 60000);
                                                this._octopusSettlementFailureEmailSentDate = currentDate;
                                            }
                                            else
                                            {
                                                Log.Instance.SaveLog("[Octopus] 當日結數失敗電郵已發送過，跳過重複發送。Error Code=" + ResultIdDoXFile.ToString() + "(ResultDoXFile= 0 表示結數成功)");
                                            }
                                            // The promised retry in 10 minutes comes from the
                                            // 600-second throttle above.
                                            ShowAutoCloseMessageBox("結數失敗，請檢查電腦與八達通機的連接正常後，再進行手動上數(將在10分鐘後再次自動結算)", "八達通結數", 3000);
                                        }
                                    }
                                }

                                // A8 settlement follows reader settlement whatever its result, in
                                // its own try so its errors are logged as warnings and do not
                                // reach the outer catch.
                                try
                                {
                                    if (!String.IsNullOrWhiteSpace(StaffInfo.CurrentUser.A8Port) && StaffInfo.CurrentUser.IsUseA8Pay)
                                    {
                                        // Up to four attempts, with waits of 3, 5 and 5 seconds
                                        // between them.
                                        bool A8Settle = TelriRixJSEvent.Instance.A8AutoSettleCharge();
                                        if (!A8Settle)
                                        {
                                            Thread.Sleep(3000);
                                            A8Settle = TelriRixJSEvent.Instance.A8AutoSettleCharge();
                                        }
                                        if (!A8Settle)
                                        {
                                            Thread.Sleep(5000);
                                            A8Settle = TelriRixJSEvent.Instance.A8AutoSettleCharge();
                                        }
                                        if (!A8Settle)
                                        {
                                            Thread.Sleep(5000);
                                            A8Settle = TelriRixJSEvent.Instance.A8AutoSettleCharge();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Instance.SaveLogAt(LogType.WARNING, "[A8自動結算] " + ex.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any other error in the settlement work is shown to the user in a
                                // message box.
                                MessageBox.Show(ex.Message);
                            }
                            finally
                            {
                                // Closes any box titled OCTOPUS_BOXTITLE, such as the uploading
                                // box opened while closing the form, once the attempt ends,
                                // whether it succeeded or threw.
                                var WindowFront1 = FindWindow(null, OCTOPUS_BOXTITLE);
                                if (WindowFront1 != IntPtr.Zero)
                                {
                                    PostMessage(WindowFront1, 0x0010, IntPtr.Zero, IntPtr.Zero);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Outside settlement time, V2 setups check whether the settlement files
                        // have left the upload folder.
                        if (false == StaffInfo.CurrentUser.EnableOctopusV3)
                        {
                            // Checked when today's automatic settlement is marked and no upload
                            // date is shown yet, or after a manual settlement.
                            if ((this.txtXFileTime.Text == DateTime.Now.ToString("yyyy-MM-dd") && this.txtUploadResult.Text != DateTime.Now.ToString("yyyy-MM-dd") && StaffInfo.CurrentUser.EnableOctopus) || StaffInfo.CurrentUser.IsManualSettlement == true)
                            {
                                bool FilesNotRead = true;
                                ArrayList FileNameExists = new ArrayList();

                                string FullPath = ConfigurationManager.AppSettings.Get("UploadPath");
                                DirectoryInfo di = new DirectoryInfo(FullPath);
                                // UploadPath comes from the app config; any entry other than
                                // CountLOG.log, file or folder, means an upload is still pending.
                                // A missing folder throws, which the catch handles by logging and
                                // clearing state.
                                int FilesCount = di.GetFileSystemInfos().Where(a => a.Name != "CountLOG.log").Count();
                                if (FilesCount > 0)
                                {
                                    //有文件未上傳服務器
                                }
                                else
                                {
                                    // The manual path clears its flag without setting
                                    // txtUploadResult; the automatic path marks today as uploaded
                                    // so this check stops repeating.
                                    if (StaffInfo.CurrentUser.IsManualSettlement == true)
                                    {
                                        StaffInfo.CurrentUser.IsManualSettlement = false;
                                    }
                                    else
                                    {
                                        this.txtUploadResult.Text = DateTime.Now.ToString("yyyy-MM-dd");
                                    }
                                    TimeVerPollData timeVer = new TimeVerPollData();
                                    octopusFunction.DoTimeVer(ref timeVer, out Message);

                                    string OctopusLogMessageTitle = "【通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統上數成功：" + DateTime.Now.ToString();
                                    string OctopusLogMessageBody = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統上數成功。<br/>";
                                    OctopusLogMessageBody = OctopusLogMessageBody + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                    OctopusLogMessageBody = OctopusLogMessageBody + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                    OctopusLogMessageBody = OctopusLogMessageBody + "Device：" + PublishFunction.StrToHex(timeVer.DevID.ToString()) + "<br/>";
                                    OctopusLogMessageBody = OctopusLogMessageBody + "上數時間：" + DateTime.Now.ToString() + "<br/>";
                                    UploadOctopusMessage(0x02, OctopusLogMessageBody);
                                    // Setting the upload marker lets FormClosing and
                                    // ShouldSkipOctopusUploadForTodayCutoff see today's upload.
                                    UpdateLastUploadTimeMarker(DateTime.Now);
                                    CallTelriRixShowMessage("上數成功");
                                }

                            }
                        }
                    }
                }
                // Released only after all work above, so the next tick can start.
                isRunning = false;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
                // Releases isRunning and resets all queued page, payment and print state, so a job
                // that throws is not tried again every second.
                isRunning = false;
                StaffInfo.CurrentUser.WBJSFunctionName = "";
                StaffInfo.CurrentUser.objArray = null;
                StaffInfo.CurrentUser.txtOctopusReceiptNo = "";
                StaffInfo.CurrentUser.txtInvoiceId = "";
                StaffInfo.CurrentUser.IsPayment = false;
                StaffInfo.CurrentUser.BookPayList = null;
                StaffInfo.CurrentUser.OctopusParameters = null;
                StaffInfo.CurrentUser.OctopusRechargeId = "";
                StaffInfo.CurrentUser.PrintWebUrl = "";
            }

        }

        /// <summary>
        /// Check A8 is running or not
        /// </summary>
        private void A8StartTask()
        {
            // Called from Kiosk_Load; each call attaches A8TimeEvent before enabling A8time with
            // its existing interval.
            A8time.Elapsed += new System.Timers.ElapsedEventHandler(A8TimeEvent);
            A8time.Enabled = true;
        }
    }
}
