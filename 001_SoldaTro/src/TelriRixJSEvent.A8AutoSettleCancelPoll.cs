/*
 * Runs settle, cancel and status polling against a payment terminal. It sends JSON commands
 * (spos.pin, spos.signin, spos.poll, spos.settle, spos.cancel) through OBDEVANInvoker on
 * StaffInfo.CurrentUser.A8Port, and reports the exchanges to the merchant back end through
 * RequestMerchant("A8RequestData", ...). All three flows share StaffInfo.CurrentUser.A8Token. Only
 * the settle path signs in to obtain it, using credentials fetched with GetA8LoginInfo; cancel and
 * poll fail at once when it is empty. Cancel and poll leave their outcome in
 * StaffInfo.CurrentUser.WBJSFunctionName and objArray for the UI to act on. A completed sale found
 * by polling is posted to PayInvoiceByA8, and an alert mail is sent when the back end does not
 * confirm it.
 */
using Helper;
using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        /// <summary>
        /// A8自動結算/(結算)补单
        /// </summary>
        public bool A8AutoSettleCharge()
        {
            // Stays false unless the terminal answers the settle command with result 200; every
            // early exit and every caught exception returns false.
            bool result = false;
            // Carries the context copied into each A8RequestData record; the local MAC address in
            // Location is sent as AddIpAddress.
            OctopusParam octopusParam = new OctopusParam();
            try
            {
                octopusParam.MasterSecret = Settings.MasterSecretCode;
                // Automatic settle is not tied to a signed-in user, so the records posted from
                // this method use UserId 0 and an empty token.
                octopusParam.UserId = 0;
                octopusParam.UserToken = "";
                octopusParam.Version = "1.0.0";
                octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                octopusParam.DeviceInfo = "TelriRix Admin";
                octopusParam.Location = PublishFunction.GetMacAddr_Local();
                octopusParam.Language = 1;
                octopusParam.ClientType = 5;
                // A cached token skips sign-in entirely and goes straight to the poll-and-settle
                // part below; only an empty token triggers the two-step terminal login.
                if (string.IsNullOrWhiteSpace(StaffInfo.CurrentUser.A8Token))
                {
                    // Set before sign-in is attempted so that the not-logged-in log line further
                    // down can reuse it if sign-in fails.
                    Message = "線下支付終端未登錄";
                    string AccountNo = "";
                    string Password = "";
                    // Unlike the later A8RequestData records, this lookup sends the current user's
                    // real id and token so the back end can return the terminal account for this
                    // machine.
                    Dictionary<object, object> dictionary = new Dictionary<object, object>();
                    dictionary.Add("RequestParameters", "");
                    dictionary.Add("ResponseData", "");
                    dictionary.Add("UserId", StaffInfo.CurrentUser.UserId);
                    dictionary.Add("UserToken", StaffInfo.CurrentUser.UserToken);
                    dictionary.Add("AppEstateId", octopusParam.AppEstateId);
                    dictionary.Add("AddIpAddress", octopusParam.Location);
                    dictionary.Add("RequestType", "");
                    // The reply is parsed as LoginResult; AccountNo and Password come from its
                    // ResultData, and any parse failure is only logged.
                    string loginInfo = new TelriRixJSEvent().RequestMerchant("GetA8LoginInfo", dictionary);
                    if (!string.IsNullOrWhiteSpace(loginInfo))
                    {
                        try
                        {
                            LoginResult loginResult = JsonConvert.DeserializeObject<LoginResult>(loginInfo);
                            if (loginResult != null && loginResult.ResultData != null)
                            {
                                AccountNo = loginResult.ResultData.AccountNo;
                                Password = loginResult.ResultData.Password;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.SaveLogAt(LogType.EXCEPTION, "[SettleTaskCharge] " + ex.Message);
                        }
                    }
                    string responseData = "";
                    // An empty AccountNo, from a missing, empty or unparsable reply, is treated as
                    // no terminal being configured for this MAC address.
                    if (!string.IsNullOrWhiteSpace(AccountNo))
                    {
                        UserInfo userInfo = new UserInfo();
                        PinReturn pinReturn = new PinReturn();
                        string loginReply = "";
                        try
                        {
                            // Login takes two terminal calls: spos.pin exchanges username and
                            // password for a token, then spos.signin activates that token. The
                            // token is stored only when sign-in returns 200.
                            userInfo.name = "spos.pin";
                            userInfo.payload.username = AccountNo;
                            userInfo.payload.password = Password;
                            loginReply = OBDEVANInvoker.SyncCall(StaffInfo.CurrentUser.A8Port, JsonConvert.SerializeObject(userInfo), true);
                            if (!string.IsNullOrWhiteSpace(loginReply))
                            {
                                pinReturn = JsonConvert.DeserializeObject<PinReturn>(loginReply);
                            }

                            if (pinReturn != null)
                            {
                                CommonReturn commonReturn = new CommonReturn();
                                try
                                {

                                    // The token is pasted into the JSON text as is, without
                                    // escaping.
                                    string request = "{\"name\":\"spos.signin\",\"token\":\"" + pinReturn.payload.token + "\"}";
                                    loginReply = OBDEVANInvoker.SyncCall(StaffInfo.CurrentUser.A8Port, request, true);
                                    if (!string.IsNullOrWhiteSpace(loginReply)) commonReturn = JsonConvert.DeserializeObject<CommonReturn>(loginReply);

                                }
                                catch (Exception ex)
                                {
                                    Log.Instance.SaveLogAt(LogType.EXCEPTION, "[SettleTaskCharge] " + ex.Message);
                                    // After an exception a fresh CommonReturn replaces any partial
                                    // result, so the check below runs on a new object rather than
                                    // on a reply.
                                    commonReturn = new CommonReturn();
                                }
                                // 200 is the only result treated as success; ErrorMessage turns
                                // any other code into text that is appended to the report.
                                if (commonReturn.result != 200)
                                {
                                    responseData = responseData + "簽到失敗，" + TelriRixJSEvent.ErrorMessage(commonReturn.result);
                                    Log.Instance.SaveLog("[SettleTaskCharge] " + responseData);
                                }
                                else
                                {
                                    // Caching the token here lets later settle, cancel and poll
                                    // calls reuse it without signing in again.
                                    A8LoginUserName = AccountNo;
                                    StaffInfo.CurrentUser.A8Token = pinReturn.payload.token;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.SaveLogAt(LogType.EXCEPTION, "[SettleTaskCharge] " + ex.Message);
                            // The exception text goes into responseData so the failure reaches the
                            // back-end record, not only the local log.
                            responseData += ex.Message;
                        }
                        // Covers every way sign-in can fail short of an exception: no token from
                        // spos.pin, or signin not returning 200.
                        if (string.IsNullOrWhiteSpace(StaffInfo.CurrentUser.A8Token))
                        {
                            Log.Instance.SaveLog("[SettleTaskCharge] " + Message);
                            responseData += "---MAC地址：" + octopusParam.Location + "線下支付終端未登錄";
                        }
                    }
                    else
                    {
                        responseData += "---MAC地址：" + octopusParam.Location + "未配置線下支付終端";
                    }
                    // On any sign-in failure one AutoSettle record holding the accumulated
                    // responseData is posted, and the method returns false without sending the
                    // settle command.
                    if (string.IsNullOrWhiteSpace(StaffInfo.CurrentUser.A8Token))
                    {
                        Dictionary<object, object> dictionary2 = new Dictionary<object, object>();
                        dictionary2.Add("RequestParameters", octopusParam.RequestParameters);
                        dictionary2.Add("ResponseData", responseData);
                        dictionary2.Add("UserId", 0);
                        dictionary2.Add("UserToken", "");
                        dictionary2.Add("AppEstateId", octopusParam.AppEstateId);
                        dictionary2.Add("AddIpAddress", octopusParam.Location);
                        dictionary2.Add("RequestType", "AutoSettle");
                        RequestMerchant("A8RequestData", dictionary2);
                        return result;
                    }
                }
                // From here the token is known to be set, either cached or just obtained.
                Settle settle = new Settle();
                CommonReturn settleReturn = new CommonReturn();
                string a8Request = "";
                string a8Reply = "";
                try
                {
                    try
                    {
                        // Drains the terminal's pending state before settling with at most two
                        // spos.poll calls. A reply containing state.done ends the loop early;
                        // otherwise each poll is followed by a 3 second wait. Example: first reply
                        // state.accept, wait 3 s; second reply state.accept, wait 3 s, loop ends.
                        // That gives at most about six seconds plus call time.
                        for (int i = 0; i < 2; i++)
                        {
                            // Cleared on each pass so the record posted in finally holds only this
                            // pass's exchange.
                            a8Request = "";
                            a8Reply = "";
                            try
                            {
                                a8Request = "{\"name\":\"spos.poll\",\"token\":\"" + StaffInfo.CurrentUser.A8Token + "\"}";
                                a8Reply = OBDEVANInvoker.PollStatus(StaffInfo.CurrentUser.A8Port, a8Request);
                                if (!string.IsNullOrWhiteSpace(a8Reply))
                                {
                                    // A plain substring test on the raw reply; the reply is not
                                    // parsed here.
                                    if (a8Reply.Contains("state.done"))
                                    {
                                        break;
                                    }
                                }
                                Thread.Sleep(3000);
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                // Finally runs before break leaves the loop, so the state.done
                                // poll and any poll that threw are recorded as spos.poll too.
                                Dictionary<object, object> dictionary3 = new Dictionary<object, object>();
                                dictionary3.Add("RequestParameters", a8Request);
                                dictionary3.Add("ResponseData", a8Reply);
                                dictionary3.Add("UserId", 0);
                                dictionary3.Add("UserToken", "");
                                dictionary3.Add("AppEstateId", octopusParam.AppEstateId);
                                dictionary3.Add("AddIpAddress", octopusParam.Location);
                                dictionary3.Add("RequestType", "spos.poll");
                                RequestMerchant("A8RequestData", dictionary3);
                            }
                        }
                        // Cleared so the AutoSettle record posted in finally shows only the settle
                        // exchange, not the last poll.
                        a8Request = "";
                        a8Reply = "";
                        settle.name = "spos.settle";
                        settle.token = StaffInfo.CurrentUser.A8Token;
                        settle.payload.channel = 2;
                        a8Request = JsonConvert.SerializeObject(settle);
                        // Settle goes through AsyncCall, while sign-in and cancel use SyncCall;
                        // the returned string is parsed the same way in both cases.
                        a8Reply = OBDEVANInvoker.AsyncCall(StaffInfo.CurrentUser.A8Port, a8Request, true);
                        if (!string.IsNullOrWhiteSpace(a8Reply))
                            settleReturn = JsonConvert.DeserializeObject<CommonReturn>(a8Reply);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.SaveLogAt(LogType.EXCEPTION, "[SettleTaskCharge] " + ex.Message);
                        settleReturn = new CommonReturn();
                    }
                }
                finally
                {
                    // Posted whether settle succeeded, failed or threw. If the exception came
                    // before the request was built, the record carries empty strings.
                    Dictionary<object, object> dictionary4 = new Dictionary<object, object>();
                    dictionary4.Add("RequestParameters", a8Request);
                    dictionary4.Add("ResponseData", a8Reply);
                    dictionary4.Add("UserId", 0);
                    dictionary4.Add("UserToken", "");
                    dictionary4.Add("AppEstateId", octopusParam.AppEstateId);
                    dictionary4.Add("AddIpAddress", octopusParam.Location);
                    dictionary4.Add("RequestType", "AutoSettle");
                    RequestMerchant("A8RequestData", dictionary4);
                }
                // DeserializeObject returns null for a reply whose JSON is null, and the check
                // below needs an object.
                if (settleReturn == null)
                {
                    settleReturn = new CommonReturn();
                }
                // Result 200 is the only case that sets result to true; every other code is logged
                // with ErrorMessage's text.
                if (settleReturn.result != 200)
                {
                    Message = "結算失敗，" + TelriRixJSEvent.ErrorMessage(settleReturn.result);
                    octopusParam.RequestParameters = JsonConvert.SerializeObject(settle);
                    octopusParam.ResponseData = a8Reply;
                    Log.Instance.SaveLog("[SettleTaskCharge] " + Message);
                }
                else
                {
                    result = true;
                    octopusParam.RequestParameters = JsonConvert.SerializeObject(settle);
                    octopusParam.ResponseData = a8Reply;
                }
            }
            catch (Exception ex)
            {
                // An exception outside the inner blocks, for example while reading settings, is
                // only logged; no AutoSettle record is posted for it.
                Log.Instance.SaveLogAt(LogType.EXCEPTION, "[SettleTaskCharge] " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// A8取消
        /// </summary>
        public void A8CancelCharge(string ChargeCode)
        {
            // ChargeCode has the form userId#token, for example "15#abc" gives 15 and "abc". A
            // non-numeric first part or a missing '#' throws here, and there is no catch in this
            // method.
            Int64 HUserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
            string HUserToken = ChargeCode.Split('#')[1];
            // CancelTaskCharge contains no await, so it runs to completion on this thread before
            // the call returns, even though its Task is not awaited.
            CancelTaskCharge(HUserId, HUserToken);
        }

        /// <summary>
        /// 取消
        /// </summary>
        public async Task CancelTaskCharge(Int64 UserId, string UserToken)
        {
            OctopusParam octopusParam = new OctopusParam();
            try
            {
                octopusParam.MasterSecret = Settings.MasterSecretCode;
                // Unlike automatic settle, cancel records carry the caller's user id and token.
                octopusParam.UserId = UserId;
                octopusParam.UserToken = UserToken;
                octopusParam.Version = "1.0.0";
                octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                octopusParam.DeviceInfo = "TelriRix Admin";
                octopusParam.Location = PublishFunction.GetMacAddr_Local();
                octopusParam.Language = 1;
                octopusParam.ClientType = 5;
                // Cancel never signs in. Without a token cached by an earlier settle it reports
                // failure to the UI at once.
                if (string.IsNullOrWhiteSpace(StaffInfo.CurrentUser.A8Token))
                {
                    Message = "線下支付終端未登錄";
                    // The UI result is [message, state code as a string]; WBJSFunctionName names
                    // the script function to call with it.
                    object[] objArray = new object[2]
                    {
                            Message,
                            Convert.ToInt32(State.Code.A8EFTCharge_CancelFail).ToString()
                    };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowCancelFail";
                    StaffInfo.CurrentUser.objArray = objArray;
                    Log.Instance.SaveLog("[CancelTaskCharge] " + Message);
                    Dictionary<object, object> dictionary = new Dictionary<object, object>();
                    dictionary.Add("RequestParameters", "線下支付終端未登錄");
                    dictionary.Add("ResponseData", "線下支付終端未登錄");
                    dictionary.Add("UserId", UserId);
                    dictionary.Add("UserToken", UserToken);
                    dictionary.Add("AppEstateId", octopusParam.AppEstateId);
                    dictionary.Add("AddIpAddress", octopusParam.Location);
                    dictionary.Add("RequestType", "Cancel");
                    RequestMerchant("A8RequestData", dictionary);
                    return;
                }
                // The command carries only the token, not an order reference.
                string cancel = "{\"name\":\"spos.cancel\",\"token\":\"" + StaffInfo.CurrentUser.A8Token + "\"}";
                string temp = "";
                CommonReturn salesRs = new CommonReturn();
                try
                {
                    temp = OBDEVANInvoker.SyncCall(StaffInfo.CurrentUser.A8Port, cancel, true);
                    if (!string.IsNullOrWhiteSpace(temp))
                        salesRs = JsonConvert.DeserializeObject<CommonReturn>(temp);
                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLogAt(LogType.EXCEPTION, "[CancelTaskCharge] " + ex.Message);
                    // A thrown call is treated like an empty reply: a fresh object whose result
                    // decides the branch below.
                    salesRs = new CommonReturn();
                }
                if (salesRs == null)
                {
                    salesRs = new CommonReturn();
                }
                // Result 200 shows ShowCancelSuccess; any other code shows ShowCancelFail with
                // ErrorMessage's text.
                if (salesRs.result != 200)
                {
                    Message = "取消失敗，" + TelriRixJSEvent.ErrorMessage(salesRs.result);
                    object[] objArray = new object[2]
                    {
                            Message,
                            Convert.ToInt32(State.Code.A8EFTCharge_CancelFail).ToString()
                    };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowCancelFail";
                    StaffInfo.CurrentUser.objArray = objArray;
                    // Setting RequestParameters is what lets the finally block post the Cancel
                    // record for this outcome.
                    octopusParam.RequestParameters = cancel;
                    octopusParam.ResponseData = temp;
                    Log.Instance.SaveLog("[CancelTaskCharge] " + Message);
                }
                else
                {
                    Message = "取消成功";
                    object[] objArray = new object[2]
                    {
                            Message,
                            Convert.ToInt32(State.Code.A8EFTCharge_CancelSuccess).ToString()
                    };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowCancelSuccess";
                    StaffInfo.CurrentUser.objArray = objArray;
                    octopusParam.RequestParameters = cancel;
                    octopusParam.ResponseData = temp;
                }
            }
            catch (Exception ex)
            {
                // If the exception came before RequestParameters was set, the finally block posts
                // no record and only the UI and local log see the failure.
                object[] objArray = new object[2]
                {
                        "取消失敗，線下支付終端連接異常",
                        Convert.ToInt32(State.Code.A8EFTCharge_CancelFail).ToString()
                };
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowCancelFail";
                StaffInfo.CurrentUser.objArray = objArray;
                Log.Instance.SaveLogAt(LogType.EXCEPTION, "[CancelTaskCharge] " + ex.Message);
            }
            finally
            {
                Dictionary<object, object> dictionary2 = new Dictionary<object, object>();
                dictionary2.Add("RequestParameters", octopusParam.RequestParameters);
                dictionary2.Add("ResponseData", octopusParam.ResponseData);
                dictionary2.Add("UserId", UserId);
                dictionary2.Add("UserToken", UserToken);
                dictionary2.Add("AppEstateId", octopusParam.AppEstateId);
                dictionary2.Add("AddIpAddress", octopusParam.Location);
                dictionary2.Add("RequestType", "Cancel");
                // Unset only on the not-logged-in path, which has posted its own record.
                if (octopusParam.RequestParameters != null)
                    RequestMerchant("A8RequestData", dictionary2);
            }
        }

        /// <summary>
        /// A8Poll
        /// </summary>
        public void A8PollStatusCharge(string ChargeCode)
        {
            try
            {
                // ChargeCode has five '#' parts: user id, token, charge method, invoice id list
                // and Misid. For example "15#tok#2#101,102#M001" gives invoice list "101,102" and
                // Misid "M001". The code splits the string again for each part.
                Int64 HUserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
                string HUserToken = ChargeCode.Split('#')[1];
                string HChargeMethod = ChargeCode.Split('#')[2];
                string HInvoiceIdList = ChargeCode.Split('#')[3];
                string Misid = ChargeCode.Split('#')[4];
                // Because PollStatusTaskCharge is async, any exception it raises would be stored
                // in its Task rather than reaching this catch. This catch therefore handles only
                // parse errors in ChargeCode.
                PollStatusTaskCharge(HUserId, HUserToken, HChargeMethod, HInvoiceIdList, Misid);
            }
            catch (Exception ex)
            {
                object[] objArray = new object[2]
                {
                        "獲取交易失敗，線下支付終端連接異常",
                        Convert.ToInt32(State.Code.A8EFTCharge_PollStatusSuccess).ToString()
                };
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                StaffInfo.CurrentUser.objArray = objArray;
                Log.Instance.SaveLogAt(LogType.EXCEPTION, "[A8PollStatusCharge] " + ex.Message);
            }
        }

        /// <summary>
        /// PollStatus
        /// </summary>
        public async Task PollStatusTaskCharge(Int64 UserId, string UserToken, string ChargeMethod, string HInvoiceIdList, string Misid)
        {
            OctopusParam octopusParam = new OctopusParam();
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
                // InvoiceIdList and ChargeMethod travel inside octopusParam because the whole
                // object is serialized to PayInvoiceByA8 on success.
                octopusParam.InvoiceIdList = HInvoiceIdList;
                octopusParam.ChargeMethod = ChargeMethod;
                // Like cancel, polling never signs in and needs the token cached by settle.
                if (string.IsNullOrWhiteSpace(StaffInfo.CurrentUser.A8Token))
                {
                    Message = "線下支付終端未登錄";
                    object[] objArray = new object[2]
                    {
                            Message,
                            Convert.ToInt32(State.Code.A8EFTCharge_PollStatusFail).ToString()
                    };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                    StaffInfo.CurrentUser.objArray = objArray;
                    Log.Instance.SaveLog("[PollStatusTaskCharge] " + Message);
                    Dictionary<object, object> dictionary = new Dictionary<object, object>();
                    dictionary.Add("RequestParameters", "線下支付終端未登錄");
                    dictionary.Add("ResponseData", "線下支付終端未登錄");
                    dictionary.Add("UserId", UserId);
                    dictionary.Add("UserToken", UserToken);
                    dictionary.Add("AppEstateId", octopusParam.AppEstateId);
                    dictionary.Add("AddIpAddress", octopusParam.Location);
                    dictionary.Add("RequestType", "Poll");
                    RequestMerchant("A8RequestData", dictionary);
                    return;
                }
                // The code sets payload.status itself: 0 is a completed sale, 1 a failure, 2 still
                // in progress. -1 is set later when the reply has no payload. Another value is
                // kept only when a 200 reply names a state other than accept or done.
                PollStatusReturn salesRs = new PollStatusReturn();
                salesRs.payload.status = 3;
                string Request = "";
                string temp = "";
                string Msg = "";
                // Counts only state.accept replies; any other outcome leaves the loop at once.
                int Index = 0;
                // Polls again while the terminal answers state.accept, at most 60 times (about
                // three minutes); a sale still unpaid then is shown as failed.
                while (Index < 60)
                {
                    try
                    {
                        Request = "{\"name\":\"spos.poll\",\"token\":\"" + StaffInfo.CurrentUser.A8Token + "\"}";
                        temp = OBDEVANInvoker.PollStatus(StaffInfo.CurrentUser.A8Port, Request);
                        // An empty reply, or one without the text status, is treated as a failure
                        // with a non-empty Msg. The salesRs object from before this pass is kept
                        // and only its status changes.
                        if (string.IsNullOrWhiteSpace(temp) || temp.Contains("status") == false)
                        {
                            salesRs.payload.status = 1;
                            Msg = "[交易失敗]";
                        }
                        else
                        {
                            // Replaces the whole object, but in the accept, done and non-200
                            // branches below the status read from the reply is overwritten with
                            // the code's own value.
                            salesRs = JsonConvert.DeserializeObject<PollStatusReturn>(temp);
                            if (salesRs == null) salesRs = new PollStatusReturn();

                            if (salesRs.result == 200)
                            {
                                // The reply's name decides the outcome: state.accept keeps polling
                                // and state.done is checked for a usable result.
                                if (salesRs.name == "state.accept")
                                {
                                    salesRs.payload.status = 2;
                                    Msg = "[交易進行中]";
                                    Index++;
                                    Thread.Sleep(2000);
                                    continue;
                                }
                                else if (salesRs.name == "state.done")
                                {
                                    // A done sale counts as success unless its amount is 0 or all
                                    // three of pgwno, outtradeno and termid are empty. For
                                    // example, amount 50 with only outtradeno set stays a success.
                                    salesRs.payload.status = 0;
                                    Msg = "[交易成功]";

                                    if (salesRs.payload.amount == 0)
                                    {
                                        salesRs.payload.status = 1;
                                        Msg = "[交易失敗-金額為0]";
                                    }
                                    else if (string.IsNullOrWhiteSpace(salesRs.payload.pgwno) && string.IsNullOrWhiteSpace(salesRs.payload.outtradeno) && string.IsNullOrWhiteSpace(salesRs.payload.termid))
                                    {
                                        salesRs.payload.status = 1;
                                        Msg = "[交易失敗-返回值為空]";
                                    }
                                }
                            }
                            else
                            {
                                // A non-200 reply gets status 1 with an empty Msg. The result
                                // check after the loop then reports it using ErrorMessage.
                                salesRs.payload.status = 1;
                            }
                        }
                        // Any reply other than state.accept ends polling. The finally block still
                        // posts this pass's record first.
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.SaveLogAt(LogType.EXCEPTION, "[PollStatusTaskCharge] " + ex.Message);
                        // After an exception the fresh object replaces the last reply, and the
                        // result check below decides how it is reported.
                        salesRs = new PollStatusReturn();
                        break;
                    }
                    finally
                    {
                        // One Poll record is posted for every pass, including state.accept passes
                        // left by continue. Msg is prefixed to the token as "Msg||token", for
                        // example "[交易進行中]||tok", and keeps its last value until it is reassigned.
                        Dictionary<object, object> dictionary2 = new Dictionary<object, object>();
                        dictionary2.Add("RequestParameters", Request);
                        dictionary2.Add("ResponseData", temp);
                        dictionary2.Add("UserId", UserId);
                        dictionary2.Add("UserToken", Msg + "||" + UserToken);
                        dictionary2.Add("AppEstateId", octopusParam.AppEstateId);
                        dictionary2.Add("AddIpAddress", octopusParam.Location);
                        dictionary2.Add("RequestType", "Poll");
                        RequestMerchant("A8RequestData", dictionary2);
                    }
                }
                // Checked first, so any non-200 result, including one left by an exception, is
                // reported as a poll failure with ErrorMessage's text.
                if (salesRs.result != 200)
                {
                    Message = "獲取交易失敗，" + TelriRixJSEvent.ErrorMessage(salesRs.result);
                    object[] objArray = new object[2]
                    {
                            Message,
                            Convert.ToInt32(State.Code.A8EFTCharge_PollStatusFail).ToString()
                    };
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                    StaffInfo.CurrentUser.objArray = objArray;
                    // Records the last poll pass; setting it also makes the finally block post the
                    // closing Poll record.
                    octopusParam.RequestParameters = Request;
                    octopusParam.ResponseData = temp;
                    Log.Instance.SaveLog("[PollStatusTaskCharge] " + Message);
                }
                else
                {
                    octopusParam.RequestParameters = Request;
                    octopusParam.ResponseData = temp;
                    // A 200 reply without a payload becomes status -1, which selects the
                    // not-completed branch below.
                    if (salesRs.payload == null)
                    {
                        salesRs.payload = new PollStatus();
                        salesRs.payload.status = -1;
                    }
                    // Only a successful sale with a positive amount is posted to the back end;
                    // other successful outcomes are only shown in the UI.
                    if (salesRs.payload.status == 0 && salesRs.payload.processname == "spos.sales" && salesRs.payload.amount > 0)
                    {
                        StaffInfo.CurrentUser.IsUseA8Pay = true;
                        // Three slots are filled in below: message, state code and "0". Every
                        // branch after this point sends three elements.
                        object[] objArray = new object[3]
                        {
                        null,
                        null,
                        null
                        };
                        // Misid becomes the order number; the terminal's trade numbers and amount
                        // are copied in so the back end can match the payment.
                        octopusParam.OrdersNo = Misid;
                        octopusParam.OutOrdersNo = salesRs.payload.outtradeno;
                        octopusParam.Channeltradeno = salesRs.payload.channeltradeno;
                        octopusParam.Pgwno = salesRs.payload.pgwno;
                        octopusParam.AmountOfRecharge = salesRs.payload.amount;
                        // Builds a summary such as "amount=50,status=0,msg=ok"; the amount prefix
                        // is added because the amount is positive here.
                        octopusParam.Message = "status=" + salesRs.payload.status + ",msg=" + salesRs.payload.msg;
                        if (salesRs.payload.amount > 0)
                            octopusParam.Message = "amount=" + salesRs.payload.amount + "," + octopusParam.Message;

                        // parameters is a field of this instance, not a local, and is reassigned
                        // here. JsonData is the serialized octopusParam, DES-encoded with
                        // MasterSecretCode; the call waits up to 60000 ms.
                        parameters = new Dictionary<object, object>();
                        parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(octopusParam), Settings.MasterSecretCode));
                        string ReturnData = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "PayInvoiceByA8", 60000);
                        BookPayResult FormResult = null;
                        try
                        {
                            // An empty reply or a parse error leaves FormResult null, which is
                            // reported as charged but booking failed.
                            if (!string.IsNullOrWhiteSpace(ReturnData))
                            {
                                FormResult = new BookPayResult();
                                FormResult = JsonConvert.DeserializeObject<BookPayResult>(ReturnData);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.SaveLogAt(LogType.EXCEPTION, "[PollStatusTaskCharge] " + ex.Message);
                            FormResult = null;
                        }
                        if (FormResult != null)
                        {
                            // Only the first entry of StateList is checked. An empty list throws
                            // here and ends in the outer catch.
                            if (FormResult.StateList[0].StateCode == State.Success)
                            {
                                //列印收據
                                if (!string.IsNullOrWhiteSpace(HInvoiceIdList) && StaffInfo.CurrentUser.AutoPrint)
                                {
                                    octopusParam.OctopusReceiptNo = HInvoiceIdList;
                                    octopusParam.PrintType = 1;
                                    StaffInfo.CurrentUser.txtOctopusReceiptNo = HInvoiceIdList;
                                    StaffInfo.CurrentUser.txtInvoiceId = HInvoiceIdList.Split(',')[0];
                                    StaffInfo.CurrentUser.IsPayment = true;
                                    StaffInfo.CurrentUser.OctopusDoType = 1;
                                    StaffInfo.CurrentUser.OctopusParameters = octopusParam;
                                }
                                objArray[0] = "交易成功";
                                objArray[1] = Convert.ToInt32(State.Code.A8EFTCharge_PollStatusSuccess).ToString();
                                objArray[2] = "0";
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusSuccess";
                                StaffInfo.CurrentUser.objArray = objArray;
                            }
                            else
                            {
                                // The back end answered without success after the terminal had
                                // charged. An alert mail is built with the MAC address, the IP
                                // address, the serialized octopusParam and the raw reply so the
                                // payment can be checked.
                                string Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin A8收費系統扣費異常：" + DateTime.Now.ToString();
                                string Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin A8收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！" + "<br/>";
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
                                // For the two merchant ids listed here the mail goes through
                                // SendMailVJ instead of SendMail.
                                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                {
                                    InterfaceName = "SendMailVJ";
                                }

                                parameters = new Dictionary<object, object>();
                                // Unlike the payment call, the mail payload is plain JSON and is
                                // not DES-encoded. The mail call's reply is not checked.
                                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                                Result = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);

                                // Whether or not the mail was sent, the UI is told that the charge
                                // went through but the booking failed.
                                Message = "扣費成功，設施預訂失敗";
                                objArray[0] = Message;
                                objArray[1] = Convert.ToInt32(State.Code.A8EFTCharge_PollStatusFail).ToString();
                                objArray[2] = "0";
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                                StaffInfo.CurrentUser.objArray = objArray;
                            }
                        }
                        else
                        {
                            Message = "扣費成功，設施預訂失敗";
                            objArray[0] = Message;
                            objArray[1] = Convert.ToInt32(State.Code.A8EFTCharge_PollStatusFail).ToString();
                            objArray[2] = "0";
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                            StaffInfo.CurrentUser.objArray = objArray;
                        }
                    }
                    else if (salesRs.payload.status == -1)
                    {
                        Message = "交易未完成";
                        object[] objArray = new object[2]
                        {
                                Message,
                                Convert.ToInt32(State.Code.A8EFTCharge_PollStatusSuccess).ToString()
                        };
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                        StaffInfo.CurrentUser.objArray = objArray;
                    }
                    else if (salesRs.payload.status == 0 && salesRs.payload.processname == "spos.settle")
                    {

                        object[] objArray = new object[3]
                        {
                                "交易成功",
                                Convert.ToInt32(State.Code.A8EFTCharge_PollStatusSuccess).ToString(),
                                "0"
                        };
                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusSuccess";
                        StaffInfo.CurrentUser.objArray = objArray;

                    }
                    else
                    {
                        // A non-empty Msg with status 1 means the code rejected the reply itself
                        // (empty reply, zero amount or missing ids), so only the generic retry
                        // text is shown.
                        if (salesRs.payload.status == 1 && !string.IsNullOrWhiteSpace(Msg))
                        {
                            Message = "交易失敗，請重新發起支付";
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(salesRs.payload.msg))
                            {
                                // A message containing quxiao gets the generic text; any other
                                // terminal message is appended to it, for example "timeout" gives
                                // "交易失敗，請重新發起支付，timeout".
                                if (salesRs.payload.msg.Contains("quxiao"))
                                {
                                    Message = "交易失敗，請重新發起支付";
                                }
                                else
                                {
                                    Message = "交易失敗，請重新發起支付，" + salesRs.payload.msg;
                                }
                            }
                            else
                            {

                                Message = "交易失敗，請重新發起支付，" + salesRs.payload.msg;
                            }
                        }

                        object[] objArray = new object[3]
                        {
                                Message,
                                 Convert.ToInt32(State.Code.A8EFTCharge_PollStatusFail).ToString()
                                ,"0"
                        };

                        StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                        StaffInfo.CurrentUser.objArray = objArray;
                    }
                }
            }
            catch (Exception ex)
            {
                // The Poll record in finally is still posted if RequestParameters was set before
                // the exception.
                object[] objArray = new object[2]
                {
                        "獲取交易失敗，線下支付終端連接異常",
                       Convert.ToInt32(State.Code.A8EFTCharge_PollStatusSuccess).ToString()
                };
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowPollStatusFail";
                StaffInfo.CurrentUser.objArray = objArray;
                Log.Instance.SaveLogAt(LogType.EXCEPTION, "[PollStatusTaskCharge] " + ex.Message);
            }
            finally
            {
                // Posts the closing Poll record for every outcome that set RequestParameters, in
                // addition to the per-pass records from the loop.
                Dictionary<object, object> dictionary3 = new Dictionary<object, object>();
                dictionary3.Add("RequestParameters", octopusParam.RequestParameters);
                dictionary3.Add("ResponseData", octopusParam.ResponseData);
                dictionary3.Add("UserId", UserId);
                dictionary3.Add("UserToken", UserToken);
                dictionary3.Add("AppEstateId", octopusParam.AppEstateId);
                dictionary3.Add("AddIpAddress", octopusParam.Location);
                dictionary3.Add("RequestType", "Poll");
                // Unset only on the not-logged-in path, which has posted its own record.
                if (octopusParam.RequestParameters != null)
                    RequestMerchant("A8RequestData", dictionary3);
            }
        }

        /// <summary>
        /// A8补打收据
        /// </summary>
        public void A8ReprintCharge(string ChargeCode)
        {
            // ChargeCode has the form userId#token#invoiceId. A missing part or a non-numeric id
            // throws here, and there is no catch in this method.
            Int64 HUserId = Convert.ToInt64(ChargeCode.Split('#')[0]);
            string HUserToken = ChargeCode.Split('#')[1];
            string HInvoiceId = ChargeCode.Split('#')[2];
            ReprintTaskCharge(HUserId, HUserToken, HInvoiceId);
        }

    }
}
