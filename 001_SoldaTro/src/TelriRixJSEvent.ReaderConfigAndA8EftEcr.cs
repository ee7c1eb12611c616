/*
 * Drives two serial-connected devices and reports how each request turned out. The reader behind
 * SerialPortRequest.OctopusReaderInvoke.ORInstance is handled by GetConfig, SetOnWifi, SetOffWifi,
 * SetOnIP, SetOffIP and SchemeEnquiryPerform. Each of these calls InitComm when needed and hands a
 * request-and-reply record to RequestMerchant. The terminal reached through NewObject is opened by
 * A8OpenPortCharge and sent SALE and REFUND commands by A8InitiatePayment and A8Refund. Those
 * methods parse a '#'-separated ChargeCode and post an OctopusParam as JSON to
 * StaffInfo.CurrentUser.InterfaceUrl. Apart from the bool returns, results travel through
 * StaffInfo.CurrentUser.WBJSFunctionName and objArray (a function name plus a message and
 * status-code pair) and through the class's shared Message and parameters fields.
 */
using Helper;
using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Threading.Tasks;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        /// <summary>
        /// 接收獲取八達通充值終端配置信息請求
        /// </summary>
        public bool GetConfig()
        {
            // Becomes true only when the reader call returns 0 or more; an exception leaves it
            // false.
            bool b_Status = false;
            OctopusParam op = new OctopusParam();
            Dictionary<string, object> dicRequestParameters = new Dictionary<string, object>();
            try
            {
                // IsInitComm lives on StaffInfo.CurrentUser and is shared by the reader requests
                // here, so InitComm runs until one call returns 0. A nonzero result leaves the
                // flag false, so the next request tries again. The reader call below is made
                // either way.
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    int result = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                    if (result == 0)
                    {
                        StaffInfo.CurrentUser.IsInitComm = true;
                    }
                }

                // These fields describe the caller for the record. GetConfig never sets
                // op.RequestParameters, so the record carries whatever a new OctopusParam holds
                // there.
                op.MasterSecret = Settings.MasterSecretCode;
                op.UserId = 0;
                op.UserToken = "";
                op.Version = "1.0.0";
                op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                op.DeviceInfo = "TelriRix Admin";
                // The value from GetMacAddr_Local goes into Location, and the record below sends
                // it under the key AddIpAddress.
                op.Location = PublishFunction.GetMacAddr_Local();
                op.Language = 1L;
                op.ClientType = 5L;
                string strResult = "";
                // The reader fills strResult through ref. Any return of 0 or more counts as
                // success, so 0 and 1 both give true while -1 gives false.
                int res = SerialPortRequest.OctopusReaderInvoke.ORInstance.GetConfig(ref strResult);
                if (res >= 0) b_Status = true;
                op.ResponseData = strResult;
            }
            catch (System.Exception ex)
            {
                // Only the message is logged. The method then returns false, and the finally block
                // still sends the record.
                Log.Instance.SaveLogAt(LogType.SystemErrorLog, "[GetConfig] " + ex.Message);
            }
            finally
            {
                // Runs on success, failure and exception alike, so every call produces one record.
                // After an early exception, ResponseData and Location may still hold what a new
                // OctopusParam gave them. UserId and UserToken go out as 0 and an empty string
                // because these configuration calls carry no user.
                Dictionary<object, object> dic = new Dictionary<object, object>();
                dic.Add("RequestParameters", op.RequestParameters);
                dic.Add("ResponseData", op.ResponseData);
                dic.Add("UserId", 0);
                dic.Add("UserToken", "");
                dic.Add("AppEstateId", op.AppEstateId);
                dic.Add("AddIpAddress", op.Location);
                dic.Add("RequestType", "GetConfig");
                RequestMerchant("ORRequestData", dic);//记录请求和返回
            }
            return b_Status;
        }

        /// <summary>
        /// 接收設置八達通充值終端連接指定Wi-Fi請求
        /// </summary>
        public bool SetOnWifi(string ssid, string ssidPin)
        {
            bool b_Status = false;
            OctopusParam op = new OctopusParam();
            Dictionary<string, object> dicRequestParameters = new Dictionary<string, object>();
            try
            {
                // The SSID and its PIN are serialized into RequestParameters before anything else,
                // so the record keeps them even if InitComm or the reader call throws.
                dicRequestParameters.Add("ssid", ssid);
                dicRequestParameters.Add("ssidPin", ssidPin);
                op.RequestParameters = JsonConvert.SerializeObject(dicRequestParameters);

                // Same lazy InitComm as GetConfig, using the shared IsInitComm flag.
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    int result = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                    if (result == 0)
                    {
                        StaffInfo.CurrentUser.IsInitComm = true;
                    }
                }

                op.MasterSecret = Settings.MasterSecretCode;
                op.UserId = 0;
                op.UserToken = "";
                op.Version = "1.0.0";
                op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                op.DeviceInfo = "TelriRix Admin";
                op.Location = PublishFunction.GetMacAddr_Local();
                op.Language = 1L;
                op.ClientType = 5L;
                string strResult = "";
                // ssid and ssidPin are passed to the reader exactly as received, with no check for
                // null or empty. A return of 0 or more is taken as success.
                int res = SerialPortRequest.OctopusReaderInvoke.ORInstance.SetOnWifi(ssid, ssidPin, ref strResult);
                if (res >= 0) b_Status = true;
                op.ResponseData = strResult;
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLogAt(LogType.SystemErrorLog, "[SetOnWifi] " + ex.Message);
            }
            finally
            {
                // RequestType names the operation, so records from the five configuration calls
                // can be told apart.
                Dictionary<object, object> dic = new Dictionary<object, object>();
                dic.Add("RequestParameters", op.RequestParameters);
                dic.Add("ResponseData", op.ResponseData);
                dic.Add("UserId", 0);
                dic.Add("UserToken", "");
                dic.Add("AppEstateId", op.AppEstateId);
                dic.Add("AddIpAddress", op.Location);
                dic.Add("RequestType", "SetOnWifi");
                RequestMerchant("ORRequestData", dic);//记录请求和返回
            }
            return b_Status;
        }

        /// <summary>
        /// 接收設置八達通充值終端禁用Wi-Fi請求
        /// </summary>
        public bool SetOffWifi()
        {
            bool b_Status = false;
            OctopusParam op = new OctopusParam();
            Dictionary<string, object> dicRequestParameters = new Dictionary<string, object>();
            try
            {
                // Same lazy InitComm step as the other configuration requests.
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    int result = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                    if (result == 0)
                    {
                        StaffInfo.CurrentUser.IsInitComm = true;
                    }
                }

                op.MasterSecret = Settings.MasterSecretCode;
                op.UserId = 0;
                op.UserToken = "";
                op.Version = "1.0.0";
                op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                op.DeviceInfo = "TelriRix Admin";
                op.Location = PublishFunction.GetMacAddr_Local();
                op.Language = 1L;
                op.ClientType = 5L;
                string strResult = "";
                // No arguments go to the reader, and RequestParameters is never set here, so the
                // record holds only the reply and the caller fields.
                int res = SerialPortRequest.OctopusReaderInvoke.ORInstance.SetOffWifi(ref strResult);
                if (res >= 0) b_Status = true;
                op.ResponseData = strResult;
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLogAt(LogType.SystemErrorLog, "[SetOffWifi] " + ex.Message);
            }
            finally
            {
                Dictionary<object, object> dic = new Dictionary<object, object>();
                dic.Add("RequestParameters", op.RequestParameters);
                dic.Add("ResponseData", op.ResponseData);
                dic.Add("UserId", 0);
                dic.Add("UserToken", "");
                dic.Add("AppEstateId", op.AppEstateId);
                dic.Add("AddIpAddress", op.Location);
                dic.Add("RequestType", "SetOffWifi");
                RequestMerchant("ORRequestData", dic);//记录请求和返回
            }
            return b_Status;
        }

        /// <summary>
        /// 接收設置八達通充值終端使用靜態IP請求
        /// </summary>
        public bool SetOnIP(string ethStatic)
        {
            bool b_Status = false;
            OctopusParam op = new OctopusParam();
            Dictionary<string, object> dicRequestParameters = new Dictionary<string, object>();
            try
            {
                // ethStatic is handled as one string. This code neither parses nor checks it; it
                // only keeps this JSON copy for the record and passes the string to SetOnIP.
                dicRequestParameters.Add("ethStatic", ethStatic);
                op.RequestParameters = JsonConvert.SerializeObject(dicRequestParameters);

                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    // Same lazy InitComm step as the other configuration requests.
                    int result = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                    if (result == 0)
                    {
                        StaffInfo.CurrentUser.IsInitComm = true;
                    }
                }

                op.MasterSecret = Settings.MasterSecretCode;
                op.UserId = 0;
                op.UserToken = "";
                op.Version = "1.0.0";
                op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                op.DeviceInfo = "TelriRix Admin";
                op.Location = PublishFunction.GetMacAddr_Local();
                op.Language = 1L;
                op.ClientType = 5L;
                string strResult = "";
                int res = SerialPortRequest.OctopusReaderInvoke.ORInstance.SetOnIP(ethStatic, ref strResult);
                if (res >= 0) b_Status = true;
                op.ResponseData = strResult;
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLogAt(LogType.SystemErrorLog, "[SetOnIP] " + ex.Message);
            }
            finally
            {
                Dictionary<object, object> dic = new Dictionary<object, object>();
                dic.Add("RequestParameters", op.RequestParameters);
                dic.Add("ResponseData", op.ResponseData);
                dic.Add("UserId", 0);
                dic.Add("UserToken", "");
                dic.Add("AppEstateId", op.AppEstateId);
                dic.Add("AddIpAddress", op.Location);
                dic.Add("RequestType", "SetOnIP");
                RequestMerchant("ORRequestData", dic);//记录请求和返回
            }
            return b_Status;
        }

        /// <summary>
        /// 接收設置八達通充值終端使用動態IP請求
        /// </summary>
        public bool SetOffIP()
        {
            bool b_Status = false;
            OctopusParam op = new OctopusParam();
            Dictionary<string, object> dicRequestParameters = new Dictionary<string, object>();
            try
            {
                if (!StaffInfo.CurrentUser.IsInitComm)
                {
                    int result = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                    if (result == 0)
                    {
                        StaffInfo.CurrentUser.IsInitComm = true;
                    }
                }

                op.MasterSecret = Settings.MasterSecretCode;
                op.UserId = 0;
                op.UserToken = "";
                op.Version = "1.0.0";
                op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                op.DeviceInfo = "TelriRix Admin";
                op.Location = PublishFunction.GetMacAddr_Local();
                op.Language = 1L;
                op.ClientType = 5L;
                string strResult = "";
                // Counterpart of SetOnIP: it takes no argument and records no RequestParameters.
                int res = SerialPortRequest.OctopusReaderInvoke.ORInstance.SetOffIP(ref strResult);
                if (res >= 0) b_Status = true;
                op.ResponseData = strResult;
            }
            catch (System.Exception ex)
            {
                Log.Instance.SaveLogAt(LogType.SystemErrorLog, "[SetOffIP] " + ex.Message);
            }
            finally
            {
                Dictionary<object, object> dic = new Dictionary<object, object>();
                dic.Add("RequestParameters", op.RequestParameters);
                dic.Add("ResponseData", op.ResponseData);
                dic.Add("UserId", 0);
                dic.Add("UserToken", "");
                dic.Add("AppEstateId", op.AppEstateId);
                dic.Add("AddIpAddress", op.Location);
                dic.Add("RequestType", "SetOffIP");
                RequestMerchant("ORRequestData", dic);//记录请求和返回
            }
            return b_Status;
        }

        #region 2019-12-25添加充值机器方法

        /// <summary>
        /// 2019-12-25
        /// 发起查询八达通优惠方案
        /// </summary>
        public void SchemeEnquiryPerform(string ChargeCode)
        {
            try
            {
                // ChargeCode must be 'UserId#UserToken'; for example '1001#abc' gives UserId 1001
                // and UserToken 'abc', and any further fields are ignored. A missing '#' throws
                // IndexOutOfRangeException and a non-numeric id throws FormatException, and both
                // land in the catch below.
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
                string UserToken = ChargeCode.Split('#')[1];

                Log.Instance.OctopusSaveLog("發起查詢八達通優惠方案", DateTime.Now);
                // The task has no await inside, so it runs synchronously on this thread and its
                // outcome is left in WBJSFunctionName and objArray rather than returned. Waiting
                // on it brings an exception inside it to the catch below.
                SchemeEnquiryPerformTask(UserId, UserToken).Wait();
            }
            catch (Exception ex)
            {
                // Any failure, whether from parsing or carried out of the task by Wait, is shown
                // with the generic message and the DefaultFail code. The exception itself is not
                // logged here.
                Object[] obj = new Object[2];
                obj[0] = "數據異常";
                obj[1] = Convert.ToInt32(State.Code.DefaultFail).ToString(); ;
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = obj;
            }
        }

        /// <summary>
        /// 2019-12-25
        /// 請求查詢優惠方案狀態
        /// </summary>
        public async Task SchemeEnquiryPerformTask(long UserId, string UserToken)
        {
            // The enquiry runs only when OROpenPort returns a negative value. For zero or more,
            // the method returns without touching WBJSFunctionName or objArray, so the caller sees
            // whatever they already held.
            if (SerialPortRequest.OctopusReaderInvoke.ORInstance.OROpenPort("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString()) < 0)
            {
                // Unlike the configuration calls, this calls InitComm whatever IsInitComm says,
                // and success sets that shared flag for them too.
                int result = SerialPortRequest.OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort.ToString());
                if (result == 0)
                {
                    StaffInfo.CurrentUser.IsInitComm = true;

                    OctopusParam op = new OctopusParam();
                    Dictionary<object, object> dicRequestParameters = new Dictionary<object, object>();
                    Dictionary<string, object> dicRequestParameters1 = new Dictionary<string, object>();
                    try
                    {
                        // ApiKey travels only in the request JSON kept in op.RequestParameters;
                        // the reader call below receives nothing but the ref reply string.
                        dicRequestParameters1.Add("ApiKey", Settings.ApiKey);
                        dicRequestParameters1.Add("CMD", "SETTING");
                        dicRequestParameters1.Add("SUBCMD", "ENQUIRY");
                        string json = JsonConvert.SerializeObject(dicRequestParameters1);

                        op.MasterSecret = Settings.MasterSecretCode;
                        op.RequestParameters = json;
                        op.UserId = UserId;
                        op.UserToken = UserToken;
                        op.Version = "1.0.0";
                        op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                        op.DeviceInfo = "TelriRix Admin";
                        op.Location = PublishFunction.GetMacAddr_Local();
                        op.Language = 1L;
                        op.ClientType = 5L;

                        string strResult = "";
                        #region 请求八达通充值数据
                        // The branch below is chosen from the reply text through success, not from
                        // this return value.
                        Int32 resultCode = SerialPortRequest.OctopusReaderInvoke.ORInstance.QueryDiscountStatus(ref strResult);
                        #region 打印日志
                        // Parses the JSON just built back into a dictionary to write one
                        // 'key:value' line per entry, with ApiKey replaced by *** so this log
                        // never shows the key. For this request the log reads 'ApiKey:***',
                        // 'CMD:SETTING', 'SUBCMD:ENQUIRY', then 'Result:' and the raw reply.
                        Dictionary<string, object> DOctopusData = JsonConvert.DeserializeObject<Dictionary<string, object>>(op.RequestParameters);
                        string OctopusDataResult = "Request Parameters:\r\n";
                        foreach (string key in DOctopusData.Keys)
                        {
                            OctopusDataResult += key + ":" + (key == "ApiKey" ? "***" : DOctopusData[key]) + "\r\n";
                        }
                        OctopusDataResult += "Result:\r\n";
                        OctopusDataResult += strResult + "\r\n";
                        Log.Instance.OctopusSaveLog(OctopusDataResult, DateTime.Now);
                        // success scans the whole log text, but the request lines carry no quotes,
                        // so only a reply containing "result":"ok" gives 0. For example, a reply
                        // {"result": "ok"} gives 0, while {"result":"OK"} or an empty reply gives
                        // -1.
                        Int32 res = success(OctopusDataResult) ? 0 : -1;
                        #endregion
                        if (res < 0)
                        {
                            // On failure the raw reply is still shown, paired with the DefaultFail
                            // code as a string.
                            object[] jsobj2 = new object[2];
                            jsobj2[0] = strResult;
                            jsobj2[1] = Convert.ToInt32(State.Code.DefaultFail).ToString(); ;
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = jsobj2;

                        }
                        else
                        {
                            // ResponseData is filled only on this branch, so a failed enquiry is
                            // recorded without its reply text even though the reply is shown
                            // through jsobj2.
                            op.ResponseData = strResult;
                            object[] obj = new object[2];
                            obj[0] = strResult;
                            obj[1] = Convert.ToInt32(State.Code.Success).ToString();
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                            StaffInfo.CurrentUser.objArray = obj;
                        }
                        #endregion
                    }
                    catch (System.Exception ex)
                    {
                        // An exception here is logged under the QueryDiscountStatus label and
                        // leaves WBJSFunctionName and objArray unset; the finally block still
                        // records the request.
                        Log.Instance.SaveLogAt(LogType.SystemErrorLog, "[QueryDiscountStatus] " + ex.Message);
                    }
                    finally
                    {

                        // UserId and UserToken here are the caller's values, unlike the
                        // configuration records that send 0 and an empty string.
                        dicRequestParameters.Add("RequestParameters", op.RequestParameters);
                        dicRequestParameters.Add("ResponseData", op.ResponseData);
                        dicRequestParameters.Add("UserId", UserId);
                        dicRequestParameters.Add("UserToken", UserToken);
                        dicRequestParameters.Add("AppEstateId", op.AppEstateId);
                        dicRequestParameters.Add("AddIpAddress", op.Location);
                        dicRequestParameters.Add("RequestType", "SchemeEnquiryPerform");
                        RequestMerchant("ORRequestData", dicRequestParameters);//记录请求和返回
                    }
                }
                else
                {
                    // Reached when both OROpenPort and InitComm fail. Here obj[1] holds the int
                    // code itself, while the other branches store it as a string. The number
                    // logged is the InitComm result.
                    object[] obj = new object[2];
                    obj[0] = "Port open fail.";
                    obj[1] = Convert.ToInt32(State.Code.DefaultFail);
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = obj;
                    Log.Instance.SaveLog("[SchemeEnquiryPerform] " + "OROpenPort error code:" + result);
                }
            }
        }

        /// <summary>
        /// 2019-12-25
        /// 接收開啟八達通充值設備
        /// </summary>
        public void A8OpenPortCharge(string ChargeCode)
        {
            // ChargeCode must hold at least four '#'-separated fields: UserId, UserToken,
            // AddIpAddress and AddHostName. Nothing here catches a parse failure, so a short or
            // non-numeric ChargeCode throws to the caller.
            long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
            string UserToken = ChargeCode.Split('#')[1];
            string AddIpAddress = ChargeCode.Split('#')[2];
            string AddHostName = ChargeCode.Split('#')[3];
            // The returned task is not waited on. OpenPortTaskCharge has no await, so it finishes
            // before this line returns, but an exception inside it stays in that task instead of
            // reaching this caller.
            OpenPortTaskCharge(UserId, UserToken, AddIpAddress, AddHostName);
        }

        /// <summary>
        /// 2019-12-25
        /// 開啟八達通充值設備
        /// </summary>
        public async Task OpenPortTaskCharge(long UserId, string UserToken, string AddIpAddress, string AddHostName)
        {
            // op is filled once and used by whichever branch runs. Each branch then sets
            // ErrorFunction, ErrorCode and Message and posts op.
            OctopusParam op = new OctopusParam();

            op.MasterSecret = Settings.MasterSecretCode;
            op.UserId = UserId;
            op.UserToken = UserToken;
            op.Version = "1.0.0";
            op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            op.DeviceInfo = "TelriRix Admin";
            op.Location = PublishFunction.GetMacAddr_Local();
            op.Language = 1L;
            op.ClientType = 5L;

            // Only checks that the machine has at least one serial port. Whether A8Port is among
            // them is left to portOpen below.
            string[] ports = SerialPort.GetPortNames();
            if (ports.Length == 0)
            {
                Message = "未找到鏈接的A8";
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.DefaultFail).ToString();
                // This method reports through ShowPortFail and ShowPortSuccess, not the
                // ShowFailResult and ShowSuccessResult used by the payment calls.
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowPortFail";
                StaffInfo.CurrentUser.objArray = obj;

                // parameters and Message are shared fields of the class, replaced on each call.
                // The server receives the whole OctopusParam serialized under the single key
                // JsonData.
                parameters = new Dictionary<object, object>();
                op.ErrorFunction = "OpenPortTaskCharge";
                op.ErrorCode = Convert.ToInt32(State.Code.DefaultFail).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "OpenPortTaskCharge", 60000);
                Log.Instance.SaveLog("[" + "OpenPortTaskCharge" + "] " + Message);
                return;
            }

            // Three outcomes follow. An already open port reports success without reopening, a
            // fresh open of A8Port reports success, and a failed open reports ShowPortFail. Only
            // the failure branches write to the log.
            if (!NewObject.isPortOpen())
            {
                if (NewObject.portOpen(StaffInfo.CurrentUser.A8Port, 0))
                {
                    Message = "測試成功";
                    Object[] obj = new object[2];
                    obj[0] = Message;
                    obj[1] = Convert.ToInt32(State.Code.Success).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowPortSuccess";
                    StaffInfo.CurrentUser.objArray = obj;

                    parameters = new Dictionary<object, object>();
                    op.ErrorFunction = "OpenPortTaskCharge";
                    // ErrorCode carries the Success code here, so ErrorFunction and ErrorCode name
                    // the call and its outcome rather than only errors.
                    op.ErrorCode = Convert.ToInt32(State.Code.Success).ToString();
                    op.Parameters = "";
                    op.Message = Message;
                    parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                    HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "OpenPortTaskCharge", 60000);
                    return;
                }
                else
                {
                    Message = "鏈接失敗";
                    Object[] obj = new object[2];
                    obj[0] = Message;
                    obj[1] = Convert.ToInt32(State.Code.DefaultFail).ToString();
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowPortFail";
                    StaffInfo.CurrentUser.objArray = obj;

                    parameters = new Dictionary<object, object>();
                    op.ErrorFunction = "OpenPortTaskCharge";
                    op.ErrorCode = Convert.ToInt32(State.Code.DefaultFail).ToString();
                    op.Parameters = "";
                    op.Message = Message;
                    parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                    HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "OpenPortTaskCharge", 60000);
                    Log.Instance.SaveLog("[" + "OpenPortTaskCharge" + "] " + Message);
                    return;
                }
            }
            else
            {
                // The already-open case uses a different message from the fresh open above, so the
                // caller can tell the two success paths apart.
                Message = "鏈接成功";
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.Success).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowPortSuccess";
                StaffInfo.CurrentUser.objArray = obj;

                parameters = new Dictionary<object, object>();
                op.ErrorFunction = "OpenPortTaskCharge";
                op.ErrorCode = Convert.ToInt32(State.Code.Success).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "OpenPortTaskCharge", 60000);
                return;
            }
        }


        /// <summary>
        /// 2019-12-25
        /// 接收電子支付啟動指令
        /// </summary>
        public void A8InitiatePayment(string ChargeCode)
        {
            // ChargeCode needs eight '#'-separated fields in this order: PayType, PayAmount,
            // UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId. For
            // example 'WeChat#12.5#1001#tok#ip#host#m1#e1' gives PayType 'WeChat' and PayAmount
            // 12.5. Convert.ToDecimal reads the amount with the current culture's format. Parsing
            // happens before WaitOrShowFail, so a short or malformed ChargeCode throws to the
            // caller instead of showing ShowFailResult.
            string PayType = ChargeCode.Split('#')[0];
            decimal PayAmount = Convert.ToDecimal(ChargeCode.Split('#')[1]);
            long UserId = Convert.ToInt64(ChargeCode.Split('#')[2]);
            string UserToken = ChargeCode.Split('#')[3];
            string AddIpAddress = ChargeCode.Split('#')[4];
            string AddHostName = ChargeCode.Split('#')[5];
            string AppMerchantId = ChargeCode.Split('#')[6];
            string AppEstateId = ChargeCode.Split('#')[7];
            // Runs synchronously and reports through the page fields and the server post; a
            // failure inside it is shown as ShowFailResult.
            WaitOrShowFail(InitiatePayment(PayType, PayAmount, UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId));
        }

        /// <summary>
        /// 2019-12-25
        /// 請求電子支付
        /// </summary>
        public async Task InitiatePayment(string PayType, decimal PayAmount, long UserId, string UserToken, string AddIpAddress, string AddHostName, string AppMerchantId, string AppEstateId)
        {
            // methodName labels the log lines, the ErrorFunction sent to the server and the name
            // passed to the HTTP helper.
            string methodName = "InitiatePayment";
            OctopusParam op = new OctopusParam();

            // op.AppEstateId comes from StaffInfo.CurrentUser, not from the AppEstateId parameter;
            // that parameter goes only to RequestAndResponse.
            op.MasterSecret = Settings.MasterSecretCode;
            op.UserId = UserId;
            op.UserToken = UserToken;
            op.Version = "1.0.0";
            op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            op.DeviceInfo = "TelriRix Admin";
            op.Location = PublishFunction.GetMacAddr_Local();
            op.Language = 1L;
            op.ClientType = 5L;

            // The terminal must already be open. This method does not open it; OpenPortTaskCharge
            // is the method in this file that does.
            if (!NewObject.isPortOpen())
            {
                Message = "暫未鏈接上A8，請點擊測試鏈接";
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.DefaultFail).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = obj;
                parameters = new Dictionary<object, object>();
                op.ErrorFunction = methodName;
                op.ErrorCode = Convert.ToInt32(State.Code.DefaultFail).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, methodName, 60000);
                Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            // Only an exact zero amount is rejected, so a negative amount passes on to the
            // terminal. A PayType that is null, empty or blank is rejected.
            if (string.IsNullOrWhiteSpace(PayType) || PayAmount == 0.0M)
            {
                Message = "交易方式和交易金額不能為空";
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.DefaultFail).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = obj;
                parameters = new Dictionary<object, object>();
                op.ErrorFunction = methodName;
                op.ErrorCode = Convert.ToInt32(State.Code.DefaultFail).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, methodName, 60000);
                Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            // Comparisons are exact and case-sensitive. 'Credit Card' gives EDC, 'WeChat' or
            // 'Alipay' gives EWALLET, and 'OCTOPUS' gives OCTOPUS. Anything else, such as
            // 'alipay', falls back to GENERAL.
            string payTypeEng = "GENERAL";
            if (PayType == "Credit Card")
            {
                payTypeEng = "EDC";
            }
            else if (PayType == "WeChat" || PayType == "Alipay")
            {
                payTypeEng = "EWALLET";
            }
            else if (PayType == "OCTOPUS")
            {
                payTypeEng = "OCTOPUS";
            }

            // The command for the terminal is a JSON object with CMD set to SALE, AMT as a JSON
            // number and the mapped TYPE.
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("CMD", "SALE");
            dic.Add("AMT", PayAmount);
            dic.Add("TYPE", payTypeEng);
            string json = JsonConvert.SerializeObject(dic);
            bool request = true;
            string A8Status = "";
            // RequestAndResponse reports through out values. request says whether the exchange
            // worked, Message is overwritten with its text, and A8Status is appended to it in both
            // branches. The initial values of request and A8Status do not survive the call.
            RequestAndResponse("SALE", json, UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId, out request, out Message, out A8Status);
            // Both outcomes set the result fields and post op to the server; only the failure is
            // also logged.
            if (!request)
            {
                Message += A8Status;
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.DefaultFail).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = obj;


                parameters = new Dictionary<object, object>();
                op.ErrorFunction = methodName;
                op.ErrorCode = Convert.ToInt32(State.Code.DefaultFail).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, methodName, 60000);
                Log.Instance.SaveLog("[" + methodName + "] " + Message);
            }
            else
            {
                // The success message also ends with A8Status, so the caller sees the terminal's
                // status text whatever the outcome.
                Message += A8Status;
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.Success).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                StaffInfo.CurrentUser.objArray = obj;

                parameters = new Dictionary<object, object>();
                op.ErrorFunction = methodName;
                op.ErrorCode = Convert.ToInt32(State.Code.Success).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, methodName, 60000);
                return;
            }

        }

        #region 取消交易
        /// <summary>
        /// 2019-12-25
        /// 接收退貨/退款指令
        /// </summary>
        public void A8Refund(string ChargeCode)
        {
            // Same eight-field ChargeCode as A8InitiatePayment, parsed before WaitOrShowFail, so
            // parse errors reach the caller.
            string PayType = ChargeCode.Split('#')[0];
            decimal PayAmount = Convert.ToDecimal(ChargeCode.Split('#')[1]);
            long UserId = Convert.ToInt64(ChargeCode.Split('#')[2]);
            string UserToken = ChargeCode.Split('#')[3];
            string AddIpAddress = ChargeCode.Split('#')[4];
            string AddHostName = ChargeCode.Split('#')[5];
            string AppMerchantId = ChargeCode.Split('#')[6];
            string AppEstateId = ChargeCode.Split('#')[7];
            WaitOrShowFail(Refund(PayType, PayAmount, UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId));
        }


        /// <summary>
        /// 2019-12-25
        /// 退貨/退款
        /// </summary>
        public async Task Refund(string PayType, decimal PayAmount, long UserId, string UserToken, string AddIpAddress, string AddHostName, string AppMerchantId, string AppEstateId)
        {
            string methodName = "Refund";
            OctopusParam op = new OctopusParam();

            op.MasterSecret = Settings.MasterSecretCode;
            op.UserId = UserId;
            op.UserToken = UserToken;
            op.Version = "1.0.0";
            op.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            op.DeviceInfo = "TelriRix Admin";
            op.Location = PublishFunction.GetMacAddr_Local();
            op.Language = 1L;
            op.ClientType = 5L;

            // Same guards as InitiatePayment: the terminal must already be open, and PayType must
            // be non-blank with a nonzero amount.
            if (!NewObject.isPortOpen())
            {
                Message = "暫未鏈接上A8，請點擊測試鏈接";
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.DefaultFail).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = obj;

                parameters = new Dictionary<object, object>();
                op.ErrorFunction = methodName;
                op.ErrorCode = Convert.ToInt32(State.Code.DefaultFail).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, methodName, 60000);
                Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            if (string.IsNullOrWhiteSpace(PayType) || PayAmount == 0.0M)
            {
                Message = "交易方式和交易金額不能為空";
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.DefaultFail).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = obj;

                parameters = new Dictionary<object, object>();
                op.ErrorFunction = methodName;
                op.ErrorCode = Convert.ToInt32(State.Code.DefaultFail).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, methodName, 60000);
                Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            // This mapping has no OCTOPUS case, so a refund with PayType 'OCTOPUS' is sent with
            // TYPE GENERAL, whereas a sale maps it to OCTOPUS. 'Credit Card' and the two wallet
            // names map as for a sale.
            string payTypeEng = "GENERAL";
            if (PayType == "Credit Card")
            {
                payTypeEng = "EDC";
            }
            else if (PayType == "Alipay" || PayType == "WeChat")
            {
                payTypeEng = "EWALLET";
            }

            Dictionary<string, object> dic = new Dictionary<string, object>();
            // Same command shape as the sale, with CMD set to REFUND.
            dic.Add("CMD", "REFUND");
            dic.Add("AMT", PayAmount);
            dic.Add("TYPE", payTypeEng);
            string json = JsonConvert.SerializeObject(dic);
            bool request = true;
            string A8Status = "";

            RequestAndResponse("REFUND", json, UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId, out request, out Message, out A8Status);
            if (!request)
            {
                Message += A8Status;
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.DefaultFail).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = obj;


                parameters = new Dictionary<object, object>();
                op.ErrorFunction = methodName;
                op.ErrorCode = Convert.ToInt32(State.Code.DefaultFail).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, methodName, 60000);
                Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }
            else
            {
                // On success the server post is sent before the result fields are set. Because the
                // whole method runs synchronously, the caller still sees both once WaitOrShowFail
                // returns.
                Message += A8Status;
                parameters = new Dictionary<object, object>();
                op.ErrorFunction = methodName;
                op.ErrorCode = Convert.ToInt32(State.Code.Success).ToString();
                op.Parameters = "";
                op.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(op));
                HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, methodName, 60000);
                Object[] obj = new object[2];
                obj[0] = Message;
                obj[1] = Convert.ToInt32(State.Code.Success).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                StaffInfo.CurrentUser.objArray = obj;
                return;
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Waits for a terminal job's task, so that an exception inside it (such as a terminal
        /// reply that cannot be read) reaches the page as a failure instead of staying in the task.
        /// </summary>
        private static void WaitOrShowFail(Task task)
        {
            try
            {
                // Wait rethrows a failure wrapped in AggregateException. InitiatePayment and
                // Refund have no await, so by this point the task has already finished and Wait
                // returns or throws at once.
                task.Wait();
            }
            catch (Exception ex)
            {
                // Overwrites whatever result the task had set before it threw. GetBaseException
                // unwraps the AggregateException so the log shows the original message.
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { "數據異常", Convert.ToInt32(State.Code.DefaultFail).ToString() };
                Log.Instance.SaveLog("[WaitOrShowFail] " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// 八達通機回覆是否成功（"result":"ok"）
        /// </summary>
        private bool success(string text)
        {
            // Null is treated as an empty string and gives false. The match is case-sensitive and
            // unanchored, so "result" : "ok" anywhere in the text counts, including inside a
            // longer JSON reply or other surrounding text.
            return System.Text.RegularExpressions.Regex.IsMatch(text ?? "", "\"result\"\\s*:\\s*\"ok\"");
        }
    }
}
