/*
 * Runs a top-up request from the web page. A '#'-separated code is split into fields and passed to
 * TaskAddValue, which asks the reader to take the amount through octopusFunction.DoTxnAmt. If that
 * returns zero, StartAddValue checks the reader with DoTimeVer and hands over to AddValueEnd.
 * Failures reach the page by setting Model.StaffInfo.CurrentUser.WBJSFunctionName to
 * "ShowFailResult" and objArray to a message and code, and some also post an error record or mail
 * to the interface URL. All methods share the instance fields Message and parameters, and write to
 * the current user.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SoldaTro {
    public partial class TelriRixJSEvent {
        
        /// <summary>
        /// Expects at least four '#' fields: invoice list, amount, user id, token. For example
        /// "1001,1002#12.5#42#tok" gives list "1001,1002", amount 12.5, id 42 and token "tok".
        /// Fewer fields, or a non-numeric amount or id, throws here, before TaskAddValue's try
        /// block.
        /// </summary>
        public void OctopusAddValue(string AddValueCode) {
            string InvoiceIdList = AddValueCode.Split('#')[0];
            decimal AddValueAmount = Convert.ToDecimal(AddValueCode.Split('#')[1]);
            long UserId = Convert.ToInt64(AddValueCode.Split('#')[2]);
            string UserToken = AddValueCode.Split('#')[3];
            // The returned task is not awaited, so this method returns at the first await inside
            // TaskAddValue that does not complete at once.
            TaskAddValue(InvoiceIdList, AddValueAmount, UserId, UserToken);
        }
        
        /// <summary>
        /// Any exception from the reader calls, the upload or StartAddValue is caught below and
        /// turned into an administrator email and a failure shown on the page; nothing is
        /// rethrown to the caller.
        /// </summary>
        public async Task TaskAddValue(string InvoiceIdList, decimal AddValueAmount, long UserId, string UserToken) {
            try {
                // TempIsDoTxnAmt and CanPay are set to true and never changed, so the CanPay
                // branch and every DoTxnAmt call guarded by TempIsDoTxnAmt always run. The coupon
                // values reach StartAddValue as an empty string and zero.
                bool TempIsDoTxnAmt = true;
                // Clears any receipt number left over from an earlier attempt before this one
                // starts.
                Model.StaffInfo.CurrentUser.txtOctopusReceiptNo = "";
                bool CanPay = true;
                string CouponCode = "";
                decimal CouponPrice = 0;
                if (CanPay) {
                    if (AddValueAmount > 0) {
                        // Only the first id of the comma-separated list is stored on the user. The
                        // whole list still goes into the model and to StartAddValue.
                        Model.StaffInfo.CurrentUser.txtInvoiceId = InvoiceIdList.Split(',')[0];
                        TimeVerPollData TimeVerPollData = new TimeVerPollData();
                        // This DoTimeVer result is not checked here. StartAddValue calls DoTimeVer
                        // again and acts on that second result.
                        int DoTimeVerResult = octopusFunction.DoTimeVer(ref TimeVerPollData, out Message);
                        // This model is sent only in the failure branch below.
                        Model.OctopusParam model = new Model.OctopusParam();
                        model.MasterSecret = Settings.MasterSecretEnCode;
                        model.UserId = UserId;
                        model.UserToken = UserToken;
                        model.Version = "1.0.0";
                        model.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
                        model.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                        model.Location = PublishFunction.GetMacAddr_Local();
                        model.Language = 1;
                        model.ClientType = 5;
                        model.InvoiceIdList = InvoiceIdList;
                        // The decimal amount is multiplied by ten and converted to int;
                        // Convert.ToInt32 rounds halves to even. Amount 12.5 gives 125, amount
                        // 12.55 gives 125.5, which becomes 126, and amount 12.45 gives 124.5,
                        // which becomes 124.
                        int FeeDeduction = Convert.ToInt32(AddValueAmount * 10);
                        int ResultDoTxnAmt = 0;
                        if (TempIsDoTxnAmt) {
                            // A return of zero means success. Any other value is uploaded as the
                            // error code.
                            ResultDoTxnAmt = octopusFunction.DoTxnAmt(FeeDeduction, -30000, 0, 0, out Message);
                        }
                        if (ResultDoTxnAmt == 0) {
                            // The same FeeDeduction already sent to the reader is passed on, so
                            // later steps use the value in tenths, not AddValueAmount alone.
                            await StartAddValue(InvoiceIdList, AddValueAmount, UserId, UserToken, FeeDeduction, CouponCode, CouponPrice);
                        } else {
                            model.ErrorFunction = "DoTxnAmt";
                            model.ErrorCode = ResultDoTxnAmt.ToString();
                            model.Parameters = "int V=" + FeeDeduction + ", int RV=10000, Byte LED=0, Byte Sound=0";
                            model.Message = "R/W not connected";
                            string InterfaceName = "UploadErrorMessageByOctopus";
                            if (Model.StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || Model.StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6") {
                                InterfaceName = "UploadErrorMessageByOctopus";
                            }
                            parameters = new Dictionary<object, object>();
                            parameters.Add("JsonData", JsonConvert.SerializeObject(model));
                            // The response is ignored, and the call blocks this task for up to 60
                            // seconds.
                            Helper.HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60 * 1000);
                            // The page is shown the message that DoTxnAmt wrote to Message,
                            // together with its result code.
                            object[] objArray = new object[] { Message, ResultDoTxnAmt.ToString() };
                            Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            Model.StaffInfo.CurrentUser.objArray = objArray;
                            if (TempIsDoTxnAmt) {
                                // A second call with amount zero follows a failure. The catch
                                // block does the same. This overwrites Message, but objArray
                                // already holds the earlier string.
                                octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
                            }
                        }
                    } else {
                        // Reached for zero or negative amounts. No reader call or upload is made.
                        Message = "Please enter the correct amount.請輸入正確的金額。";
                        object[] objArray = new object[] { Message, "0" };
                        Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        Model.StaffInfo.CurrentUser.objArray = objArray;
                    }
                }
            } catch (Exception ex) {
                // The model is rebuilt here because the one in the try block is out of scope. It
                // carries no InvoiceIdList.
                Model.OctopusParam model = new Model.OctopusParam();
                model.MasterSecret = Settings.MasterSecretEnCode;
                model.UserId = UserId;
                model.UserToken = UserToken;
                model.Version = "1.0.0";
                model.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
                model.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                model.Location = PublishFunction.GetMacAddr_Local();
                model.Language = 1;
                model.ClientType = 5;
                // The title includes the local date and time. Both title and content use the
                // estate name of the current user.
                string Title = "【緊急通知】" + Model.StaffInfo.CurrentUser.AppEstateName + "Admin八達通收費系統增值異常：" + DateTime.Now.ToString();
                string Content = "";
                Content = Model.StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統增值異常，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                Content += "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                Content += "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                string SecondContent = "OctopusParam：" + PublishFunction.SerializeForMail(model) + "<br/>";
                SecondContent += "Exception：" + ex.ToString() + "<br/>";
                model.EmaiList = "N/A";
                model.Title = Title;
                model.CallHi = "系統管理員：";
                model.Content = Content + "<br>";
                model.Content += SecondContent;
                string Result = "";
                string InterfaceName = "SendMail";
                // For these two merchant ids the mail goes through the SendMailVJ interface
                // instead of SendMail.
                if (Model.StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || Model.StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6") {
                    InterfaceName = "SendMailVJ";
                }
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(model));
                Result = Helper.HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60 * 1000);
                Message = "增值失敗。";
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                // The page gets a fixed failure text with code "0", whatever the exception was.
                Model.StaffInfo.CurrentUser.objArray = new object[] { Message, "0" };
                // The zero-amount DoTxnAmt call is made even when the exception came from
                // StartAddValue or a later step.
                octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
            }
        }
        
        /// <summary>
        /// Repeats the reader time check and, when it fails, reports it to the page and by mail. It
        /// then calls AddValueEnd in both cases, passing the poll data and the Message that
        /// DoTimeVer wrote.
        /// </summary>
        public async Task StartAddValue(string InvoiceIdList, decimal AddValueAmount, long UserId, string UserToken, int FeeDeduction, string CouponCode, decimal CouponPrice) {
            Model.OctopusParam model = new Model.OctopusParam();
            model.MasterSecret = Settings.MasterSecretEnCode;
            model.UserId = UserId;
            model.UserToken = UserToken;
            model.Version = "1.0.0";
            model.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
            model.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
            model.Location = PublishFunction.GetMacAddr_Local();
            model.Language = 1;
            model.ClientType = 5;
            model.InvoiceIdList = InvoiceIdList;
            TimeVerPollData TimeVerPollData = new TimeVerPollData();
            int DoTimeVerResult = octopusFunction.DoTimeVer(ref TimeVerPollData, out Message);
            // A non-zero DoTimeVer result counts as a connection failure. The code itself is shown
            // on the page and put in the mail.
            if (DoTimeVerResult != 0) {
                object[] objArray = new object[] { "Connecting now. Please wait a moment.連線中，請稍後。", DoTimeVerResult.ToString() };
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                Model.StaffInfo.CurrentUser.objArray = objArray;
                string Title = "【通知】" + Model.StaffInfo.CurrentUser.AppEstateName + "未能接駁八達通收費器：" + DateTime.Now.ToString();
                string Content = "";
                Content = Model.StaffInfo.CurrentUser.AppEstateName + "Vending Kit connection failure. 未能接駁八達通收費器。<br/>";
                Content += "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                Content += "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                Content += "Error Code：" + DoTimeVerResult.ToString() + "<br/>";
                string SecondContent = "時間：" + DateTime.Now.ToString() + "<br/>";
                model.EmaiList = "N/A";
                model.Title = Title;
                model.CallHi = "系統管理員：";
                model.Content = Content + "<br>";
                model.Content += SecondContent;
                string Result = "";
                // Uses the same two-merchant rule as the catch block in TaskAddValue to pick the
                // mail interface.
                string InterfaceName = "SendMail";
                if (Model.StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || Model.StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6") {
                    InterfaceName = "SendMailVJ";
                }
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(model));
                Result = Helper.HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60 * 1000);
            }
            // The poll data filled in by DoTimeVer and its Message go on to AddValueEnd even after
            // a failed check, so that method gets the outcome through these arguments.
            await AddValueEnd(TimeVerPollData, Message, InvoiceIdList, AddValueAmount, UserId, UserToken, FeeDeduction, CouponCode, CouponPrice);
        }
    }
}
