/*
 * Runs card-terminal operations (sale, void, refund and a query hand-off) against an A8 terminal
 * reached through OBDEVANInvoker on the port in Model.StaffInfo.CurrentUser.A8Port, using the
 * session token in CurrentUser.A8Token. None of the methods returns a result; each reports its
 * outcome by writing a JavaScript function name to CurrentUser.WBJSFunctionName, a message and
 * state-code pair to CurrentUser.objArray, and text to the class's Message field. The sale sends a
 * cancel first, then the sale, and on a 401 reply fetches credentials through RequestMerchant,
 * re-authenticates (pin, optional sign-out and retry, sign-in) and retries the sale once. Terminal
 * request and response pairs are handed to RequestMerchant under "A8RequestData", per step for the
 * sale and once per call for the void. The Void and Refund wrappers take a '#'-separated code,
 * split it into user, token and order number, and call the Task methods without awaiting them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoldaTro
{
    /// <summary>
    /// 定義js的鉤子事件
    /// </summary>
    public partial class TelriRixJSEvent
    {
        /// <summary>
        /// A8-收款流程控制
        /// </summary>
        /// <param name="UserId">用戶ID</param>
        /// <param name="UserToken">用戶登錄Token</param>
        /// <param name="Amount">交易金額</param>
        /// <param name="Channel">交易渠道：非必填，0為顯示所有交易方式，1為顯示銀行卡交易方式，2為顯示支付寶交易方式，3為顯示微信交易方式，默認為0</param>
        /// <param name="OrdersNo">訂單編號</param>
        /// <returns></returns>
        public async Task SalesTaskCharge(long UserId, string UserToken, decimal Amount, int Channel, string OrdersNo)
        {
            // Carries per-call context; every log record below reads AppEstateId and Location from
            // it, so it is filled before the token check, which already posts a record.
            Model.OctopusParam octopusParam = new Model.OctopusParam();
            try
            {
                octopusParam.MasterSecret = Settings.MasterSecretCode;
                octopusParam.UserId = UserId;
                octopusParam.UserToken = UserToken;
                octopusParam.Version = "1.0.0";
                octopusParam.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
                octopusParam.DeviceInfo = "TelriRix Admin";
                // The local MAC address is stored as Location and later sent in the log records
                // under the key "AddIpAddress".
                octopusParam.Location = Helper.PublishFunction.GetMacAddr_Local();
                octopusParam.Language = 1;
                octopusParam.ClientType = 5;

                #region -- 登錄驗證 --
                // Without a stored terminal token no terminal call is made: the sale fails
                // straight away, a log line is written and a record is still posted so the attempt
                // is traceable.
                if (string.IsNullOrWhiteSpace(Model.StaffInfo.CurrentUser.A8Token))
                {
                    Message = "線下支付終端未登錄";
                    // objArray always holds two entries, the message and the state code as a
                    // decimal string made from the enum's integer value, paired with the function
                    // name set next.
                    object[] objects = { Message, Convert.ToInt32(Model.State.Code.返回失敗).ToString() };

                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSalesFail";
                    Model.StaffInfo.CurrentUser.objArray = objects;
                    octopusParam.Parameters = "";
                    octopusParam.Message = Message;
                    Helper.Log.Instance.SaveLog("[SalesTaskCharge] " + Message);

                    Dictionary<object, object> param1 = new Dictionary<object, object>();
                    param1.Add("RequestParameters", "線下支付終端未登錄");
                    param1.Add("ResponseData", "線下支付終端未登錄");
                    param1.Add("UserId", UserId);
                    param1.Add("UserToken", UserToken);
                    param1.Add("AppEstateId", octopusParam.AppEstateId);
                    param1.Add("AddIpAddress", octopusParam.Location);
                    param1.Add("RequestType", "Sales");
                    // RequestType "Sales" marks this record as a refused sale, even though nothing
                    // was sent to the terminal.
                    RequestMerchant("A8RequestData", param1);
                    return;
                }
                #endregion

                #region -- 先cancel --
                string RequestStr = "";
                string ResponseStr = "";
                string A8name = "";
                RequestStr = "";
                ResponseStr = "";
                A8name = "";
                try
                {
                    A8name = "Cancel";
                    // Before each sale a spos.cancel is sent with the current token; its reply is
                    // never parsed or checked, so a failed cancel does not stop the sale.
                    RequestStr = "{\"name\":\"spos.cancel\",\"token\":\"" + Model.StaffInfo.CurrentUser.A8Token + "\"}";
                    ResponseStr = OBDEVANInvoker.SyncCall(Model.StaffInfo.CurrentUser.A8Port, RequestStr, true);
                }
                catch (Exception ex)
                {
                    // A cancel exception is only logged; execution continues to the sale step.
                    Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[CancelTaskCharge] " + ex.Message);
                }
                finally
                {
                    // The finally posts a record on every path, so a cancel that threw before the
                    // call returned is logged with an empty request or response string.
                    Dictionary<object, object> param1 = new Dictionary<object, object>();
                    param1.Add("RequestParameters", RequestStr);
                    param1.Add("ResponseData", ResponseStr);
                    param1.Add("UserId", UserId);
                    param1.Add("UserToken", UserToken);
                    param1.Add("AppEstateId", octopusParam.AppEstateId);
                    param1.Add("AddIpAddress", octopusParam.Location);
                    param1.Add("RequestType", A8name);
                    RequestMerchant("A8RequestData", param1);
                }
                #endregion

                #region -- 交易 --
                RequestStr = "";
                ResponseStr = "";
                A8name = "";
                // salesRs starts as a fresh CommonReturn so that an empty or blank terminal reply
                // leaves a non-null object whose result is tested below.
                Model.Sales sales = new Model.Sales();
                Model.CommonReturn salesRs = new Model.CommonReturn();
                try
                {
                    A8name = "Sales";
                    sales.name = "spos.sales";
                    sales.token = Model.StaffInfo.CurrentUser.A8Token;
                    // Amount is in major units and the terminal takes minor units: 12.34 becomes
                    // 1234. Convert.ToInt32 on a decimal rounds half to even, so 0.125 (12.5)
                    // gives 12, and a value above Int32.MaxValue / 100 throws, which the catch
                    // below turns into a failed sale.
                    decimal tempAmount = Amount * 100;
                    sales.payload.amount = Convert.ToInt32(tempAmount);
                    sales.payload.channel = Channel;
                    sales.payload.misid = OrdersNo;

                    RequestStr = Newtonsoft.Json.JsonConvert.SerializeObject(sales);
                    // ResponseStr holds the raw reply; it is kept even if parsing then throws, so
                    // the finally can log it.
                    ResponseStr = OBDEVANInvoker.AsyncCall(Model.StaffInfo.CurrentUser.A8Port, RequestStr, true);

                    //取得A8回應
                    if (!string.IsNullOrWhiteSpace(ResponseStr))
                        salesRs = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.CommonReturn>(ResponseStr);
                }
                catch (Exception ex)
                {
                    Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[SalesTaskCharge] " + ex.Message);
                    // A fresh CommonReturn is swapped in on any exception, so the result check
                    // further down runs on an object built by the default constructor rather than
                    // on a partial reply.
                    salesRs = new Model.CommonReturn();
                }
                finally
                {
                    Dictionary<object, object> param1 = new Dictionary<object, object>();
                    param1.Add("RequestParameters", RequestStr);
                    param1.Add("ResponseData", ResponseStr);
                    param1.Add("UserId", UserId);
                    param1.Add("UserToken", UserToken);
                    param1.Add("AppEstateId", octopusParam.AppEstateId);
                    param1.Add("AddIpAddress", octopusParam.Location);
                    param1.Add("RequestType", A8name);
                    RequestMerchant("A8RequestData", param1);
                }

                // Deserialising the JSON literal null returns null, so this guard keeps the later
                // result checks from throwing.
                if (salesRs == null)
                {
                    salesRs = new Model.CommonReturn();
                }

                //表示訂單未登入呢~
                if (salesRs.result == 401)
                {
                    #region -- 向主服務器取得登錄信息 --
                    // A 401 from the sale triggers re-authentication. Credentials start empty and
                    // stay empty if GetA8LoginInfo returns nothing or unparseable data; the pin
                    // request is still sent with empty strings in that case.
                    string LoginUserName = "";
                    string LoginPassword = "";
                    Dictionary<object, object> param = new Dictionary<object, object>();
                    param.Add("RequestParameters", "");
                    param.Add("ResponseData", "");
                    param.Add("UserId", Model.StaffInfo.CurrentUser.UserId);
                    param.Add("UserToken", Model.StaffInfo.CurrentUser.UserToken);
                    param.Add("AppEstateId", octopusParam.AppEstateId);
                    param.Add("AddIpAddress", octopusParam.Location);
                    param.Add("RequestType", "");
                    // The reply string is parsed as Model.LoginResult; AccountNo and Password from
                    // ResultData become the pin credentials.
                    string Requestdata = new TelriRixJSEvent().RequestMerchant("GetA8LoginInfo", param);
                    if (!string.IsNullOrWhiteSpace(Requestdata))
                    {
                        try
                        {
                            // A null result or null ResultData leaves the credentials empty; a
                            // parse exception is logged and handled the same way.
                            Model.LoginResult loginResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.LoginResult>(Requestdata);
                            if (loginResult != null)
                            {
                                if (loginResult.ResultData != null)
                                {
                                    LoginUserName = loginResult.ResultData.AccountNo;
                                    LoginPassword = loginResult.ResultData.Password;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[LoginTaskCharge] " + ex.Message);
                        }
                    }

                    #endregion

                    #region -- 重新登錄 --
                    // Index counts sign-out retries. The loop allows at most two pin attempts: one
                    // at Index 0, and a second only after a successful sign-out sets Index to 1.
                    int Index = 0;
                    Model.PinReturn pinReturn = new Model.PinReturn();
                    // Exit paths: any pin result other than 401 breaks at once; a 401 on the
                    // second attempt breaks through the else branch; a sign-out that fails or
                    // throws breaks from inside the sign-out block.
                    while (true)
                    {
                        RequestStr = "";
                        ResponseStr = "";
                        A8name = "";
                        // Fresh request and reply objects on each pass keep the second attempt
                        // from reusing values from the first.
                        Model.UserInfo userInfo = new Model.UserInfo();
                        pinReturn = new Model.PinReturn();
                        try
                        {
                            A8name = "Login";
                            userInfo.name = "spos.pin";
                            userInfo.payload.username = LoginUserName;
                            userInfo.payload.password = LoginPassword;
                            RequestStr = Newtonsoft.Json.JsonConvert.SerializeObject(userInfo);
                            // The pin request carries no token, only the username and password
                            // fetched above.
                            ResponseStr = OBDEVANInvoker.SyncCall(Model.StaffInfo.CurrentUser.A8Port, RequestStr, true);
                            if (!string.IsNullOrWhiteSpace(ResponseStr))
                            {
                                // Deserialising the literal "null" yields null, and
                                // pinReturn.result would then throw at the 401 check, which the
                                // outer catch turns into a connection failure.
                                pinReturn = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.PinReturn>(ResponseStr);
                            }
                        }
                        catch (Exception ex)
                        {
                            Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[LoginTaskCharge] " + ex.Message);
                            // After an exception pinReturn becomes a default object, so the 401
                            // test below is made against its default result value.
                            pinReturn = new Model.PinReturn();
                        }
                        finally
                        {
                            // One record per pin attempt is posted, including attempts that threw.
                            Dictionary<object, object> param1 = new Dictionary<object, object>();
                            param1.Add("RequestParameters", RequestStr);
                            param1.Add("ResponseData", ResponseStr);
                            param1.Add("UserId", UserId);
                            param1.Add("UserToken", UserToken);
                            param1.Add("AppEstateId", octopusParam.AppEstateId);
                            param1.Add("AddIpAddress", octopusParam.Location);
                            param1.Add("RequestType", A8name);
                            RequestMerchant("A8RequestData", param1);
                        }

                        // A 401 from the pin step on the first attempt prompts a sign-out of the
                        // old session before one retry.
                        if (pinReturn.result == 401 && Index == 0)
                        {
                            //A8登出
                            RequestStr = "";
                            ResponseStr = "";
                            A8name = "";
                            try
                            {
                                A8name = "SignOut";
                                // Sign-out uses the stale token still held in A8Token, since the
                                // new one is only stored after a successful sign-in.
                                RequestStr = "{\"name\":\"spos.signout\",\"token\":\"" + Model.StaffInfo.CurrentUser.A8Token + "\"}";
                                ResponseStr = OBDEVANInvoker.SyncCall(Model.StaffInfo.CurrentUser.A8Port, RequestStr, true);
                                if (!string.IsNullOrWhiteSpace(ResponseStr))
                                {
                                    Model.signoutReturn signoutR = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.signoutReturn>(ResponseStr);
                                    // If the reply parses to null, reading result throws; the
                                    // catch below logs it and leaves the loop.
                                    if (signoutR.result == 200)
                                    {
                                        Index += 1;
                                        // After a 200 sign-out the thread pauses one second before
                                        // the second pin attempt. The continue runs the finally
                                        // first, so the sign-out record is posted before the loop
                                        // restarts.
                                        System.Threading.Thread.Sleep(1000);
                                        continue;
                                    }
                                }
                                // An empty reply or a non-200 sign-out ends the loop with
                                // pinReturn still holding the 401 reply.
                                break;
                            }
                            catch (Exception ex)
                            {
                                Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[signout] " + ex.Message);
                                break;
                            }
                            finally
                            {
                                Dictionary<object, object> param1 = new Dictionary<object, object>();
                                param1.Add("RequestParameters", RequestStr);
                                param1.Add("ResponseData", ResponseStr);
                                param1.Add("UserId", UserId);
                                param1.Add("UserToken", UserToken);
                                param1.Add("AppEstateId", octopusParam.AppEstateId);
                                param1.Add("AddIpAddress", octopusParam.Location);
                                param1.Add("RequestType", A8name);
                                RequestMerchant("A8RequestData", param1);
                            }
                        }
                        else
                        {
                            // Any other pin result, or a 401 after the retry, ends the loop.
                            break;
                        }
                    }
                    // Only a 200 pin result continues to sign-in; otherwise salesRs still holds
                    // the 401 sale reply and the sale is reported as failed below.
                    if (pinReturn.result == 200)
                    {
                        Model.CommonReturn signinReturn = new Model.CommonReturn();
                        RequestStr = "";
                        ResponseStr = "";
                        A8name = "";
                        try
                        {
                            A8name = "SignIn";
                            // Sign-in presents the token returned by the pin step in
                            // payload.token.
                            RequestStr = "{\"name\":\"spos.signin\",\"token\":\"" + pinReturn.payload.token + "\"}";
                            ResponseStr = OBDEVANInvoker.SyncCall(Model.StaffInfo.CurrentUser.A8Port, RequestStr, true);
                            //取得A8回應
                            if (!string.IsNullOrWhiteSpace(ResponseStr))
                                signinReturn = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.CommonReturn>(ResponseStr);

                        }
                        catch (Exception ex)
                        {
                            Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[LoginTaskCharge] " + ex.Message);
                            signinReturn = new Model.CommonReturn();
                        }
                        finally
                        {
                            Dictionary<object, object> param1 = new Dictionary<object, object>();
                            param1.Add("RequestParameters", RequestStr);
                            param1.Add("ResponseData", ResponseStr);
                            param1.Add("UserId", UserId);
                            param1.Add("UserToken", UserToken);
                            param1.Add("AppEstateId", octopusParam.AppEstateId);
                            param1.Add("AddIpAddress", octopusParam.Location);
                            param1.Add("RequestType", A8name);
                            RequestMerchant("A8RequestData", param1);
                        }

                        // Same null guard as after the sale: a reply of JSON null becomes a
                        // default object.
                        if (signinReturn == null)
                        {
                            signinReturn = new Model.CommonReturn();
                        }

                        if (signinReturn.result == 200)
                        {
                            // The new token is saved only after sign-in returns 200, so a failed
                            // sign-in leaves A8Token unchanged.
                            Model.StaffInfo.CurrentUser.A8Token = pinReturn.payload.token;
                            #region -- 交易 --
                            RequestStr = "";
                            ResponseStr = "";
                            A8name = "";
                            // The sale is retried once with the new token and the same amount
                            // conversion; a second 401 is not handled again and ends as a failure
                            // below.
                            sales = new Model.Sales();
                            salesRs = new Model.CommonReturn();
                            try
                            {
                                A8name = "Sales";
                                sales.name = "spos.sales";
                                sales.token = Model.StaffInfo.CurrentUser.A8Token;
                                decimal tempAmount = Amount * 100;
                                sales.payload.amount = Convert.ToInt32(tempAmount);
                                sales.payload.channel = Channel;
                                sales.payload.misid = OrdersNo;

                                RequestStr = Newtonsoft.Json.JsonConvert.SerializeObject(sales);
                                ResponseStr = OBDEVANInvoker.AsyncCall(Model.StaffInfo.CurrentUser.A8Port, RequestStr, true);

                                //取得A8回應
                                if (!string.IsNullOrWhiteSpace(ResponseStr))
                                    salesRs = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.CommonReturn>(ResponseStr);
                            }
                            catch (Exception ex)
                            {
                                // A failed retry replaces salesRs with a default object, dropping
                                // the earlier 401 reply.
                                Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[A8: spos.sales 重新發起消費指令] " + ex.Message);
                                salesRs = new Model.CommonReturn();
                            }
                            finally
                            {
                                Dictionary<object, object> param1 = new Dictionary<object, object>();
                                param1.Add("RequestParameters", RequestStr);
                                param1.Add("ResponseData", ResponseStr);
                                param1.Add("UserId", UserId);
                                param1.Add("UserToken", UserToken);
                                param1.Add("AppEstateId", octopusParam.AppEstateId);
                                param1.Add("AddIpAddress", octopusParam.Location);
                                param1.Add("RequestType", A8name);
                                RequestMerchant("A8RequestData", param1);
                            }
                            #endregion
                        }
                    }
                    #endregion
                }

                // Only result 200 counts as success. For example, a 401 whose re-login failed
                // reaches here with result 401 and sets "ShowSalesFail" with a message built from
                // ErrorMessage(401).
                if (salesRs.result != 200)
                {
                    // ErrorMessage maps the terminal result code to text appended after the fixed
                    // prefix.
                    Message = "發起支付失敗，" + ErrorMessage(salesRs.result);
                    object[] objects = { Message, Convert.ToInt32(Model.State.Code.返回失敗).ToString() };

                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSalesFail";
                    Model.StaffInfo.CurrentUser.objArray = objects;
                    Helper.Log.Instance.SaveLog("[SalesTaskCharge] " + Message);
                }
                else
                {
                    // Success only means the terminal accepted the sale request; ShowSalesSuccess
                    // tells the page to prompt the customer to pay.
                    Message = "發起支付成功，請提示用戶進行繳費";
                    object[] objects = { Message, Convert.ToInt32(Model.State.Code.返回成功).ToString() };

                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSalesSuccess";
                    Model.StaffInfo.CurrentUser.objArray = objects;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception not caught by a step's own handler, such as one from
                // GetMacAddr_Local or from filling a log record, lands here and reports a terminal
                // connection failure.
                object[] objects = { "發起支付失敗，線下支付終端連接異常", Convert.ToInt32(Model.State.Code.返回失敗).ToString() };
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSalesFail";
                Model.StaffInfo.CurrentUser.objArray = objects;
                Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[SalesTaskCharge] " + ex.Message);

            }
        }

        /// <summary>
        /// A8-撤銷訂單，
        /// ChargeCode 格式為 [UserId#UserToken#Misid]
        /// </summary>
        /// <param name="ChargeCode"></param>
        public void A8VoidCharge(string ChargeCode)
        {
            // ChargeCode "12#tok#M001" gives UserId 12, UserToken "tok" and Misid "M001". Fewer
            // than three fields, or a non-numeric first field, throws here, and there is no catch
            // in this wrapper.
            long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
            string UserToken = ChargeCode.Split('#')[1];
            string Misid = ChargeCode.Split('#')[2];
            // The returned Task is not awaited; because VoidTaskCharge contains no await, its body
            // still finishes before this call returns.
            VoidTaskCharge(UserId, UserToken, Misid);
        }

        /// <summary>
        /// A8-撤銷訂單
        /// </summary>
        /// <param name="UserId">用戶ID</param>
        /// <param name="UserToken">用戶登錄Token</param>
        /// <param name="Misid">訂單編號</param>
        /// <returns></returns>
        public async Task VoidTaskCharge(long UserId, string UserToken, string Misid)
        {
            // As in the sale, the context is filled first because the token-check branch and the
            // final finally both read AppEstateId and Location.
            Model.OctopusParam octopusParam = new Model.OctopusParam();
            try
            {

                octopusParam.MasterSecret = Settings.MasterSecretCode;
                octopusParam.UserId = UserId;
                octopusParam.UserToken = UserToken;
                octopusParam.Version = "1.0.0";
                octopusParam.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
                octopusParam.DeviceInfo = "TelriRix Admin";
                octopusParam.Location = Helper.PublishFunction.GetMacAddr_Local();
                octopusParam.Language = 1;
                octopusParam.ClientType = 5;

                #region -- 登錄驗證 --
                // Without a terminal token the void is refused and posts its own "Void" record
                // with fixed text as both request and response.
                if (string.IsNullOrWhiteSpace(Model.StaffInfo.CurrentUser.A8Token))
                {
                    Message = "線下支付終端未登錄";
                    object[] objects = { Message, Convert.ToInt32(Model.State.Code.返回失敗).ToString() };

                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowVoidFail";
                    Model.StaffInfo.CurrentUser.objArray = objects;
                    Helper.Log.Instance.SaveLog("[VoidTaskCharge] " + Message);

                    Dictionary<object, object> param1 = new Dictionary<object, object>();
                    param1.Add("RequestParameters", "線下支付終端未登錄");
                    param1.Add("ResponseData", "線下支付終端未登錄");
                    param1.Add("UserId", UserId);
                    param1.Add("UserToken", UserToken);
                    param1.Add("AppEstateId", octopusParam.AppEstateId);
                    param1.Add("AddIpAddress", octopusParam.Location);
                    param1.Add("RequestType", "Void");
                    RequestMerchant("A8RequestData", param1);
                    return;
                }
                #endregion

                #region -- 撤銷訂單 --
                // VoidRequest carries only the order number; the terminal is asked to void by
                // misid.
                Model.VoidRequest sales = new Model.VoidRequest();
                string temp = "";
                Model.CommonReturn salesRs = new Model.CommonReturn();
                try
                {
                    sales.name = "spos.void";
                    sales.token = Model.StaffInfo.CurrentUser.A8Token;
                    sales.payload.misid = Misid;
                    // temp keeps the raw reply for the log record; the serialized request is not
                    // kept here but built again in the branches below.
                    temp = OBDEVANInvoker.AsyncCall(Model.StaffInfo.CurrentUser.A8Port, Newtonsoft.Json.JsonConvert.SerializeObject(sales), true);

                    //取得A8回應
                    if (!string.IsNullOrWhiteSpace(temp))
                        salesRs = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.CommonReturn>(temp);
                }
                catch (Exception ex)
                {
                    Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[VoidTaskCharge] " + ex.Message);
                    // A terminal or parse exception becomes a default reply, so the void is
                    // reported as failed rather than reaching the outer catch.
                    salesRs = new Model.CommonReturn();
                }

                if (salesRs == null)
                {
                    salesRs = new Model.CommonReturn();
                }

                // As in the sale, only result 200 is success; anything else, including an empty
                // reply, shows ShowVoidFail with ErrorMessage text.
                if (salesRs.result != 200)
                {
                    Message = "撤銷訂單失敗，" + ErrorMessage(salesRs.result);
                    object[] objects = { Message, Convert.ToInt32(Model.State.Code.返回失敗).ToString() };

                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowVoidFail";
                    Model.StaffInfo.CurrentUser.objArray = objects;
                    // Both branches record the request and reply on octopusParam so the finally
                    // below can post them.
                    octopusParam.RequestParameters = Newtonsoft.Json.JsonConvert.SerializeObject(sales);
                    octopusParam.ResponseData = temp;
                    Helper.Log.Instance.SaveLog("[VoidTaskCharge] " + Message);
                }
                else
                {
                    Message = "撤銷訂單成功";
                    object[] objects = { Message, Convert.ToInt32(Model.State.Code.返回成功).ToString() };

                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowVoidSuccess";
                    Model.StaffInfo.CurrentUser.objArray = objects;
                    octopusParam.RequestParameters = Newtonsoft.Json.JsonConvert.SerializeObject(sales);
                    octopusParam.ResponseData = temp;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside the inner try, for example while filling the
                // context or serializing the request for the log.
                object[] objects = { "撤銷訂單失敗，線下支付終端連接異常", Convert.ToInt32(Model.State.Code.返回失敗).ToString() };
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowVoidFail";
                Model.StaffInfo.CurrentUser.objArray = objects;
                Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[VoidTaskCharge] " + ex.Message);
            }
            finally
            {
                // Unlike the sale, the void logs once in the outer finally. When the token check
                // returns early, it has posted its own record and RequestParameters is unset, so
                // nothing is posted here.
                Dictionary<object, object> param1 = new Dictionary<object, object>();
                param1.Add("RequestParameters", octopusParam.RequestParameters);
                param1.Add("ResponseData", octopusParam.ResponseData);
                param1.Add("UserId", UserId);
                param1.Add("UserToken", UserToken);
                param1.Add("AppEstateId", octopusParam.AppEstateId);
                param1.Add("AddIpAddress", octopusParam.Location);
                param1.Add("RequestType", "Void");
                if (octopusParam.RequestParameters != null)
                    RequestMerchant("A8RequestData", param1);
            }
        }

        /// <summary>
        /// A8-退款，
        /// ChargeCode 格式為 [UserId#UserToken#Misid]
        /// </summary>
        /// <param name="ChargeCode"></param>
        public void A8RefundCharge(string ChargeCode)
        {
            // Same "UserId#UserToken#Misid" format and parsing as the void wrapper, with the same
            // exceptions for short or non-numeric codes.
            long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
            string UserToken = ChargeCode.Split('#')[1];
            string Misid = ChargeCode.Split('#')[2];
            // Not awaited; RefundTaskCharge has no await, so it runs to completion before this
            // returns.
            RefundTaskCharge(UserId, UserToken, Misid);
        }

        /// <summary>
        /// A8-退款
        /// </summary>
        /// <param name="UserId">用戶ID</param>
        /// <param name="UserToken">用戶登錄Token</param>
        /// <param name="Misid">訂單編號</param>
        /// <returns></returns>
        public async Task RefundTaskCharge(long UserId, string UserToken, string Misid)
        {
            // The refund has no outer try: an exception from filling the context or from the
            // terminal call is stored in the returned Task instead of setting a fail outcome.
            Model.OctopusParam octopusParam = new Model.OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretCode;
            octopusParam.UserId = UserId;
            octopusParam.UserToken = UserToken;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
            octopusParam.DeviceInfo = "TelriRix Admin";
            octopusParam.Location = Helper.PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;

            #region -- 登錄驗證 --
            // Unlike the sale and void, a refused refund writes only a log line and posts no
            // request record.
            if (string.IsNullOrWhiteSpace(Model.StaffInfo.CurrentUser.A8Token))
            {
                Message = "線下支付終端未登錄";
                object[] objects = { Message, Convert.ToInt32(Model.State.Code.返回失敗).ToString() };

                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowRefundFail";
                Model.StaffInfo.CurrentUser.objArray = objects;
                Helper.Log.Instance.SaveLog("[RefundTaskCharge] " + Message);
                return;
            }
            #endregion

            #region -- 退款 --
            Model.VoidRequest sales = new Model.VoidRequest();
            // The refund reuses the VoidRequest shape, differing only in the command name
            // spos.refund.
            sales.name = "spos.refund";
            sales.token = Model.StaffInfo.CurrentUser.A8Token;
            sales.payload.misid = Misid;
            // A8RefundCharge does not await this Task, so a reply that cannot be parsed is caught
            // here and shown as a failed refund, as in a void.
            string temp = OBDEVANInvoker.AsyncCall(Model.StaffInfo.CurrentUser.A8Port, Newtonsoft.Json.JsonConvert.SerializeObject(sales), true);

            //取得A8回應
            Model.CommonReturn salesRs = null;
            // Only parsing is guarded; a parse exception is logged and leaves salesRs null for the
            // guard below.
            try
            {
                if (!string.IsNullOrWhiteSpace(temp))
                    salesRs = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.CommonReturn>(temp);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[RefundTaskCharge] " + ex.Message);
            }

            // A blank reply, a reply of JSON null or a parse failure all become a default object
            // here and are reported as a failed refund.
            if (salesRs == null)
            {
                salesRs = new Model.CommonReturn();
            }

            // Only result 200 is a successful refund; any other code shows ShowRefundFail with
            // ErrorMessage text.
            if (salesRs.result != 200)
            {
                Message = "退款失敗，" + ErrorMessage(salesRs.result);
                object[] objects = { Message, Convert.ToInt32(Model.State.Code.返回失敗).ToString() };

                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowRefundFail";
                Model.StaffInfo.CurrentUser.objArray = objects;
                octopusParam.RequestParameters = Newtonsoft.Json.JsonConvert.SerializeObject(sales);
                octopusParam.ResponseData = temp;
                Helper.Log.Instance.SaveLog("[RefundTaskCharge] " + Message);
            }
            else
            {
                Message = "退款成功";
                object[] objects = { Message, Convert.ToInt32(Model.State.Code.返回成功).ToString() };

                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowRefundSuccess";
                Model.StaffInfo.CurrentUser.objArray = objects;
                octopusParam.RequestParameters = Newtonsoft.Json.JsonConvert.SerializeObject(sales);
                octopusParam.ResponseData = temp;
            }
            #endregion
        }

        /// <summary>
        /// A8-查詢訂單
        /// </summary>
        /// <param name="ChargeCode">訂單编号</param>
        public void A8QueryCharge(string ChargeCode)
        {
            // All parsing happens inside the try, so a malformed code sets ShowQueryFail instead
            // of throwing to the caller.
            try
            {
                // ChargeCode "12#tok#M001" fills the first three fields; "12#tok#M001#INV9#2" also
                // sets InvoiceId "INV9" and ChargeMethod "2".
                long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
                string UserToken = ChargeCode.Split('#')[1];
                string Misid = ChargeCode.Split('#')[2];
                string InvoiceId = "";
                string ChargeMethod = "";
                // InvoiceId and ChargeMethod are passed only when exactly five fields are present. With
                // three or four fields they stay empty strings, and with six or more they are
                // ignored too.
                if (ChargeCode.Split('#').Length == 5)
                {
                    InvoiceId = ChargeCode.Split('#')[3];
                    ChargeMethod = ChargeCode.Split('#')[4];
                }
                // QueryTaskCharge's Task is not awaited, so this catch only covers exceptions
                // thrown before that Task is returned.
                QueryTaskCharge(UserId, UserToken, Misid, InvoiceId, ChargeMethod);

            }
            catch (Exception ex)
            {
                // The message reports a terminal connection failure even when the cause is a
                // malformed code.
                object[] objects = { "查詢訂單失敗，線下支付終端連接異常", Convert.ToInt32(Model.State.Code.返回失敗).ToString() };
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowQueryFail";
                Model.StaffInfo.CurrentUser.objArray = objects;
                Helper.Log.Instance.SaveLogAt(Helper.LogType.Sys, "[A8QueryCharge] " + ex.Message);

            }

        }
    }
}
