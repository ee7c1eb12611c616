/*
 * Bridges the embedded web page's JavaScript calls to an A8 payment terminal on a serial port and
 * to the merchant server's api/AposA8 endpoints. Each JS entry point parses a '#'-separated
 * argument string and hands off to a worker. The worker talks to the terminal through
 * OBDEVANInvoker and publishes its outcome by setting StaffInfo.CurrentUser.WBJSFunctionName and
 * objArray instead of returning it. Login sends a PIN request and then a sign-in carrying the
 * returned token, and each of these exchanges is reported to the server through RequestMerchant.
 * RequestMerchant first fetches a key pair through GetPublicKey, signs the report with RSA-SHA256
 * and posts it, so a report goes out only after the key fetch succeeds.
 */
using EFTECRCOMDLL;
using Helper;
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        #region 系统通用请求
        /// <summary>
        /// 系统请求
        /// </summary>
        /// <param name="FunctionName"></param>
        /// <param name="JsonDictionary"></param>
        /// <returns></returns>
        public string RequestMerchant(string FunctionName, Dictionary<object, object> JsonDictionary)
        {
            // Stays empty unless the key fetch succeeds and the post completes, so callers get ""
            // both for a rejected key response and for any exception.
            string ResultData = "";
            try
            {
                //应用ID
                string MerchantId = "";
                // The indexers throw if the caller leaves out AppEstateId, UserId, UserToken,
                // AddIpAddress, RequestParameters, ResponseData or RequestType. The catch below
                // then logs and returns "", so every caller must supply all seven keys.
                string EstateId = JsonDictionary["AppEstateId"].ToString();
                long UserId = Convert.ToInt64(JsonDictionary["UserId"]);
                iPublicKeyResult publicKey = GetPublicKey(MerchantId, EstateId, UserId);
                // 1001 is the only accepted key-service code; a null result, any other code or
                // missing key data skips the post entirely.
                if (publicKey != null && publicKey.Code == 1001 && publicKey.ResultData != null)
                {
                    // These keys and values are the signature input, so renaming a key, changing a
                    // value's format or adding a field changes what the server must verify.
                    Dictionary<string, object> dicSign = new Dictionary<string, object>();
                    dicSign.Add("AppMerchantId", MerchantId);
                    dicSign.Add("AppEstateId", EstateId);
                    dicSign.Add("UserId", UserId);
                    dicSign.Add("UserToken", JsonDictionary["UserToken"]);
                    dicSign.Add("AddIpAddress", JsonDictionary["AddIpAddress"]);
                    dicSign.Add("RequestParameters", JsonDictionary["RequestParameters"]);
                    dicSign.Add("ResponseData", JsonDictionary["ResponseData"]);
                    dicSign.Add("RequestType", JsonDictionary["RequestType"]);
                    // Uses local time. In a .NET custom format the '/' is replaced by the
                    // culture's date separator, so the text depends on the machine's culture.
                    dicSign.Add("CurrentServerTime", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    // 3 maps to PRD, 2 to UAT, and every other value, e.g. 1 or 0, to SIT.
                    dicSign.Add("EnvironmentalType", Settings.EnvironmentalType == 3 ? "PRD" : Settings.EnvironmentalType == 2 ? "UAT" : "SIT");
                    // The client private key arrives as PEM and is converted to XML form for
                    // signing; the service public key is converted the same way.
                    string PrivateKey = SignatureUtils.PemToXml(publicKey.ResultData.ClientPrivateKey, true);
                    string PublicKey = SignatureUtils.PemToXml(publicKey.ResultData.ServicePublicKey, false);
                    // sign is added only after signing, so the signature covers all the other
                    // fields but not itself.
                    string retXmlSign = SignatureUtils.RSA_Sha256_Signature(dicSign, PrivateKey);
                    dicSign.Add("sign", retXmlSign);
                    // The base URL has "MerchantService.svc" removed and api/AposA8/ plus the
                    // function name appended. For example, a base ending ".../MerchantService.svc"
                    // with "A8RequestData" posts to ".../api/AposA8/A8RequestData".
                    ResultData = HttpWebRequestHelper.HttpPostJson(Settings.MInterfaceUrl.Replace("MerchantService.svc", "") + "api/AposA8/" + FunctionName, JsonConvert.SerializeObject(dicSign), 2);
                }
            }
            catch (Exception ex)
            {
                // Logs the whole input dictionary under the function name; login reports have
                // their password masked before they get here.
                Log.Instance.SaveLog(ex, LogType.Error, "[" + FunctionName + "]" + JsonConvert.SerializeObject(JsonDictionary));
            }
            return ResultData;
        }

        /// <summary>
        /// Returns the [Description] text of an enum member, or empty when it has none.
        /// Enum.GetName returns null for a value that is not a defined member, and GetField(null)
        /// then throws, so only defined members may be passed.
        /// </summary>
        private static string GetEnumDesc(Enum enumObj)
        {
            Type t = enumObj.GetType();
            FieldInfo fi = t.GetField(Enum.GetName(t, enumObj));
            DescriptionAttribute dar = Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute)) as DescriptionAttribute;
            if (dar == null)
            {
                return string.Empty;
            }
            return dar.Description;
        }

        /// <summary>
        /// Serializes the terminal login request for the server report with payload.password
        /// replaced by asterisks, so the real password goes only to the terminal.
        /// JObject.FromObject builds a separate token tree, so the UserInfo object keeps its
        /// password. Requests without a payload or password are returned unmasked as they are.
        /// </summary>
        private static string SerializeLoginRequestForReport(UserInfo userInfo)
        {
            JObject request = JObject.FromObject(userInfo);
            JObject payload = request["payload"] as JObject;
            if (payload != null && payload["password"] != null)
            {
                payload["password"] = "******";
            }
            return request.ToString(Formatting.None);
        }

        /// <summary>
        /// Asks the server for a key pair, tagging the request with a new GUID as KeyId and
        /// IsLogged "0". A blank reply returns a freshly constructed result object rather than
        /// null, and any exception is logged and returns null.
        /// </summary>
        private static iPublicKeyResult GetPublicKey(string AppMerchantId, string AppEstateId, long UserId)
        {
            string FunctionName = "api/AposA8/GetPublicKey";
            Guid GuId = Guid.NewGuid();
            Dictionary<string, string> dic = new Dictionary<string, string>();
            try
            {
                iPublicKeyResult iPublicKeyResult = new iPublicKeyResult();
                dic.Add("AppMerchantId", AppMerchantId);
                dic.Add("AppEstateId", AppEstateId);
                dic.Add("KeyId", GuId.ToString());
                dic.Add("UserId", UserId.ToString());
                dic.Add("IsLogged", "0");
                string temp = HttpWebRequestHelper.HttpPostJson(Settings.MInterfaceUrl.Replace("MerchantService.svc", "") + FunctionName, JsonConvert.SerializeObject(dic), 2);
                if (!String.IsNullOrWhiteSpace(temp))
                {
                    // The text "null" deserializes to null, which RequestMerchant's null check
                    // also covers.
                    iPublicKeyResult = JsonConvert.DeserializeObject<iPublicKeyResult>(temp);
                }
                return iPublicKeyResult;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex, LogType.Error, "[" + FunctionName + "]" + JsonConvert.SerializeObject(dic));
                return null;
            }
        }


        #endregion
        #region 额外JS接口实现
        /// <summary>
        /// A8端口检查
        /// </summary>
        public void A8PortCheck(string ChargeCode)
        {
            // The returned Task is not awaited. PortCheckTaskCharge contains no await, so its
            // whole body runs before this call returns.
            PortCheckTaskCharge();
        }
        /// <summary>
        /// Opens the configured A8 port only to prove it can be opened, then closes it at once. The
        /// outcome goes to ShowPortCheck as [message, code].
        /// </summary>
        public async Task PortCheckTaskCharge()
        {
            object[] objArray = new object[2];
            try
            {
                bool ret = OBDEVANInvoker.OpenPort(StaffInfo.CurrentUser.A8Port);
                if (!ret)
                {
                    objArray[0] = "A8未連接，請檢查電腦串口是否連接或桌面版POS配置文件中的串口配置是否存在";
                    objArray[1] = Convert.ToInt32(State.Code.Error).ToString();
                }
                else
                {
                    // Releases the port right after the test so this check does not leave it held.
                    OBDEVANInvoker.ClosePort();
                    objArray[0] = "串口連接成功";
                    objArray[1] = Convert.ToInt32(State.Code.Success).ToString();
                }
            }
            catch (Exception)
            {
                // An exception, rather than a false return, is treated as a missing terminal file
                // and gets its own message.
                objArray[0] = "A8缺失文件，請聯繫系統管理員";
                objArray[1] = Convert.ToInt32(State.Code.Error).ToString();
            }

            // The function name and array are set together so the name always matches the array it
            // describes.
            StaffInfo.CurrentUser.WBJSFunctionName = "ShowPortCheck";
            StaffInfo.CurrentUser.objArray = objArray;
        }

        /// <summary>
        /// A8登入验证
        /// </summary>
        /// <param name="ChargeCode"></param>
        public void A8LoginCheck(string ChargeCode)
        {
            LoginCheckTaskCharge();
        }
        /// <summary>
        /// Reports whether a terminal login has succeeded, based on A8LoginUserName, which a
        /// successful sign-in in LoginTaskCharge sets.
        /// </summary>
        public async Task LoginCheckTaskCharge()
        {
            object[] objArray = new object[3];
            // Unlike the other results, index 0 here is the status code and index 1 the user name,
            // with the port at index 2.
            objArray[0] = !String.IsNullOrWhiteSpace(A8LoginUserName) ? Convert.ToInt32(State.Code.Success).ToString() : Convert.ToInt32(State.Code.Error).ToString();
            objArray[1] = !String.IsNullOrWhiteSpace(A8LoginUserName) ? A8LoginUserName : "";
            objArray[2] = StaffInfo.CurrentUser.A8Port;

            StaffInfo.CurrentUser.WBJSFunctionName = "ShowLoginCheck";
            StaffInfo.CurrentUser.objArray = objArray;
        }

        /// <summary>
        /// A8登录
        /// </summary>
        /// <param name="ChargeCode">UserId#UserToken#LoginUserName#LoginPassword</param>
        public void A8LoginCharge(string ChargeCode)
        {
            // ChargeCode needs at least four '#' fields, and none of them may contain '#'; extra
            // fields are ignored and a missing one throws here, outside the worker's catch. For
            // example, "12#tok#0#0" gives UserId 12 and user name "0", which makes the worker
            // fetch stored credentials.
            long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
            string UserToken = ChargeCode.Split('#')[1];
            string LoginUserName = ChargeCode.Split('#')[2];
            string LoginPassword = ChargeCode.Split('#')[3];
            // Not awaited; the worker contains no await, so it runs synchronously.
            LoginTaskCharge(UserId, UserToken, LoginUserName, LoginPassword);
        }
        /// <summary>
        /// Logs in to the terminal in two exchanges: spos.pin with the credentials, then
        /// spos.signin with the token it returns. It publishes ShowLoginSuccess or ShowLoginFail as
        /// [message, code, port]. Each exchange is reported to the server whether it succeeded or
        /// threw.
        /// </summary>
        public async Task LoginTaskCharge(long UserId, string UserToken, string LoginUserName, string LoginPassword)
        {
            OctopusParam octopusParam = new OctopusParam();
            string ResponseData = "";
            string RequestType = "";

            try
            {
                octopusParam.MasterSecret = Settings.MasterSecretCode;
                octopusParam.UserId = UserId;
                octopusParam.UserToken = UserToken;
                octopusParam.Version = "1.0.0";
                octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                octopusParam.DeviceInfo = "TelriRix Admin";
                octopusParam.Location = PublishFunction.GetMacAddr_Local();
                octopusParam.Language = 1;
                octopusParam.ClientType = 5;

                // With no serial ports the terminal cannot be reached, so the failure is
                // published, logged and reported to the server before any credential handling.
                string[] ports = SerialPort.GetPortNames();
                if (ports.Length == 0)
                {
                    Message = "未找到連接的串口";
                    object[] objArray = new object[3];
                    objArray[0] = Message;
                    objArray[1] = Convert.ToInt32(State.Code.Error).ToString();
                    objArray[2] = StaffInfo.CurrentUser.A8Port;
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowLoginFail";
                    StaffInfo.CurrentUser.objArray = objArray;
                    Log.Instance.SaveLog("[LoginTaskCharge] " + Message);
                    Dictionary<object, object> JsonDictionary1 = new Dictionary<object, object>();
                    JsonDictionary1.Add("RequestParameters", "未找到連接的串口");
                    JsonDictionary1.Add("ResponseData", "未找到連接的串口");
                    JsonDictionary1.Add("UserId", UserId);
                    JsonDictionary1.Add("UserToken", UserToken);
                    JsonDictionary1.Add("AppEstateId", octopusParam.AppEstateId);
                    JsonDictionary1.Add("AddIpAddress", octopusParam.Location);
                    JsonDictionary1.Add("RequestType", "Login");
                    RequestMerchant("A8RequestData", JsonDictionary1);
                    return;
                }

                // A user name of "0" means the stored A8 account and password are fetched from the
                // server instead. This lookup uses the current user's UserId and UserToken, not
                // the ones passed in.
                if(LoginUserName == "0")
                {
                    Dictionary<object, object> JsonDictionary1 = new Dictionary<object, object>();
                    JsonDictionary1.Add("RequestParameters", "");
                    JsonDictionary1.Add("ResponseData", "");
                    JsonDictionary1.Add("UserId", StaffInfo.CurrentUser.UserId);
                    JsonDictionary1.Add("UserToken", StaffInfo.CurrentUser.UserToken);
                    JsonDictionary1.Add("AppEstateId", octopusParam.AppEstateId);
                    JsonDictionary1.Add("AddIpAddress", octopusParam.Location);
                    JsonDictionary1.Add("RequestType", "");
                    // A new TelriRixJSEvent is created for the call; RequestMerchant reads no
                    // instance fields, so this behaves the same as calling it on this.
                    string Requestdata = new TelriRixJSEvent().RequestMerchant("GetA8LoginInfo", JsonDictionary1);
                    if (!string.IsNullOrWhiteSpace(Requestdata))
                    {
                        try
                        {
                            LoginResult LoginResultData = JsonConvert.DeserializeObject<LoginResult>(Requestdata);
                            if(LoginResultData != null)
                            {
                                // If the reply cannot be parsed or has no ResultData, the name and
                                // password stay "0" and the check below skips the terminal login.
                                if(LoginResultData.ResultData != null)
                                {
                                    LoginUserName = LoginResultData.ResultData.AccountNo;
                                    LoginPassword = LoginResultData.ResultData.Password;
                                }
                            }
                        }
                        catch (Exception ex)
                        {

                            Log.Instance.SaveLogAt(LogType.Error, "[LoginTaskCharge] " + ex.Message);
                        }
                    }
                }

                //登入A8
                UserInfo UserInfo = new UserInfo();
                PinReturn PinReturn = new PinReturn();
                ResponseData = "";
                // Blank or "0" credentials skip the PIN exchange. PinReturn then stays a fresh
                // object, and its result decides the branch below.
                if (!String.IsNullOrWhiteSpace(LoginUserName) && LoginUserName != "0" && !String.IsNullOrWhiteSpace(LoginPassword) && LoginPassword != "0")
                {
                    try
                    {
                        RequestType = "Login";
                        UserInfo.name = "spos.pin";
                        UserInfo.payload.username = LoginUserName;
                        UserInfo.payload.password = LoginPassword;
                        // The request is UserInfo serialized with name "spos.pin" and the
                        // credentials in payload.
                        ResponseData = OBDEVANInvoker.SyncCall(StaffInfo.CurrentUser.A8Port, JsonConvert.SerializeObject(UserInfo), true);
                        if (!String.IsNullOrWhiteSpace(ResponseData))
                            PinReturn = JsonConvert.DeserializeObject<PinReturn>(ResponseData);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.SaveLogAt(LogType.Error, "[LoginTaskCharge] " + ex.Message);
                        // Replaces any partly set object, so the result check below judges a
                        // freshly constructed one.
                        PinReturn = new PinReturn();
                    }
                    finally
                    {
                        // Runs even when the exchange threw, so the server receives the masked
                        // request and whatever response text was read, possibly "".
                        Dictionary<object, object> JsonDictionary = new Dictionary<object, object>();
                        JsonDictionary.Add("RequestParameters", SerializeLoginRequestForReport(UserInfo));
                        JsonDictionary.Add("ResponseData", ResponseData);
                        JsonDictionary.Add("UserId", UserId);
                        JsonDictionary.Add("UserToken", UserToken);
                        JsonDictionary.Add("AppEstateId", octopusParam.AppEstateId);
                        JsonDictionary.Add("AddIpAddress", octopusParam.Location);
                        JsonDictionary.Add("RequestType", RequestType);
                        RequestMerchant("A8RequestData", JsonDictionary);
                    }
                }

                // DeserializeObject returns null for the text "null"; replacing it keeps the
                // .result read below from throwing.
                if (PinReturn == null)
                {
                    PinReturn = new PinReturn();
                }
                // 200 is the only terminal success code. Anything else, including a skipped PIN
                // exchange, ends the login, and ErrorMessage turns the terminal's code into text.
                if (PinReturn.result != 200)
                {
                    Message = "登錄失敗，" + ErrorMessage(PinReturn.result);
                    object[] objArray = new object[3];
                    objArray[0] = Message;
                    objArray[1] = Convert.ToInt32(State.Code.Error).ToString();
                    objArray[2] = StaffInfo.CurrentUser.A8Port;
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowLoginFail";
                    StaffInfo.CurrentUser.objArray = objArray;
                    octopusParam.RequestParameters = JsonConvert.SerializeObject(UserInfo);
                    octopusParam.ResponseData = ResponseData;
                    Log.Instance.SaveLog("[OpenPortTaskCharge] " + Message);
                }
                else
                {
                    //A8簽到

                    CommonReturn signinReturn = new CommonReturn();
                    String signin = "";
                    try
                    {
                            // Builds the sign-in request by concatenating the PIN token into JSON
                            // text. A null payload throws here and is caught below, and the report
                            // then carries an empty request.
                            signin = "{\"name\":\"spos.signin\",\"token\":\"" + PinReturn.payload.token + "\"}";
                        ResponseData = OBDEVANInvoker.SyncCall(StaffInfo.CurrentUser.A8Port, signin, true);
                        if (!String.IsNullOrWhiteSpace(ResponseData))
                            signinReturn = JsonConvert.DeserializeObject<CommonReturn>(ResponseData);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.SaveLogAt(LogType.Error, "[LoginTaskCharge] " + ex.Message);
                        signinReturn = new CommonReturn();
                    }
                    finally
                    {
                        // Reported with RequestType "SignIn", while the PIN report uses "Login",
                        // so the two can be told apart.
                        Dictionary<object, object> JsonDictionary = new Dictionary<object, object>();
                        JsonDictionary.Add("RequestParameters", signin);
                        JsonDictionary.Add("ResponseData", ResponseData);
                        JsonDictionary.Add("UserId", UserId);
                        JsonDictionary.Add("UserToken", UserToken);
                        JsonDictionary.Add("AppEstateId", octopusParam.AppEstateId);
                        JsonDictionary.Add("AddIpAddress", octopusParam.Location);
                        JsonDictionary.Add("RequestType", "SignIn");
                        RequestMerchant("A8RequestData", JsonDictionary);
                    }
                    if (signinReturn == null)
                    {
                        signinReturn = new CommonReturn();
                    }
                    // A sign-in failure publishes ShowLoginFail just like a PIN failure, and the
                    // PIN token is not stored.
                    if (signinReturn.result != 200)
                    {
                        Message = "簽到失敗，" + ErrorMessage(signinReturn.result);
                        object[] objArray = new object[3];
                        objArray[0] = Message;
                        objArray[1] = Convert.ToInt32(State.Code.Error).ToString();
                        objArray[2] = StaffInfo.CurrentUser.A8Port;
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowLoginFail";
                        StaffInfo.CurrentUser.objArray = objArray;
                        octopusParam.RequestParameters = JsonConvert.SerializeObject(UserInfo);
                        octopusParam.ResponseData = ResponseData;
                        Log.Instance.SaveLog("[OpenPortTaskCharge] " + Message);
                    }
                    else
                    {
                        // LoginCheckTaskCharge reports A8LoginUserName, and the PIN token is kept
                        // on the current user. A8AutoSettleCharge runs before the success result
                        // is published, so an exception from it lands in the outer catch and shows
                        // a connection failure instead.
                        A8LoginUserName = LoginUserName;
                        StaffInfo.CurrentUser.A8Token = PinReturn.payload.token;
                        A8AutoSettleCharge();
                        Message = "簽到成功";
                        object[] objArray = new object[3];
                        objArray[0] = Message;
                        objArray[1] = Convert.ToInt32(State.Code.Success).ToString();
                        objArray[2] = StaffInfo.CurrentUser.A8Port;
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowLoginSuccess";
                        StaffInfo.CurrentUser.objArray = objArray;
                        octopusParam.RequestParameters = JsonConvert.SerializeObject(UserInfo);
                        octopusParam.ResponseData = ResponseData;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything not handled inside, such as a failure reading the port list or
                // the MAC address, and shows a generic connection failure. Unlike the other
                // failure paths, nothing is reported to the server here.
                object[] objArray = new object[3];
                objArray[0] = "登錄失敗，線下支付終端連接異常";
                objArray[1] = Convert.ToInt32(State.Code.Error).ToString();
                objArray[2] = StaffInfo.CurrentUser.A8Port;
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowLoginFail";
                StaffInfo.CurrentUser.objArray = objArray;
                Log.Instance.SaveLogAt(LogType.Error, "[OpenPortTaskCharge] " + ex.Message);
            }
        }

        /// <summary>
        /// A8发起支付
        /// </summary>
        /// <param name="ChargeCode">UserId#Token#TopUpMoney#TopUpType#OutTradeNo</param>
        public void A8SalesCharge(string ChargeCode)
        {
            try
            {
                // Reads "UserId#Token#TopUpMoney#TopUpType#OutTradeNo"; for example,
                // "12#tok#100.50#1#ORD1" gives 12, "tok", 100.50, 1 and "ORD1". Convert.ToDecimal
                // and Convert.ToInt32 use the current culture's number format.
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
                string UserToken = ChargeCode.Split('#')[1];
                decimal TopUpMoney = Convert.ToDecimal(ChargeCode.Split('#')[2]);
                int TopUpType = Convert.ToInt32(ChargeCode.Split('#')[3]);
                string OutTradeNo = ChargeCode.Split('#')[4];
                SalesTaskCharge(UserId, UserToken, TopUpMoney, TopUpType, OutTradeNo);
            }
            catch (Exception ex)
            {
                // Reached, for instance, when ChargeCode has fewer than five fields or a number
                // fails to parse. The failure is shown as a two-element [message, code] array.
                object[] objArray = new object[2];
                objArray[0] = "發起支付失敗，線下支付終端連接異常";
                objArray[1] = Convert.ToInt32(State.Code.Error).ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowSalesFail";
                StaffInfo.CurrentUser.objArray = objArray;
                Log.Instance.SaveLogAt(LogType.Error, "[A8SalesCharge] " + ex.Message);
            }
        }
        #endregion
    }
}
