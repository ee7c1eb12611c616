/*
 * Charges a set of invoices to a card on a reader and records the payment with a remote HTTP
 * interface, all inside one async method of the partial TelriRixJSEvent class. The flow is: poll
 * the card, get a receipt sequence number from the server, build the AI byte block from that
 * number, deduct, then upload the payment record. Two specific deduct return codes start a
 * time-bounded loop that re-polls and retries instead. The method returns no value. Every outcome
 * is left in StaffInfo.CurrentUser as WBJSFunctionName plus objArray, with extra payment fields on
 * success. The class-level fields parameters, PollData and octopusFunction are shared with the
 * rest of the class and reused here.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using EFTECRCOMDLL;
using Model;
using MQTTnet;
using MQTTnet.Client;
using Newtonsoft.Json;
using SerialPortRequest;
using Helper;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        /// <summary>
        /// 繳費處理
        /// </summary>
        /// <param name="InvoiceIdList">帳單號</param>
        /// <param name="UserId">手機端登錄後的用戶Id</param>
        /// <param name="UserToken">手機端登錄後的用戶Token</param>

        public async Task ChargeEnd(TimeVerPollData timeVerPollData, string Message, string InvoiceIdList, decimal ChargeAmount, long UserId, string UserToken, int FeeDeduction, string CouponCode, decimal CouponPrice, string ChargeType)
        {
            // Param is the body of every request in this method: receipt lookup, payment upload,
            // error upload and alert mail. Fields set here travel with each later request, and
            // fields added later pile up on the same object.
            OctopusParam Param = new OctopusParam();
            // MasterSecret takes Settings.MasterSecretEnCode. The payment upload is encoded
            // separately, with Settings.MasterSecretCode.
            Param.MasterSecret = Settings.MasterSecretEnCode;
            Param.UserId = UserId;
            Param.UserToken = UserToken;
            Param.Version = "1.0.0";
            // Title and Content are the alert text used by the catch block. They start with
            // receipt-number wording and are replaced at the deduct stage, so a mailed exception
            // describes the last stage reached.
            string Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統獲取八達通收據編號異常：" + DateTime.Now.ToString();
            string Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統獲取八達通收據編號異常，請立即通知開發人員進行驗證與修復！！！<br/>";
            try
            {
                // From here on, anything that throws (including missing user state) goes to the
                // catch block, which mails an alert built from Param as filled so far.
                Param.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                // DeviceInfo joins a fixed label, the local IP and the current version, separated
                // by '|'.
                Param.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                Param.Location = PublishFunction.GetMacAddr_Local();
                Param.Language = 1;
                Param.ClientType = 5;
                Param.InvoiceIdList = InvoiceIdList;
                // The device id from timeVerPollData is converted with PublishFunction.StrToHex
                // before it is sent.
                Param.OctopusDeviceID = PublishFunction.StrToHex(timeVerPollData.DevID.ToString());
                //第1步：Poll卡片
                int ResultIdDoPoll = -1000;
                // DoPoll writes an ANSI text record into the unmanaged class field PollData.
                // Throughout this method, a return value below 100000 counts as success, and that
                // same value is later handed to DoDeduct. The out argument overwrites Message, so
                // the caller's Message value is never read.
                ResultIdDoPoll = octopusFunction.DoPoll(0, 30, PollData, out Message);
                // The record is read as comma-separated fields. Field 0 is the card number; field
                // 1 is customer info, and its part before '-' is the card type. A record without a
                // comma throws when it is split below.
                string ResultPollData = Marshal.PtrToStringAnsi(PollData);
                // TempIsDoTxnAmt is set to true and never changed, so every DoTxnAmt call it
                // guards runs. It works as one switch for all of those calls.
                bool TempIsDoTxnAmt = true;
                if (ResultIdDoPoll < 100000)
                {
                    Param.DoType = 1;
                    //第2步：获取八达通收据单号
                    string ReturnDataOctopusSequenceNo = "";
                    // parameters is a class-level dictionary that is replaced before every
                    // request, each carrying Param as a single JsonData entry. This receipt
                    // request sends plain JSON, and the server call is given a 60000 timeout
                    // argument.
                    parameters = new Dictionary<object, object>();
                    parameters.Add("JsonData", JsonConvert.SerializeObject(Param));
                    ReturnDataOctopusSequenceNo = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "GetOctopusSequenceNo",60000);
                    // A null or empty reply, or an empty StateList, makes this line or the next
                    // one throw. That lands in the catch block with the receipt-number alert text.
                    BookInfoResult FormResultOctopusSequenceNo = JsonConvert.DeserializeObject<BookInfoResult>(ReturnDataOctopusSequenceNo);
                    string ReceiptNumber = "";
                    // Any state other than Success leaves ReceiptNumber empty. That sends control
                    // to the "System error" result further down, and the card is never charged.
                    if (FormResultOctopusSequenceNo.StateList[0].StateCode == State.Success)
                    {
                        ReceiptNumber = FormResultOctopusSequenceNo.ResultData.OctopusSequenceNo;
                    }
                    // From here on the alert text describes a deduct-stage failure, so an
                    // exception during deduct or upload mails this wording.
                    Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費異常：" + DateTime.Now.ToString();
                    Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                    if (!String.IsNullOrEmpty(ReceiptNumber))
                    {
                        string LastAddValueDate = "";
                        string LastAddValueType = "";
                        string LastAddValueDeviceID = "";
                        string BlockInfo = "A1A2A3A4A5";
                        string Tmp = BlockInfo;
                        // AI is a 65-byte block, left zero except at indices 0, 1, 5 and 6. Those
                        // hold two-digit decimal values cut from receipt-number characters 9–10
                        // and 11–12. Example: if those four characters are "4217", then AI[0]=42,
                        // AI[1]=17, AI[5]=42 and AI[6]=17.
                        byte[] AI = new byte[65];
                        // Convert.ToByte parses decimal text, so each pair must be digits in
                        // 0–255. A receipt number shorter than 13 characters, or with non-digits
                        // in those places, throws into the catch block before the card is charged.
                        AI[0] = Convert.ToByte(ReceiptNumber.Substring(9, 1) + ReceiptNumber.Substring(10, 1));
                        AI[1] = Convert.ToByte(ReceiptNumber.Substring(11, 1) + ReceiptNumber.Substring(12, 1));
                        AI[5] = Convert.ToByte(ReceiptNumber.Substring(9, 1) + ReceiptNumber.Substring(10, 1));
                        AI[6] = Convert.ToByte(ReceiptNumber.Substring(11, 1) + ReceiptNumber.Substring(12, 1));
                        // AIStr is the spaced text form of AI indices 0 through 6. For "4217" it
                        // ends as "42 17 00 00 00 42 17".
                        string AIStr = ReceiptNumber.Substring(9, 1) + ReceiptNumber.Substring(10, 1) + " " + ReceiptNumber.Substring(11, 1) + ReceiptNumber.Substring(12, 1);
                        AIStr = AIStr + " 00 00 00 ";
                        AIStr = AIStr + ReceiptNumber.Substring(9, 1) + ReceiptNumber.Substring(10, 1) + " " + ReceiptNumber.Substring(11, 1) + ReceiptNumber.Substring(12, 1);
                        // The receipt number is stored in shared user state before the charge, and
                        // the success path reads it back from there into Param. If the retry loop
                        // ends without a payment, the receipt number is cleared again.
                        StaffInfo.CurrentUser.txtOctopusReceiptNo = ReceiptNumber;

                        // OctopusCardNo is the card that was first polled. The retry loop only
                        // charges a card whose polled number matches it.
                        string OctopusCardNo = ResultPollData.Split(',')[0];
                        string OctopusType = ResultPollData.Split(',')[1].Split('-')[0];
                        // DeductPollData is a 1 KB unmanaged buffer. It is freed on the CheckTime
                        // exit and after the deduct-failure branches.
                        nint DeductPollData = Marshal.AllocHGlobal(1024);

                        string strSeconds = "";
                        // When CheckTime returns true, it has filled strSeconds with wait text,
                        // and the method returns before any deduct. The user message speaks of a
                        // 90-second window around the upload time.
                        if (CheckTime(ref strSeconds))
                        {
                            Marshal.FreeHGlobal(DeductPollData);
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            // The second element "0" is the result code given to the UI with the
                            // failure text. The same pattern is used by most failure exits below.
                            StaffInfo.CurrentUser.objArray = new object[] {"非常抱歉，當前處於上數中，請閣下耐心等待" + strSeconds + "（為保證上數文件中的記錄不丟失，在到達上數時間前後90秒內將暫時無法繳費）", "0" };
                            return;
                        }

                        //第3步：調用Deduct方法，扣除費用
                        int ResultDoDeduct = octopusFunction.DoDeduct(FeeDeduction, AI, AIStr, OctopusCardNo, ReceiptNumber, ResultIdDoPoll, out LastAddValueDate, out LastAddValueType, out LastAddValueDeviceID, out Message);
                        // A deduct result below 100000 means success, and it is also the card's
                        // remaining value. It is saved as OctopusBalance and divided by 10 for
                        // display, the same scale as FeeDeduction.
                        if (ResultDoDeduct < 100000)
                        {
                            //第4步：繳費成功後，調用KioskHasPaySuccessInvoiceByOctopus方法，完成本次繳費記錄
                            Param.AddTime = DateTime.Now;
                            Param.LastAddValueDate = LastAddValueDate;
                            Param.LastAddValueType = LastAddValueType;
                            Param.LastAddValueDeviceID = LastAddValueDeviceID;
                            Param.OctopusBalance = ResultDoDeduct;
                            Param.OctopusCardID = OctopusCardNo;
                            Param.OctopusCustomerInfo = ResultPollData.Split(',')[1];
                            // OctopusIDm is sent as the literal "N/A".
                            Param.OctopusIDm = "N/A";
                            Param.OctopusReceiptNo = ReceiptNumber;
                            Param.OctopusType = OctopusType;
                            Param.CouponCode = CouponCode;
                            Param.CouponPrice = CouponPrice;
                            Param.ChargeType = ChargeType;
                            string ReturnData = "";
                            parameters = new Dictionary<object, object>();
                            // The payment record alone is DES-encoded with
                            // Settings.MasterSecretCode. The alert and error uploads send Param as
                            // plain JSON.
                            parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(Param), Settings.MasterSecretCode));
                            ReturnData = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                            // A blank or whitespace reply is treated as a network failure. It is
                            // retried up to three more times, so the record can be sent four times
                            // with the same parameters.
                            if (string.IsNullOrWhiteSpace(ReturnData))
                            {
                                await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 3000);
                                // The pauses between attempts are set by these sleeps: 3, 6 and
                                // then 9 seconds, about 18 seconds in all on top of the request
                                // waits. The message-box durations (3000, 5000, 9000) are separate
                                // values.
                                Thread.Sleep(3000);
                                Helper.Log.Instance.SaveLog("KioskHasPaySuccessInvoiceByOctopus 重試第一次");
                                ReturnData = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                            }
                            if (string.IsNullOrWhiteSpace(ReturnData))
                            {
                                await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 5000);
                                Thread.Sleep(6000);
                                Helper.Log.Instance.SaveLog("KioskHasPaySuccessInvoiceByOctopus 重試第二次");
                                ReturnData = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                            }
                            if (string.IsNullOrWhiteSpace(ReturnData))
                            {
                                await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 9000);
                                Thread.Sleep(9000);
                                Helper.Log.Instance.SaveLog("KioskHasPaySuccessInvoiceByOctopus 重試第三次");
                                ReturnData = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                            }
                            // A non-blank reply is parsed. If the reply is still blank after all
                            // retries, the else branch logs the request and mails an alert, even
                            // though the card has already been charged.
                            if (!string.IsNullOrWhiteSpace(ReturnData))
                            {
                                BookPayResult FormResult = JsonConvert.DeserializeObject<BookPayResult>(ReturnData);
                                // Only a Success state completes the payment. Any other state
                                // mails the alert with the server reply attached and shows a
                                // failure; that path makes no DoTxnAmt call.
                                if (FormResult.StateList[0].StateCode == State.Success)//1.1.8修改
                                {
                                    //重置动态码、扣除金额、恢复交易量
                                    if(TempIsDoTxnAmt)
                                    {
                                        // The first argument keeps FeeDeduction positive below
                                        // 1000 and negates it otherwise. For example, 250 stays
                                        // 250 and 1500 becomes -1500. The second argument is the
                                        // remaining value returned by DoDeduct.
                                        octopusFunction.DoTxnAmt((FeeDeduction < 1000) ? FeeDeduction : -FeeDeduction, ResultDoDeduct, 0, 0, out Message);//PM新增需求：1.1.5会计对账需求-不使用8达通交易量功能交易
                                    }                                    
                                    // ShowResult gives the charged amount and the balance in
                                    // English and Chinese, each divided by 10 with one decimal
                                    // place. FeeDeduction 125 and a result of 4870 show as $12.5
                                    // and $487.0.
                                    string ShowResult = "繳費成功 \r\n";
                                    ShowResult = ShowResult + "Amount deducted $" + (Convert.ToDecimal(FeeDeduction) / 10).ToString("0.0") + " \r\n ";
                                    ShowResult = ShowResult + "Remaining value $" + (Convert.ToDecimal(ResultDoDeduct) / 10).ToString("0.0") + " \r\n ";
                                    ShowResult = ShowResult + "扣除金額 $" + (Convert.ToDecimal(FeeDeduction) / 10).ToString("0.0") + " \r\n ";
                                    ShowResult = ShowResult + "餘額 $" + (Convert.ToDecimal(ResultDoDeduct) / 10).ToString("0.0") + " \r\n ";
                                    Param.OctopusReceiptNo = StaffInfo.CurrentUser.txtOctopusReceiptNo;
                                    Param.PrintType = 1;
                                    // These shared fields carry the payment out of the method.
                                    // IsPayment marks success, BookPayList holds the server's
                                    // ResultData, and OctopusParameters holds the full Param with
                                    // PrintType 1.
                                    StaffInfo.CurrentUser.IsPayment = true;
                                    StaffInfo.CurrentUser.BookPayList = FormResult.ResultData;
                                    StaffInfo.CurrentUser.OctopusParameters = Param;
                                    StaffInfo.CurrentUser.OctopusDoType = 1;
                                    StaffInfo.CurrentUser.CanPrintWristband = true;
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                                    // The success result passes the display text and the balance
                                    // string, for example "487.0".
                                    StaffInfo.CurrentUser.objArray = new object[] { ShowResult, (Convert.ToDecimal(ResultDoDeduct) / 10).ToString("0.0") };
                                    //通知收費系統
                                    if (TempIsDoTxnAmt)
                                    {
                                        // This second DoTxnAmt call, with (0, -30000, 0, 0), comes
                                        // after the UI result is set. It is the same call that
                                        // several failure exits make.
                                        octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);//PM新增需求：1.1.5會計對賬需求-不使用八達通交易量功能交易_先找出先前被扣除的叁万八搵佢加返上.
                                    }                                    
                                }
                                else
                                {
                                    Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費異常：" + DateTime.Now.ToString();
                                    Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                                    // MAC and IP are appended so the alert identifies the machine.
                                    // SecondContent adds the serialized Param and the raw server
                                    // reply.
                                    Content = Content + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                    Content = Content + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                    string SecondContent = "OctopusParam：" + PublishFunction.SerializeForMail(Param) + "<br/>";
                                    SecondContent = SecondContent + "ReturnData：" + ReturnData + "<br/>";
                                    // Param also serves as the mail request. EmaiList, Title,
                                    // CallHi and Content are set on the same object, so the mail
                                    // body also carries every payment field set earlier.
                                    Param.EmaiList = "N/A";
                                    Param.Title = Title;
                                    Param.CallHi = "系統管理員：";
                                    Param.Content = Content + "<br>";
                                    Param.Content = Param.Content + SecondContent;
                                    string Result = "";
                                    string InterfaceName = "SendMail";
                                    // Two specific merchant IDs use the SendMailVJ interface, and
                                    // every other merchant uses SendMail. Each alert block below
                                    // makes the same choice.
                                    if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                    {
                                        InterfaceName = "SendMailVJ";
                                    }
                                    parameters = new Dictionary<object, object>();
                                    parameters.Add("JsonData", JsonConvert.SerializeObject(Param));
                                    // The mail reply in Result is not inspected. The UI gets the
                                    // failure result whether or not the alert was delivered.
                                    Result = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
                                    Message = "繳費失敗。";
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = new object[] { Message, "0" };
                                }
                                
                            }
                            else
                            {
                                // SaveLogAtByFtp receives the serialized payment request before
                                // parameters is replaced by the mail request. That order keeps the
                                // encoded record in the log.
                                Log.Instance.SaveLogAtByFtp(Helper.LogType.SendErrorMail, JsonConvert.SerializeObject(parameters));
                                Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費異常：" + DateTime.Now.ToString();
                                Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                                Content = Content + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                Content = Content + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                string SecondContent = "OctopusParam：" + PublishFunction.SerializeForMail(Param) + "<br/>";
                                SecondContent = SecondContent + "ReturnData：" + ReturnData + "<br/>";
                                Param.EmaiList = "N/A";
                                Param.Title = Title;
                                Param.CallHi = "系統管理員：";
                                Param.Content = Content + "<br>";
                                Param.Content = Param.Content + SecondContent;
                                string Result = "";
                                string InterfaceName = "SendMail";
                                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                {
                                    InterfaceName = "SendMailVJ";
                                }
                                parameters = new Dictionary<object, object>();
                                parameters.Add("JsonData", JsonConvert.SerializeObject(Param));
                                Result = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
                                Message = "繳費失敗。";
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                StaffInfo.CurrentUser.objArray = new object[] { Message, "0" };
                            }
                            
                        }
                        else
                        {
                            // Only deduct codes 100022 and 100025 start the re-poll loop. Any
                            // other failure code is uploaded through UploadErrorMessageByOctopus
                            // instead.
                            if (ResultDoDeduct == 100022 || ResultDoDeduct == 100025)
                            {
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                // The UI first gets the reader's message and the numeric code, so
                                // it can show the state while the loop runs.
                                StaffInfo.CurrentUser.objArray = new object[] { Message, ResultDoDeduct.ToString() };
                                // StartTime and EndTime bound the loop to about 22 seconds.
                                // EndTime is refreshed at the end of each pass, and StartTime is
                                // reset whenever a retried deduct returns one of the same two
                                // codes, which restarts the window.
                                DateTime StartTime = DateTime.Now;
                                DateTime EndTime = DateTime.Now;
                                // The loop also stops after 100 passes. Both the 100-pass limit
                                // and the time limit lead to the shared post-loop code.
                                for (int i = 0; i < 100; i++)
                                {
                                    // Because EndTime is only updated after a pass, the first pass
                                    // always runs, and a slow pass can push elapsed time past 22
                                    // seconds before the next check.
                                    if ((EndTime - StartTime).TotalSeconds < 22)
                                    {
                                        // A retry reuses the same FeeDeduction, AI block, AIStr
                                        // and receipt number, so every attempt in this loop
                                        // charges against the receipt number fetched before the
                                        // first deduct.
                                        ResultIdDoPoll = octopusFunction.DoPoll(0, 30, PollData, out Message);//重新Poll卡，看看能否扣款
                                        ResultPollData = Marshal.PtrToStringAnsi(PollData);
                                        if (ResultIdDoPoll < 100000)
                                        {
                                            // A different card number is not charged. It is
                                            // logged, the UI shows "Retry please" with the
                                            // original number, and the loop continues.
                                            if (OctopusCardNo == ResultPollData.Split(',')[0])
                                            {
                                                // The card number passed here comes from the new
                                                // poll and equals OctopusCardNo at this point.
                                                ResultDoDeduct = octopusFunction.DoDeduct(FeeDeduction, AI, AIStr, ResultPollData.Split(',')[0], ReceiptNumber, ResultIdDoPoll, out LastAddValueDate, out LastAddValueType, out LastAddValueDeviceID, out Message);
                                                if (ResultDoDeduct < 100000)
                                                {
                                                    //第4步：繳費成功後，調用KioskHasPaySuccessInvoiceByOctopus方法，完成本次繳費記錄
                                                    Param.AddTime = DateTime.Now;
                                                    Param.LastAddValueDate = LastAddValueDate;
                                                    Param.LastAddValueType = LastAddValueType;
                                                    Param.LastAddValueDeviceID = LastAddValueDeviceID;
                                                    Param.OctopusBalance = ResultDoDeduct;
                                                    // Card id and customer info come from the latest
                                                    // poll record rather than the first one.
                                                    Param.OctopusCardID = ResultPollData.Split(',')[0];
                                                    Param.OctopusCustomerInfo = ResultPollData.Split(',')[1];
                                                    Param.OctopusIDm = "N/A";
                                                    Param.OctopusReceiptNo = ReceiptNumber;
                                                    Param.OctopusType = OctopusType;
                                                    Param.CouponCode = CouponCode;
                                                    Param.CouponPrice = CouponPrice;
                                                    Param.ChargeType = ChargeType;
                                                    string ReturnData = "";

                                                    parameters = new Dictionary<object, object>();
                                                    parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(Param), Settings.MasterSecretCode));
                                                    // This upload is sent once, without the blank-reply
                                                    // retries used after the first deduct. A blank reply
                                                    // goes to the else branch below, which mails the
                                                    // alert.
                                                    ReturnData = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                                                    if (!string.IsNullOrWhiteSpace(ReturnData))
                                                    {
                                                        BookPayResult FormResult = JsonConvert.DeserializeObject<BookPayResult>(ReturnData);
                                                        // On success this branch sets the same shared
                                                        // payment state as the first-attempt success path,
                                                        // including IsPayment, which the post-loop code
                                                        // checks.
                                                        if (FormResult.StateList[0].StateCode == State.Success)//1.1.8修改
                                                        {
                                                            //重置动态码、扣除金额、恢复交易量
                                                            if (TempIsDoTxnAmt)
                                                            {
                                                                // The FeeDeduction sign rule and argument order
                                                                // match the first-attempt success path.
                                                                octopusFunction.DoTxnAmt((FeeDeduction < 1000) ? FeeDeduction : -FeeDeduction, ResultDoDeduct, 0, 0, out Message);//PM新增需求：1.1.5会计对账需求-不使用八达通交易量功能交易
                                                            }                                                            
                                                            string ShowResult = "繳費成功 \r\n";
                                                            ShowResult = ShowResult + "Amount deducted $" + (Convert.ToDecimal(FeeDeduction) / 10).ToString("0.0") + " \r\n ";
                                                            ShowResult = ShowResult + "Remaining value $" + (Convert.ToDecimal(ResultDoDeduct) / 10).ToString("0.0") + " \r\n ";
                                                            ShowResult = ShowResult + "扣除金額 $" + (Convert.ToDecimal(FeeDeduction) / 10).ToString("0.0") + " \r\n ";
                                                            ShowResult = ShowResult + "餘額 $" + (Convert.ToDecimal(ResultDoDeduct) / 10).ToString("0.0") + " \r\n ";
                                                            Param.OctopusReceiptNo = StaffInfo.CurrentUser.txtOctopusReceiptNo;
                                                            Param.PrintType = 1;
                                                            StaffInfo.CurrentUser.IsPayment = true;
                                                            StaffInfo.CurrentUser.BookPayList = FormResult.ResultData;
                                                            StaffInfo.CurrentUser.OctopusParameters = Param;
                                                            StaffInfo.CurrentUser.OctopusDoType = 1;
                                                            StaffInfo.CurrentUser.CanPrintWristband = true;
                                                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                                                            StaffInfo.CurrentUser.objArray = new object[] { ShowResult, (Convert.ToDecimal(ResultDoDeduct) / 10).ToString("0.0") };
                                                            //通知收費系統
                                                            if (TempIsDoTxnAmt)
                                                            {
                                                                octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);//PM新增需求：1.1.5會計對賬需求-不使用八達通交易量功能交易_先找出先前被扣除的叁万八搵佢加返上.
                                                            }                                                            
                                                        }
                                                        else
                                                        {
                                                            Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費異常：" + DateTime.Now.ToString();
                                                            Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                                                            // Content was assigned on the line above, so this
                                                            // null check does not change the mail text.
                                                            if (Content == null)
                                                            {
                                                                Content = "";
                                                            }
                                                            Content = Content + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                                            Content = Content + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                                            string SecondContent = "OctopusParam：" + PublishFunction.SerializeForMail(Param) + "<br/>";
                                                            SecondContent = SecondContent + "ReturnData：" + ReturnData + "<br/>";
                                                            Param.EmaiList = "N/A";
                                                            Param.Title = Title;
                                                            Param.CallHi = "系統管理員：";
                                                            Param.Content = Content + "<br>";
                                                            Param.Content = Param.Content + SecondContent;
                                                            string Result = "";
                                                            string InterfaceName = "SendMail";
                                                            if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                                            {
                                                                InterfaceName = "SendMailVJ";
                                                            }
                                                            parameters = new Dictionary<object, object>();
                                                            parameters.Add("JsonData", JsonConvert.SerializeObject(Param));
                                                            Result = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
                                                            Message = "繳費失敗。";
                                                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                                            StaffInfo.CurrentUser.objArray = new object[] { Message, "0" };
                                                        }
                                                        // Breaking after either server outcome ends the loop
                                                        // once the card has been charged, so the charge is
                                                        // not repeated.
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費異常：" + DateTime.Now.ToString();
                                                        Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                                                        if (Content == null)
                                                        {
                                                            Content = "";
                                                        }
                                                        Content = Content + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                                        Content = Content + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                                        string SecondContent = "OctopusParam：" + PublishFunction.SerializeForMail(Param) + "<br/>";
                                                        SecondContent = SecondContent + "ReturnData：" + ReturnData + "<br/>";
                                                        Param.EmaiList = "N/A";
                                                        Param.Title = Title;
                                                        Param.CallHi = "系統管理員：";
                                                        Param.Content = Content + "<br>";
                                                        Param.Content = Param.Content + SecondContent;
                                                        string Result = "";
                                                        string InterfaceName = "SendMail";
                                                        if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                                        {
                                                            InterfaceName = "SendMailVJ";
                                                        }
                                                        parameters = new Dictionary<object, object>();
                                                        parameters.Add("JsonData", JsonConvert.SerializeObject(Param));
                                                        Result = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
                                                        Message = "繳費失敗。";
                                                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                                        StaffInfo.CurrentUser.objArray = new object[] { Message, "0" };
                                                        // A blank upload reply also ends the loop after
                                                        // mailing, because the card has already been
                                                        // charged.
                                                        break;
                                                    }
                                                    
                                                }
                                                else
                                                {
                                                    if (ResultDoDeduct == 100022 || ResultDoDeduct == 100025)
                                                    {
                                                        // Resetting StartTime here is what extends the
                                                        // 22-second window each time a retried deduct
                                                        // returns one of the two codes.
                                                        StartTime = System.DateTime.Now;

                                                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                                        StaffInfo.CurrentUser.objArray = new object[] { Message, ResultDoDeduct.ToString() };
                                                    }
                                                    else
                                                    {
                                                        // Other failure codes inside the loop only show the
                                                        // message with "WaitingCard" and keep looping. No
                                                        // error upload is made, unlike outside the loop.
                                                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                                        StaffInfo.CurrentUser.objArray = new object[] { Message, "WaitingCard" };

                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The log line reports the ResultDoDeduct from the
                                                // last deduct attempt, together with the
                                                // first-polled card number and the receipt number.
                                                string LogMessage = "<return code,CardId, receipt number, deduct value><" + ResultDoDeduct.ToString() + "," + OctopusCardNo + "," + ReceiptNumber + ",100022 loop. Retry please (Octopus no. " + OctopusCardNo + ").請重試(八達通號碼 " + OctopusCardNo + ")>";
                                                // When ProhibitWritingToLogOctopus is set, the
                                                // general log is used; otherwise OctopusSaveLog
                                                // records the text with the current time.
                                                if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                                                {
                                                    Helper.Log.Instance.SaveLog(LogMessage);
                                                }
                                                else
                                                {
                                                    Helper.Log.Instance.OctopusSaveLog(LogMessage, System.DateTime.Now);
                                                }
                                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                                StaffInfo.CurrentUser.objArray = new object[] { "Retry please (Octopus no. " + OctopusCardNo + ").請重試(八達通號碼 " + OctopusCardNo + ")", "WaitingCard" };

                                            }
                                        }
                                        else
                                        {
                                            // A failed poll inside the loop shows the reader's
                                            // message with "WaitingCard" and tries again on the
                                            // next pass.
                                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                            StaffInfo.CurrentUser.objArray = new object[] { Message, "WaitingCard" };
                                        }
                                    }
                                    else
                                    {
                                        // Reached once about 22 seconds have passed since
                                        // StartTime. It writes a timeout record with date,
                                        // function and codes, then ends the loop with a failure
                                        // result.
                                        string LogMessage = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                                        LogMessage += "<Function call><Deduct>\r\n";
                                        LogMessage = LogMessage + "<return code,CardId, receipt number, deduct value><" + ResultDoDeduct.ToString() + "," + OctopusCardNo + "," + ReceiptNumber + ",100022 loop. System cancellation after more than 22 seconds>";
                                        if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                                        {
                                            Helper.Log.Instance.SaveLog(LogMessage);
                                        }
                                        else
                                        {
                                            Helper.Log.Instance.OctopusSaveLog(LogMessage, System.DateTime.Now);
                                        }
                                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                        StaffInfo.CurrentUser.objArray = new object[] { Message, "0" };
                                        break;
                                    }
                                    EndTime = System.DateTime.Now;
                                }
                                // A success in the loop (IsPayment) keeps its receipt number for the
                                // receipt print and has already reset the reader.
                                if (!StaffInfo.CurrentUser.IsPayment) StaffInfo.CurrentUser.txtOctopusReceiptNo = "";
                                // After a loop exit without a payment, the reader gets the same
                                // DoTxnAmt(0, -30000, 0, 0) call as the other failure exits.
                                if (TempIsDoTxnAmt && !StaffInfo.CurrentUser.IsPayment)
                                {
                                    octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);//PM新增需求：1.1.5會計對賬需求-不使用八達通交易量功能交易_先找出先前被扣除的叁万八搵佢加返上.
                                }
                                
                            }
                            else
                            {
                                // Deduct failures with other codes are reported with the function
                                // name, code, message and a parameter summary on Param. The code
                                // then goes to the UI as the second result element.
                                string ShowMessage = Message;
                                Param.ErrorFunction = "DoDeduct";
                                Param.ErrorCode = ResultDoDeduct.ToString();
                                Param.Parameters = "int V=" + FeeDeduction.ToString() + ", IntPtr AI";
                                Param.Message = ShowMessage;
                                string InterfaceName = "UploadErrorMessageByOctopus";
                                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                {
                                    InterfaceName = "UploadErrorMessageByOctopus";
                                }
                                parameters = new Dictionary<object, object>();
                                parameters.Add("JsonData", JsonConvert.SerializeObject(Param));
                                // The error-upload reply is discarded, so the UI result does not
                                // depend on whether the upload succeeded.
                                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                StaffInfo.CurrentUser.objArray = new object[] { ShowMessage, ResultDoDeduct.ToString() };
                                //通知收費系統
                                if (TempIsDoTxnAmt)
                                {
                                    octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);//PM新增需求：1.1.5會計對賬需求-不使用八達通交易量功能交易_先找出先前被扣除的叁万八搵佢加返上.
                                }
                                
                            }
                            // Reached after every deduct-failure branch, including the end of the
                            // re-poll loop.
                            Marshal.FreeHGlobal(DeductPollData);
                        }
                    }
                    else
                    {
                        // Reached when GetOctopusSequenceNo does not return Success or returns an
                        // empty number. The card has been polled but not charged, and no DoTxnAmt
                        // call is made.
                        Message = "System error. retry later please.系統異常，請稍後重試。";
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = new object[] { Message, "0" };
                    }                    

                }
                else
                {
                    // A poll failure uploads the error with a text summary of the poll arguments
                    // in Param.Parameters. The poll return code goes to the UI.
                    string ShowMessage = Message;
                    Param.ErrorFunction = "DoPoll";
                    Param.ErrorCode = ResultIdDoPoll.ToString();
                    Param.Parameters = "Byte SubCom=1, Byte TimeOut=30, IntPtr PollData";
                    Param.Message = ShowMessage;
                    string InterfaceName = "UploadErrorMessageByOctopus";
                    if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                    {
                        InterfaceName = "UploadErrorMessageByOctopus";
                    }

                    parameters = new Dictionary<object, object>();
                    parameters.Add("JsonData", JsonConvert.SerializeObject(Param));
                    HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = new object[] { ShowMessage, ResultIdDoPoll.ToString() };
                    
                    //通知收費系統
                    if (TempIsDoTxnAmt)
                    {
                        octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);//PM新增需求：1.1.5會計對賬需求-不使用八達通交易量功能交易_先找出先前被扣除的叁万八搵佢加返上.
                    }
                    
                }
            }
            catch (Exception ex)
            {                
                // Content holds whichever alert text was assigned last, so the mail names the
                // stage reached. The exception text takes the place of the server reply in
                // SecondContent.
                Content = Content + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                Content = Content + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                string SecondContent = "OctopusParam：" + PublishFunction.SerializeForMail(Param) + "<br/>";
                SecondContent = SecondContent + "Exception：" + ex.ToString() + "<br/>";
                Param.EmaiList = "N/A";
                Param.Title = Title;
                Param.CallHi = "系統管理員：";
                Param.Content = Content + "<br>";
                Param.Content = Param.Content + SecondContent;
                string Result = "";
                string InterfaceName = "SendMail";
                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                {
                    InterfaceName = "SendMailVJ";
                }
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(Param));
                // The mail reply is ignored here too, and the UI always gets "繳費失敗。" with code
                // "0".
                Result = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
                Message = "繳費失敗。";
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, "0" };
                // This DoTxnAmt call is not guarded by TempIsDoTxnAmt, and it runs on every
                // exception, including one raised after a successful charge.
                octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
            }
        }
    }
}
