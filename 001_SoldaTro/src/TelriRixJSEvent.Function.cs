/*
 * Charges a card reader for a set of invoices and records each attempt. The single method opens
 * the reader's serial port once per session. It then asks a remote interface for a receipt
 * sequence number, retrying up to three times. It refuses to charge while CheckTime reports the
 * upload window, and otherwise deducts the amount on the reader. The outcome is not returned: it
 * is left in StaffInfo.CurrentUser as a front-end function name plus an argument array, and the
 * finally block always passes the request and the reader response to RequestMerchant.
 */
using Helper;
using Model;
using Newtonsoft.Json;
using SerialPortRequest;
using Spire.Pdf;
using Spire.Pdf.Annotations.Appearance;
using Spire.Pdf.Print;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        /// <summary>
        /// Callers read WBJSFunctionName and objArray after the task completes. The names this
        /// method can set there are ShowSuccessResult, ShowFailResult and ShowSalesFail.
        /// </summary>
        public async Task KioskHasPaySuccessInvoiceByOctopus(
            string InvoiceIdList,
            decimal ChargeAmount,
            long UserId,
            string UserToken)
        {
            // Data serves as both the request body for the sequence number and the record logged
            // in finally, so its fields are filled before any early return.
            OctopusParam Data = new OctopusParam();
            Dictionary<string, object> Parameters = new Dictionary<string, object>();

            try
            {
                // Parameters is only serialised into RequestParameters for the log; TransID is
                // added to it after a successful deduction.
                Parameters.Add("InvoiceIdList", InvoiceIdList);
                Parameters.Add("ChargeAmount", ChargeAmount);

                Data.MasterSecret = Settings.MasterSecretCode;
                Data.UserId = UserId;
                Data.UserToken = UserToken;
                Data.Version = "1.0.0";
                Data.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                Data.DeviceInfo = "TelriRix Admin";
                Data.Location = PublishFunction.GetMacAddr_Local();
                Data.Language = 1;
                Data.ClientType = 5;
                
                //如沒有初始化交易串口就先進行串口初始操作
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    // The port name is built from the configured number, so port 3 gives "COM3".
                    // Any nonzero result counts as failure and leaves IsInitComm false, so the
                    // next call tries to initialise again.
                    int InitCommResult = OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                    if (InitCommResult != 0)
                    {
                        Data.ResponseData = "八達通機連接異常，請檢查連接線和COM口";
                        object[] parameter = new[] { "八達通機連接異常，請檢查連接線和COM口", Convert.ToInt32(Model.State.Code._1000).ToString() };
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = parameter;
                        Data.RequestParameters = JsonConvert.SerializeObject(Parameters);
                        return;
                    }
                    else
                    {
                        // The flag is set only on success, so later charges by the same user skip
                        // initialisation.
                        StaffInfo.CurrentUser.IsInitComm = true;
                    }
                }

                // The reader is given an integer count of tenths, so 12.5 becomes 125.
                // Convert.ToInt32 rounds to the nearest integer, so 12.34 becomes 123.4 and then
                // 123.
                int DeductAmount = Convert.ToInt32(ChargeAmount * 10m);
                Data.DoType = 1;

                //調用八達通交易前都要進行創建八達通收據編號
                string ActionResult = "";
                // The shared field is replaced here, and the same dictionary is sent by the first
                // call and all three retries.
                this.parameters = new Dictionary<object, object>();
                this.parameters.Add("JsonData", JsonConvert.SerializeObject(Data));
                ActionResult = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "GetOctopusSequenceNo", 60000);

                //如果第一遍调用不成功，进行3次重试
                if (string.IsNullOrWhiteSpace(ActionResult))
                {
                    // A blank response counts as failure. Each retry shows a 3000 ms notice,
                    // sleeps 3000 ms, logs which retry it is and calls again, so there are at most
                    // four calls with the same 60000 timeout argument.
                    await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 3000);
                    System.Threading.Thread.Sleep(3000);
                    Log.Instance.SaveLog("KioskHasPaySuccessInvoiceByOctopus 重試第一次");
                    ActionResult = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "GetOctopusSequenceNo", 60000);
                }

                if (string.IsNullOrWhiteSpace(ActionResult))
                {
                    await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 3000);System.Threading.Thread.Sleep(3000);
                    Log.Instance.SaveLog("KioskHasPaySuccessInvoiceByOctopus 重試第二次");
                    ActionResult = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "GetOctopusSequenceNo", 60000);
                }

                if (string.IsNullOrWhiteSpace(ActionResult))
                {
                    await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 3000);System.Threading.Thread.Sleep(3000);
                    Log.Instance.SaveLog("KioskHasPaySuccessInvoiceByOctopus 重試第三次");
                    ActionResult = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "GetOctopusSequenceNo", 60000);
                }

                if (!string.IsNullOrWhiteSpace(ActionResult))
                {
                    //上数事件前后，禁止交易，弹框提示客人
                    string TimeMsg = "";
                    // CheckTime fills TimeMsg with the text shown to the customer. When it returns
                    // true, nothing is deducted and the early return still reaches finally.
                    if(CheckTime(ref TimeMsg))
                    {
                        object[] parameter = new[] { "非常抱歉，當前處於上數中，請閣下耐心等待" + TimeMsg + "（為保證上數文件中的記錄不丟失，在到達上數時間前後90秒內將暫時無法繳費）", Convert.ToInt32(Model.State.Code._1000).ToString() };
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = parameter;
                        Data.RequestParameters = JsonConvert.SerializeObject(Parameters);
                        return;
                    }
                    else
                    {
                        //调用八达通接口获取八达通收据编号
                        BookInfoResult BookInfoJson = JsonConvert.DeserializeObject<BookInfoResult>(ActionResult);
                        string OctopusSequenceNo = "";
                        // Only the first entry of StateList decides whether the server's sequence
                        // number is used.
                        if (BookInfoJson.StateList[0].StateCode == State.Success)
                        {
                            OctopusSequenceNo = BookInfoJson.ResultData.OctopusSequenceNo;
                        }
                        else
                        {
                            // When the interface answers without success, a local number is built
                            // from twelve digits of the current time plus DoType. The result is 13
                            // characters ending in 1.
                            OctopusSequenceNo = DateTime.Now.ToString("yyMMddHHmmss") + Data.DoType.ToString();
                        }

                        //Start Deduct
                        var InvokeResponseData = "";
                        var ORMsg = "";
                        // Deduct returns the transaction id, or blank on failure. The reader's raw
                        // reply and any error text come back through the ref arguments.
                        var ActionData = OctopusReaderInvoke.ORInstance.Deduct(DeductAmount.ToString(), OctopusSequenceNo, ref InvokeResponseData, ref ORMsg);
                        if (!string.IsNullOrWhiteSpace(ActionData))
                        {
                            Parameters.Add("TransID", ActionData);
                            object[] parameter = new[] { "成功", Convert.ToInt32(Model.State.Code._1001).ToString(), ActionData };
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                            StaffInfo.CurrentUser.objArray = parameter;
                        }
                        else
                        {
                            // The reader's own message is shown when it has one; the fixed
                            // connection text is used only when ORMsg is blank.
                            object[] parameter = new[] { !string.IsNullOrWhiteSpace(ORMsg) ? ORMsg : "獲取八達通交易編號失敗，請檢查電腦與八達通機的連接狀態", Convert.ToInt32(Model.State.Code._1000).ToString() };
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = parameter;
                        }
                        // ResponseData is set after both the success and the failure branch, so
                        // the log holds the reader reply either way.
                        Data.ResponseData = InvokeResponseData;
                    }
                }
                else
                {
                    // This branch is reached only after all four calls came back blank. Unlike the
                    // reader failures, it signals ShowSalesFail.
                    object[] parameter = new[] { "獲取八達通收據編號失敗，請檢查網絡環境正常後再試", Convert.ToInt32(Model.State.Code._1000).ToString() };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowSalesFail";
                    StaffInfo.CurrentUser.objArray = parameter;
                }
                Data.RequestParameters = JsonConvert.SerializeObject(Parameters);
            }
            catch (Exception ex)
            {
                Data.RequestParameters = JsonConvert.SerializeObject(Parameters);
                object[] parameter = new[] { "八達通機連接異常，請檢查連接線和COM口", Convert.ToInt32(Model.State.Code._1000).ToString() };
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = parameter;
                // Any exception, including one from deserialising the reply or from the reader, is
                // shown to the customer as a connection fault. Only the exception message goes to
                // the error log, tagged TaskChargeV3.
                Log.Instance.SaveLogAt(LogType.Error, "[TaskChargeV3] " + ex.Message);
            }
            finally
            {
                // DataM combines the logged request and response with the user, estate and
                // location. ResponseData may still be null on paths that never reached the reader.
                Dictionary<object, object> DataM = new Dictionary<object, object>();
                DataM.Add("RequestParameters", Data.RequestParameters);
                DataM.Add("ResponseData", Data.ResponseData);
                DataM.Add("UserId", UserId);
                DataM.Add("UserToken", UserToken);
                DataM.Add("AppEstateId", Data.AppEstateId);
                DataM.Add("AddIpAddress", Data.Location);
                DataM.Add("RequestType", "Deduct");
                // The finally block runs on every exit, including the early returns after the
                // failed port init and during the upload window, which set RequestParameters
                // before they leave.
                this.RequestMerchant("ORRequestData", DataM);
            }
        }
    }
}
