/*
 * Drives an Octopus card reader for four operator actions: enquiry, balance enquiry, cancel and
 * add value. Each action is reported to the server. Each method opens the reader's COM port only
 * if the shared StaffInfo.CurrentUser.IsInitComm flag is false, then calls the reader through
 * OctopusReaderInvoke.ORInstance. No result is returned. Each path instead writes a page function
 * name into WBJSFunctionName and that function's arguments into objArray on the shared current
 * user. A finally block then sends the request parameters and the reader response to
 * RequestMerchant under "ORRequestData", so early returns and caught exceptions also produce a
 * report.
 */
using CefSharp;
using CefSharp.WinForms;
using Helper;
using Model;
using Newtonsoft.Json;
using SerialPortRequest;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        /// <summary>
        /// 立即查詢
        /// </summary>
        public async Task StartEnquiryOctopus(long UserId, string UserToken)
        {
            // Of op's fields, only RequestParameters, ResponseData, AppEstateId and Location are
            // copied into the report built in the finally block. Whatever they hold when the
            // method leaves is what the server receives.
            OctopusParam op = new OctopusParam();
            Dictionary<string, object> pd = new Dictionary<string, object>();
            try
            {
                // Serialized while pd is still empty; it is serialized again once the TransID is
                // added.
                op.RequestParameters = JsonConvert.SerializeObject(pd);

                // Of the fields set from here to ClientType, only AppEstateId and Location are
                // read again in this method, and only by the report in the finally block.
                op.MasterSecret = Settings.MasterSecretCode;
                op.UserId = UserId;
                op.UserToken = UserToken;
                op.Version = "1.0.0";
                op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                op.DeviceInfo = "TelriRix Admin";
                // The value from GetMacAddr_Local is sent in the report under the key
                // "AddIpAddress".
                op.Location = PublishFunction.GetMacAddr_Local();
                op.Language = 1;
                op.ClientType = 5;

                // The flag lives on the shared current user, so once any of these methods opens
                // the port, the others skip InitComm. If InitComm fails, the flag stays false and
                // the next call tries again. The port name is "COM" plus the configured number, so
                // port 3 gives "COM3".
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    var initCommResult = OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());

                    // Only a result of 0 counts as success; any other value takes the failure
                    // path.
                    if (initCommResult != 0)//連接讀頭
                    {
                        // The failure text is stored in ResponseData so that the report sent from
                        // the finally block records why nothing else happened.
                        op.ResponseData = "八達通機連接異常，請檢查連接線和COM口";
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = new object[]
                        {
                                "八達通機連接異常，請檢查連接線和COM口",
                                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                        };
                        // Returning from inside try still runs the finally block, so this failure
                        // is reported to the server.
                        return;
                    }

                    StaffInfo.CurrentUser.IsInitComm = true;
                }

                #region 查詢"
                // CheckTime fills checkMsg, which is inserted after "please wait" in the message
                // shown to the user.
                string checkMsg = "";
                // When CheckTime returns true, the reader is not touched. The user is told that
                // payment is paused within 90 seconds before and after the upload time.
                // ResponseData stays unset and RequestParameters is still "{}", so the report
                // carries no reader data.
                if (CheckTime(ref checkMsg))
                {
                    Log.Instance.OctopusSaveLog("當前處於上數中，暫無法繼續發起查詢指令", DateTime.Now);

                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = new object[]
                    {
                                $"非常抱歉，當前處於上數中，請閣下耐心等待{checkMsg}（為保證上數文件中的記錄不丟失，在到達上數時間前後90秒內將暫時無法繳費）",
                                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                    };
                    return;
                }

                string responseData = "";
                string note = "";
                // Enquiry returns the transaction ID, fills responseData with the reader's output
                // and fills note with a message. An empty or whitespace ID is treated as failure.
                string transID = OctopusReaderInvoke.ORInstance.Enquiry(ref responseData, ref note);
                if (!string.IsNullOrWhiteSpace(transID))
                {
                    // The TransID reaches the page through objArray and the server report through
                    // RequestParameters.
                    pd.Add("TransID", transID);
                    op.RequestParameters = JsonConvert.SerializeObject(pd);

                    // The page function gets three arguments: the prompt, the status code as a
                    // string, and the transaction ID returned by the reader.
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowEnquiryResult";
                    StaffInfo.CurrentUser.objArray = new object[]
                    {
                                $"請拍卡查詢",
                                Convert.ToInt32(State.Code.StatusCode).ToString(),
                                transID
                    };
                }
                else
                {
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = new object[]
                    {
                                string.IsNullOrWhiteSpace(note) ? "獲取八達通查詢編號失敗，請檢查電腦與八達通機的連接狀態" : note,
                                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                    };
                }
                // Recorded on both branches, so a failed enquiry still reports whatever the reader
                // returned.
                op.ResponseData = responseData;
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception is shown as a reader connection error, whatever its cause: reader
                // call, settings access or serialization. Only ex.Message is logged.
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[]
                {
                                "八達通機連接異常，請檢查連接線和COM口",
                                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                };
                Log.Instance.SaveLogAt(LogType.Error, string.Format("{0}{1}", "[EnquiryPerformTask] ", ex.Message));
            }
            finally
            {
                // Runs after every path through try, including the early returns, so each call
                // sends exactly one report. UserId is boxed as a long because the keys and values
                // are object-typed.
                Dictionary<object, object> dc = new Dictionary<object, object>
                    {
                        { "RequestParameters",  op.RequestParameters},
                        { "ResponseData",  op.ResponseData },
                        { "UserId", UserId },
                        { "UserToken", UserToken },
                        { "AppEstateId", op.AppEstateId },
                        { "AddIpAddress", op.Location},
                        { "RequestType","Enquiry" }
                    };

                RequestMerchant("ORRequestData", dc);
            }
        }

        /// <summary>
        /// 立即查詢餘額
        /// </summary>
        public async Task StartEnquiryAmountOctopus(long UserId, string UserToken)
        {
            // Follows the same sequence as StartEnquiryOctopus and differs only in the prompt
            // text. The report's RequestType "Enquiry" and the "[EnquiryPerformTask]" log tag are
            // the same as for the plain enquiry.
            OctopusParam op = new OctopusParam();
            Dictionary<string, object> pd = new Dictionary<string, object>();
            try
            {
                op.RequestParameters = JsonConvert.SerializeObject(pd);

                op.MasterSecret = Settings.MasterSecretCode;
                op.UserId = UserId;
                op.UserToken = UserToken;
                op.Version = "1.0.0";
                op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                op.DeviceInfo = "TelriRix Admin";
                op.Location = PublishFunction.GetMacAddr_Local();
                op.Language = 1;
                op.ClientType = 5;


                // Shares the IsInitComm flag with the other three methods. A port opened by any of
                // them is reused here.
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    var initCommResult = OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());

                    if (initCommResult != 0)//連接讀頭
                    {
                        op.ResponseData = "八達通機連接異常，請檢查連接線和COM口";
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = new object[]
                        {
                                "八達通機連接異常，請檢查連接線和COM口",
                                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                        };
                        return;
                    }

                    StaffInfo.CurrentUser.IsInitComm = true;
                }

                #region 查詢"
                string checkMsg = "";
                // The same upload-window check as in the plain enquiry runs before the reader is
                // asked for a transaction ID.
                if (CheckTime(ref checkMsg))
                {
                    Log.Instance.OctopusSaveLog("當前處於上數中，暫無法繼續發起查詢指令", DateTime.Now);

                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = new object[]
                    {
                                $"非常抱歉，當前處於上數中，請閣下耐心等待{checkMsg}（為保證上數文件中的記錄不丟失，在到達上數時間前後90秒內將暫時無法繳費）",
                                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                    };
                    return;
                }

                string responseData = "";
                string note = "";
                // The returned ID goes into RequestParameters only when it is not blank. Otherwise
                // the report keeps the empty "{}" set above.
                string transID = OctopusReaderInvoke.ORInstance.Enquiry(ref responseData, ref note);
                if (!string.IsNullOrWhiteSpace(transID))
                {
                    pd.Add("TransID", transID);
                    op.RequestParameters = JsonConvert.SerializeObject(pd);

                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowEnquiryResult";
                    // The prompt asks the user to tap the card for a balance check. The page
                    // function name matches the plain enquiry.
                    StaffInfo.CurrentUser.objArray = new object[]
                    {
                                $"請拍卡查詢餘額",
                                Convert.ToInt32(State.Code.StatusCode).ToString(),
                                transID
                    };
                }
                else
                {
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = new object[]
                    {
                                string.IsNullOrWhiteSpace(note) ? "獲取八達通查詢編號失敗，請檢查電腦與八達通機的連接狀態" : note,
                                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                    };
                }
                // The reader output is stored on both branches so that the report shows what the
                // reader said.
                op.ResponseData = responseData;
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception ends here with the same connection message as the other methods.
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[]
                {
                                "八達通機連接異常，請檢查連接線和COM口",
                                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                };
                Log.Instance.SaveLogAt(LogType.Error, string.Format("{0}{1}", "[EnquiryPerformTask] ", ex.Message));
            }
            finally
            {
                // RequestType is "Enquiry" here as well, so the server receives the same report
                // shape for both kinds of enquiry.
                Dictionary<object, object> dc = new Dictionary<object, object>
                    {
                        { "RequestParameters",  op.RequestParameters},
                        { "ResponseData",  op.ResponseData },
                        { "UserId", UserId },
                        { "UserToken", UserToken },
                        { "AppEstateId", op.AppEstateId },
                        { "AddIpAddress", op.Location},
                        { "RequestType","Enquiry" }
                    };

                RequestMerchant("ORRequestData", dc);
            }
        }

        /// <summary>
        /// 立即取消
        /// </summary>
        public async Task StartCancelOctopus(long UserId, string UserToken, string HInvoiceIdList, string TransID)
        {
            OctopusParam op = new OctopusParam();
            Dictionary<string, object> pd = new Dictionary<string, object>();
            try
            {
                // InvoiceIdList and TransID are serialized before anything can fail. Every cancel
                // report therefore carries them, even when port initialisation fails or TransID is
                // empty.
                pd.Add("InvoiceIdList", HInvoiceIdList);
                pd.Add("TransID", TransID);
                op.RequestParameters = JsonConvert.SerializeObject(pd);
                op.MasterSecret = Settings.MasterSecretCode;
                op.UserId = UserId;
                op.UserToken = UserToken;
                op.Version = "1.0.0";
                op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                op.DeviceInfo = "TelriRix Admin";
                op.Location = PublishFunction.GetMacAddr_Local();
                op.Language = 1;
                op.ClientType = 5;
                // Also copied onto op, but the report reads the invoice list only through
                // RequestParameters.
                op.InvoiceIdList = HInvoiceIdList;


                // Port initialisation happens before TransID is checked, so an empty TransID still
                // opens the port on first use.
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    var initCommResult = OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());

                    if (initCommResult != 0)//連接讀頭
                    {
                        op.ResponseData = "八達通機連接異常，請檢查連接線和COM口";
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = new object[]
                        {
                "八達通機連接異常，請檢查連接線和COM口",
                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                        };
                        return;
                    }

                    StaffInfo.CurrentUser.IsInitComm = true;
                }

                // A blank TransID skips the reader. The message is sent with the StatusCode value
                // rather than Error_OctopusReader.
                if (!string.IsNullOrWhiteSpace(TransID))
                {
                    string responseData = "";
                    string note = "";
                    // CancelAction returns true on success. Its responseData is stored before the
                    // branch, so the report carries the reader output for both outcomes.
                    bool result = OctopusReaderInvoke.ORInstance.CancelAction(TransID, ref responseData, ref note);
                    op.ResponseData = responseData;
                    if (result)
                    {
                        // Both outcomes call ShowCancelResult. The page tells them apart by the
                        // second argument: StatusCode or Error_OctopusReader.
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowCancelResult";
                        StaffInfo.CurrentUser.objArray = new object[]
                        {
                "已取消八達通機上一步操作",
                Convert.ToInt32(State.Code.StatusCode).ToString()
                        };
                    }
                    else
                    {
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowCancelResult";
                        StaffInfo.CurrentUser.objArray = new object[]
                        {
                string.IsNullOrWhiteSpace(note) ? "取消失敗，當前無法取消" : note,
                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                        };
                    }
                }
                else
                {
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = new object[]
                    {
                "交易號為空，請重新發起操作",
                Convert.ToInt32(State.Code.StatusCode).ToString()
                    };

                }
            }
            catch (Exception ex)
            {
                // Exceptions from CancelAction or the setup above are shown as a connection error,
                // logged with the "[CancelPerformTask]" tag.
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[]
                {
                "八達通機連接異常，請檢查連接線和COM口",
                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                };
                Log.Instance.SaveLogAt(LogType.Error, string.Format("{0}{1}", "[CancelPerformTask] ", ex.Message));
            }
            finally
            {
                // ResponseData is only set when InitComm failed or CancelAction ran. In the
                // blank-TransID case the report has no response.
                Dictionary<object, object> dc = new Dictionary<object, object>
                    {
                        { "RequestParameters",  op.RequestParameters},
                        { "ResponseData",  op.ResponseData },
                        { "UserId", UserId },
                        { "UserToken", UserToken },
                        { "AppEstateId", op.AppEstateId },
                        { "AddIpAddress", op.Location},
                        { "RequestType","Cancel" }
                    };

                RequestMerchant("ORRequestData", dc);
            }
        }

        /// <summary>
        /// 立即增值
        /// </summary>
        public async Task StartAddValueOctopus(long UserId, string UserToken, decimal AddValueAmount)
        {
            // Steps run in this order: open the port, validate the amount, fetch a sequence number
            // from the server with retries, check the upload window, then ask the reader to add
            // value.
            OctopusParam op = new OctopusParam();
            Dictionary<string, object> pd = new Dictionary<string, object>();
            try
            {
                op.MasterSecret = Settings.MasterSecretCode;
                op.UserId = UserId;
                op.UserToken = UserToken;
                op.Version = "1.0.0";
                op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                op.DeviceInfo = "TelriRix Admin";
                op.Location = PublishFunction.GetMacAddr_Local();
                op.Language = 1;
                op.ClientType = 5;


                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    var initCommResult = OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());

                    if (initCommResult != 0)//連接讀頭
                    {
                        op.ResponseData = "八達通機連接異常，請檢查連接線和COM口";
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = new object[]
                        {
                "八達通機連接異常，請檢查連接線和COM口",
                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                        };
                        return;
                    }

                    StaffInfo.CurrentUser.IsInitComm = true;
                }

                // The amount is validated only after the port has been opened. A zero or negative
                // amount can therefore still trigger InitComm on first use before it is rejected
                // and reported.
                if (AddValueAmount <= 0)
                {
                    Log.Instance.OctopusSaveLog("增值金額必須大於0,請重新輸入正確金額", DateTime.Now);
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = new object[]
                    {
                            "增值金額必須大於0",
                            Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                    };
                    return;
                }
                else
                {
                    // Multiplied by 10 and rounded by Convert.ToInt32, which rounds halves to the
                    // nearest even integer. For example, 50 gives 500, 12.34 gives 123.4 and then
                    // 123, and 0.25 gives 2.5 and then 2. Amounts whose scaled value exceeds
                    // int.MaxValue throw OverflowException, which the catch handles.
                    int amt = Convert.ToInt32(AddValueAmount * 10);
                    // Set before op is serialized, so the server request carries DoType 2. It is
                    // also the final character of the fallback sequence number built below.
                    op.DoType = 2;
                    string retStr = "";

                    // parameters is a class field, not a local, and is replaced on each call.
                    // JsonData holds the whole serialized op.
                    parameters = new Dictionary<dynamic, dynamic>();
                    parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                    // Calls the GetOctopusSequenceNo interface, passing 60000 as the timeout
                    // argument. An empty or whitespace reply counts as failure.
                    retStr = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "GetOctopusSequenceNo", 60000);


                    // At most three retries follow, for up to four requests in all. Before each
                    // retry, the method awaits a message box, then Thread.Sleep blocks the current
                    // thread for 3 seconds, then it logs which retry it is.
                    if (string.IsNullOrWhiteSpace(retStr))
                    {
                        await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 3000);
                        System.Threading.Thread.Sleep(3000);
                        Log.Instance.SaveLog("GetOctopusSequenceNo 重試第一次");
                        retStr = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "GetOctopusSequenceNo", 60000);
                    }

                    if (string.IsNullOrWhiteSpace(retStr))
                    {
                        await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 3000);
                        System.Threading.Thread.Sleep(3000);
                        Log.Instance.SaveLog("GetOctopusSequenceNo 重試第二次");
                        retStr = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "GetOctopusSequenceNo", 60000);
                    }

                    if (string.IsNullOrWhiteSpace(retStr))
                    {
                        await ShowMessageBoxAsync("網絡異常，系統正在重試中，請稍後。Network exception, system is retrying, please wait.", "提示", 3000);
                        System.Threading.Thread.Sleep(3000);
                        Log.Instance.SaveLog("GetOctopusSequenceNo 重試第三次");
                        retStr = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "GetOctopusSequenceNo", 60000);
                    }

                    string responseData = "";
                    string note = "";

                    // Without any reply after the retries, the method skips the upload-window
                    // check and the reader, and shows the receipt-number failure in the else
                    // branch.
                    if (!string.IsNullOrWhiteSpace(retStr))
                    {
                        string checkMsg = "";
                        // Unlike the enquiry methods, here the window check runs after the server
                        // call. A blocked time therefore still costs one server round trip before
                        // returning.
                        if (CheckTime(ref checkMsg))
                        {
                            Log.Instance.OctopusSaveLog("當前處於上數中,無法繼續交易", DateTime.Now);

                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = new object[]
                            {
                         $"非常抱歉，當前處於上數中，請閣下耐心等待{checkMsg}（為保證上數文件中的記錄不丟失，在到達上數時間前後90秒內將暫時無法繳費）",
                         Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                            };
                            return;
                        }

                        // If StateList is null or empty, the [0] access below throws, and the
                        // catch shows the connection error.
                        var BookInfoResult = JsonConvert.DeserializeObject<BookInfoResult>(retStr);

                        #region 上數
                        string octResult = "";
                        // When the first state reports success, the server's sequence number is
                        // used; any other state code falls back to a locally built one.
                        if (BookInfoResult.StateList[0].StateCode == Convert.ToInt32(State.Code.StatusCode))
                        {
                            octResult = BookInfoResult.ResultData.OctopusSequenceNo;
                        }
                        else
                        {
                            // The fallback is the current time as the 12 digits yyMMddHHmmss
                            // followed by DoType, giving 13 characters that end in "2".
                            octResult = DateTime.Now.ToString("yyMMddHHmmss") + op.DoType;
                        }
                        #endregion


                        // The scaled amount is passed as a string, so 50 becomes "500", along with
                        // the sequence number. As with Enquiry, a blank returned ID means failure.
                        string transID = OctopusReaderInvoke.ORInstance.AddValue(amt.ToString(), octResult, ref responseData, ref note);
                        if (!string.IsNullOrWhiteSpace(transID))
                        {
                            pd.Add("TransID", transID);
                            // As in the enquiry methods, RequestParameters is serialized after
                            // the TransID is added, so the server report includes it. On failure
                            // RequestParameters stays unset.
                            op.RequestParameters = JsonConvert.SerializeObject(pd);
                            // On success the page is asked to prompt for a card tap and receives
                            // the transaction ID as the third argument.
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowAddValueResult";
                            StaffInfo.CurrentUser.objArray = new object[]
                            {
                                    $"請拍卡進行充值",
                                    Convert.ToInt32(State.Code.StatusCode).ToString(),
                                    transID
                            };
                        }
                        else
                        {
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = new object[]
                            {
                                    string.IsNullOrWhiteSpace(note) ? "獲取八達通增值編號失敗，請檢查電腦與八達通機的連接狀態" : note,
                                    Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                            };
                        }
                    }
                    else
                    {
                        // Reached only when all four server requests returned nothing.
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = new object[]
                        {
                                    "獲取八達通收據編號失敗，請檢查網絡環境正常後再試",
                                    Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                        };
                    }
                    // responseData starts as an empty string, so after a network failure the
                    // report records an empty response rather than null.
                    op.ResponseData = responseData;
                }
            }
            catch (Exception ex)
            {
                // Exceptions here include a failed deserialization, an empty StateList and an
                // amount overflow. All of them are shown as a reader connection error, logged with
                // the "[AddValuePerformTask]" tag.
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[]
                {
                "八達通機連接異常，請檢查連接線和COM口",
                Convert.ToInt32(State.Code.Error_OctopusReader).ToString()
                };
                Log.Instance.SaveLogAt(LogType.Error, string.Format("{0}{1}", "[AddValuePerformTask] ", ex.Message));
            }
            finally
            {
                // RequestType "AddValue" separates these reports from the enquiry and cancel
                // reports.
                Dictionary<object, object> dc = new Dictionary<object, object>
                    {
                        { "RequestParameters",  op.RequestParameters},
                        { "ResponseData",  op.ResponseData },
                        { "UserId", UserId },
                        { "UserToken", UserToken },
                        { "AppEstateId", op.AppEstateId },
                        { "AddIpAddress", op.Location},
                        { "RequestType","AddValue" }
                    };

                RequestMerchant("ORRequestData", dc);
            }
        }
    }
}
