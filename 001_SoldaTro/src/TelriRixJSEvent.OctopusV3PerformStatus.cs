/*
 * Runs one card-reader operation for the web page and reports the outcome back to it.
 * PerformStatusTask reads the action, invoice list, transaction id and user fields stored on this
 * instance. It drives OctopusReaderInvoke.ORInstance through a cancel or a perform call. For a
 * finished deduct or add-value it forwards the reader's record to the server, and mails an alert
 * when the server does not confirm. Most outcomes are left in
 * StaffInfo.CurrentUser.WBJSFunctionName and objArray as a script name plus arguments, while the
 * cancel and retry paths call chromeBrowser directly; on every exit the finally block logs the
 * request and the reader response through RequestMerchant.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using Helper;
using System.Threading;
using Model;
using Newtonsoft.Json;
using CefSharp.WinForms;
using System.Timers;
using System.Management;
using Timer = System.Timers.Timer;
using CefSharp;
using SerialPortRequest;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Net.Mail;
using System.Net.Sockets;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        #region 八達通管理
        /// <summary>
        /// PerformStatus 解析出的本次交易參數，供本地 V3 八達通機的 PerformStatusTask() 使用
        /// </summary>
        private string PerformAction, HInvoiceIdList, TransID, UserToken, ChargeType;
        /// <summary>
        /// Sent with the deduct and add-value server payloads and again in the finally log; like
        /// the fields above it, this method only reads it and never assigns it.
        /// </summary>
        private long UserId;
        /// <summary>
        /// 伺服器（HandheldSameTransaction）發起的交易號，其狀態由伺服器 API 查詢
        /// </summary>
        private readonly HashSet<string> ServerTransIDs = new HashSet<string>();

        /// <summary>
        /// 通知接口 八達通繳費狀態
        /// </summary>
        public async void PerformStatusTask()
        {
            // Created before the try so the finally block can read RequestParameters,
            // ResponseData, AppEstateId and Location from it on every exit, including the early
            // returns below.
            var octopusParameters = new OctopusParam();
            // Local dictionary for the three request values; it is separate from the
            // this.parameters field, which later holds the form data for each HTTP call and is
            // replaced before each one.
            var parameters = new Dictionary<string, object>();
            try
            {
                parameters.Add("PerformAction", PerformAction);
                parameters.Add("InvoiceIdList", HInvoiceIdList);
                parameters.Add("TransID", TransID);

                // The three values are stored as one JSON string, and that string is what the
                // finally block logs as RequestParameters.
                octopusParameters.RequestParameters = JsonConvert.SerializeObject(parameters);
                octopusParameters.MasterSecret = Settings.MasterSecretCode;
                octopusParameters.UserId = UserId;
                octopusParameters.UserToken = UserToken;
                // Version, DeviceInfo, Language and ClientType are fixed values for every request
                // built by this method.
                octopusParameters.Version = "1.0.0";
                octopusParameters.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
                octopusParameters.DeviceInfo = "TelriRix Admin";
                // Location carries the local MAC address from PublishFunction; the finally block
                // forwards the same value as AddIpAddress.
                octopusParameters.Location = PublishFunction.GetMacAddr_Local();
                octopusParameters.Language = 1;
                octopusParameters.ClientType = 5;
                octopusParameters.InvoiceIdList = HInvoiceIdList;
                // An empty or whitespace id, or the literal string "undefined", stops the call
                // here before any reader call. The page gets a message asking the user to start
                // again, with the ExResult code.
                if (String.IsNullOrWhiteSpace(TransID) || TransID == "undefined")
                {
                    object[] objArray1 = { "交易號為空，請重新發起操作", Convert.ToInt32(State.Code.ExResult).ToString() };
                    // On these paths results are posted by setting a script function name and its
                    // argument array on StaffInfo.CurrentUser; this method does not run that
                    // script itself.
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = objArray1;
                }
                else
                {
                    string TransData = "";
                    string OctopusReturnData = "";
                    string OctopusErrData = "";
                    string waitTimeMsgStr = "";

                    // When CheckTime returns true it has also filled waitTimeMsgStr. The reader's
                    // pending action for TransID is then cancelled instead of performed, and the
                    // message says payment is unavailable within 90 seconds either side of the
                    // upload time.
                    if (CheckTime(ref waitTimeMsgStr))
                    {
                        var cancelFlg = OctopusReaderInvoke.ORInstance.CancelAction(TransID, ref OctopusReturnData, ref OctopusErrData);

                        // Only this blocked path and the perform path below copy the reader output
                        // into ResponseData for the final log.
                        octopusParameters.ResponseData = OctopusReturnData;

                        // The notice is reported with the Fail code, and the method goes on to the
                        // finally without calling PerformAction.
                        object[] objArray1 = {
                            "非常抱歉，當前處於上數中，請閣下耐心等待"+waitTimeMsgStr+"（為保證上數文件中的記錄不丟失，在到達上數時間前後90秒內將暫時無法繳費）"

                            , Convert.ToInt32(State.Code.Fail).ToString()
                        };
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = objArray1;
                    }
                    else
                    {
                        // A deduct with isCancelPayment set first asks the reader to cancel its
                        // previous step. A successful cancel ends the call. A failed or throwing
                        // cancel falls through to the normal perform call below, with both flags
                        // already cleared by the finally.
                        if ((PerformAction == "Deduct") && isCancelPayment)
                        {
                            // Outside the try: a call arriving while a cancel runs leaves its flags
                            // to that cancel's finally.
                            if (isCancelling)
                            {
                                // This early return still runs the outer finally, so the request
                                // is logged even though nothing was sent to the reader.
                                return;
                            }
                            try
                            {
                                // Set inside the try so the finally below clears it together with
                                // isCancelPayment, whether the cancel succeeds, fails or throws.
                                isCancelling = true;
                                var cancelFlg = OctopusReaderInvoke.ORInstance.CancelAction(TransID, ref OctopusReturnData, ref OctopusErrData);
                                if (cancelFlg)
                                {
                                    object[] objArray1 = {
                                        "已取消八達通機上一步操作"
                                        , Convert.ToInt32(State.Code.ExResult).ToString()
                                    };
                                    // Cancel results go straight to the page through chromeBrowser
                                    // rather than through the CurrentUser fields; the
                                    // null-conditional skips the call when no browser is set.
                                    chromeBrowser?.ExecuteScriptAsync("ShowCancelResult", objArray1);
                                    return;
                                }
                                else
                                {
                                    // With no error text from the reader a fixed message is shown;
                                    // otherwise FormatErrMsg turns OctopusErrData into the
                                    // displayed text.
                                    object[] objArray1 = {
                                        string.IsNullOrWhiteSpace(OctopusErrData) ? $"取消失敗，當前無法取消" : PublishFunction.FormatErrMsg(OctopusErrData)
                                        , Convert.ToInt32(State.Code.Fail).ToString()
                                    };
                                    chromeBrowser?.ExecuteScriptAsync("ShowCancelResult", objArray1);
                                    // After a failed cancel the method waits one second and then,
                                    // once the finally has reset both flags, continues to the
                                    // perform call below.
                                    await Task.Delay(1000);
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                            finally
                            {
                                isCancelling = false;
                                isCancelPayment = false;
                            }

                        }

                        int result = 0;
                        bool isRtyErr = false;
                        // The reader call fills TransData, OctopusReturnData and OctopusErrData
                        // and sets result and isRtyErr. The returned flag drives every branch
                        // below: 1 is a finished operation, -1 a failure, and any other value a
                        // waiting or disconnected state.
                        int flag = OctopusReaderInvoke.ORInstance.PerformAction(TransID, ref TransData, ref OctopusReturnData, ref OctopusErrData, ref result, ref isRtyErr);

                        octopusParameters.ResponseData = OctopusReturnData;
                        // Each action name has its own branch; an action that matches none of them
                        // still performs the reader call, and then only the final log runs.
                        if (PerformAction == "Deduct")
                        {
                            if (flag == 1)
                            {
                                // Retry dialogs in this method use the caption "OctopusPayRetry"
                                // (see MyMsgBox.Show below). On success, a window with that
                                // caption that is still open is looked up and sent WM_CLOSE.
                                var handle = FindWindow(null, "OctopusPayRetry");
                                if (handle != IntPtr.Zero)
                                {
                                    PostMessage(handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                                }

                                // When a display image id is configured, the reader is asked to
                                // show that image after a finished deduct.
                                if (!string.IsNullOrEmpty(Settings.DisplayImgId))
                                {
                                    string saleData = "";
                                    OctopusReaderInvoke.ORInstance.DisplayImage(Settings.DisplayImgId, ref saleData);
                                }

                                // An empty TransData and one that deserializes to null give the
                                // same ExResult message asking the user to check the balance. In
                                // both cases the reader reported success without a usable record.
                                if (string.IsNullOrWhiteSpace(TransData))
                                {
                                    object[] objArray1 = {
                                        "八達通機未返回交易結果，請查詢餘額核實是否扣款"
                                        , Convert.ToInt32(State.Code.ExResult).ToString() };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;
                                    return;
                                }
                                // TransDataModel supplies the card id, balances, receipt number,
                                // device id and last add-value details copied into the payload
                                // below.
                                Model.TransDataModel model = JsonConvert.DeserializeObject<Model.TransDataModel>(TransData);
                                if (model == null)
                                {
                                    object[] objArray1 = {
                                        "八達通機未返回交易結果，請查詢餘額核實是否扣款"
                                        , Convert.ToInt32(State.Code.ExResult).ToString() };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;
                                    return;
                                }
                                // printData is optional in the reader output; when it is absent,
                                // PrintData stays null through the null-conditional ToString
                                // below.
                                var receiptMsg = JsonConvert.DeserializeObject<Dictionary<string, object>>(OctopusReturnData);
                                object printData = null;
                                receiptMsg.TryGetValue("printData", out printData);
                                // The server payload is filled from the reader's record. Coupon
                                // fields are always sent as empty and zero, and TransID serves as
                                // both OctopusCustomerInfo and TransactionId.
                                octopusParameters.AddTime = DateTime.Now;
                                octopusParameters.LastAddValueDate = model.lastAddValueDate;
                                octopusParameters.LastAddValueType = model.lastAddValueType.ToString();
                                octopusParameters.LastAddValueDeviceID = model.lastAddValueDevice;
                                octopusParameters.OctopusBalance = model.remainingValue;
                                octopusParameters.OctopusCardID = model.cardId.ToString();
                                octopusParameters.OctopusCustomerInfo = TransID;
                                octopusParameters.OctopusDeviceID = model.deviceId;
                                octopusParameters.OctopusIDm = model.IDm;
                                octopusParameters.OctopusReceiptNo = model.receiptNumber;
                                octopusParameters.OctopusType = model.octopusType.ToString();
                                octopusParameters.CouponCode = "";
                                octopusParameters.CouponPrice = 0;
                                octopusParameters.ChargeType = ChargeType;
                                octopusParameters.TransactionId = TransID;
                                octopusParameters.TransData = model;
                                octopusParameters.PrintData = printData?.ToString();


                                string OctopusRetrunData = "";
                                this.parameters = new Dictionary<object, object>();
                                // The whole payload is DES-encrypted with the master secret and
                                // placed under JsonData; the alert mails further down put their
                                // payload under JsonData as plain JSON.
                                this.parameters.Add("JsonData", CryptoUtils.DESEncodeWithUTF8(JsonConvert.SerializeObject(octopusParameters), Settings.MasterSecretCode));
                                // First attempt to report the paid invoices to the server; an
                                // empty or whitespace reply counts as a network failure and
                                // triggers the retries below.
                                OctopusRetrunData = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                                // Up to three retries follow. Each shows a notice, sleeps 3, 6 and
                                // then 9 seconds, logs the attempt number and resends the same
                                // this.parameters, so the server can receive up to four identical
                                // requests.
                                if (string.IsNullOrWhiteSpace(OctopusRetrunData))
                                {
                                    await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 3000);
                                    Thread.Sleep(3000);
                                    Log.Instance.SaveLog("KioskHasPaySuccessInvoiceByOctopus 重試第一次");
                                    OctopusRetrunData = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                                }
                                if (string.IsNullOrWhiteSpace(OctopusRetrunData))
                                {
                                    await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 5000);
                                    Thread.Sleep(6000);
                                    Log.Instance.SaveLog("KioskHasPaySuccessInvoiceByOctopus 重試第二次");
                                    OctopusRetrunData = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                                }
                                if (string.IsNullOrWhiteSpace(OctopusRetrunData))
                                {
                                    await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 9000);
                                    Thread.Sleep(9000);
                                    Log.Instance.SaveLog("KioskHasPaySuccessInvoiceByOctopus 重試第三次");
                                    OctopusRetrunData = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                                }
                                // Only a non-empty reply is parsed; after four empty replies
                                // control goes to the else branch, which saves the payload and
                                // mails an alert.
                                if (!string.IsNullOrWhiteSpace(OctopusRetrunData))
                                {
                                    var resultInfo = JsonConvert.DeserializeObject<BookPayResult>(OctopusRetrunData);
                                    // Only the first entry of StateList decides success.
                                    if (resultInfo.StateList[0].StateCode == State.Success)
                                    {
                                        // The reply is built as HTML paragraphs. Amounts are
                                        // integers divided by 10 and shown with one decimal, so a
                                        // transactionValue of 235 reads $23.5.
                                        string OctopusReply1 = "<p>繳費成功</p>";
                                        // Cards whose octopusType is 1 get no remaining-value
                                        // lines; other cards show the balance in both the English
                                        // and the Chinese block.
                                        if (model.octopusType != 1)
                                        {
                                            if (model.schemeName != null && model.schemeName.Length >= 1)
                                            {
                                                // schemeName[0] is printed before the amount lines
                                                // and schemeName[1] after them, both with the same
                                                // discountAmount; a null or empty array prints
                                                // neither line.
                                                OctopusReply1 += "<p>" + model.schemeName[0] + ": $" + (Convert.ToDecimal(model.discountAmount) / 10).ToString("0.0") + "</p>";
                                            }
                                            OctopusReply1 += "<p>Amount deducted: $" + (Convert.ToDecimal(model.transactionValue) / 10).ToString("0.0") + "</p>";
                                            OctopusReply1 += "<p>Remaining value: $" + (Convert.ToDecimal(model.remainingValue) / 10).ToString("0.0") + "</p>";

                                            if (model.schemeName != null && model.schemeName.Length >= 2)
                                            {
                                                OctopusReply1 += "<p>" + model.schemeName[1] + ": $" + (Convert.ToDecimal(model.discountAmount) / 10).ToString("0.0") + "</p>";
                                            }
                                            OctopusReply1 += "<p>扣除金額：$" + (Convert.ToDecimal(model.transactionValue) / 10).ToString("0.0") + "</p>";
                                            OctopusReply1 += "<p>餘額：$" + (Convert.ToDecimal(model.remainingValue) / 10).ToString("0.0") + "</p>";
                                        }
                                        else
                                        {
                                            if (model.schemeName != null && model.schemeName.Length >= 1)
                                            {
                                                OctopusReply1 += "<p>" + model.schemeName[0] + ": $" + (Convert.ToDecimal(model.discountAmount) / 10).ToString("0.0") + "</p>";
                                            }
                                            OctopusReply1 += "<p>Amount deducted: $" + (Convert.ToDecimal(model.transactionValue) / 10).ToString("0.0") + "</p>";

                                            if (model.schemeName != null && model.schemeName.Length >= 2)
                                            {
                                                OctopusReply1 += "<p>" + model.schemeName[1] + ": $" + (Convert.ToDecimal(model.discountAmount) / 10).ToString("0.0") + "</p>";
                                            }
                                            OctopusReply1 += "<p>扣除金額：$" + (Convert.ToDecimal(model.transactionValue) / 10).ToString("0.0") + "</p>";
                                        }


                                        // The invoice list, receipt number, server result data and
                                        // full payload are kept on StaffInfo.CurrentUser with
                                        // IsPayment true, PrintType 1 and OctopusDoType 1, where
                                        // code outside this method can read them after the deduct.
                                        Model.StaffInfo.CurrentUser.txtInvoiceId = HInvoiceIdList;
                                        Model.StaffInfo.CurrentUser.txtOctopusReceiptNo = model.receiptNumber;
                                        octopusParameters.OctopusReceiptNo = model.receiptNumber;
                                        octopusParameters.PrintType = 1;
                                        Model.StaffInfo.CurrentUser.IsPayment = true;
                                        Model.StaffInfo.CurrentUser.BookPayList = resultInfo.ResultData;
                                        Model.StaffInfo.CurrentUser.OctopusParameters = octopusParameters;
                                        Model.StaffInfo.CurrentUser.OctopusDoType = 1;
                                        // The third argument is the remaining value in the same
                                        // divided-by-10 form, so 1234 becomes 123.4.
                                        object[] objArray1 = { OctopusReply1, Convert.ToInt32(State.Code.Ok).ToString(), (Convert.ToDecimal(model.remainingValue) / 10).ToString("0.0") };
                                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowPerformStatusResult";
                                        StaffInfo.CurrentUser.objArray = objArray1;

                                        // The exact arguments handed to the page are written to
                                        // the card log with the current time.
                                        Log.Instance.OctopusSaveLog(JsonConvert.SerializeObject(objArray1), DateTime.Now);
                                    }
                                    else
                                    {
                                        // The server replied but not with success after the card
                                        // was already charged, so an alert is mailed with the
                                        // estate name, MAC, IP, the payload and the raw server
                                        // reply before the failure is shown.
                                        string title = "【緊急通知】" + Model.StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費異常：" + DateTime.Now;
                                        string Content = Model.StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                                        Content += "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                        Content += "IP：" + PublishFunction.GetIpAddress() + "<br/>";


                                        string Content1 = "OctopusParam：" + PublishFunction.SerializeForMail(octopusParameters) + "<br/>";
                                        Content1 += "ReturnData：" + OctopusRetrunData + "<br/>";


                                        // EmaiList is set to "N/A", and the mail title, greeting
                                        // and body travel in the same OctopusParam object that
                                        // holds the payment data.
                                        octopusParameters.EmaiList = "N/A";
                                        octopusParameters.Title = title;
                                        octopusParameters.CallHi = "系統管理員：";
                                        octopusParameters.Content = Content + "<br>";
                                        octopusParameters.Content += Content1;

                                        string EmailReturnData = "";

                                        string InterfaceName = "SendMail";
                                        // Two specific AppMerchantId values switch the mail
                                        // endpoint from SendMail to SendMailVJ; the same check
                                        // appears in each alert block.
                                        if (Model.StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || Model.StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                        {
                                            InterfaceName = "SendMailVJ";
                                        }
                                        // this.parameters is replaced here, so from this point it
                                        // holds the mail request, not the payment notice.
                                        this.parameters = new Dictionary<object, object>();
                                        this.parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParameters));
                                        EmailReturnData = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader,
                                            this.parameters, InterfaceName, 60000);


                                        // Message is a field on this instance; it is set here as
                                        // well as being passed to the page.
                                        Message = "修改繳費狀態失敗，請聯繫技術支持。";

                                        object[] objArray1 = { Message, Convert.ToInt32(State.Code.Fail).ToString() };
                                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                        StaffInfo.CurrentUser.objArray = objArray1;
                                    }
                                }
                                else
                                {
                                    // this.parameters still holds the encrypted payment notice at
                                    // this point, so that exact payload is saved through
                                    // SaveLogAtByFtp before the mail request replaces it.
                                    Log.Instance.SaveLogAtByFtp(LogType.KioskHasPaySuccessInvoiceByOctopus, JsonConvert.SerializeObject(this.parameters));

                                    // This alert matches the failed-state branch above, but its
                                    // title marks a network failure and the appended ReturnData is
                                    // the empty reply.
                                    string title = "【緊急通知，網絡異常修改繳費狀態失敗】" + Model.StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費異常：" + DateTime.Now;
                                    string Content = Model.StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                                    Content += "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                    Content += "IP：" + PublishFunction.GetIpAddress() + "<br/>";


                                    string Content1 = "OctopusParam：" + PublishFunction.SerializeForMail(octopusParameters) + "<br/>";
                                    Content1 += "ReturnData：" + OctopusRetrunData + "<br/>";


                                    octopusParameters.EmaiList = "N/A";
                                    octopusParameters.Title = title;
                                    octopusParameters.CallHi = "系統管理員：";
                                    octopusParameters.Content = Content + "<br>";
                                    octopusParameters.Content += Content1;

                                    string EmailReturnData = "";

                                    string InterfaceName = "SendMail";
                                    if (Model.StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || Model.StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                    {
                                        InterfaceName = "SendMailVJ";
                                    }
                                    this.parameters = new Dictionary<object, object>();
                                    this.parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParameters));
                                    EmailReturnData = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader,
                                        this.parameters, InterfaceName, 60000);


                                    // Reported with the Fail code through the CurrentUser fields,
                                    // like the failed-state branch.
                                    Message = "網絡異常，修改繳費狀態失敗";

                                    object[] objArray1 = { Message, Convert.ToInt32(State.Code.Fail).ToString() };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;
                                }

                            }
                            else if (flag == -1)
                            {
                                // On a -1 deduct, if the reader marks the error as retryable and
                                // the formatted message is not empty, the user picks retry or
                                // cancel in a modal dialog; otherwise the failure is shown
                                // directly.
                                string msg = PublishFunction.FormatErrMsg(OctopusErrData);
                                if (isRtyErr && !string.IsNullOrEmpty(msg))
                                {
                                    // Invoke runs the change on the browser control's thread. The
                                    // page stays disabled while the dialog is open and is
                                    // re-enabled afterwards, whatever the answer.
                                    chromeBrowser?.Invoke(new Action(() => chromeBrowser.Enabled = false));
                                    // This caption is the one the success path looks up, so a
                                    // dialog still open when a later call succeeds is closed
                                    // there.
                                    var retryAnswer = MyMsgBox.Show(ParentForm, msg, "OctopusPayRetry", MyMsgBox.MyButtons.RetryCancel, new string[] { "重試", "取消" });
                                    if (retryAnswer == DialogResult.Retry)
                                    {
                                        // Retry calls the page's ShowWaitResult with an empty
                                        // message and the flag; Cancel calls CancelTask with the
                                        // flag. Both go to chromeBrowser directly.
                                        object[] objArray1 = { "", flag };
                                        chromeBrowser?.ExecuteScriptAsync("ShowWaitResult", objArray1);
                                    }
                                    else if (retryAnswer == DialogResult.Cancel)
                                    {
                                        object[] objArray1 = { flag };
                                        chromeBrowser?.ExecuteScriptAsync("CancelTask", objArray1);
                                    }
                                    chromeBrowser?.Invoke(new Action(() => chromeBrowser.Enabled = true));
                                }
                                else
                                {
                                    object[] objArray1 = {
                                        string.IsNullOrWhiteSpace(OctopusErrData) ? $"獲取交易結果失敗" : msg
                                        , Convert.ToInt32(State.Code.Fail).ToString()
                                    };
                                    chromeBrowser?.ExecuteScriptAsync("ShowFailResult", objArray1);
                                }
                            }
                            else
                            {
                                // For any other flag, a result of -2 is treated as a disconnected
                                // reader and gets the same retry-or-cancel dialog. Otherwise the
                                // page is told to keep waiting, with the reader's error text or a
                                // default waiting message.
                                if (result == -2)
                                {
                                    chromeBrowser?.Invoke(new Action(() => chromeBrowser.Enabled = false));
                                    var retryAnswer = MyMsgBox.Show(ParentForm, "檢測到八達通設備已經斷連，您要 [重試] 還是 [取消]?", "OctopusPayRetry", MyMsgBox.MyButtons.RetryCancel, new string[] { "重試", "取消" });
                                    if (retryAnswer == DialogResult.Retry)
                                    {
                                        object[] objArray1 = { "", flag };
                                        chromeBrowser?.ExecuteScriptAsync("ShowWaitResult", objArray1);
                                    }
                                    else if (retryAnswer == DialogResult.Cancel)
                                    {
                                        object[] objArray1 = { flag };
                                        chromeBrowser?.ExecuteScriptAsync("CancelTask", objArray1);
                                    }
                                    chromeBrowser?.Invoke(new Action(() => chromeBrowser.Enabled = true));
                                }
                                else
                                {
                                    string msg = PublishFunction.FormatErrMsg(OctopusErrData);
                                    object[] objArray1 = {
                                    string.IsNullOrWhiteSpace(OctopusErrData) ? $"正在等待八達通機返回繳費結果" : msg
                                    , flag
                                };
                                    chromeBrowser?.ExecuteScriptAsync("ShowWaitResult", objArray1);
                                }


                            }
                        }
                        else if (PerformAction == "Enquiry" || PerformAction == "EnquiryOctopusNo")
                        {
                            // Enquiry and EnquiryOctopusNo share the missing-data checks; msg1
                            // only changes the wording of that message.
                            if (flag == 1)
                            {
                                string msg1 = (PerformAction == "Enquiry") ? "交易記錄" : "資料";
                                if (string.IsNullOrWhiteSpace(TransData))
                                {
                                    object[] objArray1 = {
                                        "八達通機未返回" + msg1
                                        , Convert.ToInt32(State.Code.ExResult).ToString()
                                        };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;
                                    return;
                                }

                                Model.TransDataModel model = JsonConvert.DeserializeObject<Model.TransDataModel>(TransData);
                                if (model == null)
                                {
                                    object[] objArray1 = {
                                        "八達通機未返回" + msg1
                                        , Convert.ToInt32(State.Code.ExResult).ToString()
                                        };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;
                                    return;
                                }
                                // Enquiry also returns the card's transaction logs from
                                // OctopusReturnData; a missing transactionLogs key leaves an empty
                                // list, which serializes as [].
                                if (PerformAction == "Enquiry")
                                {
                                    var ORconfigDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(OctopusReturnData);
                                    object transactionLogs = null;
                                    ORconfigDic.TryGetValue("transactionLogs", out transactionLogs);


                                    List<Model.TransactionLogsModel> TLMList = new List<Model.TransactionLogsModel>();
                                    if (transactionLogs != null)
                                    {
                                        TLMList = JsonConvert.DeserializeObject<List<Model.TransactionLogsModel>>(transactionLogs.ToString());
                                        if (TLMList != null && TLMList.Count > 0)
                                        {
                                            foreach (TransactionLogsModel TLM in TLMList)
                                            {
                                                // Each log amount is a string rescaled in place, so
                                                // "500" becomes "50.0".
                                                TLM.amount = (Convert.ToDecimal(TLM.amount) / 10).ToString("0.0");
                                            }
                                        }
                                    }




                                    // Seven arguments: the message, the Ok code, card id, scaled
                                    // balance, card type, logs JSON and device id.
                                    var objArray1 = new object[] { "獲取交易記錄成功", Convert.ToInt32(State.Code.Ok).ToString(), model.cardId, (Convert.ToDecimal(model.remainingValue) / 10).ToString("0.0"), model.octopusType, JsonConvert.SerializeObject(TLMList), model.deviceId };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowPerformStatusResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;

                                    Log.Instance.OctopusSaveLog(JsonConvert.SerializeObject(objArray1), DateTime.Now);
                                }
                                else
                                {
                                    // EnquiryOctopusNo sends the card id, IDm and device id and
                                    // pads with two nulls, keeping the same seven-argument length
                                    // as Enquiry.
                                    var objArray1 = new object[] { "獲取資料成功", Convert.ToInt32(State.Code.Ok).ToString(), model.cardId, model.IDm, model.deviceId, null, null };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowPerformStatusResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;

                                    Log.Instance.OctopusSaveLog(JsonConvert.SerializeObject(objArray1), DateTime.Now);
                                }
                            }
                            else if (flag == -1)
                            {
                                // Enquiry failures and waiting states are reported only through
                                // the CurrentUser fields; no dialog is shown.
                                object[] objArray1 = {
                                string.IsNullOrWhiteSpace(OctopusErrData) ? $"獲取交易記錄失敗，請重試" : PublishFunction.FormatErrMsg(OctopusErrData)
                                , Convert.ToInt32(State.Code.Fail).ToString()
                                };
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                StaffInfo.CurrentUser.objArray = objArray1;
                            }
                            else
                            {
                                object[] objArray1 = { "正在等待八達通機返回交易記錄", flag };
                                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowWaitResult";
                                Model.StaffInfo.CurrentUser.objArray = objArray1;
                            }
                        }
                        else if (PerformAction == "AddValue")
                        {
                            // Add-value follows the deduct flow, but it sends the result to
                            // OctopusRecharge once, without retries, and reports waiting states
                            // only as messages.
                            if (flag == 1)
                            {
                                // As in the deduct branch, an empty or unparseable TransData stops
                                // with an ExResult message asking the user to check whether value
                                // was added.
                                if (string.IsNullOrWhiteSpace(TransData))
                                {
                                    object[] objArray1 = {
                                        "八達通機未返回交易結果，請查詢餘額核實是否增值"
                                        , Convert.ToInt32(State.Code.ExResult).ToString()
                                        };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;
                                    return;
                                }

                                Model.TransDataModel model = JsonConvert.DeserializeObject<Model.TransDataModel>(TransData);

                                if (model == null)
                                {
                                    object[] objArray1 = {
                                        "八達通機未返回交易結果，請查詢餘額核實是否增值"
                                        , Convert.ToInt32(State.Code.ExResult).ToString()
                                        };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;
                                    return;
                                }

                                var receiptMsg = JsonConvert.DeserializeObject<Dictionary<string, object>>(OctopusReturnData);
                                object printData = null;
                                receiptMsg.TryGetValue("printData", out printData);

                                octopusParameters.TransactionId = TransID;
                                octopusParameters.AddTime = DateTime.Now;
                                octopusParameters.LastAddValueDate = model.lastAddValueDate;
                                octopusParameters.LastAddValueType = model.lastAddValueType.ToString();
                                octopusParameters.LastAddValueDeviceID = model.lastAddValueDevice;
                                octopusParameters.OctopusBalance = model.remainingValue;
                                octopusParameters.OctopusCardID = model.cardId.ToString();
                                octopusParameters.OctopusCustomerInfo = "";
                                octopusParameters.OctopusIDm = model.IDm;
                                octopusParameters.OctopusReceiptNo = model.receiptNumber;
                                octopusParameters.OctopusDeviceID = model.deviceId;
                                octopusParameters.OctopusType = model.octopusType.ToString();
                                octopusParameters.CouponCode = "";
                                octopusParameters.CouponPrice = 0;
                                octopusParameters.ChargeType = ChargeType;
                                // The pre-top-up balance is derived from the reader's figures:
                                // remaining 1500 and transaction 500 give AmountBeforeRecharge
                                // 1000, AmountAfterRecharge 1500 and AmountOfRecharge 500.
                                octopusParameters.AmountBeforeRecharge = model.remainingValue - model.transactionValue;
                                octopusParameters.AmountAfterRecharge = model.remainingValue;
                                octopusParameters.AmountOfRecharge = model.transactionValue;
                                // CardId repeats the string card id, and DevID repeats the device
                                // id set above.
                                octopusParameters.CardId = octopusParameters.OctopusCardID;
                                octopusParameters.DevID = model.deviceId;
                                octopusParameters.TransData = model;
                                octopusParameters.PrintData = printData?.ToString();

                                string IC_Config = "";
                                // When the reader returns a configuration that parses, it supplies
                                // the version fields, and OperID, DevTime and LocID are set to 0.
                                // Without one, these fields keep whatever the object already held.
                                OctopusReaderInvoke.ORInstance.GetConfig(ref IC_Config);
                                if (!string.IsNullOrWhiteSpace(IC_Config))
                                {
                                    ORConfigModel ORConfigModel = JsonConvert.DeserializeObject<ORConfigModel>(IC_Config);
                                    if (ORConfigModel != null)
                                    {
                                        octopusParameters.OperID = 0;
                                        octopusParameters.DevTime = 0;
                                        octopusParameters.CompID = ORConfigModel.compId;
                                        octopusParameters.KeyVer = ORConfigModel.keyVersion;
                                        octopusParameters.EODVer = ORConfigModel.eod;
                                        octopusParameters.BLVer = ORConfigModel.blacklist;
                                        octopusParameters.FIRMVer = ORConfigModel.specificResFile;
                                        octopusParameters.CCHSVer = ORConfigModel.cchs;
                                        octopusParameters.LocID = 0;
                                        octopusParameters.IntBLVer = ORConfigModel.interimBlackList;
                                        octopusParameters.FuncBLVer = ORConfigModel.funcBlacklist;
                                    }
                                }


                                string OctopusRetrunData = "";
                                this.parameters = new Dictionary<object, object>();
                                // Encrypted the same way as the deduct notice; this request is
                                // sent once.
                                this.parameters.Add("JsonData", CryptoUtils.DESEncodeWithUTF8(JsonConvert.SerializeObject(octopusParameters), Settings.MasterSecretCode));
                                OctopusRetrunData = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "OctopusRecharge", 60000);



                                // resultInfo is null-checked before StateList is read; a null
                                // result and a non-success first state both take the alert branch.
                                var resultInfo = JsonConvert.DeserializeObject<BookInfoResult>(OctopusRetrunData);
                                if (resultInfo != null && resultInfo.StateList[0].StateCode == State.Success)
                                {
                                    // The add-value reply uses plain lines joined by \r\n instead
                                    // of HTML; the balance lines are left out when the stored
                                    // OctopusType string is "1".
                                    string OctopusReply1 = "Value added success 增值成功 \r\n";
                                    OctopusReply1 += "Add value amount: $" + (Convert.ToDecimal(model.transactionValue) / 10).ToString("0.0") + "\r\n";
                                    if (octopusParameters.OctopusType != "1")
                                    {
                                        OctopusReply1 += "Remaining value: $" + (Convert.ToDecimal(model.remainingValue) / 10).ToString("0.0") + "\r\n";
                                    }


                                    OctopusReply1 += "增值金額：$" + (Convert.ToDecimal(model.transactionValue) / 10).ToString("0.0") + "\r\n";
                                    if (octopusParameters.OctopusType != "1")
                                    {
                                        OctopusReply1 += "餘額：$" + (Convert.ToDecimal(model.remainingValue) / 10).ToString("0.0") + "\r\n";
                                    }

                                    // PrintType 2 and OctopusDoType 2 mark an add-value, where a
                                    // deduct uses 1. The server's OctopusRechargeId is kept with
                                    // the payload on StaffInfo.CurrentUser.
                                    Model.StaffInfo.CurrentUser.txtOctopusReceiptNo = model.receiptNumber;
                                    octopusParameters.OctopusReceiptNo = model.receiptNumber;
                                    octopusParameters.PrintType = 2;
                                    Model.StaffInfo.CurrentUser.OctopusRechargeId = resultInfo.ResultData.OctopusRechargeId;
                                    Model.StaffInfo.CurrentUser.OctopusParameters = octopusParameters;
                                    Model.StaffInfo.CurrentUser.IsPayment = true;
                                    Model.StaffInfo.CurrentUser.OctopusDoType = 2;

                                    // This result array has two entries, the text and the scaled
                                    // balance, with no status code, unlike the deduct result.
                                    object[] objArray1 = { OctopusReply1, (Convert.ToDecimal(model.remainingValue) / 10).ToString("0.0") };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowPerformStatusResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;
                                    Log.Instance.OctopusSaveLog(JsonConvert.SerializeObject(objArray1), DateTime.Now);


                                }
                                else
                                {
                                    // The card has been topped up but the server did not confirm,
                                    // so the same alert mail is sent, titled for add-value, before
                                    // the failure is shown.
                                    string title = "【緊急通知】" + Model.StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統增值異常：" + DateTime.Now;
                                    string Content = Model.StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統增值成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                                    Content += "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                    Content += "IP：" + PublishFunction.GetIpAddress() + "<br/>";


                                    string Content1 = "OctopusParam：" + PublishFunction.SerializeForMail(octopusParameters) + "<br/>";
                                    Content1 += "ReturnData：" + OctopusRetrunData + "<br/>";


                                    octopusParameters.EmaiList = "N/A";
                                    octopusParameters.Title = title;
                                    octopusParameters.CallHi = "系統管理員：";
                                    octopusParameters.Content = Content + "<br>";
                                    octopusParameters.Content += Content1;

                                    string EmailReturnData = "";

                                    string InterfaceName = "SendMail";
                                    if (Model.StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || Model.StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                    {
                                        InterfaceName = "SendMailVJ";
                                    }
                                    this.parameters = new Dictionary<object, object>();
                                    this.parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParameters));
                                    EmailReturnData = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader,
                                        this.parameters, InterfaceName, 60000);


                                    Message = "增值失敗。";

                                    object[] objArray1 = { Message, Convert.ToInt32(State.Code.Fail).ToString() };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray1;
                                }
                            }
                            else if (flag == -1)
                            {
                                object[] objArray1 = {
                                string.IsNullOrWhiteSpace(OctopusErrData) ? $"獲取交易記錄失敗，請重試" : PublishFunction.FormatErrMsg(OctopusErrData)
                                , Convert.ToInt32(State.Code.Fail).ToString()
                                };
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                StaffInfo.CurrentUser.objArray = objArray1;
                            }
                            else
                            {
                                object[] objArray1;
                                // A result of -2 gives a disconnection message; unlike the deduct
                                // branch, no dialog is shown here.
                                if (result == -2)
                                {
                                    objArray1 = new object[2] { "檢測到八達通設備已斷連，請檢查", flag };
                                }
                                else
                                {
                                    string msg = PublishFunction.FormatErrMsg(OctopusErrData);
                                    objArray1 = new object[2] {
                            string.IsNullOrWhiteSpace(OctopusErrData) ? $"正在等待八達通機返回增值結果" : msg ,
                            flag
                         };
                                }
                                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowWaitResult";
                                Model.StaffInfo.CurrentUser.objArray = objArray1;
                            }
                        }
                        else if (PerformAction == "Settle")
                        {
                            // Settle reads two optional keys from the reader output: upgrade,
                            // whose text is compared with "firmware" and "os", and settlementData.
                            if (flag == 1)
                            {
                                object settlementData = null;
                                var dic = JsonConvert.DeserializeObject<Dictionary<string, object>>(OctopusReturnData);
                                object firmwareData = null;
                                string type = "";
                                dic.TryGetValue("upgrade", out firmwareData);
                                dic.TryGetValue("settlementData", out settlementData);
                                if (firmwareData != null)
                                {
                                    type = firmwareData.ToString();
                                }
                                // When upgrade is "firmware" or "os" and GetConfig returns
                                // nonzero, the COM port is reopened once a second until InitComm
                                // returns 0. The loop stops after at most 120 tries for firmware
                                // or 600 for os, roughly two or ten minutes.
                                if (type == "firmware" || type == "os")
                                {
                                    var config = "";
                                    if (OctopusReaderInvoke.ORInstance.GetConfig(ref config) != 0)
                                    {
                                        var time = type == "firmware" ? 120 : 600;
                                        for (int i = 0; i < time; i++)
                                        {
                                            // The port name is built from the stored port number,
                                            // so 3 gives COM3.
                                            var initCommResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort);
                                            if (initCommResult == 0)
                                            {
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(1000);
                                        }
                                    }
                                }

                                // Success is reported whether or not the port came back, and the
                                // raw reader output goes to the page as the third argument.
                                var objArray1 = new object[] { "結算成功", Convert.ToInt32(State.Code.Ok).ToString(), OctopusReturnData };
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowPerformStatusResult";
                                StaffInfo.CurrentUser.objArray = objArray1;
                            }
                            else if (flag == -1)
                            {
                                object[] objArray1 = {
                                string.IsNullOrWhiteSpace(OctopusErrData) ? $"獲取交易記錄失敗，請重試" : PublishFunction.FormatErrMsg(OctopusErrData)
                                , Convert.ToInt32(State.Code.Fail).ToString()
                                };
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                StaffInfo.CurrentUser.objArray = objArray1;
                            }
                            else
                            {
                                // Any flag other than 1 or -1 leaves the page waiting for the
                                // settlement result.
                                var objArray1 = new object[] { "正在等待八達通機返回結算結果", flag };
                                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowWaitResult";
                                Model.StaffInfo.CurrentUser.objArray = objArray1;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the method, including one raised while parsing reader or server
                // output, ends here with the connection message; only ex.Message is logged.
                object[] objArray1 = { "八達通機連接異常，請檢查連接線和COM口"
                                , Convert.ToInt32(State.Code.Fail).ToString()
                                };
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = objArray1;
                Log.Instance.SaveLogAt(LogType.Octopus, "[PerformStatusTask] " + ex.Message);
            }
            finally
            {
                // Runs on every exit, early returns included. It sends the request values, the
                // reader output, the user, the estate and the location through RequestMerchant
                // under ORRequestData with RequestType PerformAction; ResponseData stays null on
                // paths that never copied it.
                var paramDic = new Dictionary<object, object>();
                paramDic.Add("RequestParameters", octopusParameters.RequestParameters);
                paramDic.Add("ResponseData", octopusParameters.ResponseData);
                paramDic.Add("UserId", UserId);
                paramDic.Add("UserToken", UserToken);
                paramDic.Add("AppEstateId", octopusParameters.AppEstateId);
                paramDic.Add("AddIpAddress", octopusParameters.Location);
                paramDic.Add("RequestType", "PerformAction");
                RequestMerchant("ORRequestData", paramDic);
            }
        }
        #endregion
    }
}
