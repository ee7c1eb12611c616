/*
 * Drives an A8 payment terminal through OBDEVANInvoker for two jobs: checking a terminal order
 * and, when invoices are given, reporting it to the cloud PayInvoiceByA8 interface, and settling
 * one payment channel. Both methods build an OctopusParam from the shared current user and send
 * JSON commands such as spos.query or spos.settle to the terminal. Each terminal exchange is
 * logged to the merchant service through RequestMerchant with the A8RequestData action. Neither
 * method returns a value: the outcome is left in CurrentUser.WBJSFunctionName and
 * CurrentUser.objArray as a function name plus arguments, and in the shared Message field.
 * QueryTaskCharge needs an existing A8Token, while SettleTaskCharge first tries to sign the
 * terminal in when the token is missing and stores the new token for later calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Helper;
using Model;
using Newtonsoft.Json;
namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        /// <summary>
        /// Requires A8Token to be set already; unlike SettleTaskCharge it never signs in and
        /// reports failure instead. Misid names the terminal order to query. ChargeMethod is only a
        /// fallback label, since recognised terminal channels overwrite it. A non-empty InvoiceId
        /// turns a found payment into a PayInvoiceByA8 call.
        /// </summary>
        public async Task QueryTaskCharge(long UserId, string UserToken, string Misid, string InvoiceId, string ChargeMethod)
        {
            OctopusParam param = new OctopusParam();
            try
            {
                // These fields go into every request: the caller's identity, a fixed version and
                // client type, the estate from the current user, and the local MAC address as
                // Location, which also fills AddIpAddress in each log record.
                param.MasterSecret = Settings.MasterSecretCode;
                param.UserId = UserId;
                param.UserToken = UserToken;
                param.Version = "1.0.0";
                param.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
                param.DeviceInfo = "TelriRix Admin";
                param.Location = PublishFunction.GetMacAddr_Local();
                param.Language = 1L;
                param.ClientType = 5L;
                // With no terminal token nothing is sent to the terminal. A record is still posted
                // to the merchant log, using the same fixed text as both request and response.
                if (string.IsNullOrWhiteSpace(Model.StaffInfo.CurrentUser.A8Token))
                {
                    Message = "線下支付終端未登錄";
                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowQueryFail";
                    Model.StaffInfo.CurrentUser.objArray = new object[2]
                    {
                        Message,
                        Convert.ToInt32(Model.State.Code.未登录终端).ToString()
                    };
                    Helper.Log.Instance.SaveLog("[QueryTaskCharge] " + Message);
                    Dictionary<object, object> param2 = new Dictionary<object, object>();
                    param2.Add("RequestParameters", "線下支付終端未登錄");
                    param2.Add("ResponseData", "線下支付終端未登錄");
                    param2.Add("UserId", UserId);
                    param2.Add("UserToken", UserToken);
                    param2.Add("AppEstateId", param.AppEstateId);
                    param2.Add("AddIpAddress", param.Location);
                    param2.Add("RequestType", "Query");
                    RequestMerchant("A8RequestData", param2);
                    return;
                }
                // A spos.cancel is sent before every query. Its reply or exception is only logged
                // and never changes the outcome, so the query runs even when the cancel fails.
                string cancel = "{\"name\":\"spos.cancel\",\"token\":\"" + Model.StaffInfo.CurrentUser.A8Token + "\"}";
                string temp = "";
                try
                {
                    temp = OBDEVANInvoker.SyncCall(Model.StaffInfo.CurrentUser.A8Port, cancel, true);
                }
                catch (Exception ex)
                {
                    Helper.Log.Instance.SaveLogAt(LogType.Damage, "[CancelTaskCharge] " + ex.Message);
                }
                finally
                {
                    // Runs whether or not the cancel threw, so every attempt yields one Cancel
                    // record; temp stays empty when the call threw.
                    Dictionary<object, object> param2 = new Dictionary<object, object>();
                    param2.Add("RequestParameters", cancel);
                    param2.Add("ResponseData", temp);
                    param2.Add("UserId", UserId);
                    param2.Add("UserToken", UserToken);
                    param2.Add("AppEstateId", param.AppEstateId);
                    param2.Add("AddIpAddress", param.Location);
                    param2.Add("RequestType", "Cancel");
                    RequestMerchant("A8RequestData", param2);
                }
                VoidRequest sales = new VoidRequest();
                QueryReturn salesRs = new QueryReturn();
                string QueryStr = "";
                try
                {
                    sales.name = "spos.query";
                    sales.token = Model.StaffInfo.CurrentUser.A8Token;
                    sales.payload.misid = Misid;
                    QueryStr = JsonConvert.SerializeObject(sales);
                    // The reply is parsed only when non-blank. If this call throws, temp still
                    // holds the cancel reply, and the Query record below logs that text as its
                    // ResponseData.
                    temp = OBDEVANInvoker.AsyncCall(Model.StaffInfo.CurrentUser.A8Port, QueryStr, true);
                    if (!string.IsNullOrWhiteSpace(temp))
                        salesRs = JsonConvert.DeserializeObject<QueryReturn>(temp);
                }
                catch (Exception ex)
                {
                    Helper.Log.Instance.SaveLogAt(LogType.Damage, "[QueryTaskCharge] " + ex.Message);
                    salesRs = new QueryReturn();
                }
                finally
                {
                    Dictionary<object, object> param2 = new Dictionary<object, object>();
                    param2.Add("RequestParameters", QueryStr);
                    param2.Add("ResponseData", temp);
                    param2.Add("UserId", UserId);
                    param2.Add("UserToken", UserToken);
                    param2.Add("AppEstateId", param.AppEstateId);
                    param2.Add("AddIpAddress", param.Location);
                    param2.Add("RequestType", "Query");
                    RequestMerchant("A8RequestData", param2);
                }
                // JsonConvert can return null, for example for the text "null"; replacing it keeps
                // the result check below from throwing.
                if (salesRs == null)
                {
                    salesRs = new QueryReturn();
                }
                // Only a result of exactly 200 counts as a successful query. Any other value is
                // shown through ShowQueryFail with the not-logged-in state code, and ErrorMessage
                // supplies the text.
                if (salesRs.result != 200)
                {
                    Message = "查詢訂單失敗，" + ErrorMessage(salesRs.result);
                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowQueryFail";
                    Model.StaffInfo.CurrentUser.objArray = new object[2]
                    {
                        Message,
                        Convert.ToInt32(Model.State.Code.未登录终端).ToString()
                    };
                    param.RequestParameters = JsonConvert.SerializeObject(sales);
                    param.ResponseData = temp;
                    Helper.Log.Instance.SaveLog("[QueryTaskCharge] " + Message);
                }
                else
                {
                    param.RequestParameters = JsonConvert.SerializeObject(sales);
                    param.ResponseData = temp;
                    // A successful reply with no payload is treated as an empty list, which leads
                    // to the no-paid-order message below.
                    if (salesRs.payload == null)
                    {
                        salesRs.payload = new List<QueryStatus>();
                    }
                    // Only the first payload entry is examined, and it counts as paid when its
                    // amount is above zero. With no entries or an amount of 0, the method reports
                    // that no paid order was found, still through ShowQuerySuccess.
                    if (salesRs.payload.Count > 0 && salesRs.payload[0].amount > 0)
                    {
                        object[] objArray = new object[2];
                        // The array grows to three slots for the PayInvoiceByA8 path, and its
                        // third slot is set to "0" in each outcome; the plain query path below
                        // rebuilds it with two.
                        if (!string.IsNullOrWhiteSpace(InvoiceId))
                        {
                            objArray = new object[3];
                            param.InvoiceIdList = InvoiceId;
                            // Maps the terminal channel to a stored label: 11 WeChat, 12 Alipay,
                            // 21 VISA, 22 MASTERCARD and 23 UNIONPAY. Any other channel keeps the
                            // ChargeMethod passed in.
                            if (salesRs.payload[0].channel == 11)
                            {
                                ChargeMethod = "WeChat(線下支付終端)";
                            }
                            else if (salesRs.payload[0].channel == 12)
                            {
                                ChargeMethod = "Alipay(線下支付終端)";
                            }
                            else if (salesRs.payload[0].channel == 21)
                            {
                                ChargeMethod = "VISA(線下支付終端)";
                            }
                            else if (salesRs.payload[0].channel == 22)
                            {
                                ChargeMethod = "MASTERCARD(線下支付終端)";
                            }
                            else if (salesRs.payload[0].channel == 23)
                            {
                                ChargeMethod = "UNIONPAY(線下支付終端)";
                            }
                            // Sends Misid to the cloud side as OrdersNo, together with outtradeno,
                            // channeltradeno, pgwno and the amount from the first payload entry.
                            param.OrdersNo = Misid;
                            param.ChargeMethod = ChargeMethod;
                            param.OutOrdersNo = salesRs.payload[0].outtradeno;
                            param.Channeltradeno = salesRs.payload[0].channeltradeno;
                            param.Pgwno = salesRs.payload[0].pgwno;
                            param.AmountOfRecharge = salesRs.payload[0].amount;
                            // Example: amount 50, status 1 and msg "ok" give
                            // "amount=50,status=1,msg=ok"; the amount prefix is added after status
                            // and msg are formatted.
                            param.Message = "status=" + salesRs.payload[0].status + ",msg=" + salesRs.payload[0].msg;
                            if (salesRs.payload[0].amount > 0)
                                param.Message = "amount=" + salesRs.payload[0].amount + "," + param.Message;
                            parameters = new Dictionary<object, object>();
                            // param is serialized to JSON and DES-encoded with the master secret
                            // before it goes out as JsonData. parameters is a shared field that is
                            // replaced here and again in the mail branch.
                            parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(param), Settings.MasterSecretCode));
                            // Calls PayInvoiceByA8 with a timeout argument of 60000. A blank reply
                            // leaves FormResult null.
                            string ReturnData = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "PayInvoiceByA8", 60000);
                            BookPayResult FormResult = null;
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(ReturnData))
                                {
                                    FormResult = new BookPayResult();
                                    FormResult = JsonConvert.DeserializeObject<BookPayResult>(ReturnData);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A parse failure is logged under the PollStatusTaskCharge tag and
                                // then handled like a blank reply.
                                Helper.Log.Instance.SaveLogAt(LogType.Damage, "[PollStatusTaskCharge] " + ex.Message);
                                FormResult = null;
                            }
                            // A blank or unparsable reply goes to the final else. That branch
                            // shows the same charge-succeeded, booking-failed message but sends no
                            // alert mail.
                            if (FormResult != null)
                            {
                                // Only the first state entry decides success. An empty or null
                                // StateList throws here, and the outer handler catches it and
                                // reports a query failure.
                                if (FormResult.StateList[0].StateCode == State.Success)
                                {
                                    // With AutoPrint on, the receipt print data is staged on
                                    // CurrentUser. The full comma-separated InvoiceId becomes the
                                    // receipt number and its first part the invoice id: "A1,A2"
                                    // gives txtInvoiceId "A1".
                                    if (!string.IsNullOrWhiteSpace(InvoiceId) && Model.StaffInfo.CurrentUser.AutoPrint)
                                    {
                                        param.OctopusReceiptNo = InvoiceId;
                                        param.PrintType = 1L;
                                        Model.StaffInfo.CurrentUser.txtOctopusReceiptNo = InvoiceId;
                                        Model.StaffInfo.CurrentUser.txtInvoiceId = InvoiceId.Split(',')[0];
                                        Model.StaffInfo.CurrentUser.IsPayment = true;
                                        Model.StaffInfo.CurrentUser.OctopusDoType = 1L;
                                        Model.StaffInfo.CurrentUser.OctopusParameters = param;
                                    }
                                    // ShowPollStatusSuccess receives the message, the
                                    // payment-success code and "0".
                                    objArray[0] = "重新關聯交易成功";
                                    objArray[1] = Convert.ToInt32(Model.State.Code.支付成功).ToString();
                                    objArray[2] = "0";
                                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusSuccess";
                                    Model.StaffInfo.CurrentUser.objArray = objArray;
                                }
                                else
                                {
                                    // A reply whose first state is not Success triggers an alert
                                    // mail to administrators. It is built as HTML with <br/>
                                    // breaks and carries the MAC address, the IP, the serialized
                                    // param and the raw reply; the mail fields are set on the same
                                    // param object.
                                    string Title = "【緊急通知】" + Model.StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin A8收費系統扣費異常：" + DateTime.Now.ToString();
                                    string Content = Model.StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin A8收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                                    Content += "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                    Content += "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                    string SecondContent = "OctopusParam：" + PublishFunction.SerializeForMail(param) + "<br/>";
                                    SecondContent += "ReturnData：" + ReturnData + "<br/>";
                                    param.EmaiList = "N/A";
                                    param.Title = Title;
                                    param.CallHi = "系統管理員：";
                                    param.Content = Content + "<br>";
                                    param.Content += SecondContent;
                                    string Result = "";
                                    string InterfaceName = "SendMail";
                                    // These two merchant ids send the alert through SendMailVJ;
                                    // every other merchant uses SendMail.
                                    if (Model.StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" ||
                                        Model.StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                    {
                                        InterfaceName = "SendMailVJ";
                                    }
                                    // Unlike the PayInvoiceByA8 call, the mail request sends param
                                    // as plain JSON without DES encoding. Its Result is not
                                    // examined, so a failed mail still ends in the message below.
                                    parameters = new Dictionary<object, object>();
                                    parameters.Add("JsonData", JsonConvert.SerializeObject(param));
                                    Result = HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
                                    Message = "扣費成功，設施預訂失敗";
                                    objArray[0] = Message;
                                    objArray[1] = Convert.ToInt32(Model.State.Code.失败).ToString();
                                    objArray[2] = "0";
                                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                                    Model.StaffInfo.CurrentUser.objArray = objArray;
                                }
                            }
                            else
                            {
                                // Reached when the PayInvoiceByA8 reply was blank or could not be
                                // parsed.
                                Message = "扣費成功，設施預訂失敗";
                                objArray[0] = Message;
                                objArray[1] = Convert.ToInt32(Model.State.Code.失败).ToString();
                                objArray[2] = "0";
                                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                                Model.StaffInfo.CurrentUser.objArray = objArray;
                            }
                        }
                        else
                        {
                            // Without an InvoiceId a paid order is only reported, and nothing is
                            // sent to the cloud interface.
                            Message = "查詢成功";
                            objArray = new object[2];
                            objArray[0] = Message;
                            objArray[1] = Convert.ToInt32(Model.State.Code.支付成功).ToString();
                            Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowQuerySuccess";
                            Model.StaffInfo.CurrentUser.objArray = objArray;
                        }
                    }
                    else
                    {
                        Message = "未查詢到支付成功的訂單";
                        Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowQuerySuccess";
                        Model.StaffInfo.CurrentUser.objArray = new object[2]
                        {
                            Message,
                            Convert.ToInt32(Model.State.Code.支付成功).ToString()
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception the inner handlers did not catch ends here. It is shown as a
                // terminal connection failure with the not-logged-in code, and no merchant log
                // record is added for it.
                object[] objArray = new object[2]
                {
                    "查詢訂單失敗，線下支付終端連接異常",
                    Convert.ToInt32(Model.State.Code.未登录终端).ToString()
                };
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowQueryFail";
                Model.StaffInfo.CurrentUser.objArray = objArray;
                Helper.Log.Instance.SaveLogAt(LogType.Damage, "[QueryTaskCharge] " + ex.Message);
            }
        }
        /// <summary>
        /// Parses a '#'-separated code of the form UserId#UserToken#channel: "1001#tok#11" gives
        /// UserId 1001, token "tok" and channel 11. A code with fewer than three parts or a
        /// non-numeric id or channel throws here, before any terminal call.
        /// </summary>
        public void A8SettleCharge(string ChargeCode)
        {
            long UserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
            string UserToken = ChargeCode.Split('#')[1];
            int channel = Convert.ToInt32(ChargeCode.Split('#')[2]);
            // SettleTaskCharge contains no await, so it runs to completion before this method
            // returns, even though its Task is not kept.
            SettleTaskCharge(UserId, UserToken, channel);
        }
        /// <summary>
        /// Settles one terminal channel. When no A8Token is held, it first tries a PIN login and
        /// sign-in, and goes on to the settle command if that yields a token. The Settle record
        /// reaches the merchant log at most once per call, either from the not-logged-in path or
        /// from the finally block.
        /// </summary>
        public async Task SettleTaskCharge(long UserId, string UserToken, int channel)
        {
            // Declared outside the try so that the finally block can read RequestParameters and
            // ResponseData from it.
            OctopusParam param = new OctopusParam();
            try
            {
                param.MasterSecret = Settings.MasterSecretCode;
                param.UserId = UserId;
                param.UserToken = UserToken;
                param.Version = "1.0.0";
                param.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
                param.DeviceInfo = "TelriRix Admin";
                param.Location = PublishFunction.GetMacAddr_Local();
                param.Language = 1L;
                param.ClientType = 5L;
                if (string.IsNullOrWhiteSpace(Model.StaffInfo.CurrentUser.A8Token))
                {
                    Message = "線下支付終端未登錄";
                    string tempLoginUserName = "";
                    string tempLoginPassword = "";
                    Dictionary<object, object> param2 = new Dictionary<object, object>();
                    param2.Add("RequestParameters", "");
                    param2.Add("ResponseData", "");
                    // The login lookup uses CurrentUser's own UserId and UserToken, not the
                    // method's arguments.
                    param2.Add("UserId", Model.StaffInfo.CurrentUser.UserId);
                    param2.Add("UserToken", Model.StaffInfo.CurrentUser.UserToken);
                    param2.Add("AppEstateId", param.AppEstateId);
                    param2.Add("AddIpAddress", param.Location);
                    param2.Add("RequestType", "");
                    // The lookup runs through a new TelriRixJSEvent instance, not this one.
                    string Requestdata = new TelriRixJSEvent().RequestMerchant("GetA8LoginInfo", param2);
                    if (!string.IsNullOrWhiteSpace(Requestdata))
                    {
                        try
                        {
                            // A blank, unparsable or data-less reply leaves the credentials empty,
                            // which leads to the not-configured branch below.
                            Model.LoginResult loginResult = JsonConvert.DeserializeObject<Model.LoginResult>(Requestdata);
                            if (loginResult != null)
                            {
                                if (loginResult.ResultData != null)
                                {
                                    tempLoginUserName = loginResult.ResultData.AccountNo;
                                    tempLoginPassword = loginResult.ResultData.Password;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Helper.Log.Instance.SaveLogAt(LogType.Damage, "[SettleTaskCharge] " + ex.Message);
                        }
                    }
                    string tempResponseData = "";
                    // An empty account number means no terminal is configured for this machine,
                    // and the MAC address goes into the logged response text.
                    if (!string.IsNullOrWhiteSpace(tempLoginUserName))
                    {
                        UserInfo userInfo = new UserInfo();
                        PinReturn pinReturn = new PinReturn();
                        try
                        {
                            userInfo.name = "spos.pin";
                            userInfo.payload.username = tempLoginUserName;
                            userInfo.payload.password = tempLoginPassword;
                            // spos.pin sends the account and password. The token it returns is
                            // only a candidate until spos.signin accepts it.
                            string temp = OBDEVANInvoker.SyncCall(Model.StaffInfo.CurrentUser.A8Port, JsonConvert.SerializeObject(userInfo), true);
                            if (!string.IsNullOrWhiteSpace(temp))
                                pinReturn = JsonConvert.DeserializeObject<PinReturn>(temp);
                            if (pinReturn != null)
                            {
                                CommonReturn signinReturn = new CommonReturn();
                                try
                                {
                                    // If the PIN reply has no payload, reading its token throws,
                                    // and the inner catch turns that into a failed sign-in.
                                    string signin = "{\"name\":\"spos.signin\",\"token\":\"" + pinReturn.payload.token + "\"}";
                                    temp = OBDEVANInvoker.SyncCall(Model.StaffInfo.CurrentUser.A8Port, signin, true);
                                    if (!string.IsNullOrWhiteSpace(temp))
                                        signinReturn = JsonConvert.DeserializeObject<CommonReturn>(temp);
                                }
                                catch (Exception ex)
                                {
                                    Helper.Log.Instance.SaveLogAt(LogType.Damage, "[SettleTaskCharge] " + ex.Message);
                                    signinReturn = new CommonReturn();
                                }
                                // The sign-in error text is appended to tempResponseData, which
                                // becomes the ResponseData of the Settle record.
                                if (signinReturn.result != 200)
                                {
                                    tempResponseData += "簽到失敗，" + ErrorMessage(signinReturn.result);
                                    Helper.Log.Instance.SaveLog("[SettleTaskCharge] " + tempResponseData);
                                }
                                else
                                {
                                    // Only a successful sign-in stores the account name and the
                                    // token, so later calls from either method reuse the token
                                    // without logging in again.
                                    A8LoginUserName = tempLoginUserName;
                                    Model.StaffInfo.CurrentUser.A8Token = pinReturn.payload.token;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Helper.Log.Instance.SaveLogAt(LogType.Damage, "[SettleTaskCharge] " + ex.Message);
                            tempResponseData += ex.Message;
                        }
                        // A failed sign-in sets ShowSettleFail here. The check below then replaces
                        // objArray with the fixed not-logged-in text and the payment-success code.
                        if (string.IsNullOrWhiteSpace(Model.StaffInfo.CurrentUser.A8Token))
                        {
                            Helper.Log.Instance.SaveLog("[SettleTaskCharge] " + Message);
                            tempResponseData += "---MAC地址：" + param.Location + "線下支付終端未登錄";
                            Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSettleFail";
                            Model.StaffInfo.CurrentUser.objArray = new object[2]
                            {
                            Message,
                            Convert.ToInt32(Model.State.Code.未登录终端).ToString()
                            };
                        }
                    }
                    else
                    {
                        // The empty-account case appends this note to tempResponseData and falls
                        // through to the same stop below.
                        tempResponseData += "---MAC地址：" + param.Location + "未配置線下支付終端";
                    }
                    // Still no token, so the method records a Settle entry and stops.
                    // param.RequestParameters was never assigned on this path, so the logged
                    // request is null.
                    if (string.IsNullOrWhiteSpace(Model.StaffInfo.CurrentUser.A8Token))
                    {
                        Model.StaffInfo.CurrentUser.objArray = new object[2]
                        {
                            "線下支付終端未登錄",
                            Convert.ToInt32(Model.State.Code.支付成功).ToString()
                        };
                        Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSettleFail";
                        Dictionary<object, object> param3 = new Dictionary<object, object>();
                        param3.Add("RequestParameters", param.RequestParameters);
                        param3.Add("ResponseData", tempResponseData);
                        param3.Add("UserId", UserId);
                        param3.Add("UserToken", UserToken);
                        param3.Add("AppEstateId", param.AppEstateId);
                        param3.Add("AddIpAddress", param.Location);
                        param3.Add("RequestType", "Settle");
                        RequestMerchant("A8RequestData", param3);
                        return;
                    }
                }
                // Reached with a token that was already held or just obtained by sign-in. The
                // settle command carries only the channel.
                Settle sales = new Settle();
                CommonReturn salesRs = new CommonReturn();
                string temp2 = "";
                try
                {
                    sales.name = "spos.settle";
                    sales.token = Model.StaffInfo.CurrentUser.A8Token;
                    sales.payload.channel = channel;
                    // The reply is parsed only when non-blank; a null result from the parse is
                    // replaced below so the result check cannot throw.
                    temp2 = OBDEVANInvoker.AsyncCall(Model.StaffInfo.CurrentUser.A8Port, JsonConvert.SerializeObject(sales), true);
                    if (!string.IsNullOrWhiteSpace(temp2))
                        salesRs = JsonConvert.DeserializeObject<CommonReturn>(temp2);
                }
                catch (Exception ex)
                {
                    Helper.Log.Instance.SaveLogAt(LogType.Damage, "[SettleTaskCharge] " + ex.Message);
                    salesRs = new CommonReturn();
                }
                if (salesRs == null)
                {
                    salesRs = new CommonReturn();
                }
                // A non-200 result is shown as a settle failure with the not-logged-in code. Both
                // branches store the request and raw reply in param for the Settle record posted
                // by the finally block.
                if (salesRs.result != 200)
                {
                    Message = "結算失敗，" + ErrorMessage(salesRs.result);
                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSettleFail";
                    Model.StaffInfo.CurrentUser.objArray = new object[2]
                    {
                        Message,
                        Convert.ToInt32(Model.State.Code.未登录终端).ToString()
                    };
                    param.RequestParameters = JsonConvert.SerializeObject(sales);
                    param.ResponseData = temp2;
                    Helper.Log.Instance.SaveLog("[SettleTaskCharge] " + Message);
                }
                else
                {
                    Message = "結算成功";
                    Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSettleSuccess";
                    Model.StaffInfo.CurrentUser.objArray = new object[2]
                    {
                        Message,
                        Convert.ToInt32(Model.State.Code.支付成功).ToString()
                    };
                    param.RequestParameters = JsonConvert.SerializeObject(sales);
                    param.ResponseData = temp2;
                }
            }
            catch (Exception ex)
            {
                // This failure pairs its message with the payment-success state code, as the
                // not-logged-in settle path does. If the exception came before either result
                // branch, RequestParameters is still null and no Settle record is posted.
                object[] objArray = new object[2]
                {
                    "結算失敗，線下支付終端連接異常",
                    Convert.ToInt32(Model.State.Code.支付成功).ToString()
                };
                Model.StaffInfo.CurrentUser.WBJSFunctionName = "ShowSettleFail";
                Model.StaffInfo.CurrentUser.objArray = objArray;
                Helper.Log.Instance.SaveLogAt(LogType.Damage, "[SettleTaskCharge] " + ex.Message);
            }
            finally
            {
                Dictionary<object, object> param3 = new Dictionary<object, object>();
                param3.Add("RequestParameters", param.RequestParameters);
                param3.Add("ResponseData", param.ResponseData);
                param3.Add("UserId", UserId);
                param3.Add("UserToken", UserToken);
                param3.Add("AppEstateId", param.AppEstateId);
                param3.Add("AddIpAddress", param.Location);
                param3.Add("RequestType", "Settle");
                // Unset only on the not-logged-in path, which has posted its own record.
                if (param.RequestParameters != null)
                    RequestMerchant("A8RequestData", param3);
            }
        }
    }
}
