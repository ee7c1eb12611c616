/*
 * Drives the A8 payment terminal through OBDEVANInvoker and the Octopus reader through ORInstance,
 * and uploads the terminal's local request logs over FTP. Every outcome is stored as a function
 * name and argument array on StaffInfo.CurrentUser instead of being returned. ReprintTaskCharge
 * sends a reprint command and turns failure codes into text through ErrorMessage.
 * EnquiryOctopusIDmTask opens the reader's COM port once, checks a blocked time window, starts an
 * enquiry and polls for card data. Both fill an OctopusParam as they go and post it through
 * RequestMerchant from their finally blocks. None of the async methods awaits anything, so each
 * runs to completion on the caller's thread before its Task is returned.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CefSharp.WinForms;
using EFTECRCOMDLL;
using Helper;
using Model;
using Newtonsoft.Json;
using static SerialPortRequest.OctopusReaderInvoke;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        /// <summary>
        /// 重新打印收據
        /// </summary>
        /// <param name="UserId"></param>
        /// <param name="UserToken"></param>
        /// <param name="Misid"></param>
        /// <returns></returns>
        public async Task ReprintTaskCharge(long UserId, string UserToken, string Misid)
        {
            // Collects the fields of the record that the finally block posts. RequestParameters
            // and ResponseData stay null until the terminal call has been made, and the finally
            // block tests RequestParameters for that.
            OctopusParam oParam = new OctopusParam();
            try
            {
                #region 记录日志数据
                oParam.MasterSecret = Settings.MasterSecretCode;
                oParam.UserId = UserId;
                oParam.UserToken = UserToken;
                oParam.Version = "1.0.0";
                oParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                oParam.DeviceInfo = "TelriRix Admin";
                // The local MAC address is kept in Location and posted as AddIpAddress.
                oParam.Location = PublishFunction.GetMacAddr_Local();
                oParam.Language = 1;
                oParam.ClientType = 5;
                #endregion

              
                #region A8打印
                // Without an A8 login token no reprint is attempted. The failure is reported,
                // logged and posted here, with the fixed text as both request and response.
                if (string.IsNullOrWhiteSpace(StaffInfo.CurrentUser.A8Token))
                {
                    // Message is a static field, so every instance and every concurrent call
                    // writes to the same string.
                    Message = "線下支付終端未登錄";
                    object[] objArray = new object[]
                                {
                                    Message,
                                    Convert.ToInt32(State.Code.ERROR).ToString()
                                };
                    // Results are not returned. The method leaves the name of the function to call
                    // and its arguments on StaffInfo.CurrentUser: the message first, then the
                    // error code as a string.
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowReprintFail";
                    StaffInfo.CurrentUser.objArray = objArray;

                    Log.Instance.SaveLog("[ReprintTaskCharge] " + Message);
                    #region 保存请求记录
                    Dictionary<Object, Object> param = new Dictionary<Object, Object>();
                    param.Add("RequestParameters", "線下支付終端未登錄");
                    param.Add("ResponseData", "線下支付終端未登錄");
                    param.Add("UserId", UserId);
                    param.Add("UserToken", UserToken);
                    param.Add("AppEstateId", oParam.AppEstateId);
                    param.Add("AddIpAddress", oParam.Location);
                    param.Add("RequestType", "Reprint");
                    RequestMerchant("A8RequestData", param);
                    #endregion
                    // The finally block still runs after this return, but posts no second record
                    // while RequestParameters is unset.
                    return;
                }

                // Created before the inner try so that the request can still be serialized for the
                // record after a failed call.
                Reprint salesEntity = new Reprint();
                string result = "";
                CommonReturn salesResult = new CommonReturn();
                try
                {
                    //1.发起交易
                    salesEntity.name = "spos.reprint";
                    // The reprint picks an earlier sale by its misid. The login token and the
                    // sale's transtype go in the same JSON command.
                    salesEntity.token = StaffInfo.CurrentUser.A8Token;
                    salesEntity.payload.misid = Misid;
                    salesEntity.payload.transtype = "spos.sales";

                    // Sends the JSON command to the terminal on A8Port and takes back the raw
                    // reply string. An empty reply is left unparsed, so salesResult keeps the
                    // instance created above.
                    result = OBDEVANInvoker.AsyncCall(StaffInfo.CurrentUser.A8Port, JsonConvert.SerializeObject(salesEntity), true);

                    if (!string.IsNullOrWhiteSpace(result))
                        salesResult = JsonConvert.DeserializeObject<CommonReturn>(result);
                }
                catch (Exception ex)
                {
                    // A failed call or an unparseable reply is not rethrown. It is logged and
                    // replaced by a fresh CommonReturn, so the status check below still runs.
                    Log.Instance.SaveLogAt(LogType.ERROR, "[ReprintTaskCharge] " + ex.Message);
                    salesResult = new CommonReturn();
                }


                // DeserializeObject returns null for the JSON text null, so this guard keeps the
                // status check from throwing.
                if (salesResult == null)
                {
                    salesResult = new CommonReturn();
                }

                // Only 200 counts as success. Any other status goes to ErrorMessage; for example,
                // result 4353 is shown as the paper-jam text after the fixed prefix.
                if (salesResult.result != 200)
                {
                    // Codes that are not listed get the generic text with the number in brackets.
                    Message = "打印收據失敗，" + ErrorMessage(salesResult.result);
                    object[] objArray = new object[]
                                {
                                    Message,
                                    Convert.ToInt32(State.Code.ERROR).ToString()
                                };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowReprintFail";
                    StaffInfo.CurrentUser.objArray = objArray;

                    // Setting the request here is what makes the finally block post a record for a
                    // failure reported by the terminal.
                    oParam.RequestParameters = JsonConvert.SerializeObject(salesEntity);
                    oParam.ResponseData = result;

                    // The finally block still runs after this return and posts the serialized
                    // request together with the raw reply.
                    Log.Instance.SaveLog("[ReprintTaskCharge] " + Message);
                    return;
                }

                // On success the code sent is OK, and the same request and reply are left for the
                // record.
                Message = "打印收據成功";
                object[] objArray1 = new object[]
                              {
                                    Message,
                                    Convert.ToInt32(State.Code.OK).ToString()
                              };
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowReprintSuccess";
                StaffInfo.CurrentUser.objArray = objArray1;

                oParam.RequestParameters = JsonConvert.SerializeObject(salesEntity);
                oParam.ResponseData = result;
                #endregion
            }
            catch (Exception ex)
            {
                #region 返回打印失败
                // Reached for exceptions outside the terminal call itself, such as a missing
                // current user or a failed serialization. The text names the terminal connection
                // in every case.
                object[] objArray = new object[]
                {
                    "打印收據失敗，線下支付終端連接異常",
                    Convert.ToInt32(State.Code.ERROR).ToString()
                };
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowReprintFail";
                StaffInfo.CurrentUser.objArray = objArray;

                Log.Instance.SaveLogAt(LogType.ERROR, "[ReprintTaskCharge] " + ex.Message);
                #endregion
            }
            finally
            {
                #region 保存请求记录
                // Runs on every exit from the method, including the returns above.
                Dictionary<Object, Object> param = new Dictionary<Object, Object>();
                param.Add("RequestParameters", oParam.RequestParameters);
                param.Add("ResponseData", oParam.ResponseData);
                param.Add("UserId", UserId);
                param.Add("UserToken", UserToken);
                param.Add("AppEstateId", oParam.AppEstateId);
                param.Add("AddIpAddress", oParam.Location);
                param.Add("RequestType", "Reprint");
                // Unset only on the not-logged-in path, which has posted its own record.
                if (oParam.RequestParameters != null)
                    RequestMerchant("A8RequestData", param);
                #endregion
            }
        }

        /// <summary>
        /// Maps a terminal status to user-facing text. Every message, the generic one included,
        /// carries the status in brackets. Listed codes are matched exactly; for example, 0 gives
        /// the connection-lost text and 4352 the out-of-paper text.
        /// </summary>
        private static string ErrorMessage(Int32 Status)
        {
            String Message = "線下支付終端異常(" + Status.ToString() + ")";

            if (Status == 0)
            {
                Message = "線下支付終端連接中斷，請重試；如多次後依舊異常，請關閉TelriRix Admin POS，重啟線下支付終端後重新進行操作(0)。";
            }
            else if (Status == 207)
            {
                Message = "線下支付終端異常！請關閉TelriRix Admin POS重新進行登錄(207)！";
            }
            else if (Status == 400)
            {
                Message = "線下支付終端異常！請重試；如多次後依舊異常，請關閉TelriRix Admin POS，重啟線下支付終端後重新進行操作(400)";
            }
            else if (Status == 401)
            {
                Message = "線下支付終端未授權，請關閉TelriRix Admin POS重新進行登錄(401)！";
            }
            else if (Status == 402)
            {
                Message = "線下支付終端未開通此支付渠道，請聯繫TelriRix管理員協助處理(402)！";
            }
            else if (Status == 403)
            {
                Message = "線下支付終端異常！請關閉TelriRix Admin POS重新進行登錄(403)！";
            }
            else if (Status == 404)
            {
                Message = "未找到交易，請重試(404)！";
            }
            else if (Status == 409)
            {
                Message = "線下支付終端上一次操作還未完成，請先取消當前操作(409)";
            }
            else if (Status == 500)
            {
                Message = "交易失敗，重新發起交易(500)";
            }
            else if (Status == 501)
            {
                Message = "支付碼錯誤，請檢查使用的支付碼是否為對應渠道的支付碼(501)";
            }

            else if (Status == 4352)
            {
                Message = "線下支付終端打印機缺紙，請先添加打印紙(4352)！";
            }
            else if (Status == 4353)
            {
                Message = "線下支付終端打印機卡紙，請先檢查打印機(4353)！";
            }
            else if (Status == 44032)
            {
                Message = "支付金額有誤，金額必須為大於0的整數(44032)";
            }
            else if (Status == 44037)
            {
                Message = "線下支付終端異常！請聯繫TelriRix管理員協助處理(44037)！";
            }
            else if (Status == 45312)
            {
                Message = "交易已撤銷，不可重複撤銷(45312)！";
            }
            return Message;
        }

        #region A8上传日志
        /// <summary>
        /// Starts the upload and discards the Task. Because RequestLog never awaits, the whole
        /// upload runs before this returns. Any exception escaping it would be stored in the
        /// discarded Task instead of being thrown here.
        /// </summary>
        public void A8RequestLog(string EstateName)
        {
            RequestLog(EstateName);
        }
        /// <summary>
        /// Uploads every file in the local Error folder and then the local Response folder to
        /// matching remote folders. Each uploaded file is moved to an archive, and one combined
        /// outcome is reported at the end.
        /// </summary>
        private async Task RequestLog(string EstateName)
        {
            // Stays true unless an upload returns anything other than 1 or an exception occurs. A
            // missing or empty local folder therefore counts as success.
            Boolean IsSuccess = true;
            try
            {
                #region Error
                // Remote target folder. MakeDirA8 is called before each pass so that the uploads
                // have somewhere to go.
                string FolderPath = "A8RequestLog//Error";
                FTPHelper.MakeDirA8(FolderPath, StaffInfo.CurrentUser.FTPHostname, StaffInfo.CurrentUser.FTPUsername,
                StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl);

                System.Collections.ArrayList arrFileCollection = new System.Collections.ArrayList();

                // Local source root. Uploaded files are moved out of it, so a later run only sends
                // the files still left here.
                string UploadDirectoryPath = System.Configuration.ConfigurationManager.AppSettings.Get("A8RequestLog");
                // Archive root that successfully uploaded files are moved under.
                string Old_UploadDirectoryPath = System.Configuration.ConfigurationManager.AppSettings.Get("A8LogFolderPath");

                System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(UploadDirectoryPath + "/Error");
                //获取文件列表
                if (dir != null)
                {
                    if (dir.Exists)
                    {
                        // Only the top level of the folder is listed; files in subfolders are not
                        // uploaded.
                        System.IO.FileInfo[] allFiles = dir.GetFiles();

                        foreach (System.IO.FileInfo item in allFiles)
                        {
                            // A result of 1 means the upload succeeded. Any other result leaves
                            // the file in place for a later run and marks the whole run as failed.
                            int ResultId = FTPHelper.UploadFileA8(item, FolderPath, StaffInfo.CurrentUser.FTPHostname, StaffInfo.CurrentUser.FTPUsername,
                                StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl);



                            if (ResultId == 1)
                            {
                                //移动文件

                                string NewFile = Old_UploadDirectoryPath + "/Error/" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                // Each uploaded file goes into a folder named by a 17-digit
                                // timestamp running from year to millisecond. Files moved within
                                // the same millisecond share a folder.
                                if (!System.IO.Directory.Exists(NewFile))
                                {
                                    System.IO.Directory.CreateDirectory(NewFile);
                                }
                                System.IO.File.Move(item.FullName, NewFile + "/" + item.Name);

                            }
                            else
                            {
                                IsSuccess = false;
                            }
                        }
                    }
                }
                #endregion

                #region Response
                // Second pass, the same as the first but for the Response folders on both sides.
                FolderPath = "A8RequestLog//Response";
                FTPHelper.MakeDirA8(FolderPath, StaffInfo.CurrentUser.FTPHostname, StaffInfo.CurrentUser.FTPUsername,
                StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl);
                dir = new System.IO.DirectoryInfo(UploadDirectoryPath + "/Response");
                //获取文件列表
                if (dir != null)
                {
                    if (dir.Exists)
                    {
                        System.IO.FileInfo[] allFiles = dir.GetFiles();
                        foreach (System.IO.FileInfo item in allFiles)
                        {
                            int ResultId = FTPHelper.UploadFileA8(item, FolderPath, StaffInfo.CurrentUser.FTPHostname, StaffInfo.CurrentUser.FTPUsername,
                                StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl);



                            if (ResultId == 1)
                            {
                                //移动文件

                                string NewFile = Old_UploadDirectoryPath + "/Response/" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                if (!System.IO.Directory.Exists(NewFile))
                                {
                                    System.IO.Directory.CreateDirectory(NewFile);
                                }
                                System.IO.File.Move(item.FullName, NewFile + "/" + item.Name);
                            }
                            else
                            {
                                IsSuccess = false;
                            }
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // One catch covers both passes, so an exception skips the remaining files,
                // including the whole Response pass if it comes during the Error pass.
                IsSuccess = false;
                Log.Instance.SaveLogAt(LogType.ERROR, "[RequestLog] " + ex.Message);
            }

            // The combined outcome is reported as RequestLogFail or RequestLogSuccess, in the same
            // text-and-code form the other methods use.
            if (!IsSuccess)
            {
                object[] objArray = new object[]
                            {
                                    "上傳失敗",
                                    Convert.ToInt32(State.Code.ERROR).ToString()
                            };
                StaffInfo.CurrentUser.WBJSFunctionName = "RequestLogFail";
                StaffInfo.CurrentUser.objArray = objArray;
            }
            else
            {
                //返回JS方法
                object[] objArray = new object[]
                                    {
                                            "上傳成功",
                                            Convert.ToInt32(State.Code.OK).ToString()
                                    };
                StaffInfo.CurrentUser.WBJSFunctionName = "RequestLogSuccess";
                StaffInfo.CurrentUser.objArray = objArray;
            }
        }
        #endregion

        #region 界面读卡机请求字段
        /// <summary>
        /// 八达通读卡机接收下数接口对象
        /// </summary>
        ComPortController NewObject = new ComPortController();
        OctopusAccessFunction octopusAccessFunction = new OctopusAccessFunction();
        OctopusFunction octopusFunction = new OctopusFunction();
        Api.OctopusRequest _octopusRequest = new Api.OctopusRequest();
        Dictionary<Object, Object> parameters = null;
        /// <summary>
        /// Allocates 1024 bytes of unmanaged memory for each instance when the instance is created.
        /// </summary>
        IntPtr PollData = System.Runtime.InteropServices.Marshal.AllocHGlobal(1024);

        /// <summary>
        /// Static shared instance. Creating it runs the field initializers above, including the
        /// 1024-byte allocation.
        /// </summary>
        public static TelriRixJSEvent Instance = new TelriRixJSEvent();
        /// <summary>
        /// Static, so one message string is shared by all instances and overwritten by each reprint
        /// call.
        /// </summary>
        private static string Message = "";

        /// <summary>
        /// 取消线下充值
        /// </summary>
        public Boolean isCancelPayment = false;
        /// <summary>
        /// 正在执行取消线下充值
        /// </summary>
        public Boolean isCancelling = false;
        #endregion

        #region EnquiryOctopusIDmTask 查询八达通编号

        /// <summary>
        /// 查询八达通客户编号
        /// </summary>
        /// <returns></returns>
        public async Task EnquiryOctopusIDmTask()
        {
            // Record for this enquiry. It is posted from the finally block on every exit, with
            // UserId 0 and an empty token.
            OctopusParam octopusParam = new OctopusParam();
            Dictionary<String, Object> _Parameter = new Dictionary<String, Object>();
            try
            {
                #region 保存交易数据
                // Serialized while _Parameter is still empty; it is serialized again once the
                // TransID is added.
                octopusParam.RequestParameters = JsonConvert.SerializeObject(_Parameter);
                octopusParam.MasterSecret = Settings.MasterSecretCode;
                octopusParam.UserId = 0;
                octopusParam.UserToken = "";
                octopusParam.Version = "1.0.0";
                octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                octopusParam.DeviceInfo = "TelriRix Admin";
                octopusParam.Location = PublishFunction.GetMacAddr_Local();
                octopusParam.Language = 1;
                octopusParam.ClientType = 5;
                octopusParam.InvoiceIdList = "";
                #endregion

                #region 初始化八达通
                // The COM port is opened once for the current user. IsInitComm is set only after
                // InitComm returns 0, so a failed open is tried again on the next call.
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    // The port number from settings becomes a name such as COM3 for port 3.
                    int initcomm = ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                    if (initcomm != 0)
                    {
                        // A failed open is stored as the response text and reported. The finally
                        // block still posts the record, with {} as the request.
                        octopusParam.ResponseData = "八達通機連接異常，請檢查連接線和COM口";
                        object[] objArraya = new object[]
                        {
                                "八達通機連接異常，請檢查連接線和COM口",
                                Convert.ToInt32(State.Code.ERROR).ToString()
                        };
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = objArraya;
                        return;
                    }
                    StaffInfo.CurrentUser.IsInitComm = true;
                }
                #endregion

                #region 八达通轮询
                #region 充值前获取当前八达通信息并判断当前时间是否处于可充值时间段

                String TimeMessage = "";
                // A true result from CheckTime means the present time falls in the blocked window.
                // TimeMessage is inserted into the text, and the record is posted with a null
                // response.
                if (CheckTime(ref TimeMessage))
                {
                    object[] objArrayM = new object[]
                                        {
                                                "非常抱歉，當前處於上數中，請閣下耐心等待"+TimeMessage+"（為保證上數文件中的記錄不丟失，在到達上數時間前後90秒內將暫時無法繳費）",
                                                Convert.ToInt32(State.Code.ERROR).ToString()
                                        };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = objArrayM;
                    return;
                }
                #endregion

                String LastError = "";
                String LastWarning = "";
                String CardData = "";
                // An empty transaction ID means the reader never started an enquiry. In that case
                // the reader's errorMessage (LastWarning), if set, is shown instead of the default
                // text; LastError receives the raw reply.
                String HostTransID = ORInstance.Enquiry(ref LastError, ref LastWarning);
                if (!string.IsNullOrWhiteSpace(HostTransID))
                {
                    // Once an ID exists, the request is serialized again, so the posted request
                    // becomes a one-entry object holding TransID.
                    _Parameter.Add("TransID", HostTransID);
                    octopusParam.RequestParameters = JsonConvert.SerializeObject(_Parameter);
                    Int32 NumPollsRequired = 0;
                    Int32 retv = 0;//操作八达通返回值
                    Boolean IsLedOn = false;
                    // At most 60 PerformAction calls, stopping at the first that returns 1. The
                    // loop has no delay between calls.
                    for (int i = 0; i < 60; i++)
                    {
                        #region 查询八达通信息
                        // Every call passes the same HostTransID. The code treats a return of 1 as
                        // finished and reads CardData only then.
                        retv = ORInstance.PerformAction(HostTransID, ref CardData, ref LastError, ref LastWarning, ref NumPollsRequired, ref IsLedOn);
                        if (retv == 1)
                        {
                            break;
                        }
                        #endregion
                    }
                    // Tested again because the loop also ends after 60 calls that never returned
                    // 1.
                    if (retv == 1)
                    {
                        // A finished poll with no card data is reported as a failed read. This
                        // return skips the step that copies LastError into the record.
                        if (string.IsNullOrWhiteSpace(CardData))
                        {
                            object[] objArrayC = new object[]
{
                                        "讀取八達通卡失敗",
                                        Convert.ToInt32(State.Code.ERROR).ToString()
};
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = objArrayC;
                            return;
                        }

                        TransDataModel getTransDataInfo = JsonConvert.DeserializeObject<TransDataModel>(CardData);
                        // remainingValue is divided by 10 and shown with one decimal; for example,
                        // 1234 becomes 123.4 and 5 becomes 0.5.
                        Decimal value = Convert.ToDecimal(getTransDataInfo.remainingValue) / 10;

                        string strIDm = "";
                        // Splits IDm into two-character groups, each followed by a space, so
                        // 0123ABCD becomes 01 23 AB CD with a trailing space. An odd length makes
                        // the last Substring throw, and the catch below handles it.
                        for (int i = 0; i < getTransDataInfo.IDm.Length; i++)
                        {
                            if (i % 2 == 0)
                            {
                                strIDm += getTransDataInfo.IDm.Substring(i, 2);
                                strIDm += " ";
                            }
                        }

                        // The success array holds the card ID, the balance text and the spaced
                        // IDm. Unlike the failure arrays, it has no status code element.
                        object[] objArray = new object[]
                        {
                            getTransDataInfo.cardId,
                            value.ToString("0.0"),
                            strIDm
                        };

                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                        StaffInfo.CurrentUser.objArray = objArray;
                    }
                    else
                    {
                        // After 60 polls without a 1, the reader's warning is shown if it gave
                        // one, and a retry prompt otherwise.
                        object[] objArrayC = new object[]
{
                                        !string.IsNullOrWhiteSpace(LastWarning)?LastWarning:"讀取八達通卡失敗，請重試",
                                        Convert.ToInt32(State.Code.ERROR).ToString()
};
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                        StaffInfo.CurrentUser.objArray = objArrayC;
                    }
                }
                else
                {
                    object[] objArrayC = new object[]
                            {
                                        !string.IsNullOrWhiteSpace(LastWarning)?LastWarning:"獲取八達通查詢編號失敗，請檢查電腦與八達通機的連接狀態",
                                        Convert.ToInt32(State.Code.ERROR).ToString()
                            };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = objArrayC;
                }
                // Only the paths that reach this point get LastError as the response. The earlier
                // returns leave ResponseData as it was set before them.
                octopusParam.ResponseData = LastError;


                #endregion
            }
            catch (Exception ex)
            {
                // Any exception, including a malformed CardData or an odd-length IDm, is shown as
                // a reader connection fault.
                object[] objArray = new object[]
                        {
                                    "八達通機連接異常，請檢查連接線和COM口",
                                    Convert.ToInt32(State.Code.ERROR).ToString()
                        };
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = objArray;

                Log.Instance.SaveLogAt(LogType.ERROR, "[EnquiryOctopusIDmTask] " + ex.Message);
            }
            finally
            {
                #region 更新交易数据


                #region 保存记录信息
                // Posted under ORRequestData, a different key from the A8RequestData used for
                // reprint records, with RequestType Enquiry.
                Dictionary<Object, Object> param = new Dictionary<Object, Object>();
                param.Add("RequestParameters", octopusParam.RequestParameters);
                param.Add("ResponseData", octopusParam.ResponseData);
                param.Add("UserId", 0);
                param.Add("UserToken", "");
                param.Add("AppEstateId", octopusParam.AppEstateId);
                param.Add("AddIpAddress", octopusParam.Location);
                param.Add("RequestType", "Enquiry");
                RequestMerchant("ORRequestData", param);
                #endregion
                #endregion
            }
        }

        #endregion
    }
}
