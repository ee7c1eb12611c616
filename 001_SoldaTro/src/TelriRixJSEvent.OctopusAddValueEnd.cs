/*
 * Runs one Octopus add-value transaction at the point of sale, and also holds a manual-settlement
 * trigger and a wristband-print entry point. AddValueEnd polls the reader, asks the server for a
 * receipt sequence number, writes the value to the card, and then posts the recharge record to the
 * server DES-encoded. If the card call returns 100022 or 100025, it re-polls and retries on the
 * same card for up to 22 seconds. Outcomes are not returned; they are left on
 * StaffInfo.CurrentUser as a script function name (ShowSuccessResult or ShowFailResult) and its
 * argument array, and a success also stores the recharge id and parameters for the receipt print.
 * SubmitOctopusManualSettlement opens the reader port on a background task while a modal box
 * blocks the UI thread, then shows a second box that a timer closes after five minutes.
 * PrintWristband splits a '#'-separated code and hands its fields to TaskPrintWristband.
 */
using CefSharp;
using CefSharp.WinForms;
using EFTECRCOMDLL;
using Helper;
using Model;
using Newtonsoft.Json;
using SerialPortRequest;
using Spire.Pdf;
using Spire.Pdf.General;
using Spire.Pdf.Graphics;
using Spire.Pdf.Widget;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        #region Octopus上数中
        /// <summary>
        /// Octopus上数中
        /// </summary>
        /// <param name="Message"></param>
        /// <returns></returns>
        public async Task AddValueEnd(TimeVerPollData timeVerPollData, string Message, string InvoiceIdList, decimal AddValueAmount, long UserId, string UserToken, int AddValue, string CouponCode, decimal CouponPrice)
        {
            // The -1000 start value is overwritten by the next line, which always runs.
            int ResultIdDoPoll = -1000;
            // Polls the card with timeout argument 30 into the shared PollData buffer. Return
            // values below 100000 count as success everywhere in this method, and a successful
            // value is later recorded as the balance before recharge.
            ResultIdDoPoll = octopusFunction.DoPoll(0, 30, PollData, out Message);
            // Reads the poll result as an ANSI string. The code later splits it on ',' for the
            // card number and customer info.
            string ResultPollData = Marshal.PtrToStringAnsi(PollData);

            // Fixed at true, so every DoTxnAmt call guarded by it runs.
            Boolean TempIsDoTxnAmt = true;

            // One parameter object is built here and reused for every server call below. Fields
            // set in one step, such as error or mail fields, stay set for any later serialisation
            // in the same call.
            OctopusParam octopusParam = new OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretEnCode;
            octopusParam.UserId = UserId;
            octopusParam.UserToken = UserToken;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            // Pipe-separated device tag: the fixed label, the local IP address, then the current
            // version.
            octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
            octopusParam.Location = PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;
            octopusParam.InvoiceIdList = InvoiceIdList;
            octopusParam.OctopusDeviceID = PublishFunction.StrToHex(timeVerPollData.DevID.ToString());
            // Everything from here down to the matching else needs a successful poll. A failed
            // poll is reported to the server and shown as a failure.
            if (ResultIdDoPoll < 100000)
            {
                // DoType 2 marks this request as an add-value, and the same value is stored as
                // OctopusDoType on success.
                octopusParam.DoType = 2;
                string ReturnDataOctopusSequenceNo = "";
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                // Plain JSON is sent (not DES-encoded) to get the receipt number, with a 60-second
                // timeout argument.
                ReturnDataOctopusSequenceNo = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "GetOctopusSequenceNo", 60000);
                BookInfoResult FormResultOctopusSequenceNo = JsonConvert.DeserializeObject<BookInfoResult>(ReturnDataOctopusSequenceNo);
                string ReceiptNumber = "";
                // Only a Success state in the first entry of StateList yields a receipt number.
                // Any other state leaves it empty and leads to the "System error" message further
                // down.
                if (FormResultOctopusSequenceNo.StateList[0].StateCode == State.Success)
                {
                    ReceiptNumber = FormResultOctopusSequenceNo.ResultData.OctopusSequenceNo;
                }

                // Without a receipt number the card is never touched.
                if (!string.IsNullOrEmpty(ReceiptNumber))
                {
                    string LastAddValueDate = "";
                    string LastAddValueType = "";
                    string LastAddValueDeviceID = "";

                    string BlockInfo = "A1A2A3A4A5";
                    string Tmp = BlockInfo;
                    // AI is a 65-byte block passed to DoAddValue. Only bytes 0, 1, 5 and 6 are
                    // set; the rest stay zero.
                    byte[] AI = new byte[65];
                    // Each byte comes from two receipt characters parsed as a decimal number. For
                    // example, characters '4' and '7' at positions 9 and 10 give the text "47" and
                    // the byte 47. The receipt number therefore needs at least 13 characters and
                    // digits in positions 9 to 12, or Substring or Convert.ToByte throws.
                    AI[0] = Convert.ToByte(ReceiptNumber.Substring(9, 1) + ReceiptNumber.Substring(10, 1));
                    AI[1] = Convert.ToByte(ReceiptNumber.Substring(11, 1) + ReceiptNumber.Substring(12, 1));
                    AI[5] = Convert.ToByte(ReceiptNumber.Substring(9, 1) + ReceiptNumber.Substring(10, 1));
                    AI[6] = Convert.ToByte(ReceiptNumber.Substring(11, 1) + ReceiptNumber.Substring(12, 1));

                    // Text form of the same AI bytes. With "47" and "12" it reads "47 12 00 00 00
                    // 47 12".
                    string AIStr = ReceiptNumber.Substring(9, 1) + ReceiptNumber.Substring(10, 1) + " " + ReceiptNumber.Substring(11, 1) + ReceiptNumber.Substring(12, 1);
                    AIStr += " 00 00 00 ";
                    AIStr += ReceiptNumber.Substring(9, 1) + ReceiptNumber.Substring(10, 1) + " " + ReceiptNumber.Substring(11, 1) + ReceiptNumber.Substring(12, 1);
                    // Stored on the user so the success path can put it back into the parameters
                    // for the receipt print. The retry path clears it again if no payment results.
                    StaffInfo.CurrentUser.txtOctopusReceiptNo = ReceiptNumber;

                    // Field 0 of the poll string is the card number, and the part of field 1
                    // before '-' is the card type. For example, "12345678,1-..." gives card
                    // "12345678" and type "1".
                    string OctopusCardNo = ResultPollData.Split(',')[0];
                    string OctopusType = ResultPollData.Split(',')[1].Split('-')[0];
                    IntPtr DeductPollData = Marshal.AllocHGlobal(1024);
                    byte AVType = 0x01;
                    // Writes AddValue to the card using the receipt number and AI block. The
                    // return value is the new balance when it is below 100000, otherwise an error
                    // code, and the card's last add-value details come back as out values.
                    int ResultIdDoAddValue = octopusFunction.DoAddValue(AddValue, AVType, AI, OctopusCardNo, ReceiptNumber, out LastAddValueDate, out LastAddValueType, out LastAddValueDeviceID, out Message);
                    // From here the card has been credited. What follows only records it with the
                    // server and drives the display.
                    if (ResultIdDoAddValue < 100000)
                    {
                        octopusParam.AddTime = DateTime.Now;
                        octopusParam.LastAddValueDate = LastAddValueDate;
                        octopusParam.LastAddValueType = LastAddValueType;
                        octopusParam.LastAddValueDeviceID = LastAddValueDeviceID;
                        // The poll result is taken as the balance before the write and the
                        // DoAddValue result as the balance after it.
                        octopusParam.OctopusBalance = ResultIdDoAddValue;
                        octopusParam.OctopusCardID = OctopusCardNo;
                        octopusParam.OctopusCustomerInfo = ResultPollData.Split(',')[1];
                        octopusParam.OctopusIDm = "N/A";
                        octopusParam.OctopusReceiptNo = ReceiptNumber;
                        octopusParam.AmountBeforeRecharge = ResultIdDoPoll;
                        octopusParam.AmountAfterRecharge = ResultIdDoAddValue;
                        octopusParam.AmountOfRecharge = AddValue;
                        octopusParam.CardId = OctopusCardNo;
                        octopusParam.OctopusType = OctopusType;
                        octopusParam.CouponCode = CouponCode;
                        octopusParam.CouponPrice = CouponPrice;

                        string ReturnData = "";
                        parameters = new Dictionary<object, object>();
                        // The recharge record is DES-encoded with Settings.MasterSecretCode,
                        // unlike the sequence-number and error requests, which send plain JSON.
                        parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(octopusParam), Settings.MasterSecretCode));
                        ReturnData = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "OctopusRecharge", 60000);
                        BookInfoResult FormResult = JsonConvert.DeserializeObject<BookInfoResult>(ReturnData);
                        // A null response or a non-Success first state is treated as the server
                        // not having recorded a recharge that the card already holds.
                        if (FormResult != null && FormResult.StateList[0].StateCode == State.Success)
                        {
                            if (TempIsDoTxnAmt)
                            {
                                // Amounts below 1000 are passed as they are and larger ones are
                                // negated. For example, 500 passes 500 and 1500 passes -1500, each
                                // along with the new balance.
                                octopusFunction.DoTxnAmt((AddValue < 1000 ? AddValue : -AddValue), ResultIdDoAddValue, 0, 0, out Message);
                            }
                            string ShowResult = "Value added success 增值成功 \r\n";
                            // Amounts are shown after dividing by 10 with one decimal place. For
                            // example, an AddValue of 500 shows as "$50.0".
                            ShowResult += "Add value amount $" + (Convert.ToDecimal(AddValue) / 10).ToString("0.0");
                            // Card type "1" shows only the amount added, with no remaining
                            // balance.
                            if (OctopusType != "1")
                            {
                                ShowResult += " Remaining value $" + (Convert.ToDecimal(ResultIdDoAddValue) / 10).ToString("0.0");
                            }
                            ShowResult += " \r\n 增值金額 $" + (Convert.ToDecimal(AddValue) / 10).ToString("0.0");
                            if (OctopusType != "1")
                            {
                                ShowResult += " 餘額 $" + (Convert.ToDecimal(ResultIdDoAddValue) / 10).ToString("0.0");
                            }
                            // Restores the receipt number saved on the user and marks the
                            // parameters for print type 2 before they are stored for the receipt.
                            octopusParam.OctopusReceiptNo = StaffInfo.CurrentUser.txtOctopusReceiptNo;
                            octopusParam.PrintType = 2;
                            StaffInfo.CurrentUser.OctopusRechargeId = FormResult.ResultData.OctopusRechargeId;
                            StaffInfo.CurrentUser.OctopusParameters = octopusParam;
                            StaffInfo.CurrentUser.IsPayment = true;
                            StaffInfo.CurrentUser.OctopusDoType = 2;
                            // Arguments for ShowSuccessResult: the bilingual message and the new
                            // balance as text, for example 1234 as "123.4".
                            object[] objArray = new object[] { ShowResult, (Convert.ToDecimal(ResultIdDoAddValue) / 10).ToString("0.0") };
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                            StaffInfo.CurrentUser.objArray = objArray;
                            if (TempIsDoTxnAmt)
                            {
                                // The same DoTxnAmt(0, -30000, 0, 0) call ends the poll-failure
                                // and non-retry failure paths as well.
                                octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
                            }
                        }
                        else
                        {
                            // The alert mail is built only when the card was credited but the
                            // server did not confirm it. It carries the MAC, the IP address, the
                            // full parameters and the raw server reply so the recharge can be
                            // matched up by hand.
                            string Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統增值異常：" + DateTime.Now.ToString();
                            string Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統增值成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                            Content += "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                            Content += "IP：" + PublishFunction.GetIpAddress() + "<br/>";

                            string SecondContent = "OctopusParam：" + PublishFunction.SerializeForMail(octopusParam) + "<br/>";
                            SecondContent += "ReturnData：" + ReturnData + "<br/>";

                            octopusParam.EmaiList = "N/A";
                            octopusParam.Title = Title;
                            octopusParam.CallHi = "系統管理員：";
                            octopusParam.Content = Content + "<br>";
                            octopusParam.Content += SecondContent;

                            string Result = "";
                            string InterfaceName = "SendMail";
                            // These two merchant ids send through the SendMailVJ interface; all
                            // others use SendMail. The mail call's result is not checked.
                            if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                            {
                                InterfaceName = "SendMailVJ";
                            }
                            parameters = new Dictionary<object, object>();
                            parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                            Result = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);


                            // The user sees a failure with amount "0" even though the card write
                            // returned success.
                            Message = "增值失敗。";
                            object[] objArray = new object[] { Message, "0" };
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = objArray;
                        }
                    }
                    else
                    {
                        #region 增值请重试
                        // Only these two return codes enter the retry loop. Every other DoAddValue
                        // error is uploaded to the server and shown straight away in the else
                        // branch.
                        if (ResultIdDoAddValue == 100022 || ResultIdDoAddValue == 100025)
                        {
                            object[] objArray = new object[] { Message, ResultIdDoAddValue.ToString() };
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = objArray;
                            // StartTime and EndTime measure the 22-second retry window. StartTime
                            // moves forward whenever a retry hits 100022 or 100025 again, which
                            // restarts the window.
                            System.DateTime StartTime = DateTime.Now;
                            System.DateTime EndTime = DateTime.Now;
                            // At most 100 rounds, and each round ends in a break or in one more
                            // poll. The 22-second check is what normally ends the loop.
                            for (int i = 0; i < 100; i++)
                            {
                                System.TimeSpan ts = EndTime - StartTime;
                                // Elapsed time is EndTime from the end of the previous round minus
                                // StartTime, so the first round always passes with zero elapsed.
                                if (ts.TotalSeconds < 22)
                                {
                                    // Re-polls so the retry only writes when a card is present
                                    // again.
                                    ResultIdDoPoll = octopusFunction.DoPoll(0, 30, PollData, out Message);
                                    ResultPollData = Marshal.PtrToStringAnsi(PollData);
                                    if (ResultIdDoPoll < 100000)
                                    {
                                        // The retry writes only to the same card number that was
                                        // first polled, reusing the same receipt number and AI
                                        // block.
                                        if (OctopusCardNo == ResultPollData.Split(',')[0])
                                        {
                                            // Same DoAddValue call and arguments as the first
                                            // attempt.
                                            ResultIdDoAddValue = octopusFunction.DoAddValue(AddValue, AVType, AI, OctopusCardNo, ReceiptNumber, out LastAddValueDate, out LastAddValueType, out LastAddValueDeviceID, out Message);
                                            if (ResultIdDoAddValue < 100000)
                                            {
                                                // Pushes EndTime an hour ahead, beyond the 22-second
                                                // limit. Both branches below also break, so the loop
                                                // ends either way.
                                                EndTime = DateTime.Now.AddHours(1);

                                                octopusParam.AddTime = DateTime.Now;
                                                octopusParam.LastAddValueDate = LastAddValueDate;
                                                octopusParam.LastAddValueType = LastAddValueType;
                                                octopusParam.LastAddValueDeviceID = LastAddValueDeviceID;
                                                octopusParam.OctopusBalance = ResultIdDoAddValue;
                                                octopusParam.OctopusCardID = ResultPollData.Split(',')[0];
                                                octopusParam.OctopusCustomerInfo = ResultPollData.Split(',')[1];
                                                octopusParam.OctopusIDm = "N/A";
                                                octopusParam.OctopusReceiptNo = ReceiptNumber;
                                                octopusParam.AmountBeforeRecharge = ResultIdDoPoll;
                                                octopusParam.AmountAfterRecharge = ResultIdDoAddValue;
                                                octopusParam.AmountOfRecharge = AddValue;
                                                octopusParam.CardId = OctopusCardNo;
                                                octopusParam.OctopusType = OctopusType;
                                                octopusParam.CouponCode = CouponCode;
                                                octopusParam.CouponPrice = CouponPrice;

                                                string ReturnData = "";
                                                parameters = new Dictionary<object, object>();
                                                parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(octopusParam), Settings.MasterSecretCode));
                                                ReturnData = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "OctopusRecharge", 60000);
                                                BookInfoResult FormResult = JsonConvert.DeserializeObject<BookInfoResult>(ReturnData);
                                                // From here the steps match the first attempt's
                                                // success and failure branches, except that each
                                                // ends with a break out of the retry loop.
                                                if (FormResult != null && FormResult.StateList[0].StateCode == State.Success)
                                                {
                                                    if (TempIsDoTxnAmt)
                                                    {
                                                        octopusFunction.DoTxnAmt((AddValue < 1000 ? AddValue : -AddValue), ResultIdDoAddValue, 0, 0, out Message);
                                                    }
                                                    string ShowResult = "Value added success 增值成功 \r\n";
                                                    ShowResult += "Add value amount $" + (Convert.ToDecimal(AddValue) / 10).ToString("0.0");
                                                    if (OctopusType != "1")
                                                    {
                                                        ShowResult += " Remaining value $" + (Convert.ToDecimal(ResultIdDoAddValue) / 10).ToString("0.0");
                                                    }
                                                    ShowResult += " \r\n 增值金額 $" + (Convert.ToDecimal(AddValue) / 10).ToString("0.0");
                                                    if (OctopusType != "1")
                                                    {
                                                        ShowResult += " 餘額 $" + (Convert.ToDecimal(ResultIdDoAddValue) / 10).ToString("0.0");
                                                    }
                                                    octopusParam.OctopusReceiptNo = StaffInfo.CurrentUser.txtOctopusReceiptNo;
                                                    octopusParam.PrintType = 2;
                                                    StaffInfo.CurrentUser.OctopusRechargeId = FormResult.ResultData.OctopusRechargeId;
                                                    StaffInfo.CurrentUser.OctopusParameters = octopusParam;
                                                    StaffInfo.CurrentUser.IsPayment = true;
                                                    StaffInfo.CurrentUser.OctopusDoType = 2;

                                                    object[] objArrayTemp = new object[] { ShowResult, (Convert.ToDecimal(ResultIdDoAddValue) / 10).ToString("0.0") };
                                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                                                    StaffInfo.CurrentUser.objArray = objArrayTemp;
                                                    if (TempIsDoTxnAmt)
                                                    {
                                                        octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
                                                    }
                                                    // Leaves the loop with IsPayment set, so the
                                                    // clean-up after the loop skips clearing the receipt
                                                    // number and resetting the reader.
                                                    break;
                                                }
                                                else
                                                {
                                                    // The card was credited in the retry but the server
                                                    // did not confirm it. Same alert mail as in the
                                                    // first attempt.
                                                    string Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統增值異常：" + DateTime.Now.ToString();
                                                    string Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統增值成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                                                    Content = Content ?? "";
                                                    Content += "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                                    Content += "IP：" + PublishFunction.GetIpAddress() + "<br/>";

                                                    string SecondContent = "OctopusParam：" + PublishFunction.SerializeForMail(octopusParam) + "<br/>";
                                                    SecondContent += "ReturnData：" + ReturnData + "<br/>";

                                                    octopusParam.EmaiList = "N/A";
                                                    octopusParam.Title = Title;
                                                    octopusParam.CallHi = "系統管理員：";
                                                    octopusParam.Content = Content + "<br>";
                                                    octopusParam.Content += SecondContent;

                                                    string Result = "";
                                                    string InterfaceName = "SendMail";
                                                    if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                                    {
                                                        InterfaceName = "SendMailVJ";
                                                    }
                                                    parameters = new Dictionary<object, object>();
                                                    parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                                                    Result = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);


                                                    Message = "增值失敗。";
                                                    objArray = new object[] { Message, "0" };
                                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                                    StaffInfo.CurrentUser.objArray = objArray;
                                                    // IsPayment is not set here, so the clean-up after
                                                    // the loop clears the receipt number and resets the
                                                    // reader.
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // A repeat of either retry code restarts the
                                                // 22-second window and shows that code. Any other
                                                // error tells the page to wait for a card and keeps
                                                // looping.
                                                if (ResultIdDoAddValue == 100022 || ResultIdDoAddValue == 100025)
                                                {
                                                    // Restarts the 22-second window from now.
                                                    StartTime = DateTime.Now;
                                                    objArray = new object[] { Message, ResultIdDoAddValue.ToString() };
                                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                                    StaffInfo.CurrentUser.objArray = objArray;
                                                }
                                                else
                                                {
                                                    // "WaitingCard" takes the place of the amount
                                                    // argument for ShowFailResult while the loop keeps
                                                    // polling.
                                                    objArray = new object[] { Message, "WaitingCard" };
                                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                                    StaffInfo.CurrentUser.objArray = objArray;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A different card was presented. The mismatch is
                                            // logged with the expected card and receipt number,
                                            // and the user is asked to present the original card.
                                            string LogMessage = "<return code,CardId, receipt number, deduct value><" + ResultIdDoAddValue + "," + OctopusCardNo + "," + ReceiptNumber + ",100022 loop. Retry please (Octopus no. " + OctopusCardNo + ").請重試(八達通號碼 " + OctopusCardNo + ")>";
                                            // When ProhibitWritingToLogOctopus is true the general
                                            // log is used; otherwise the Octopus-specific log gets
                                            // the entry with a timestamp.
                                            if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                                            {
                                                Log.Instance.SaveLog(LogMessage);
                                            }
                                            else
                                            {
                                                Log.Instance.OctopusSaveLog(LogMessage, DateTime.Now);
                                            }
                                            objArray = new object[] { "Retry please (Octopus no. " + OctopusCardNo + ").請重試(八達通號碼 " + OctopusCardNo + ")", "WaitingCard" };
                                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                            StaffInfo.CurrentUser.objArray = objArray;
                                        }
                                    }
                                    else
                                    {
                                        // The poll found no readable card, so the user is told to
                                        // wait and the loop polls again.
                                        objArray = new object[] { Message, "WaitingCard" };
                                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                        StaffInfo.CurrentUser.objArray = objArray;
                                    }
                                }
                                else
                                {
                                    // Reached once 22 seconds have passed since the last window
                                    // start. The timeout is logged and shown as a failure with
                                    // amount "0".
                                    string LogMessage = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                                    LogMessage += "<Function call><Deduct>\r\n";
                                    LogMessage += "<return code,CardId, receipt number, deduct value><" + ResultIdDoAddValue + "," + OctopusCardNo + "," + ReceiptNumber + ",100022 loop. System cancellation after more than 22 seconds>";
                                    if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                                    {
                                        Log.Instance.SaveLog(LogMessage);
                                    }
                                    else
                                    {
                                        Log.Instance.OctopusSaveLog(LogMessage, DateTime.Now);
                                    }
                                    objArray = new object[] { Message, "0" };
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray;

                                    break;
                                }
                                // Stamps the end of this round for the next elapsed-time check.
                                EndTime = DateTime.Now;
                            }
                            // A success in the loop (IsPayment) keeps its receipt number for the
                            // receipt print and has already reset the reader.
                            if (!StaffInfo.CurrentUser.IsPayment) StaffInfo.CurrentUser.txtOctopusReceiptNo = "";
                            if (TempIsDoTxnAmt && !StaffInfo.CurrentUser.IsPayment)
                            {
                                octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
                            }
                        }
                        #endregion
                        else
                        {
                            // Non-retryable DoAddValue error: the function name, code, amount and
                            // message are uploaded with the parameters, and then the code is
                            // shown.
                            string ShowMessage = Message;
                            octopusParam.ErrorFunction = "DoAddValue";
                            octopusParam.ErrorCode = ResultIdDoAddValue.ToString();
                            octopusParam.Parameters = "int V=" + AddValue + ", IntPtr AI";
                            octopusParam.Message = ShowMessage;

                            // Both branches pick the same interface name, so the merchant id has
                            // no effect here.
                            string InterfaceName = "UploadErrorMessageByOctopus";
                            if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                            {
                                InterfaceName = "UploadErrorMessageByOctopus";
                            }
                            parameters = new Dictionary<object, object>();
                            parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                            HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);

                            // ShowFailResult gets the reader's message and the numeric error code
                            // as text.
                            object[] objArray1 = new object[] { ShowMessage, ResultIdDoAddValue.ToString() };
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = objArray1;
                            // The reader reset is done here as on the other failure paths.
                            if (TempIsDoTxnAmt)
                            {
                                octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
                            }
                        }
                        // The 1024-byte buffer allocated before DoAddValue is released here, after
                        // either DoAddValue failure branch.
                        Marshal.FreeHGlobal(DeductPollData);
                    }
                }
                else
                {
                    // Shown when the server returned no receipt number; the card has not been
                    // touched.
                    Message = "System error. retry later please.系統異常，請稍後重試。";
                    object[] objArray = new object[] { Message, "0" };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = objArray;
                }
            }
            else
            {
                // Poll failure: the error is uploaded with the DoPoll call details, the code is
                // shown, and the reader is reset.
                string ShowMessage = Message;
                octopusParam.ErrorFunction = "DoPoll";
                octopusParam.ErrorCode = ResultIdDoPoll.ToString();
                // Text describing the poll call for the error record. It states SubCom=1, while
                // the poll call itself passes 0 as its first argument.
                octopusParam.Parameters = "Byte SubCom=1, Byte TimeOut=30, IntPtr PollData";
                octopusParam.Message = ShowMessage;

                string InterfaceName = "UploadErrorMessageByOctopus";
                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                {
                    InterfaceName = "UploadErrorMessageByOctopus";
                }
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);

                // The poll's error code is passed as the second ShowFailResult argument.
                object[] objArray = new object[] { ShowMessage, ResultIdDoPoll.ToString() };
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = objArray;
                if (TempIsDoTxnAmt)
                {
                    octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
                }
            }
        }
        #endregion

        #region SubmitOctopusManualSettlement
        /// <summary>
        /// Requests a manual settlement. Without EnableOctopusV3 it only sets the flag; with it, it
        /// first checks that the reader port opens.
        /// </summary>
        public void SubmitOctopusManualSettlement()
        {
            // The non-V3 path sets the flag without checking the reader.
            if (!StaffInfo.CurrentUser.EnableOctopusV3)
            {
                StaffInfo.CurrentUser.OctopusManualSettlement = true;
            }
            else
            {
                Timer timer;
                // The port setting is cast to a byte and turned into a name such as "COM3".
                byte cPort = (byte)StaffInfo.CurrentUser.OctopusChargesReaderPort;
                int ResultDoInitComm1 = -1;

                // InitComm runs off the UI thread because the message box below blocks the UI
                // thread until it is closed.
                Task.Run(async () =>
                {
                    // The delay lets the modal box open before the task looks for it by its title.
                    await Task.Delay(500);
                    try
                    {
                        // ResultDoInitComm1 stays -1 if InitComm throws, so an exception reaches
                        // the "check the device" message below.
                        ResultDoInitComm1 = OctopusReaderInvoke.ORInstance.InitComm("COM" + cPort.ToString());
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.SaveLog(ex);
                    }
                    // Closes the detection box by its title once InitComm has finished, which
                    // unblocks the UI thread.
                    IntPtr ptr = FindWindow(null, OCTOPUS_BOXTITLE);
                    if (ptr != IntPtr.Zero)
                    {
                        PostMessage(ptr, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    }
                });
                // Blocks until the background task closes it. The task has finished assigning
                // ResultDoInitComm1 before it posts WM_CLOSE, so the check below sees its result.
                MyMsgBox.ShowMessageBox("八達通檢測中...", OCTOPUS_BOXTITLE);
                // Any result other than 0 aborts without setting the settlement flag.
                if (ResultDoInitComm1 != 0)
                {
                    MessageBox.Show("請檢查八達通設備是否已經連接電源以及是否連接在正確的端口上，本系統支持最大端口10");
                    return;
                }
                // The flag is set only after the port has opened.
                StaffInfo.CurrentUser.OctopusManualSettlement = true;

                timer = new System.Windows.Forms.Timer();
                // 1000 × 60 × 5 = 300000 ms, matching the five minutes named in the message.
                timer.Interval = 1000 * 60 * 5; //设置计时时间
                // The Windows Forms timer ticks on the UI thread while the box below runs its
                // message loop. It closes the box by title and stops itself, so the tick fires at
                // most once.
                timer.Tick += new System.EventHandler((s, a) =>
                {
                    IntPtr ptr1 = FindWindow(null, OCTOPUS_BOXTITLE);
                    if (ptr1 != IntPtr.Zero)
                    {
                        PostMessage(ptr1, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    }
                    timer.Stop();
                }); //到达时间的时候执行事件
                timer.Start(); //启动计时器
                // Blocks until closed, either by the timer or by other means; stopping the timer
                // afterwards keeps a late tick from closing a later box with the same title.
                MyMsgBox.ShowMessageBoxWithTimer("八達通上數中,請勿關閉POS,此過程預計最多持續5分鐘", OCTOPUS_BOXTITLE);
                // The timer was created just above on this path, so the check always passes.
                if (timer != null)
                {
                    timer.Stop();
                }
            }
        }
        #endregion

        #region PrintWristband

        /// <summary>
        /// PrintCode must have at least four '#'-separated fields. Fewer fields throw
        /// IndexOutOfRangeException, and non-numeric second or third fields make Convert.ToInt64
        /// throw.
        /// </summary>
        public void PrintWristband(string PrintCode)
        {
            #region PrintCode: printType#receiptDetail#qty#nowDate
            // For example, "A#15#2#d" gives printType "A", receiptDetail 15, qty 2 and nowDate
            // "d".
            string printType = PrintCode.Split('#')[0];
            long receiptDetail = Convert.ToInt64(PrintCode.Split('#')[1]);
            long qty = Convert.ToInt64(PrintCode.Split('#')[2]);
            string nowDate = PrintCode.Split('#')[3];
            // The arguments are passed in a different order from the code string, with printType
            // last.
            TaskPrintWristband(receiptDetail, qty, nowDate, printType);
            #endregion
        }
        #endregion


    }
}
