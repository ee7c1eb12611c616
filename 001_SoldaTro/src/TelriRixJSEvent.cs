/*
 * Connects the embedded browser page to desktop-side work: page script calls these public methods,
 * which check or send payment requests over MQTT, read a contactless card reader, and report the
 * results. Each payment method splits a '#'-delimited code string from the page, builds a request
 * object, serializes it to JSON and publishes it through mqttService, recording the generated
 * request id on that service. If anything in that chain throws, the method logs the exception and
 * calls a named page function through chromeBrowser. Status and card results are not run as script
 * here; they are stored as a function name plus an argument array on Model.StaffInfo.CurrentUser.
 * A thread-pool message box helper closes its own box with a timer and a posted WM_CLOSE.
 */
using CefSharp;
using CefSharp.WinForms;
using Helper;
using MQTTnet;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static CefSharp.Internals.TaskExtensions;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {

        #region 共用變量
        /// <summary>
        /// Static, so every instance of this class shares one form reference.
        /// </summary>
        public static Form ParentForm
        { get; set; }
        /// <summary>
        /// CefSharp.WinForms.ChromiumWebBrowser 對象
        /// </summary>
        /// <value>The chrome browser.</value>
        public ChromiumWebBrowser chromeBrowser { get; set; }

        /// <summary>
        /// Every KPay request method reads mqttService and mqttService.service; if either is null,
        /// the resulting exception lands in that method's catch block and the page gets its failure
        /// callback.
        /// </summary>
        public MqttService mqttService
        { get; set; }
        public static string A8LoginUserName
        { get; set; }
        #endregion

        #region js调用
        /// <summary>
        /// Static text shared by all instances; ShowTest appends it to its fixed prefix.
        /// </summary>
        public static string MessageText
        { get; set; }

        //演示用 js调用的方法
        public void ShowTest()
        {
            MessageBox.Show("this in c#.\n\r" + MessageText);
        }

        //演示用 js调用方法，带参数
        public void ShowTestArg(string ss)
        {
            MessageBox.Show("收到Js参数的调用\n\r" + ss);
        }

        /// <summary>
        /// 检查KPay MQTT連接狀態，設置當前狀態供頁面顯示
        /// </summary>
        /// <param name="ChargeCode">充值代码</param>
        public void KPayPortCheck(string ChargeCode)
        {
            // The two slots are always filled as [message, state code as a decimal string]. There
            // are three outcomes: connected client gives NORMAL, a service with a missing or
            // disconnected client gives ERROR, and no service at all gives ERROR with a
            // configuration message.
            var args = new object[2];
            if (mqttService != null && mqttService.service != null)
            {
                if(mqttService.service._mqttClient != null && mqttService.service._mqttClient.IsConnected)
                {
                    args[0] = "MQTT已連接，可以發起KPay綫下支付終端";
                    args[1] = Convert.ToInt32(Model.State.Code.NORMAL).ToString();
                }
                else
                {
                    args[0] = "MQTT斷連，無法正常發起綫下支付終端操作";
                    args[1] = Convert.ToInt32(Model.State.Code.ERROR).ToString();
                }
            }
            else
            {
                args[0] = "未開啓KPay依賴配置，請聯係系統管理員";
                args[1] = Convert.ToInt32(Model.State.Code.ERROR).ToString();
            }
            // Nothing is run in the page here; the function name and arguments are left on the
            // current user for later pickup, and the next call that sets them overwrites them.
            Model.StaffInfo.CurrentUser.WBJSFunctionName = "KPayShowPortCheck";
            Model.StaffInfo.CurrentUser.objArray = args;
        }
        /// <summary>
        /// Fields after the split are [0] user id (must parse as Int64), [1] token, [2] amount, [3]
        /// payment type, [4] outTradeNo, [5] optional salesId. Fewer than five fields raises
        /// IndexOutOfRangeException, which is caught below.
        /// </summary>
        public void KPaySalesCharge(string AddValueCode)
        {
            try
            {
                
                //111111203111000000000000001000#
                Helper.Log.Instance.SaveLog("發起KPay支付："+ AddValueCode);
                // RemoveEmptyEntries drops empty fields, so "a##b" gives two fields, not three. An
                // empty field therefore shifts every later index instead of leaving a blank slot.
                string[] chargeParams = AddValueCode.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                string outTradeNo = chargeParams[4];
                // Convert.ToDecimal uses the current culture's decimal separator. Math.Round on a
                // decimal rounds half to even, so "12.345" becomes 12.34.
                decimal amount = Math.Round(Convert.ToDecimal(chargeParams[2]), 2);
                string salesId = "";
                if (chargeParams.Length >= 6) salesId = chargeParams[5];
                int paymentType = Convert.ToInt32(chargeParams[3]);
                // The user id and token are stored on the shared service before publishing, so a
                // later request that does not set them reuses these values.
                mqttService.UserId = Convert.ToInt64(chargeParams[0]);
                mqttService.UserToken = chargeParams[1];
                // The mqttUUId expression also stores the new id in mqttService.currentSalesId.
                // With a salesId the id is "<guid>_<salesId>", otherwise just the GUID. payAmount
                // is minor units padded to 12 digits: 12.34 becomes 1234 and then "000000001234".
                // frontCamera is true only for payment type 3.
                var mqttParam = new Model.KPay.BusinessMqRequest
                {
                    requesterUserId    = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    requesterUserName  = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    apiMethod      = "Request4KPayRestApi", 
                    reqMethod      = "POST",
                    reqPath        = "/v2/pos/sales",
                    mqttUUId       = !string.IsNullOrEmpty(salesId)? mqttService.currentSalesId = Guid.NewGuid().ToString() + "_" + salesId : mqttService.currentSalesId = Guid.NewGuid().ToString(),
                    mqttUserName   = mqttService.service.serviceId,
                    addTime        = DateTime.Now,  
                    reqBody        = new Model.KPay.ReqBody
                    {
                        frontCamera    = paymentType == 3,
                        includeReceipt = true,
                        outTradeNo     = outTradeNo,
                        payAmount      =((long)(amount * 100)).ToString().PadLeft(12,'0'),
                        paymentType    = paymentType,
                        payCurrency    = "344",
                    }
                };
                var jsonContent = JsonConvert.SerializeObject(mqttParam);
                mqttService.PublishKPay(jsonContent);
            }
            catch (Exception ex)
            {
                // Any parse, index or null failure above ends here. The page's ShowSalesFail
                // receives the same [message, ERROR code] pair that KPayPortCheck uses.
                Helper.Log.Instance.SaveLog(ex);
                var args = new object[2];
                args[0] = "系統異常";
                args[1] = Convert.ToInt32(Model.State.Code.ERROR).ToString();
                var js =  "ShowSalesFail";
                chromeBrowser.ExecuteScriptAsync(js, args);
            }

        }
        /// <summary>
        /// Only field [2] is used as the trade number, and at least three non-empty fields are
        /// required. Unlike the sales and query methods, this one leaves UserId and UserToken as
        /// the last caller set them. The new id is kept in currentCloseId.
        /// </summary>
        public void KPayCancelCharge(string cancelCode)
        {
            try
            {
                //11111110 0000011100 00000000 3311203
                Helper.Log.Instance.SaveLog("發起KPay關閉交易操作：" + cancelCode);
                string[] cancelParams = cancelCode.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                string outTradeNo = cancelParams[2];
                var mqttParam = new Model.KPay.BusinessMqRequest
                {
                    requesterUserId = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    requesterUserName = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    apiMethod = "Request4KPayRestApi",
                    reqMethod = "POST",
                    reqPath = "/v2/pos/sales/close",
                    mqttUUId = mqttService.currentCloseId = Guid.NewGuid().ToString(),
                    mqttUserName = mqttService.service.serviceId,
                    addTime = DateTime.Now,
                    reqBody = new Model.KPay.ReqBody
                    {
                        outTradeNo = outTradeNo,
                    }
                };
                var jsonContent = JsonConvert.SerializeObject(mqttParam);
                mqttService.PublishKPay(jsonContent);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                var args = new object[2];
                args[0] = "系統異常";
                args[1] = Convert.ToInt32(Model.State.Code.ERROR).ToString();
                var js = "ShowCancelFail";
                chromeBrowser.ExecuteScriptAsync(js, args);
            }

        }
        /// <summary>
        /// Fields are [0] user id, [1] token, [2] outTradeNo, and [3] salesId only when there are
        /// exactly five fields. With four or six fields the salesId stays empty and the id is a
        /// bare GUID.
        /// </summary>
        public void KPayQueryCharge(string ChargeCode)
        {
            //1111 00000000 0000 334462283286367468 00042022041218175406402055 011102003007 1 abc
            try
            {
                Helper.Log.Instance.SaveLog("發起KPay查詢交易操作：" + ChargeCode);
                string[] cancelParams = ChargeCode.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                string outTradeNo = cancelParams[2];
                var salesId = "";
                if (cancelParams.Length == 5)
                {
                    salesId = cancelParams[3];
                }
                mqttService.UserId = Convert.ToInt64(cancelParams[0]);
                mqttService.UserToken = cancelParams[1];
                var mqttParam = new Model.KPay.BusinessMqRequest
                {
                    requesterUserId = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    requesterUserName = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    apiMethod = "Request4KPayRestApi",
                    reqMethod = "GET",
                    reqPath = "/v2/pos/query?outTradeNo=" + outTradeNo,
                    mqttUUId = !string.IsNullOrEmpty(salesId) ? mqttService.currentQueryId = Guid.NewGuid().ToString() + "_" + salesId : mqttService.currentQueryId = Guid.NewGuid().ToString(),
                    mqttUserName = mqttService.service.serviceId,
                    addTime = DateTime.Now,
                };
                var jsonContent = JsonConvert.SerializeObject(mqttParam);
                mqttService.PublishKPay(jsonContent);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                var args = new object[2];
                args[0] = "系統異常";
                args[1] = Convert.ToInt32(Model.State.Code.ERROR).ToString();
                var js = "ShowQueryFail";
                chromeBrowser.ExecuteScriptAsync(js, args);
            }

        }
        /// <summary>
        /// Field [2] is the new trade number and [3] is the original trade it refers to, so four
        /// non-empty fields are required. The request id goes to currentCancelId, separate from the
        /// close and refund ids.
        /// </summary>
        public void KPayCancel(string cancelCode)
        {
            try
            {
                //1111 0000000000 333213 713668 
                Helper.Log.Instance.SaveLog("發起KPay撤銷操作：" + cancelCode);
                string[] cancelParams = cancelCode.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                string outTradeNo = cancelParams[2];
                string originOutTradeNo = cancelParams[3];
                // CurrentUser is accessed without a null check here. If it is null, the
                // NullReferenceException goes to the catch block.
                string password = !string.IsNullOrEmpty(Model.StaffInfo.CurrentUser.DeviceExitPassword) ? Model.StaffInfo.CurrentUser.DeviceExitPassword:"123456";
                var mqttParam = new Model.KPay.CancelMqRequest
                {
                    requesterUserId = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    requesterUserName = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    apiMethod = "Request4KPayRestApi",
                    reqMethod = "POST",
                    reqPath = "/v2/pos/sales/cancel",
                    mqttUUId = mqttService.currentCancelId = Guid.NewGuid().ToString(),
                    mqttUserName = mqttService.service.serviceId,
                    addTime = DateTime.Now,
                    reqBody = new Model.KPay.CancelBody
                    {
                        outTradeNo = outTradeNo,
                        originOutTradeNo = originOutTradeNo,
                        includeReceipt = false,
                        managerPassword = password,
                    }
                };
                var jsonContent = JsonConvert.SerializeObject(mqttParam);
                mqttService.PublishKPay(jsonContent);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                var args = new object[2];
                args[0] = "系統異常";
                args[1] = Convert.ToInt32(Model.State.Code.ERROR).ToString();
                var js = "ShowCancelFail";
                chromeBrowser.ExecuteScriptAsync(js, args);
            }

        }

        /// <summary>
        /// Fields are [2] refund trade number, [3] amount, [4] reference type, [5] transaction
        /// number, and [6] commit time as Int64, so seven non-empty fields are required. int.Parse
        /// and long.Parse throw on non-numeric text, which ends in ShowCancelFail.
        /// </summary>
        public void KPayRefund(string refundCode)
        {
            try
            {
                // 1111 0000000000 0000 003311203220874635 002  347888 114500 1
                Helper.Log.Instance.SaveLog("發起KPay退款操作：" + refundCode);
                string[] refundParams = refundCode.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                string outTradeNo = refundParams[2];
                // The amount is scaled the same way as a sale: "5" becomes 5.00, then 500, then
                // "000000000500".
                decimal amount = Math.Round(Convert.ToDecimal(refundParams[3]), 2);//需要退款

                int refNoType = int.Parse(refundParams[4]);
                string transactionNo = refundParams[5];
                long commitTime = long.Parse(refundParams[6]);

                string password = !string.IsNullOrEmpty(Model.StaffInfo.CurrentUser.DeviceExitPassword) ? Model.StaffInfo.CurrentUser.DeviceExitPassword : "123456";

                Model.KPay.RefundMqRequest mqttParam = new Model.KPay.RefundMqRequest
                {
                    requesterUserId = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    requesterUserName = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    apiMethod = "Request4KPayRestApi",
                    reqMethod = "POST",
                    reqPath = "/v2/pos/sales/refund",
                    mqttUUId = mqttService.currentRefundId = Guid.NewGuid().ToString(),
                    mqttUserName = mqttService.service.serviceId,
                    addTime = DateTime.Now,
                    reqBody = new Model.KPay.RefundBody
                    {
                        outTradeNo = outTradeNo, //退款交易流水号
                        refundType = refNoType, //原交易类型
                        transactionNo = refNoType == 2 ? transactionNo : "",
                        refNo = refNoType == 1 ? transactionNo : "",
                        commitTime = commitTime, //原交易时间
                        refundAmount = ((long)(amount * 100)).ToString().PadLeft(12, '0'),
                        includeReceipt = false,
                        managerPassword = password
                    }
                };
                var jsonContent = JsonConvert.SerializeObject(mqttParam);
                mqttService.PublishKPay(jsonContent);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                var args = new object[2];
                args[0] = "系統異常";
                args[1] = Convert.ToInt32(Model.State.Code.ERROR).ToString();
                var js = "ShowCancelFail";
                chromeBrowser.ExecuteScriptAsync(js, args);
            }

        }
        /// <summary>
        /// Takes the trade number directly, not a '#' code. It sends a query with
        /// includeReceipt=true and keeps its id in currentPrintId; on failure it reports through
        /// ShowQueryFail, like a normal query.
        /// </summary>
        public void KPayReprintReceipt(string outTradeNo)
        {
            try
            {
                Helper.Log.Instance.SaveLog("發起KPay打印自定義小票："+ outTradeNo);
                var mqttParam = new Model.KPay.BusinessMqRequest
                {
                    requesterUserId = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    requesterUserName = Model.StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    apiMethod = "Request4KPayRestApi",
                    reqMethod = "GET",
                    reqPath = "/v2/pos/query?outTradeNo=" + outTradeNo + "&includeReceipt=true",
                    mqttUUId = mqttService.currentPrintId = Guid.NewGuid().ToString(),
                    mqttUserName = mqttService.service.serviceId,
                    addTime = DateTime.Now,
                };
                var jsonContent = JsonConvert.SerializeObject(mqttParam);
                mqttService.PublishKPay(jsonContent);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                var args = new object[2];
                args[0] = "系統異常";
                args[1] = Convert.ToInt32(Model.State.Code.ERROR).ToString();
                var js = "ShowQueryFail";
                chromeBrowser.ExecuteScriptAsync(js, args);
            }

        }

        /// <summary>
        /// Static and shared by all callers, so only the caption of the most recently shown timed
        /// box is remembered.
        /// </summary>
        static string _caption;
        const int WM_CLOSE = 0x0010;
        const string OCTOPUS_BOXTITLE = "八達通上數";

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto)]
        private static extern int PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// MessageBox.Show blocks until the box closes, so the timer must be started before it.
        /// Because the box runs a modal message loop on this thread-pool thread, the WinForms timer
        /// created on the same thread can tick during Show.
        /// </summary>
        private Task ShowMessageBoxAsync(string text, string caption, int timeout) =>
            Task.Run(() =>
            {
                _caption = caption;
                StartTimer(timeout);
                MessageBox.Show(text, caption);
            });
        /// <summary>
        /// A new timer is created for every box. It is never stopped except by its own first tick,
        /// and that tick only disables it, it does not dispose it.
        /// </summary>
        private static void StartTimer(int interval)
        {
            //Initialize timer that will close the messagebox
            var timer = new System.Windows.Forms.Timer();
            timer.Interval = interval;
            timer.Tick += Timer_Tick;
            timer.Enabled = true;
        }
        /// <summary>
        /// Disabling the timer after the first tick makes the close attempt happen once, after one
        /// interval.
        /// </summary>
        private static void Timer_Tick(object sender, EventArgs e)
        {
            //Close the messagebox
            KillMessageBox();

            //Disable the timer
            ((System.Windows.Forms.Timer)sender).Enabled = false;
        }
        private static void KillMessageBox()
        {
            // A null class name matches any top-level window whose title equals _caption exactly.
            // Another window with the same title could be the one found.
            var hWnd = FindWindow(null, _caption);
            if (hWnd != IntPtr.Zero)
            {
                // PostMessage queues WM_CLOSE without waiting, so the box closes as the message is
                // processed, just as if the user had dismissed it.
                PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        //订餐机 查找八达通
        public string EnquiryOctopusCardNo()
        {
            // Returns either the card serial number or "#" followed by the reader's message. A
            // leading '#' is the only signal to the caller that opening or reading failed. Zero
            // from either reader call is treated as success.
            string OutCardNo = "";
            double ReturnID = -1000;


            ReturnID = octopusAccessFunction.OpenReader(Model.StaffInfo.CurrentUser.OctopusAccessReaderPort, out Message);

            if (ReturnID != 0)
            {
                OutCardNo = "#" + Message;
            }
            else
            {
                string OctopusSerialNo = "";
                // This call is made only after OpenReader returned 0; a failed open skips reading
                // entirely.
                ReturnID = octopusAccessFunction.ReadIDmReader(Model.StaffInfo.CurrentUser.OctopusAccessReaderPort, out OctopusSerialNo, out Message);
                if (ReturnID == 0)
                {
                    OutCardNo = OctopusSerialNo;
                }
                else
                {
                    OutCardNo = "#" + Message;
                }
            }
            return OutCardNo;
        }

        /// <summary>
        /// 獲取MacAdressForLogin
        /// </summary>
        public string GetMacAdressForLogin()
        {
            // Joins the local MAC and the user's current server time as "mac|time". It passes the
            // result through Encrypt and then DESEncode, both keyed with
            // Settings.MasterSecretCode, so decoding must reverse the two steps in the opposite
            // order.
            String MacAddr = Helper.CryptoUtils.DESEncode(Helper.CryptoUtils.Encrypt(PublishFunction.GetMacAddr_Local() + "|" + Model.StaffInfo.CurrentUser.CurrentServerTime, Settings.MasterSecretCode), Settings.MasterSecretCode);
            return MacAddr;
        }

        /// <summary>
        /// 獲取本機MAC地址
        /// </summary>
        public string GetMacAdress()
        {
            return PublishFunction.GetMacAddr_Local();
        }

        //八达通卡号查詢
        public void EnquiryOctopusNo()
        {
            // The returned Task is discarded. Neither async method in the chain awaits anything
            // still pending, so the whole enquiry runs synchronously on the calling thread before
            // this returns. Any exception is stored in the discarded Task and never reaches the
            // caller.
            TaskEnquiryOctopusNo();
        }

        /// <summary>
        /// Checks the card device first with DoTimeVer; a non-zero result counts as failure. On
        /// failure it records ShowFailResult for the page and sends an HTML notice through the mail
        /// interface. Either way it then goes on to the poll in EnquiryOctopusNoShow, whose result
        /// replaces the failure entry set here.
        /// </summary>
        public async Task TaskEnquiryOctopusNo()
        {
            Model.OctopusParam octopusParam = new Model.OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretEnCode;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
            octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
            octopusParam.Location = PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;

            //計算機ID
            TimeVerPollData timeVerPollData = new TimeVerPollData();
            int ResultIdDoTimeVer = octopusFunction.DoTimeVer(ref timeVerPollData, out Message);
            if (ResultIdDoTimeVer != 0)
            {
                var messagetips = new object[2];
                messagetips[0] = "MOP connection failure.未能接駁八達通收費器。";
                messagetips[1] = ResultIdDoTimeVer.ToString();
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                Model.StaffInfo.CurrentUser.objArray = messagetips;

                string Title = "【通知】" + Model.StaffInfo.CurrentUser.AppEstateName + "未能接駁八達通收費器：" + DateTime.Now.ToString();
                var Content = Model.StaffInfo.CurrentUser.AppEstateName + "Vending Kit connection failure. 未能接駁八達通收費器。<br/>";
                Content += ("MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>");
                Content += ("IP：" + PublishFunction.GetIpAddress() + "<br/>");
                Content += ("Error Code：" + ResultIdDoTimeVer.ToString() + "<br/>");
                var SecondContent = "時間：" + DateTime.Now.ToString() + "<br/>";

                octopusParam.EmaiList = "N/A";
                octopusParam.Title = Title;
                octopusParam.CallHi = "系統管理員：";
                octopusParam.Content = Content + "<br>";
                octopusParam.Content += SecondContent;

                string Result = "";
                var interfaceName = "SendMail";

                // For these two merchant ids the notice goes to the alternative SendMail interface
                // name; all others use the default.
                if (Model.StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || Model.StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                {
                    interfaceName = "SendMailVJ";
                }

                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                // The response is stored in Result but not inspected. The last argument, 60000, is
                // passed through as the helper's timeout value.
                Result = Helper.HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, interfaceName, 60000);
            }

            await EnquiryOctopusNoShow(timeVerPollData, Message);
        }

        /// <summary>
        /// Polls the card, then branches on the return code: below 100000 is treated as a card read
        /// with the code as balance, and anything else is uploaded as an error report. Both
        /// branches end by leaving a function name and arguments on CurrentUser.
        /// </summary>
        public async Task EnquiryOctopusNoShow(TimeVerPollData timeVerPollData, string Message)
        {
            int ResultIdDoPoll = -1000;

            //獲取八達通卡信息
            ResultIdDoPoll = octopusFunction.DoPoll(1, 30, PollData, out Message);
            // PollData is expected to hold a comma-separated ANSI string after DoPoll. Field [0]
            // is the decimal card id and field [2] is a hex string, and the code reads at least 16
            // characters from it.
            string ResultPollData = Marshal.PtrToStringAnsi(PollData);

            Model.OctopusParam octopusParam = new Model.OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretEnCode;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
            octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
            octopusParam.Location = PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;

            //取消交易
            octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);

            if (ResultIdDoPoll < 100000)
            {
                string CurrentMachineID = PublishFunction.StrToHex(timeVerPollData.DevID.ToString()).Substring(2);
                // The poll code is read in tenths: 1234 gives 123.4, shown as "123.4". Negative
                // codes also fall in this branch and give negative balances.
                decimal Balance = Convert.ToDecimal(ResultIdDoPoll) / 10;

                string CardId = ResultPollData.Split(',')[0];
                int CardIdTemp = Convert.ToInt32(CardId);
                // The card id must fit in Int32. It is formatted as 16 hex digits and split into
                // byte pairs by taking the 2 characters at each even index: 12345678 becomes
                // "0000000000BC614E" and then "00 00 00 00 00 BC 61 4E ".
                string CardId16Temp = CardIdTemp.ToString("X16");
                string CardIDm = "";

                for (int cardIDmIndex = 0; cardIDmIndex < 16; cardIDmIndex++)
                {
                    if (cardIDmIndex % 2 == 0)
                    {
                        CardIDm += CardId16Temp.Substring(cardIDmIndex, 2);
                        CardIDm += " ";
                    }
                }
                // Field [2] is grouped the same way after a "|" separator. A field shorter than 16
                // characters throws ArgumentOutOfRangeException from Substring.
                string CardIDmTemp = ResultPollData.Split(',')[2];
                CardIDm += "|";
                for (int cardIDmIndex = 0; cardIDmIndex < 16; cardIDmIndex++)
                {
                    if (cardIDmIndex % 2 == 0)
                    {
                        CardIDm += CardIDmTemp.Substring(cardIDmIndex, 2);
                        CardIDm += " ";
                    }
                }

                // The page receives [card id, balance to one decimal place, grouped id string].
                var messagetips = new object[3];
                messagetips[0] = CardId;
                messagetips[1] = Balance.ToString("0.0");
                messagetips[2] = CardIDm;
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                Model.StaffInfo.CurrentUser.objArray = messagetips;
                //取消交易
                octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
            }
            else
            {
                // The reader's message from DoPoll is both uploaded and shown to the user,
                // together with the raw poll code.
                string ShowMessage = Message;
                octopusParam.ErrorFunction = "DoPoll";
                octopusParam.ErrorCode = ResultIdDoPoll.ToString();
                octopusParam.Parameters = "Byte SubCom=2, Byte TimeOut=30, IntPtr PollData";
                octopusParam.Message = ShowMessage;

                string Result = "";
                var interfaceName = "UploadErrorMessageByOctopus";

                if (Model.StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || Model.StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                {
                    interfaceName = "UploadErrorMessageByOctopus";
                }

                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                Result = Helper.HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, interfaceName, 60000);

                var messagetips = new object[2];
                messagetips[0] = ShowMessage;
                messagetips[1] = ResultIdDoPoll.ToString();
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                Model.StaffInfo.CurrentUser.objArray = messagetips;
            }
        }


        //查看時間，顯示畫面
        private bool CheckTime(ref string strSeconds)
        {
            // Builds today's date with the cutoff's hour and minute, dropping its seconds. The
            // window opens 30 seconds before that time and stays open for 90 seconds, with both
            // ends excluded. Example: cutoff 18:00 and now 17:59:45 gives 15 seconds elapsed, so
            // it returns true with "75秒". At 17:59:30 or 18:01:00 it returns false and leaves
            // strSeconds unchanged.
            DateTime CutoffTime = Model.StaffInfo.CurrentUser.CutoffTime;
            string Date = DateTime.Now.ToString("yyyy-MM-dd");
            string Space = " ";
            CutoffTime = Convert.ToDateTime(Date + Space + Model.StaffInfo.CurrentUser.CutoffTime.ToString("HH:mm"));
            //提前30秒，週期90秒
            DateTime tempTime = CutoffTime.AddSeconds(-30);
            DateTime CurrentTime = DateTime.Now;
            TimeSpan CheckResult = CurrentTime - tempTime;
            if (CheckResult.TotalSeconds > 0 && CheckResult.TotalSeconds < 90)
            {
                strSeconds = (90 - (int)CheckResult.TotalSeconds).ToString() + "秒";
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 顯示代充值
        /// </summary>
        public void Enquiry()
        {
            // The result of TaskEnquiry is not awaited here, so this method returns without
            // waiting for it.
            TaskEnquiry();
        }
        #endregion
    }
}
