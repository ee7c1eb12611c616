/*
 * Runs payment-card and wristband operations for a script-driven front end: each entry point
 * splits a '#'-separated ChargeCode, fills an OctopusParam, and calls the server through
 * _octopusRequest, the card reader through SerialPortRequest.OctopusReaderInvoke.ORInstance, or
 * both. Most outcomes are not returned but written to StaffInfo.CurrentUser as WBJSFunctionName
 * (ShowFailResult or eval) plus objArray. The reader must be opened with InitComm before
 * PerformAction, and IsInitComm records that it was. Server-started charges put their TransID in
 * ServerTransIDs so PerformStatus can route later queries, and isCancelPayment links
 * CancelPerformV3 to TaskChargeV3.
 */
using SoldaTro.Api;
using Helper;
using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Helper.Constant;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        #region KineticsConnect
        /// <summary>
        /// Prints wristbands for each comma-separated entry of BookIdList. Each non-empty entry
        /// becomes one CreateAccessCredentials HTTP call carrying OctopusParam as JSON under the
        /// JsonData key. Printing happens only when the reply's first state is Success and its
        /// ResultType is 1; any other reply is skipped without a message. One try wraps the whole
        /// loop, so an exception on any entry is logged and the entries after it are abandoned.
        /// Example: "B1,,B2" yields two requests, because the empty middle entry is skipped.
        /// </summary>
        public void TaskPrintWristband(long DoType, long UserId, string UserToken, string BookIdList)
        {
            try
            {
                // A single OctopusParam is built once and reused for every entry. Only BookIdList
                // and, for piped entries, the facility and time fields are overwritten per entry,
                // so values set by an earlier piped entry stay set for later plain ones.
                OctopusParam OctopusParam = new OctopusParam();
                OctopusParam.MasterSecret = Settings.MasterSecretEnCode;
                // DeviceInfo joins three parts with '|': the fixed label, the local IP address and
                // Settings.CurrentVersion. This request uses MasterSecretEnCode, while the card
                // requests below use MasterSecretCode.
                OctopusParam.DeviceInfo = "TelriRix Admin" + "|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                OctopusParam.Version = "1.0.0";
                OctopusParam.Language = 1;
                OctopusParam.ClientType = 5;
                OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                OctopusParam.UserId = UserId;
                OctopusParam.UserToken = UserToken;
                OctopusParam.DoType = DoType;
                // Split keeps empty pieces, so a trailing comma or ",," produces empty strings
                // that the IsNullOrEmpty check below discards.
                string[] BookIdArray = BookIdList.Split(',');
                foreach (string BookIdItem in BookIdArray)
                {
                    if (!string.IsNullOrEmpty(BookIdItem))
                    {
                        // Only DoType 2 can carry extra fields, and only for the one merchant id
                        // checked next. Every other combination sends the entry as the whole
                        // BookIdList.
                        if (DoType == 2)
                        {
                            // 日場攀崖BookIdList參數格式為 BookIdList|FacilityId|FacilityTimeslotId|PrintTimeslot|yyyy-MM-dd HH:mm:ss
                            if (StaffInfo.CurrentUser.AppMerchantId == "A78C708CABE7681A")
                            {
                                // Without a '|' the entry is a plain book id, even for this
                                // merchant. With one, all five segments are indexed, so an entry
                                // with fewer than five pieces throws IndexOutOfRangeException and
                                // ends the loop through the outer catch.
                                if(BookIdItem.Contains("|"))
                                {
                                    string[] ParameterArray = BookIdItem.Split('|');
                                    OctopusParam.BookIdList = ParameterArray[0];
                                    OctopusParam.FacilityId = ParameterArray[1];
                                    OctopusParam.FacilityTimeslotId = ParameterArray[2];
                                    OctopusParam.PrintTimeslot = ParameterArray[3];
                                    // Convert.ToDateTime parses with the current culture. Only the
                                    // date part is kept, and the same yyyy-MM-dd value fills both
                                    // StartTime and EndTime, so the request covers one calendar
                                    // day.
                                    DateTime TimeslotDate = Convert.ToDateTime(ParameterArray[4]);
                                    OctopusParam.StartTime = TimeslotDate.ToString("yyyy-MM-dd");
                                    OctopusParam.EndTime = TimeslotDate.ToString("yyyy-MM-dd");
                                }
                                else
                                {
                                    OctopusParam.BookIdList = BookIdItem;
                                }
                            }
                            else
                            {
                                OctopusParam.BookIdList = BookIdItem;
                            }
                        }
                        else
                        {
                            OctopusParam.BookIdList = BookIdItem;
                        }

                        string ReponseResult = "";
                        // parameters is a field of the class, not a local, so each entry replaces
                        // whatever dictionary was last stored there on this instance.
                        parameters = new Dictionary<object, object>();
                        parameters.Add("JsonData", JsonConvert.SerializeObject(OctopusParam));
                        // Sends to the current user's InterfaceUrl with its InterfaceStartHeader,
                        // names the CreateAccessCredentials action and passes 60000 as the timeout
                        // argument. The reply is parsed straight into AccessCredentialsResult with
                        // no empty check, so an empty or malformed reply ends in an exception that
                        // the catch below logs.
                        ReponseResult = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "CreateAccessCredentials", 60000);
                        AccessCredentialsResult AccessCredentialsResult = JsonConvert.DeserializeObject<AccessCredentialsResult>(ReponseResult);
                        // Only the first StateList entry is inspected, and ResultType must be
                        // exactly 1 for anything to print.
                        if (AccessCredentialsResult.StateList[0].StateCode == State.Success && AccessCredentialsResult.ResultData.ResultType == 1)
                        {
                            #region 新打印机模版
                            string OtherParam = "";
                            // OtherParam becomes "Lift(Locker)" only when both names are
                            // non-blank. For example, lift "L3" and locker "A12" give "L3(A12)",
                            // while a blank locker name leaves OtherParam empty.
                            if (!string.IsNullOrWhiteSpace(AccessCredentialsResult.ResultData.LockerGroupLiftName) && !string.IsNullOrWhiteSpace(AccessCredentialsResult.ResultData.LockerGroupLockerName))
                                OtherParam = AccessCredentialsResult.ResultData.LockerGroupLiftName + "(" + AccessCredentialsResult.ResultData.LockerGroupLockerName + ")";

                            // For this one merchant id the four-argument print call is used with
                            // the single AccessCredentialsId. DoType, the QR codes and OtherParam
                            // are not passed on this path.
                            if (StaffInfo.CurrentUser.AppMerchantId == "BA0E9620C0B2FA2B")
                            {
                                TSCLIB_Print.PrintWristbandByAccessCredentials(AccessCredentialsResult.ResultData.HandBeltImage,
                                    AccessCredentialsResult.ResultData.AccessCredentialsId.ToString(), AccessCredentialsResult.ResultData.Title,
                                    AccessCredentialsResult.ResultData.Remarks);
                            }
                            else
                            {
                                // For DoType 2, each QR code pair in the response is printed as
                                // its own wristband, and all of them share
                                // AccessCredentialsIdList. With no pairs, one wristband is printed
                                // with a null QR argument. Example: three pairs give three print
                                // calls for one book entry.
                                if (DoType == 2)
                                {
                                    if (AccessCredentialsResult.ResultData.AccessCredentialsQRCode != null && AccessCredentialsResult.ResultData.AccessCredentialsQRCode.Count > 0)
                                    {
                                        foreach (KeyValuePair<long,string> QRCodeItem in AccessCredentialsResult.ResultData.AccessCredentialsQRCode)
                                        {
                                            TSCLIB_Print.PrintWristbandByAccessCredentialsV3(StaffInfo.CurrentUser.AppEstateId,
                                            AccessCredentialsResult.ResultData.HandBeltImage, AccessCredentialsResult.ResultData.AccessCredentialsIdList, AccessCredentialsResult.ResultData.Title,
                                            AccessCredentialsResult.ResultData.Remarks, QRCodeItem, OtherParam);
                                        }
                                       
                                    }
                                    else
                                    {
                                        TSCLIB_Print.PrintWristbandByAccessCredentialsV3(StaffInfo.CurrentUser.AppEstateId,
                                        AccessCredentialsResult.ResultData.HandBeltImage, AccessCredentialsResult.ResultData.AccessCredentialsIdList, AccessCredentialsResult.ResultData.Title,
                                        AccessCredentialsResult.ResultData.Remarks, null, OtherParam);
                                    }
                                }
                                else
                                {
                                    // Other DoType values print exactly one wristband with the
                                    // single AccessCredentialsId. The ?. operator makes the QR
                                    // argument null when the collection is null. When the
                                    // collection is empty, FirstOrDefault yields the default pair,
                                    // with key 0 and a null value, rather than null.
                                    TSCLIB_Print.PrintWristbandByAccessCredentialsV3(StaffInfo.CurrentUser.AppEstateId,
                                   AccessCredentialsResult.ResultData.HandBeltImage, AccessCredentialsResult.ResultData.AccessCredentialsId.ToString(), AccessCredentialsResult.ResultData.Title,
                                   AccessCredentialsResult.ResultData.Remarks, AccessCredentialsResult.ResultData.AccessCredentialsQRCode?.FirstOrDefault(), OtherParam);
                                }
                            }
                            #endregion
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. Nothing is written to WBJSFunctionName or objArray, so
                // the caller gets no failure message for printing.
                Log.Instance.SaveLog(ex);
            }
        }

        public void PrintWebUrl(string WebUrl)
        {
            try
            {
                // Only stores WebUrl on StaffInfo.CurrentUser; nothing is printed or opened here.
                StaffInfo.CurrentUser.PrintWebUrl = WebUrl;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }

        /// <summary>
        /// 获取八达通V3接口啟用狀態
        /// </summary>
        public string GetEnableOctopusV3()
        {
            // Returns the lowercase strings "true" or "false". bool.ToString would give "True" and
            // "False", so callers comparing against lowercase literals still match.
            return StaffInfo.CurrentUser.EnableOctopusV3 ? "true" : "false";
        }

        /// <summary>
        /// 八达通初始化
        /// </summary>
        public void OctopusInitComm(string ChargeCode)
        {
            // Expects ChargeCode as "UserId#UserToken"; for example, "1001#abc" gives UserId 1001
            // and token "abc". OctopusParam is declared before the try so the finally can report
            // whatever fields were filled, even when parsing throws.
            OctopusParam OctopusParam = new OctopusParam();
            int InitCommResult = 0;
            try
            {
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
                string UserToken = ChargeCode.Split('#')[1];
                OctopusParam.MasterSecret = Settings.MasterSecretCode;
                OctopusParam.UserId = UserId;
                OctopusParam.UserToken = UserToken;
                OctopusParam.Version = "1.0.0";
                OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                OctopusParam.DeviceInfo = "TelriRix Admin";
                OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                OctopusParam.Language = 1;
                OctopusParam.ClientType = 5;
                // The port setting is a number turned into a port name, so a setting of 3 opens
                // "COM3". A result of 0 from InitComm is treated as success here and by every
                // other caller in this file.
                InitCommResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                if (InitCommResult == 0)
                {
                    // Recording IsInitComm lets ChargeAction, AutoSettlePerform and SystemUpgrade
                    // skip reopening the port.
                    StaffInfo.CurrentUser.IsInitComm = true;
                    // The success result is also routed through ShowFailResult. The Success code
                    // in the second element is what sets it apart from the failure branches, and
                    // the third slot of the array is left null.
                    object[] jsobjArray = new object[3];
                    jsobjArray[0] = "八達通機與COM口連接成功";
                    jsobjArray[1] = Convert.ToInt32(State.Code.Success).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = jsobjArray;
                }
                else
                {
                    object[] jsobjArray = new object[2];
                    jsobjArray[0] = "八達通機與COM口連接異常，請檢查COM口配置是否正確";
                    jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = jsobjArray;
                }
            }
            catch (Exception ex)
            {
                object[] jsobjArray = new object[2];
                jsobjArray[0] = "數據異常";
                jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = jsobjArray;
                // Parsing errors, such as a ChargeCode without '#' or with a non-numeric user id,
                // land here. The log entry carries only the exception message.
                Log.Instance.SaveLogAt(LogType.Custom, "[OctopusInitComm] " + ex.Message);
            }
            finally
            {
                // The finally always sends an ORRequestData record through RequestMerchant, even
                // after an exception. It carries the raw port setting and the InitComm code as
                // text, for example "0" for success.
                Dictionary<object, object> Parameters = new Dictionary<object, object>();
                Parameters.Add("RequestParameters", StaffInfo.CurrentUser.OctopusChargesReaderPort);
                Parameters.Add("ResponseData", InitCommResult.ToString());
                Parameters.Add("UserId", OctopusParam.UserId);
                Parameters.Add("UserToken", OctopusParam.UserToken);
                Parameters.Add("AppEstateId", OctopusParam.AppEstateId);
                Parameters.Add("AddIpAddress", OctopusParam.Location);
                Parameters.Add("RequestType", "InitComm");
                RequestMerchant("ORRequestData", Parameters);
            }
        }

        /// <summary>
        /// 八達通初始化COM口
        /// </summary>
        public int OctopusInitComm()
        {
            // Opens the port without user credentials: UserId 0 and an empty token go into the log
            // record. IsInitComm is left unchanged, and the raw InitComm code is returned so the
            // caller decides what 0 or a nonzero value means.
            OctopusParam OctopusParam = new OctopusParam();
            int InitCommResult = 0;
            try
            {
                long UserId = 0;
                string UserToken = "";
                OctopusParam.MasterSecret = Settings.MasterSecretCode;
                OctopusParam.UserId = UserId;
                OctopusParam.UserToken = UserToken;
                OctopusParam.Version = "1.0.0";
                OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                OctopusParam.DeviceInfo = "TelriRix Admin";
                OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                OctopusParam.Language = 1;
                OctopusParam.ClientType = 5;
               InitCommResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLogAt(LogType.Custom, "[OctopusInitComm] " + ex.Message);
            }
            finally
            {
                Dictionary<object, object> Parameters = new Dictionary<object, object>();
                // Unlike the other overload, this record logs the full port name with the "COM"
                // prefix, and a readable success or failure text instead of the numeric code.
                Parameters.Add("RequestParameters", "COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                Parameters.Add("ResponseData", InitCommResult == 0 ? "初始化COM口成功" : "初始化COM口失敗");
                Parameters.Add("UserId", OctopusParam.UserId);
                Parameters.Add("UserToken", OctopusParam.UserToken);
                Parameters.Add("AppEstateId", OctopusParam.AppEstateId);
                Parameters.Add("AddIpAddress", OctopusParam.Location);
                Parameters.Add("RequestType", "InitComm");
                RequestMerchant("ORRequestData", Parameters);
            }

            return InitCommResult;
        }

        /// <summary>
        /// 查询八达通內碼
        /// </summary>
        public void EnquiryOctopusIDm()
        {
            // Only logs the start time and hands off to EnquiryOctopusIDmTask. No ChargeCode is
            // taken, so no user id or token is passed.
            Log.Instance.OctopusSaveLog("發起八達通查詢内碼", DateTime.Now);

            EnquiryOctopusIDmTask();
        }

        /// <summary>
        /// 八達通繳費
        /// </summary>
        public void OctopusChargeV3(string ChargeCode)
        {
            try
            {
                // Both cancellation flags are cleared before the new charge, so a CancelPerformV3
                // call left over from an earlier charge cannot cancel this one. A cancel that
                // arrives after this point, but before TaskChargeV3 checks the flag, does stop it.
                isCancelPayment = false;
                isCancelling = false;

                // ChargeCode layout is "InvoiceId#Amount#UserId#UserToken[#ChargeType]".
                // Convert.ToDecimal and Convert.ToInt64 use the current culture, and a missing
                // segment throws, which the catch below turns into a data error. Example:
                // "INV7#25.5#1001#tok" charges 25.5 for user 1001.
                string InvoiceId = ChargeCode.Split('#')[0];
                decimal ChargeAmount = Convert.ToDecimal(ChargeCode.Split('#')[1]);
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[2]);
                string UserToken = ChargeCode.Split('#')[3];
                Log.Instance.OctopusSaveLog(string.Format("發起八達通繳費交易,InvoiceId={0},DeductAmount={1}", InvoiceId, ChargeAmount), DateTime.Now);

                string ChargeType = "";
                // A fifth segment is read only when the text contains "#CarPark". A fifth segment
                // such as "Parking" therefore leaves ChargeType empty, and TaskChargeV3 falls back
                // to the Kinetics_URL option. Example: "INV7#25.5#1001#tok#CarPark" sets
                // ChargeType to CarPark.
                if (ChargeCode.Split('#').Length > 4)
                {
                    if (ChargeCode.Contains("#CarPark"))
                    {
                        try
                        {
                            ChargeType = ChargeCode.Split('#')[4];
                        }
                        catch
                        {
                            ChargeType = "";
                        }
                    }
                }

                // TaskChargeV3 is started without await, so this method returns at once. Its
                // outcome reaches the caller only through the StaffInfo.CurrentUser fields, once
                // the background work finishes.
                TaskChargeV3(InvoiceId, ChargeAmount, UserId, UserToken, ChargeType);
            }
            catch (Exception ex)
            {
                // This catch only sees errors from parsing and from starting the task, because
                // TaskChargeV3 handles its own exceptions inside Task.Run.
                object[] jsobjArray = new object[2];
                jsobjArray[0] = "數據異常";
                jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = jsobjArray;
            }
        }

        /// <summary>
        /// 八達通繳費
        /// </summary>
        public async Task TaskChargeV3(string InvoiceIdList, decimal ChargeAmount, long UserId, string UserToken, string ChargeType)
        {
            // The whole charge runs on a thread-pool thread. It sends HandheldSameTransaction to
            // the server, records the TransID, drives the reader with ChargeAction on success, and
            // then publishes one of three outcomes: eval with the response model, eval with the
            // raw reply for state 1130, or ShowFailResult.
            await Task.Run(() =>
            {
                try
                {
                    // The check happens only once, before the request, so a
                    // cancel arriving later does not stop a charge that has already started.
                    if (isCancelPayment)
                    {
                        // Clearing both flags here consumes the cancel request, so the next charge
                        // starts clean.
                        isCancelling = false;
                        isCancelPayment = false;
                        object[] jsobjArray = new object[2];
                        jsobjArray[0] = "用戶手動取消交易";
                        jsobjArray[1] = Convert.ToInt32(State.Code.NormalTermination).ToString();
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = jsobjArray;
                        return;
                    }

                    string ApiOption = "";
                    // ChargeType picks which URL setting goes into OctopusInfoData. Parking uses
                    // Life_URL, CarPark uses Swisn_URL, and anything else, including an empty
                    // string, uses Kinetics_URL.
                    if (ChargeType == "Parking") { ApiOption = $"Life_URL={Settings.Life_URL}"; }
                    else if (ChargeType == "CarPark") { ApiOption = $"Swisn_URL={Settings.Swisn_URL}"; }
                    else { ApiOption = $"Kinetics_URL={Settings.Kinetics_URL}"; }

                    Model.OctopusParam OctopusParam = new Model.OctopusParam();
                    OctopusParam.MasterSecret = Settings.MasterSecretCode;
                    OctopusParam.UserId = UserId;
                    OctopusParam.UserToken = UserToken;
                    OctopusParam.OctopusInfoData = ApiOption;
                    // The charge request sends Settings.ApiVersion, while the other server
                    // requests in this file send the fixed "1.0.0".
                    OctopusParam.Version = Settings.ApiVersion;
                    OctopusParam.InvoiceIdList = InvoiceIdList;
                    OctopusParam.DeductAmount = ChargeAmount;
                    OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    // BookingNo is the local time in yyyyMMddHHmmssff form: 16 digits, down to
                    // hundredths of a second. Two requests built within the same hundredth get the
                    // same number.
                    OctopusParam.BookingNo = DateTime.Now.ToString("yyyyMMddHHmmssff");
                    OctopusParam.DeviceInfo = "TelriRix Admin";
                    OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                    OctopusParam.Language = 1;
                    OctopusParam.ClientType = 5;

                    // The string from BaiduTJAPILogHead is passed by ref, so
                    // HandheldSameTransaction may replace it. The returned ApiData is what gets
                    // parsed.
                    string OctopusResponseData = PublishFunction.BaiduTJAPILogHead(UserId, "HandheldSameTransaction");
                    string ApiData = _octopusRequest.HandheldSameTransaction(JsonConvert.SerializeObject(OctopusParam), ref OctopusResponseData);

                    PaymentRequestResult PaymentRequestResult = JsonConvert.DeserializeObject<PaymentRequestResult>(ApiData);
                    // The TransID is recorded before the state is checked, so failed requests are
                    // listed too, and a missing ResultData adds null. PerformStatus uses this list
                    // to send status queries for these transactions to the server instead of
                    // taking the local reader path.
                    ServerTransIDs.Add(PaymentRequestResult.ResultData?.TransID);

                    // Only StateList[0] is consulted. A null reply or an empty StateList throws,
                    // and the catch below reports it.
                    if (PaymentRequestResult.StateList[0].StateCode == State.Success)
                    {
                        Log.Instance.OctopusSaveLog("PaymentRequest-交易ID " + PaymentRequestResult.ResultData.TransactionId + "|交易金额 " + PaymentRequestResult.ResultData.DeductAmount, DateTime.Now);
                        // ChargeAction blocks this background thread while it polls the reader for
                        // up to 60 PerformAction calls. Its boolean becomes the argument of
                        // RegisterCloseWindowListener in the script sent back.
                        bool IsPeformActionSuccess = ChargeAction(PaymentRequestResult.ResultData);

                        if (IsPeformActionSuccess)
                        {
                            //增加设备推送信息
                            Helper.Constant fn = new Helper.Constant();
                            // The push happens only when the reader reports completion. The 1 is a
                            // fixed argument of PushTerminalMessage.
                            fn.PushTerminalMessage(PaymentRequestResult.ResultData.TransID, 1, InvoiceIdList);
                        }

                        string DataResult = ApiData;
                        // The same reply is parsed a second time as HandheldSameTransResult. When
                        // it carries handheldSameData, the TransactionId from the
                        // PaymentRequestResult view is copied in and the object is re-serialized;
                        // otherwise the raw ApiData is sent unchanged.
                        HandheldSameTransResult dr = JsonConvert.DeserializeObject<HandheldSameTransResult>(ApiData);
                        if (dr.StateList[0].StateCode == State.Success && dr.ResultData.handheldSameData != null)
                        {
                            dr.ResultData.TransactionId = PaymentRequestResult.ResultData.TransactionId;
                            DataResult = JsonConvert.SerializeObject(dr);
                        }

                        // The eval payload is script text. For a reply {...} and a completed
                        // reader action, it reads "var model = {...};
                        // RegisterCloseWindowListener(true);". The code element is an int here,
                        // while the ShowFailResult branches store it as a string.
                        StaffInfo.CurrentUser.objArray = new object[2] { $"var model = {DataResult}; RegisterCloseWindowListener({((IsPeformActionSuccess) ? "true" : "false")});", Convert.ToInt32(State.Code.Success) };
                        StaffInfo.CurrentUser.WBJSFunctionName = "eval";
                    }
                    else if (PaymentRequestResult.StateList[0].StateCode == 1130)
                    {
                        // State 1130 gets its own path: the raw reply is handed to eval as the
                        // model with the Error code, and the reader is not touched.
                        StaffInfo.CurrentUser.objArray = new object[2] { $"var model = {ApiData}", Convert.ToInt32(State.Code.Error) };
                        StaffInfo.CurrentUser.WBJSFunctionName = "eval";
                    }
                    else
                    {
                        string Msg = "";
                        // When the server has already assigned a TransactionId, the message asks
                        // for a status query and includes the TransID, for example
                        // "...|TransID=T123". PublishFunction.FormatErrMsg then combines this with
                        // the server's message.
                        if (!string.IsNullOrEmpty(PaymentRequestResult.ResultData.TransactionId))
                        {
                            Msg = "請進行八達通交易狀態查詢|" + "TransID=" + PaymentRequestResult.ResultData.TransID;
                        }
                        object[] jsobjArray = new object[2];
                        jsobjArray[0] = PublishFunction.FormatErrMsg(Msg, PaymentRequestResult.StateList[0].Message);
                        jsobjArray[1] = Convert.ToInt32(State.Code.HandleFailure).ToString();
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = jsobjArray;
                        Log.Instance.SaveLogAt(LogType.Custom, "[PaymentRequest]" + ApiData);
                    }
                }
                catch (Exception ex)
                {
                    object[] jsobjArray = new object[2];
                    // Exceptions, including a null reply or missing ResultData, end here. They are
                    // reported with RequestException and the exception text.
                    jsobjArray[0] = PublishFunction.FormatErrMsg("數據異常|" + ex.Message);
                    jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = jsobjArray;
                    Log.Instance.SaveLogAt(LogType.Custom, "[PaymentRequest] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 八達通機執行伺服器發起的交易（TransID），最多輪詢 60 次，完成返回 true
        /// </summary>
        private bool ChargeAction(PaymentRequestData ResultData)
        {
            string TransData = "", ResponseData = "", ErrStr = "";
            int PerformActionResult = 0, ErrorCode = 0;
            bool IsRetry = false;
            // The port is opened only if no earlier call recorded success. If this InitComm fails,
            // IsInitComm stays false and the polling below still proceeds.
            if (!StaffInfo.CurrentUser.IsInitComm && SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString()) == 0)
                StaffInfo.CurrentUser.IsInitComm = true;
            // Polling stops at the first nonzero result, so 0 means still pending and any other
            // value ends the loop. Example: results 0, 0, 1 make three calls and return true; 0,
            // -1 make two calls and return false; sixty zeros return false. AutoSettlePerform
            // keeps polling on values other than 1 and -1, but this loop stops on any nonzero
            // value.
            for (int i = 0; i < 60 && PerformActionResult == 0; i++)
                PerformActionResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.PerformAction(ResultData.TransID, ref TransData, ref ResponseData, ref ErrStr, ref ErrorCode, ref IsRetry);
            Log.Instance.OctopusSaveLog("PerformAction 執行結果：" + PerformActionResult + "|TransID=" + ResultData.TransID + "|" + ResponseData, DateTime.Now);
            // Only 1 counts as completion. Every other final value, including sixty zeros, returns
            // false.
            return PerformActionResult == 1;
        }

        /// <summary>
        /// 八达通交易状态查询
        /// </summary>
        public void PerformStatus(string ChargeCode)
        {
            try
            {
                // ChargeCode layout here is
                // "InvoiceIdList#UserId#UserToken#TransID#TransType[#ChargeType]", a different
                // order from OctopusChargeV3. Index 4 is read first, so fewer than five segments
                // throws and reaches the data error catch. Example:
                // "INV7#1001#tok#T55#Query#CarPark" gives TransType Query and ChargeType CarPark.
                string TransType = ChargeCode.Split('#')[4];
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[1]);
                string UserToken = ChargeCode.Split('#')[2];
                string InvoiceIdList = ChargeCode.Split('#')[0];
                string TransID = ChargeCode.Split('#')[3];

                string ChargeType = "";
                // This length check always passes once index 4 has been read above.
                if (ChargeCode.Split('#').Length > 4)
                {
                    if (ChargeCode.Contains("#CarPark"))
                    {
                        try
                        {
                            // As in OctopusChargeV3, the sixth segment is kept only when
                            // "#CarPark" appears in the text. The catch turns a missing sixth
                            // segment into an empty ChargeType.
                            ChargeType = ChargeCode.Split('#')[5];
                        }
                        catch
                        {
                            ChargeType = "";
                        }
                    }
                }

                // 本地 V3 八達通機發起的交易：以本次參數輪詢機器；伺服器發起的交易（OctopusChargeV3）或未用 V3：查詢伺服器 API
                if (StaffInfo.CurrentUser.EnableOctopusV3 && !ServerTransIDs.Contains(TransID))
                {
                    // On this path the query values are stored in instance fields before the
                    // parameterless PerformStatusTask is called. A later PerformStatus call on the
                    // same path overwrites those fields.
                    this.PerformAction = TransType; this.UserId = UserId; this.UserToken = UserToken;
                    this.HInvoiceIdList = InvoiceIdList; this.TransID = TransID; this.ChargeType = ChargeType;
                    PerformStatusTask();
                }
                else
                    PerformStatusTask(TransType, UserId, UserToken, InvoiceIdList, TransID, ChargeType);
            }
            catch (Exception ex)
            {
                // Only parsing failures reach here and get the generic data error; the tasks
                // handle their own failures.
                object[] jsobjArray = new object[2];
                jsobjArray[0] = "數據異常";
                jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = jsobjArray;
            }
        }

        /// <summary>
        /// Turns a JSON string array into one line joined by " / "; for example, ["Card
        /// error","Retry"] becomes "Card error / Retry". Null or empty input returns "". JSON null
        /// or an empty array returns the input unchanged. Text that is not a JSON string array
        /// makes DeserializeObject throw, and nothing in this method catches it.
        /// </summary>
        private string FormatErrMsg(string errorMessage)
        {
            string retMsg = "";
            if (!string.IsNullOrEmpty(errorMessage))
            {
                string[] msgarray = JsonConvert.DeserializeObject<string[]>(errorMessage);
                if (msgarray != null && msgarray.Length > 0)
                {
                    foreach (string item in msgarray)
                    {
                        if (retMsg == "")
                            retMsg = item;
                        else
                            retMsg = retMsg + " / " + item;
                    }
                }
                else
                    retMsg = errorMessage;
            }

            return retMsg;
        }

        /// <summary>
        /// 交易狀態查詢
        /// </summary>
        public async Task PerformStatusTask(string PerformAction, long UserId, string UserToken, string HInvoiceIdList, string TransID, string ChargeType)
        {
            // Runs a server-side status query on a thread-pool thread: it asks
            // _octopusRequest.PerformStatus about TransID. When the server returns a TransID, it
            // drives the reader with ChargeAction exactly as a new charge does, then publishes the
            // raw reply through eval.
            await Task.Run(() =>
            {
                try
                {
                    string ApiOption = "";
                    // Same ChargeType to URL mapping as in TaskChargeV3.
                    if (ChargeType == "Parking") { ApiOption = $"Life_URL={Settings.Life_URL}"; }
                    else if (ChargeType == "CarPark") { ApiOption = $"Swisn_URL={Settings.Swisn_URL}"; }
                    else { ApiOption = $"Kinetics_URL={Settings.Kinetics_URL}"; }

                    OctopusParam OctopusParam = new OctopusParam();
                    OctopusParam.MasterSecret = Settings.MasterSecretCode;
                    OctopusParam.UserId = UserId;
                    OctopusParam.UserToken = UserToken;
                    OctopusParam.OctopusInfoData = ApiOption;
                    OctopusParam.Version = "1.0.0";
                    OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    OctopusParam.InvoiceIdList = HInvoiceIdList;
                    OctopusParam.TransID = TransID;
                    OctopusParam.DeviceInfo = "TelriRix Admin";
                    OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                    OctopusParam.Language = 1;
                    OctopusParam.ClientType = 5;

                    // PerformAction serves as the log heading and is passed through as the third
                    // argument of PerformStatus.
                    string ResponseResult = PublishFunction.BaiduTJAPILogHead(UserId, PerformAction);
                    string ApiData = _octopusRequest.PerformStatus(Newtonsoft.Json.JsonConvert.SerializeObject(OctopusParam), ref ResponseResult, PerformAction);
                    PaymentRequestResult PaymentRequestResult = JsonConvert.DeserializeObject<PaymentRequestResult>(ApiData);
                    if (PaymentRequestResult != null && PaymentRequestResult.StateList[0].StateCode == State.Success)
                    {
                        // A success with an empty TransID is reported as a failure with the Error
                        // code. A success with a TransID re-runs the reader action for that
                        // transaction.
                        if (string.IsNullOrEmpty(PaymentRequestResult.ResultData.TransID))
                        {
                            object[] jsobjArray = new object[2];
                            jsobjArray[0] = "交易狀態查詢-PerformStatus";
                            jsobjArray[1] = Convert.ToInt32(State.Code.Error).ToString();
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = jsobjArray;
                        }
                        else
                        {
                            // This waits on ChargeAction's polling, so a query for a transaction
                            // the reader has not finished keeps this thread busy for up to 60
                            // PerformAction calls.
                            bool IsPeformActionSuccess = ChargeAction(PaymentRequestResult.ResultData);
                            if (IsPeformActionSuccess)
                            {
                                //增加设备推送信息
                                Helper.Constant fn = new Helper.Constant();
                                fn.PushTerminalMessage(PaymentRequestResult.ResultData.TransID, 1, HInvoiceIdList);
                            }
                            // Unlike TaskChargeV3, the raw ApiData is embedded as the model
                            // without copying a TransactionId into it.
                            StaffInfo.CurrentUser.objArray = new object[2] { $"var model = {ApiData}; RegisterCloseWindowListener({((IsPeformActionSuccess) ? "true" : "false")});", Convert.ToInt32(State.Code.Success) };
                            StaffInfo.CurrentUser.WBJSFunctionName = "eval";
                        }
                    }
                    else if (PaymentRequestResult.StateList[0].StateCode == 1130)
                    {
                        // State 1130 is handed to the script the same way as in TaskChargeV3.
                        StaffInfo.CurrentUser.objArray = new object[2] { $"var model = {ApiData}", Convert.ToInt32(State.Code.Error) };
                        StaffInfo.CurrentUser.WBJSFunctionName = "eval";
                    }
                    else
                    {
                        object[] jsobjArray = new object[2];
                        jsobjArray[0] = PublishFunction.FormatErrMsg(PaymentRequestResult.StateList[0].Message);
                        jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = jsobjArray;
                        // The full reply is written to the log only on this failure path.
                        Log.Instance.SaveLogAt(LogType.Custom, "[PerformStatus]" + ApiData);
                    }
                }
                catch (Exception ex)
                {
                    object[] jsobjArray = new object[2];
                    jsobjArray[0] = PublishFunction.FormatErrMsg("交易狀態查詢失敗|" + ex.Message, "交易狀態查詢失敗|");
                    jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = jsobjArray;
                    Log.Instance.SaveLogAt(LogType.Custom, "[PerformStatus] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 八达通取消操作
        /// </summary>
        public void CancelPerform(string ChargeCode)
        {
            try
            {
                // ChargeCode layout is "InvoiceIdList#UserId#UserToken#TransID", the same first
                // four segments as PerformStatus.
                string InvoiceIdList = ChargeCode.Split('#')[0];
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[1]);
                string UserToken = ChargeCode.Split('#')[2];
                string TransID = ChargeCode.Split('#')[3];
                Log.Instance.OctopusSaveLog("取消當前八達通交易", DateTime.Now);

                // The server cancel runs in the background without await. It is separate from
                // CancelPerformV3, which only sets a flag.
                CancelPerformTask(UserId, UserToken, InvoiceIdList, TransID);
            }
            catch (Exception ex)
            {
                object[] jsobjArray = new object[2];
                jsobjArray[0] = "數據異常";
                jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = jsobjArray;
            }
        }

        /// <summary>
        /// 八达通取消操作
        /// </summary>
        public void CancelPerformV3(string ChargeCode)
        {
            // Only raises isCancelPayment; ChargeCode is ignored, and nothing is sent to the
            // server or the reader. TaskChargeV3 reads the flag before its request and publishes
            // the cancel message itself. OctopusChargeV3 clears the flag when the next charge
            // starts.
            isCancelPayment = true;
        }

        /// <summary>
        /// 八达通取消操作
        /// </summary>
        public async Task CancelPerformTask(long UserId, string UserToken, string HInvoiceIdList, string TransID)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Asks the server to cancel TransID and publishes one of two results: the
                    // reply as an eval model with the Success code, or the server message through
                    // ShowFailResult. The reader is not contacted here.
                    OctopusParam OctopusParam = new OctopusParam();
                    OctopusParam.MasterSecret = Settings.MasterSecretCode;
                    OctopusParam.UserId = UserId;
                    OctopusParam.UserToken = UserToken;
                    OctopusParam.Version = "1.0.0";
                    OctopusParam.InvoiceIdList = HInvoiceIdList;
                    OctopusParam.TransID = TransID;
                    OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    // A fresh BookingNo is generated for the cancel, so it differs from the one
                    // sent with the original charge.
                    OctopusParam.BookingNo = DateTime.Now.ToString("yyyyMMddHHmmssff");
                    OctopusParam.DeviceInfo = "TelriRix Admin";
                    OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                    OctopusParam.Language = 1;
                    OctopusParam.ClientType = 5;

                    string OctopusResponseData = PublishFunction.BaiduTJAPILogHead(UserId, "CancelPerform");
                    string ApiData = _octopusRequest.CancelPerform(Newtonsoft.Json.JsonConvert.SerializeObject(OctopusParam), ref OctopusResponseData);
                    PaymentRequestResult PaymentRequestResult = JsonConvert.DeserializeObject<PaymentRequestResult>(ApiData);
                    if (PaymentRequestResult.StateList[0].StateCode == State.Success)
                    {
                        StaffInfo.CurrentUser.objArray = new object[2] { $"var model = {ApiData}", Convert.ToInt32(State.Code.Success) };
                        StaffInfo.CurrentUser.WBJSFunctionName = "eval";
                    }
                    else
                    {
                        object[] jsobjArray = new object[2];
                        jsobjArray[0] = PublishFunction.FormatErrMsg(PaymentRequestResult.StateList[0].Message);
                        jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = jsobjArray;
                        Log.Instance.SaveLogAt(LogType.Custom, "[CancelPerform]" + ApiData);
                    }
                }
                catch (Exception ex)
                {
                    object[] jsobjArray = new object[2];
                    jsobjArray[0] = PublishFunction.FormatErrMsg("取消交易異常|" + ex.Message, "取消交易異常|");
                    jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = jsobjArray;
                    Log.Instance.SaveLogAt(LogType.Custom, "[CancelPerform] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 查询八达通內碼
        /// </summary>
        public void EnquiryOctopusNoV3(string ChargeCode)
        {
            try
            {
                // ChargeCode layout is "UserId#UserToken"; the enquiry task below is started
                // without await.
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
                string UserToken = ChargeCode.Split('#')[1];
                Log.Instance.OctopusSaveLog("發起八達通查詢内碼", DateTime.Now);
                EnquiryOctopusNoTask(UserId, UserToken);
            }
            catch (Exception ex)
            {
                object[] jsobjArray = new object[2];
                jsobjArray[0] = "數據異常";
                jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = jsobjArray;
            }
        }

        /// <summary>
        /// 查询八达通內碼
        /// </summary>
        public async Task EnquiryOctopusNoTask(long UserId, string UserToken)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Runs a card enquiry on a background thread. The EnquireOctopus reply is
                    // accepted only if its first state is Success and
                    // PublishFunction.SetPeformLogData also returns true. A false from that call
                    // reports a log-recording error even though the server succeeded.
                    OctopusParam OctopusParam = new OctopusParam();
                    OctopusParam.MasterSecret = Settings.MasterSecretCode;
                    OctopusParam.UserId = UserId;
                    OctopusParam.UserToken = UserToken;
                    OctopusParam.Version = "1.0.0";
                    OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    OctopusParam.VANMerchantId = "";
                    OctopusParam.OctopusInfoData = "";
                    OctopusParam.BookingNo = DateTime.Now.ToString("yyyyMMddHHmmssff");
                    OctopusParam.DeviceInfo = "TelriRix Admin";
                    // This request puts the GetMacAddr_Local value in IpAddress, while the other
                    // requests in this file put it in Location.
                    OctopusParam.IpAddress = PublishFunction.GetMacAddr_Local();
                    OctopusParam.Language = 1;
                    OctopusParam.ClientType = 5;

                    string OctopusResponseData = PublishFunction.BaiduTJAPILogHead(UserId, "EnquireOctopus");
                    string ApiData = _octopusRequest.EnquireOctopus(Newtonsoft.Json.JsonConvert.SerializeObject(OctopusParam), ref OctopusResponseData);
                    EnquireOctopusResult EnquireOctopusResult = JsonConvert.DeserializeObject<EnquireOctopusResult>(ApiData);
                    if (EnquireOctopusResult.StateList[0].StateCode != State.Success)
                    {
                        object[] jsobjArray = new object[2];
                        jsobjArray[0] = PublishFunction.FormatErrMsg(EnquireOctopusResult.StateList[0].Message);
                        jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = jsobjArray;
                        Log.Instance.SaveLogAt(LogType.Custom, "[EnquireOctopus]" + ApiData);
                    }
                    else
                    {
                        if (PublishFunction.SetPeformLogData(OctopusParam, EnquireOctopusResult))
                        {
                            StaffInfo.CurrentUser.objArray = new object[2] { $"var model = {ApiData}", Convert.ToInt32(State.Code.Success) };
                            StaffInfo.CurrentUser.WBJSFunctionName = "eval";
                        }
                        else
                        {
                            object[] jsobjArray = new object[2];
                            jsobjArray[0] = PublishFunction.FormatErrMsg("請求日誌記錄異常");
                            jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = jsobjArray;
                        }
                    }
                }
                catch (Exception ex)
                {
                    object[] jsobjArray = new object[2];
                    jsobjArray[0] = PublishFunction.FormatErrMsg("查詢内碼異常|" + ex.Message, "查詢内碼異常|");
                    jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = jsobjArray;
                    Log.Instance.SaveLogAt(LogType.Custom, "[EnquireOctopus] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 查询八达通餘額
        /// </summary>
        public void EnquiryPerform(string ChargeCode)
        {
            try
            {
                // ChargeCode layout is "UserId#UserToken"; the balance task below is started
                // without await.
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
                string UserToken = ChargeCode.Split('#')[1];
                Log.Instance.OctopusSaveLog("發起八達通查詢餘額", DateTime.Now);
                EnquiryPerformTask(UserId, UserToken);
            }
            catch (Exception ex)
            {
                object[] jsobjArray = new object[2];
                jsobjArray[0] = "數據異常";
                jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = jsobjArray;
            }
        }

        /// <summary>
        /// 查询八达通餘額
        /// </summary>
        public async Task EnquiryPerformTask(long UserId, string UserToken)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Runs a balance enquiry through the same EnquireOctopus server method as
                    // EnquiryOctopusNoTask. It differs in the log heading, in setting Location
                    // instead of IpAddress, and in checking for an empty reply before parsing.
                    OctopusParam OctopusParam = new OctopusParam();
                    OctopusParam.MasterSecret = Settings.MasterSecretCode;
                    OctopusParam.UserId = UserId;
                    OctopusParam.UserToken = UserToken;
                    OctopusParam.Version = "1.0.0";
                    OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    OctopusParam.VANMerchantId = "";
                    OctopusParam.OctopusInfoData = "";
                    OctopusParam.BookingNo = DateTime.Now.ToString("yyyyMMddHHmmssff");
                    OctopusParam.DeviceInfo = "TelriRix Admin";
                    OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                    OctopusParam.Language = 1;
                    OctopusParam.ClientType = 5;

                    string OctopusResponseData = PublishFunction.BaiduTJAPILogHead(UserId, "EnquiryPerform");
                    string ApiData = _octopusRequest.EnquireOctopus(Newtonsoft.Json.JsonConvert.SerializeObject(OctopusParam), ref OctopusResponseData);
                    if (!string.IsNullOrEmpty(ApiData))
                    {
                        EnquireOctopusResult EnquireOctopusResult = JsonConvert.DeserializeObject<EnquireOctopusResult>(ApiData);
                        if (EnquireOctopusResult.StateList[0].StateCode != State.Success)
                        {
                            object[] jsobjArray = new object[2];
                            jsobjArray[0] = PublishFunction.FormatErrMsg(EnquireOctopusResult.StateList[0].Message);
                            jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            // Unlike EnquiryOctopusNoTask, a failed state here is not written to
                            // the log.
                            StaffInfo.CurrentUser.objArray = jsobjArray;
                        }
                        else
                        {
                            if (PublishFunction.SetPeformLogData(OctopusParam, EnquireOctopusResult))
                            {
                                StaffInfo.CurrentUser.objArray = new object[2] { $"var model = {ApiData}", Convert.ToInt32(State.Code.Success) };
                                StaffInfo.CurrentUser.WBJSFunctionName = "eval";
                            }
                            else
                            {
                                object[] jsobjArray = new object[2];
                                jsobjArray[0] = PublishFunction.FormatErrMsg("請求日誌記錄異常");
                                jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                StaffInfo.CurrentUser.objArray = jsobjArray;
                            }
                        }
                    }
                    else
                    {
                        object[] jsobjArray = new object[2];
                        // An empty reply reports the text that EnquireOctopus left in the by-ref
                        // OctopusResponseData, which started as the BaiduTJAPILogHead value.
                        jsobjArray[0] = PublishFunction.FormatErrMsg("查詢餘額異常|" + OctopusResponseData);
                        jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = jsobjArray;
                    }
                }
                catch (Exception ex)
                {
                    object[] jsobjArray = new object[2];
                    jsobjArray[0] = PublishFunction.FormatErrMsg("查詢餘額異常|" + ex.Message, "查詢餘額異常|");
                    jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = jsobjArray;
                    Log.Instance.SaveLogAt(LogType.Custom, "[EnquiryPerform] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 八达通增值
        /// </summary>
        public void AddValuePerform(string ChargeCode)
        {
            try
            {
                // ChargeCode layout is "InvoiceIdList#Amount#UserId#UserToken". Only the amount,
                // user id and token are passed to AddValuePerformTask. The amount is parsed with
                // the current culture, so "X#100#1001#tok" adds 100 for user 1001.
                string InvoiceIdList = ChargeCode.Split('#')[0];
                decimal AddValueAmount = Convert.ToDecimal(ChargeCode.Split('#')[1]);
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[2]);
                string UserToken = ChargeCode.Split('#')[3];
                Log.Instance.OctopusSaveLog(string.Format("發起八達通增值交易,AddValueAmount={0}", AddValueAmount), DateTime.Now);
                AddValuePerformTask(UserId, UserToken, AddValueAmount);
            }
            catch (Exception ex)
            {
                object[] jsobjArray = new object[2];
                jsobjArray[0] = "數據異常";
                jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = jsobjArray;
            }
        }

        /// <summary>
        /// 八达通增值
        /// </summary>
        public async Task AddValuePerformTask(long UserId, string UserToken, decimal AddValueAmount)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Runs add-value on a background thread. It sends AddValueAmount to
                    // _octopusRequest.AddValue and publishes the reply like the enquiry tasks do,
                    // requiring both a Success state and a true SetPeformLogData result.
                    OctopusParam OctopusParam = new OctopusParam();
                    OctopusParam.MasterSecret = Settings.MasterSecretCode;
                    OctopusParam.UserId = UserId;
                    OctopusParam.UserToken = UserToken;
                    OctopusParam.Version = "1.0.0";
                    OctopusParam.AddValueAmount = AddValueAmount;
                    OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    OctopusParam.VANMerchantId = "";
                    OctopusParam.OctopusInfoData = "";
                    OctopusParam.BookingNo = DateTime.Now.ToString("yyyyMMddHHmmssff");
                    OctopusParam.DeviceInfo = "TelriRix Admin";
                    OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                    OctopusParam.Language = 1;
                    OctopusParam.ClientType = 5;

                    string OctopusResponseData = PublishFunction.BaiduTJAPILogHead(UserId, "AddValue");
                    string ApiData = _octopusRequest.AddValue(Newtonsoft.Json.JsonConvert.SerializeObject(OctopusParam), ref OctopusResponseData);
                    AddValueResult AddValueResult = JsonConvert.DeserializeObject<AddValueResult>(ApiData);
                    if (AddValueResult.StateList[0].StateCode != State.Success)
                    {
                        object[] jsobjArray = new object[2];
                        jsobjArray[0] = PublishFunction.FormatErrMsg(AddValueResult.StateList[0].Message);
                        jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = jsobjArray;
                        Log.Instance.SaveLogAt(LogType.Custom, "[AddValue]" + ApiData);
                    }
                    else
                    {
                        if (PublishFunction.SetPeformLogData(OctopusParam, AddValueResult))
                        {
                            StaffInfo.CurrentUser.objArray = new object[2] { $"var model = {ApiData}", Convert.ToInt32(State.Code.Success) };
                            StaffInfo.CurrentUser.WBJSFunctionName = "eval";
                        }
                        else
                        {
                            object[] jsobjArray = new object[2];
                            jsobjArray[0] = PublishFunction.FormatErrMsg("請求日誌記錄異常");
                            jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = jsobjArray;
                        }
                    }
                }
                catch (Exception ex)
                {
                    object[] jsobjArray = new object[2];
                    jsobjArray[0] = PublishFunction.FormatErrMsg("增值異常|" + ex.Message, "增值異常|");
                    jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = jsobjArray;
                    Log.Instance.SaveLogAt(LogType.Custom, "[AddValue] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 八达通結算
        /// </summary>
        public void SettlePerform(string ChargeCode)
        {
            try
            {
                // ChargeCode layout is "UserId#UserToken"; the settlement task below is started
                // without await.
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
                string UserToken = ChargeCode.Split('#')[1];
                Log.Instance.OctopusSaveLog("發起八達通結算交易", DateTime.Now);
                SettlePerformTask(UserId, UserToken);
            }
            catch (Exception ex)
            {
                object[] jsobjArray = new object[2];
                jsobjArray[0] = "數據異常";
                jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = jsobjArray;
            }
        }

        /// <summary>
        /// 八达通結算
        /// </summary>
        public async Task SettlePerformTask(long UserId, string UserToken)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Runs a manual settlement through the server. After a Success state and a
                    // true SetPeformLogData result, it may download the settlement file and then
                    // publishes the reply through eval.
                    OctopusParam OctopusParam = new OctopusParam();
                    OctopusParam.MasterSecret = Settings.MasterSecretCode;
                    OctopusParam.UserId = UserId;
                    OctopusParam.UserToken = UserToken;
                    OctopusParam.Version = "1.0.0";
                    OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    OctopusParam.VANMerchantId = "";
                    OctopusParam.OctopusInfoData = "";
                    OctopusParam.BookingNo = DateTime.Now.ToString("yyyyMMddHHmmssff");
                    OctopusParam.DeviceInfo = "TelriRix Admin";
                    OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                    OctopusParam.Language = 1;
                    OctopusParam.ClientType = 5;

                    string OctopusResponseData = PublishFunction.BaiduTJAPILogHead(UserId, "Settlement");
                    string ApiData = _octopusRequest.Settlement(JsonConvert.SerializeObject(OctopusParam), ref OctopusResponseData);
                    DataResult<SettlementResultData> SettlementResult = JsonConvert.DeserializeObject<DataResult<SettlementResultData>>(ApiData);
                    if (SettlementResult.StateList[0].StateCode != State.Success)
                    {
                        object[] jsobjArray = new object[2];
                        jsobjArray[0] = PublishFunction.FormatErrMsg(SettlementResult.StateList[0].Message);
                        jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = jsobjArray;
                        Log.Instance.SaveLogAt(LogType.Custom, "[Settlement]" + ApiData);
                    }
                    else
                    {
                        if (PublishFunction.SetPeformLogData(OctopusParam, SettlementResult))
                        {
                            // The file is fetched only when four conditions hold: the reply has at
                            // least one entry, the user's IsDownloadSettlementFile setting is on,
                            // and the first entry names a non-blank XFileName. Later entries are
                            // not examined. The download runs before the result is published, so
                            // its duration delays the message.
                            if (SettlementResult.ResultData != null && SettlementResult.ResultData.Count > 0 && StaffInfo.CurrentUser.IsDownloadSettlementFile && !string.IsNullOrWhiteSpace(SettlementResult.ResultData[0].XFileName))
                            {
                                // GetSettlementFile is called on the OctopusRequest type, not on
                                // the _octopusRequest instance used for the other requests.
                                OctopusRequest.GetSettlementFile(SettlementResult.ResultData[0].XFileName);
                            }
                            StaffInfo.CurrentUser.objArray = new object[2] { $"var model = {ApiData}", Convert.ToInt32(State.Code.Success) };
                            StaffInfo.CurrentUser.WBJSFunctionName = "eval";
                        }
                        else
                        {
                            object[] jsobjArray = new object[2];
                            jsobjArray[0] = PublishFunction.FormatErrMsg("請求日誌記錄異常");
                            jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = jsobjArray;
                        }
                    }
                }
                catch (Exception ex)
                {
                    object[] jsobjArray = new object[2];
                    jsobjArray[0] = PublishFunction.FormatErrMsg("結算異常|" + ex.Message, "結算異常|");
                    jsobjArray[1] = Convert.ToInt32(State.Code.RequestException).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = jsobjArray;
                    Log.Instance.SaveLogAt(LogType.Custom, "[Settlement] " + ex.Message);
                }
            });
        }
        /// <summary>
        /// 自动化交易结算
        /// </summary>
        public bool AutoSettlePerform(ref string XfileName)
        {
            // Settles through the reader rather than the server and reports the outcome as the
            // return value. It returns true only when the reader completes the settlement and, if
            // the reply announces a firmware or os upgrade, the port can be reopened. The method
            // runs on the caller's thread and may block it for up to 600 one-second waits.
            bool flag = false;
            // Declared outside the try so the finally can log its AppEstateId, Location and
            // ResponseData whichever branch ran.
            Model.OctopusParam OctopusParam = new Model.OctopusParam();
            try
            {
                string TransID = "", ResponseResult = "";

                // Opens the port only if no earlier call recorded success. A failed InitComm is
                // not reported, and Settle is attempted anyway.
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    int InitCommResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                    if (InitCommResult == 0)
                    {
                        StaffInfo.CurrentUser.IsInitComm = true;
                    }
                }

                OctopusParam.MasterSecret = Settings.MasterSecretCode;
                OctopusParam.UserId = 0;
                OctopusParam.UserToken = "";
                OctopusParam.Version = "1.0.0";
                OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                OctopusParam.DeviceInfo = "TelriRix Admin";
                OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                OctopusParam.Language = 1;
                OctopusParam.ClientType = 5;
                string ResponseStr = "";
                string ErrStr = "";
                // Settle returns a transaction id that must then be driven with PerformAction. A
                // blank id means no settlement was started, and ErrStr carries the text logged
                // below.
                TransID = SerialPortRequest.OctopusReaderInvoke.ORInstance.Settle(ref ResponseStr, ref ErrStr);
                if (!string.IsNullOrWhiteSpace(TransID))
                {
                    int PerformActionResult = 0, ErrorCode = 0;
                    bool IsTimeout = false;
                    // Polls up to 60 times, stopping early only on 1 or -1; other values,
                    // including 0, keep polling. Example: results 0, 0, 1 stop after three calls
                    // with success, while sixty results of 0 leave the loop at 0 and count the
                    // settlement as failed.
                    for (int i = 0; i < 60; i++)
                    {
                        PerformActionResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.PerformAction(
                             TransID, ref ResponseResult, ref ResponseStr, ref ErrStr, ref ErrorCode, ref IsTimeout);
                        if (PerformActionResult == 1 || PerformActionResult == -1)
                            break;
                    }
                    if (PerformActionResult == 1)
                    {
                        object settlementDataObj = null;
                        // ResponseStr is read as a JSON object. Its optional "upgrade" entry
                        // decides whether the reader is waited for, and "settlementData" holds a
                        // nested object with the file name.
                        Dictionary<string, object> replyData = JsonConvert.DeserializeObject<Dictionary<string, object>>(ResponseStr);
                        object upgradeObj = null;
                        string upgradeStr = "";

                        object xfileNameObj = "";

                        replyData.TryGetValue("upgrade", out upgradeObj);
                        replyData.TryGetValue("settlementData", out settlementDataObj);
                        // TryGetValue leaves the out value null when a key is absent, so a reply
                        // without "upgrade" or "settlementData" skips the matching branch.
                        if (upgradeObj != null)
                        {
                            upgradeStr = upgradeObj.ToString();
                        }
                        if (settlementDataObj != null)
                        {
                            // The nested value's ToString yields its JSON text, which is parsed
                            // again to read the "xfilename" key.
                            Dictionary<string, object> settleData = JsonConvert.DeserializeObject<Dictionary<string, object>>(settlementDataObj.ToString());
                            settleData.TryGetValue("xfilename", out xfileNameObj);
                            // The name is written back only when the caller passed a non-null
                            // string; a null argument stays null.
                            if (XfileName != null) XfileName = xfileNameObj.ToString();
                        }
                        //处理Firmaware Download后重启读卡器
                        if (upgradeStr == "firmware" || upgradeStr == "os")
                        {
                            // A firmware upgrade allows 120 attempts and an os upgrade 600, each
                            // followed by a one-second sleep. That gives roughly two or ten
                            // minutes of waiting for the reader to come back.
                            int timeoutTime = upgradeStr == "firmware" ? 120 : 600;
                            string ErrorResponseData = "";
                            // A nonzero GetConfig result leads to InitComm being retried once a
                            // second until it returns 0.
                            if (SerialPortRequest.OctopusReaderInvoke.ORInstance.GetConfig(ref ErrorResponseData) != 0)
                            {

                                for (int j = 0; j < timeoutTime; j++)
                                {
                                    int InitCommResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                                    if (InitCommResult == 0)
                                    {
                                        // Reopening here sets flag but does not update IsInitComm.
                                        flag = true;
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(1000);
                                }
                            }
                            else
                            {
                                flag = true;
                            }
                        }
                        else
                        {
                            flag = true;
                        }

                        // The log text includes the raw reply and the caller's XfileName as it
                        // stands after the update above.
                        OctopusParam.ResponseData = "CPS 結算成功：" + ResponseStr + " ,上傳 XFileName：" + XfileName;
                    }
                    else
                    {
                        OctopusParam.ResponseData = "CPS 結算失敗";
                    }
                }
                else
                {
                    OctopusParam.ResponseData = "CPS 結算失敗，未產生交易ID：" + ErrStr;
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLogAt(LogType.Custom, "[AutoSettlePerform] " + ex.Message);
            }
            finally
            {
                // The finally always posts an AutoSettle record with UserId 0 and an empty token.
                // ResponseData is not assigned by this method if an exception ended the try before
                // a branch set it.
                Dictionary<object, object> Parameters = new Dictionary<object, object>();
                Parameters.Add("RequestParameters", OctopusParam.RequestParameters);
                Parameters.Add("ResponseData", OctopusParam.ResponseData);
                Parameters.Add("UserId", 0);
                Parameters.Add("UserToken", "");
                Parameters.Add("AppEstateId", OctopusParam.AppEstateId);
                Parameters.Add("AddIpAddress", OctopusParam.Location);
                Parameters.Add("RequestType", "AutoSettle");
                RequestMerchant("ORRequestData", Parameters);
            }
            // An exception raised before flag is set is only logged, and the method then returns
            // false.
            return flag;
        }
        /// <summary>
        /// 系统升级
        /// </summary>
        public bool SystemUpgrade()
        {
            // Asks the reader to run a system upgrade. It returns true only if the reader reports
            // 1 and, for a firmware or os upgrade, the port reopens within the allowed wait. Like
            // AutoSettlePerform, it runs on the caller's thread, logs through RequestMerchant in
            // its finally, and may block for up to 600 one-second waits.
            bool flag = false;
            Model.OctopusParam OctopusParam = new Model.OctopusParam();
            try
            {
                string ResponseStr = "";
                string ErrStr = "";

                // As in AutoSettlePerform, a failed InitComm here is not reported, and the upgrade
                // call is still made.
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    int InitCommResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                    if (InitCommResult == 0)
                    {
                        StaffInfo.CurrentUser.IsInitComm = true;
                    }
                }

                OctopusParam.MasterSecret = Settings.MasterSecretCode;
                OctopusParam.UserId = 0;
                OctopusParam.UserToken = "";
                OctopusParam.Version = "1.0.0";
                OctopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                OctopusParam.DeviceInfo = "TelriRix Admin";
                OctopusParam.Location = PublishFunction.GetMacAddr_Local();
                OctopusParam.Language = 1;
                OctopusParam.ClientType = 5;
                // The reader call takes only the two ref strings. Only 1 counts as success; any
                // other value records the failure text and leaves flag false.
                int UpgradeResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.SystemUpgrade(ref ResponseStr, ref ErrStr);
                if (UpgradeResult == 1)
                {
                    // The reply is read as a JSON object, and only its "upgrade" entry is used. A
                    // missing entry counts as no restart needed, so the method succeeds at once.
                    Dictionary<string, object> replyData = JsonConvert.DeserializeObject<Dictionary<string, object>>(ResponseStr);
                    object upgradeObj = null;
                    string upgradeStr = "";

                    replyData.TryGetValue("upgrade", out upgradeObj);
                    if (upgradeObj != null)
                    {
                        upgradeStr = upgradeObj.ToString();
                    }
                    //处理Firmaware Download后重启读卡器
                    if (upgradeStr == "firmware" || upgradeStr == "os")
                    {
                        int timeoutTime = upgradeStr == "firmware" ? 120 : 600;
                        string ErrorResponseData = "";
                        // As in AutoSettlePerform, a zero GetConfig result sets flag at once.
                        if (SerialPortRequest.OctopusReaderInvoke.ORInstance.GetConfig(ref ErrorResponseData) != 0)
                        {
                            int InitCommResult;
                            // Same wait as in AutoSettlePerform: 120 or 600 tries of InitComm one
                            // second apart, without updating IsInitComm.
                            for (int j = 0; j < timeoutTime; j++)
                            {
                                InitCommResult = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                                if (InitCommResult == 0)
                                {
                                    flag = true;
                                    break;
                                }
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                        else
                        {
                            flag = true;
                        }
                    }
                    else
                    {
                        flag = true;
                    }
                    OctopusParam.ResponseData = "系统升级成功：" + ResponseStr;
                }
                else
                {
                    OctopusParam.ResponseData = "系统升级失败" ;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLogAt(LogType.Custom, "[SystemUpgrade] " + ex.Message);
            }
            finally
            {
                // Always posts a SystemUpgrade record, even after an exception, with UserId 0 and
                // an empty token.
                Dictionary<object, object> Parameters = new Dictionary<object, object>();
                Parameters.Add("RequestParameters", OctopusParam.RequestParameters);
                Parameters.Add("ResponseData", OctopusParam.ResponseData);
                Parameters.Add("UserId", 0);
                Parameters.Add("UserToken", "");
                Parameters.Add("AppEstateId", OctopusParam.AppEstateId);
                Parameters.Add("AddIpAddress", OctopusParam.Location);
                Parameters.Add("RequestType", "SystemUpgrade");
                RequestMerchant("ORRequestData", Parameters);
            }
            return flag;
        }

        #endregion
    }
}
