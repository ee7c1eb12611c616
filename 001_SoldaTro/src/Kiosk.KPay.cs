/*
 * Handles MQTT messages from the payment gateway and turns them into calls on JavaScript functions
 * in the embedded Chromium browser. Each message is first read for apiMethod. Request replies go
 * to HandleMQResponse, which matches the reply's mqttUUId against the pending request ids held on
 * mqttService and clears each id once matched. Payment callbacks are acted on directly. A
 * successful payment runs DoSuccessAction, which posts the paid invoices to the cloud interface
 * when the request id carries receipt numbers, and also schedules ReprintReceipt on a background
 * task. ReprintReceipt publishes a print job under a fresh id kept in currentPrintResultId, so the
 * later reply for that id reports whether printing succeeded.
 */
using CefSharp;
using CefSharp.WinForms;
using EFTECRCOMDLL;
using Helper;
using Model;
using Model.KPay;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SerialPortRequest;
using Spire.Pdf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;


namespace SoldaTro
{
    public partial class Kiosk : System.Windows.Forms.Form
    {
        /// <summary>
        /// mqtt資訊回傳
        /// </summary>
        /// <param name="args"></param>
        private async void MqttService_UpdateAfterReceive(MQMessageEventArgs args)
        {
            // Any exception, including malformed JSON, is only logged; the page gets no script
            // call in that case.
            try
            {
                // The message is parsed as BaseResponse only to read apiMethod, which decides the
                // full type the same JSON is parsed into next.
                BaseResponse res = JsonConvert.DeserializeObject<BaseResponse>(args.JsonData);

                // Replies to requests this kiosk published are logged raw and handled only when
                // resultData is present.
                if (res.apiMethod == "Response4KPayRestApi")
                {
                    Log.Instance.SaveLog(args.JsonData);
                    MqResponse resObj = JsonConvert.DeserializeObject<MqResponse>(args.JsonData);
                    if (resObj != null && resObj.resultData != null)
                    {
                        HandleMQResponse(resObj);
                    }
                }
                else if (res.apiMethod == "Monitor4KPayCallbackUrl")
                {
                    Log.Instance.SaveLog(args.JsonData);

                    // Callbacks carry the transaction outcome in body: transactionType 1 is a
                    // payment, and 2 or 6 close a transaction (labelled refund and reversal
                    // below).
                    MqCallbackResponse resObj = JsonConvert.DeserializeObject<MqCallbackResponse>(args.JsonData);
                    if (resObj != null && resObj.body != null)
                    {
                        CallBackData data = resObj.body;
                        if (data != null)
                        {
                            // 交易付款
                            if (data.transactionType == 1)
                            {
                                if (data.payResult == (int)KPayPayResult.Succeed)
                                {
                                    //success
                                    Log.Instance.SaveLog("回調返回支付成功(OrderNo:" + data.outTradeNO + ")");
                                    
                                    // The reprint runs on a thread-pool task after a delay (2000
                                    // ms for the Octopus pay method, 1000 ms otherwise) and is not
                                    // awaited, so DoSuccessAction below starts first on this
                                    // thread.
                                    Task.Run(async () =>
                                     {
                                         if (data.payMethod == (int)KPayPayMethod.Octopus)
                                             await Task.Delay(2000);
                                         else
                                             await Task.Delay(1000);

                                         ReprintReceipt(data);
                                     });
                                    DoSuccessAction(data, resObj.mqttUUId);

                                }
                                else if (data.payResult != (int)KPayPayResult.Pending)
                                {
                                    // Pending results fall through with no script call, so the
                                    // page keeps waiting; any other non-success shows a failure,
                                    // with the gateway's reason appended in parentheses when
                                    // given.
                                    string msg = data.reason;
                                    string message = "";
                                    if (!string.IsNullOrEmpty(msg))
                                    {
                                        message = "交易失敗，請重新發起支付(" + msg + ")";
                                    }
                                    else if (data.payResult == (int)KPayPayResult.Failed && string.IsNullOrEmpty(msg))
                                    {
                                        message = "交易失敗，請重新發起支付";
                                    }

                                    // The arguments are the message, the status code as a string
                                    // and "0", the same three-argument shape DoSuccessAction
                                    // passes to ShowPollStatusSuccess and ShowPollStatusFail.
                                    chromeBrowser.ExecuteScriptAsync("ShowPollStatusFail", message, Convert.ToInt32(State.Code.HttpFail).ToString(), "0");
                                }
                            }
                            // 交易已關閉
                            else if (data.transactionType == 2 || data.transactionType == 6)
                            {
                                // Type 2 is labelled refund and 6 reversal; the label prefixes
                                // both the success text and the failure text.
                                string actionName = data.transactionType == 2 ? "退款" : "撤銷";
                                if (data.payResult == (int)KPayPayResult.Succeed)
                                {
                                    //success
                                    Log.Instance.SaveLog("回調返回" + actionName + "成功(OrderNo:" + data.outTradeNO + ")");
                                    chromeBrowser.ExecuteScriptAsync("ShowCancelResultSuccess", actionName + "成功", Convert.ToInt32(State.Code.HttpOK).ToString());
                                }
                                else
                                {
                                    string msg = data.reason;
                                    string message = actionName + "失敗";
                                    if (!string.IsNullOrEmpty(msg))
                                    {
                                        message = message + "(" + msg + ")";
                                    }

                                    chromeBrowser.ExecuteScriptAsync("ShowCancelResultFail", message, Convert.ToInt32(State.Code.HttpFail).ToString());
                                }
                            }
                        }
                    }




                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }

        /// <summary>
        /// Routes a request reply by resultData.code and by which pending id on mqttService equals
        /// the reply's mqttUUId. Each branch fills paras with a message and a status-code string
        /// and puts the name of a page function in js. Matched ids are reset to "", so a repeated
        /// reply for the same id no longer matches. When nothing matches, js stays "" and no script
        /// runs.
        /// </summary>
        private void HandleMQResponse(MqResponse res)
        {
            object[] paras = new object[2];
            string js = "";
            switch (res.resultData.code)
            {
                // Code 10000 counts as success. The action it belongs to is decided only by the id
                // comparison, tried in this order: sales, close, query, cancel, refund, print,
                // print result.
                case 10000:
                    if (res.mqttUUId == mqttService.currentSalesId)
                    {
                        //成功
                        paras[0] = "發起支付成功，請提示用戶進行繳費";
                        paras[1] = Convert.ToInt32(State.Code.HttpOK).ToString();
                        js = "ShowSalesSuccess";
                        mqttService.currentSalesId = "";
                    }
                    else if (res.mqttUUId == mqttService.currentCloseId)
                    {
                        //成功
                        paras[0] = "取消成功";
                        paras[1] = Convert.ToInt32(State.Code.HttpOK).ToString();
                        js = "ShowCancelSuccess";
                        mqttService.currentCloseId = "";
                    }
                    else if (res.mqttUUId == mqttService.currentQueryId)
                    {
                        mqttService.currentQueryId = "";
                        // A query reply carries the transaction in resultData.data. It is turned
                        // back into text with ToString and parsed as CallBackData, the same shape
                        // callbacks use. Query results for any transactionType other than 1 leave
                        // js empty, so the page is told nothing.
                        CallBackData data = JsonConvert.DeserializeObject<CallBackData>(res.resultData.data.ToString());
                        // 交易付款
                        if (data.transactionType == 1)
                        {
                            // A successful payment found by a query goes through the same
                            // DoSuccessAction as a callback, with actionType "query". js stays ""
                            // here because DoSuccessAction calls the page itself.
                            if (data.payResult == (int)KPayPayResult.Succeed)
                            {
                                //success
                                DoSuccessAction(data, res.mqttUUId, "query");
                            }
                            else
                            {
                                paras[0] = "查詢結果：" + SearchResultMessage(data.payResult);
                                paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                                js = "ShowQueryFail";
                            }
                        }
                    }
                    else if (res.mqttUUId == mqttService.currentCancelId)
                    {
                        mqttService.currentCancelId = "";
                        paras[0] = "發起撤銷交易成功";
                        paras[1] = Convert.ToInt32(State.Code.HttpOK).ToString();
                        js = "ShowCancelSuccess";
                    }
                    else if (res.mqttUUId == mqttService.currentRefundId)
                    {
                        mqttService.currentRefundId = "";
                        paras[0] = "發起退款交易成功";
                        paras[1] = Convert.ToInt32(State.Code.HttpOK).ToString();
                        js = "ShowCancelSuccess";
                    }
                    else if (res.mqttUUId == mqttService.currentPrintId)
                    {
                        // This answers a receipt-data request. currentPrintId is not cleared, and
                        // the data goes to ReprintReceipt, which publishes the print job under a
                        // new currentPrintResultId.
                        CallBackData data = JsonConvert.DeserializeObject<CallBackData>(res.resultData.data.ToString());
                        ReprintReceipt(data);
                    }
                    else if (res.mqttUUId == mqttService.currentPrintResultId)
                    {
                        // The reply to that print job; reaching here means printing succeeded.
                        mqttService.currentPrintResultId = "";
                        paras[0] = "打印成功";
                        paras[1] = Convert.ToInt32(State.Code.HttpOK).ToString();
                        js = "ShowPrintSuccess";
                    }
                    break;
                // Codes 20010 and 20011 are answered as close failures without checking the id,
                // and both clear currentCloseId. Their status codes tell the page the trade is
                // already finished or still being paid.
                case 20010:
                    //支付已關閉
                    paras[0] = "交易已完成，無法關閉，請等待結果返回或主動查詢交易結果";
                    paras[1] = Convert.ToInt32(State.Code.HttpTradeFinished).ToString();
                    js = "ShowCancelFail";
                    mqttService.currentCloseId = "";
                    break;
                case 20011:
                    //支付已關閉
                    paras[0] = "交易處理中，請等待或主動查詢交易結果";
                    paras[1] = Convert.ToInt32(State.Code.HttpPaying).ToString();
                    js = "ShowCancelFail";
                    mqttService.currentCloseId = "";
                    break;
                // Any other code is a failure for whichever pending request matches. For query,
                // print, cancel and refund, the gateway's message replaces the default text when
                // present and the code is appended: message "busy" with code 30001 gives
                // "busy(code:30001)". Sales and close failures ignore the message.
                default:
                    if (res.mqttUUId == mqttService.currentSalesId)
                    {
                        paras[0] = string.Format("發起支付失敗(code:{0})", res.resultData.code);
                        paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                        js = "ShowSalesFail";
                        mqttService.currentSalesId = "";
                    }
                    else if (res.mqttUUId == mqttService.currentCloseId)
                    {
                        paras[0] = string.Format("取消交易失敗(code:{0})", res.resultData.code);
                        paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                        js = "ShowCancelFail";
                        mqttService.currentCloseId = "";
                    }
                    else if (res.mqttUUId == mqttService.currentQueryId)
                    {
                        string err = "查詢交易失敗";
                        if (!string.IsNullOrEmpty(res.resultData.message))
                            err = res.resultData.message;
                        paras[0] = string.Format("{0}(code:{1})", err, res.resultData.code);
                        paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                        js = "ShowQueryFail";
                        mqttService.currentQueryId = "";
                    }
                    else if (res.mqttUUId == mqttService.currentPrintResultId)
                    {
                        string err = "打印失敗";
                        if (!string.IsNullOrEmpty(res.resultData.message))
                            err = res.resultData.message;
                        paras[0] = string.Format("{0}(code:{1})", err, res.resultData.code);
                        paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                        js = "ShowPrintFail";
                        mqttService.currentPrintResultId = "";
                    }
                    else if (res.mqttUUId == mqttService.currentCancelId)
                    {
                        string err = "發起撤銷交易失敗";
                        if (!string.IsNullOrEmpty(res.resultData.message))
                            err = res.resultData.message;
                        paras[0] = string.Format("{0}(code:{1})", err, res.resultData.code);
                        paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                        js = "ShowCancelFail";
                        mqttService.currentCancelId = "";
                    }
                    else if (res.mqttUUId == mqttService.currentRefundId)
                    {
                        string err = "發起退款交易失敗";
                        if (!string.IsNullOrEmpty(res.resultData.message))
                            err = res.resultData.message;
                        paras[0] = string.Format("{0}(code:{1})", err, res.resultData.code);
                        paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                        js = "ShowCancelFail";
                        mqttService.currentRefundId = "";
                    }
                    break;
            }

            // ExecuteScriptAsync calls the named page function with the elements of paras as its
            // arguments.
            if (js != "")
                chromeBrowser.ExecuteScriptAsync(js, paras);
        }



        /// <summary>
        /// Maps a callback pay method to the matching KPayPaymentType value; methods not listed
        /// return 212.
        /// </summary>
        private int ConvertToPayWay(int payMethod)
        {
            switch (payMethod)
            {
                case (int)KPayPayMethod.Visa:
                    return (int)KPayPaymentType.VISA;
                case (int)KPayPayMethod.MasterCard:
                    return (int)KPayPaymentType.MasterCard;
                case (int)KPayPayMethod.ChinaUnionPayQuickPass:
                    return (int)KPayPaymentType.ChinaUnionPayQuickPass;
                case (int)KPayPayMethod.WeChatPay:
                    return (int)KPayPaymentType.WeChatPay;
                case (int)KPayPayMethod.Alipay:
                    return (int)KPayPaymentType.Alipay;
                case (int)KPayPayMethod.AmericanExpress:
                    return (int)KPayPaymentType.AmericanExpress;
                case (int)KPayPayMethod.DinersCard:
                    return (int)KPayPaymentType.DinersCard;
                case (int)KPayPayMethod.JCB:
                    return (int)KPayPaymentType.JCB;
                case (int)KPayPayMethod.ChinaUnionPayCloud:
                    return (int)KPayPaymentType.ChinaUnionPayCloud;
                case (int)KPayPayMethod.Octopus:
                    return (int)KPayPaymentType.Octopus;
                case (int)KPayPayMethod.PayMegift:
                    return (int)KPayPaymentType.PayMegift;
                case (int)KPayPayMethod.FPS:
                    return (int)KPayPaymentType.FPS;
                default:
                    return 212;
            }
        }



        // 转译成Merchant数据库对应的方式
        private string ConvertToChargeMethod(int payMethod)
        {
            // Produces the charge-method text that DoSuccessAction sends as ChargeMethod to the
            // cloud; unlisted methods give "未知".
            switch (payMethod)
            {
                case (int)KPayPayMethod.Visa:
                    return "VISA(線下支付終端)";
                case (int)KPayPayMethod.MasterCard:
                    return "MASTERCARD(線下支付終端)";
                case (int)KPayPayMethod.ChinaUnionPayQuickPass:
                    return "UNIONPAY(線下支付終端)";
                case (int)KPayPayMethod.WeChatPay:
                    return "WeChat(線下支付終端)";
                case (int)KPayPayMethod.Alipay:
                    return "Alipay(線下支付終端)";
                case (int)KPayPayMethod.AmericanExpress:
                    return "American Express(線下支付終端)";
                case (int)KPayPayMethod.DinersCard:
                    return "Diners Club(線下支付終端)";
                case (int)KPayPayMethod.JCB:
                    return "JCB(線下支付終端)";
                case (int)KPayPayMethod.ChinaUnionPayCloud:
                    return "銀聯支付雲閃付(線下支付終端)";
                case (int)KPayPayMethod.Octopus:
                    return "OCTOPUS(線下支付終端)";
                case (int)KPayPayMethod.PayMegift:
                    return "PayMe(線下支付終端)";
                case (int)KPayPayMethod.FPS:
                    return "FPS(線下支付終端)";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// 查詢交易狀態
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private string SearchResultMessage(int result)
        {
            // Turns a pay result into the text shown after "查詢結果：" when a query finds a
            // non-successful payment; unlisted results give "未知".
            switch (result)
            {
                case (int)KPayPayResult.Timeout:
                    return "超时";
                case (int)KPayPayResult.Pending:
                    return "待處理";
                case (int)KPayPayResult.Succeed:
                    return "處理成功";
                case (int)KPayPayResult.Failed:
                    return "處理失敗";
                case (int)KPayPayResult.Refunded:
                    return "已退貨";
                case (int)KPayPayResult.Closed:
                    return "已撤銷";
                case (int)KPayPayResult.Cancelled:
                    return "交易取消";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// Reports a successful payment. Receipt numbers are everything after the first underscore
        /// in the request id, so "abc_R1,R2" gives "R1,R2"; an id with no underscore, or one at
        /// index 0, gives none. Without receipt numbers only the page is told. With them, the
        /// payment is posted to the cloud's PayInvoiceByA8 method, and the reply decides between
        /// success and an alert mail. The finally block runs the chosen page function even after an
        /// exception.
        /// </summary>
        private void DoSuccessAction(CallBackData data, string uuid, string actionType = "sales")
        {
            OctopusParam octopusParameters = new Model.OctopusParam();
            string js = "";
            // Three slots match ShowPollStatusSuccess and ShowPollStatusFail; the query-success
            // branch swaps in a two-slot array for ShowQuerySuccess.
            object[] paras = new object[3];

            string msg = "";

            try
            {

                string freshReceiptNo = "";
                if (uuid.IndexOf('_') > 0)
                {
                    freshReceiptNo = uuid.Substring(uuid.IndexOf('_') + 1);
                }

                if (string.IsNullOrEmpty(freshReceiptNo))
                {
                    if (actionType == "query")
                    {
                        msg = "查詢成功";
                        paras = new object[2];
                        paras[0] = msg;
                        paras[1] = Convert.ToInt32(State.Code.HttpOK).ToString();
                        js = "ShowQuerySuccess";
                    }
                    else
                    {
                        paras[0] = "交易成功";
                        paras[1] = Convert.ToInt32(State.Code.HttpOK).ToString();
                        paras[2] = "0";
                        js = "ShowPollStatusSuccess";
                    }
                    
                }
                else
                {
                    // The cloud request is built from Settings, the mqttService user credentials,
                    // the current staff user and the callback data.
                    octopusParameters.MasterSecret = Settings.MasterSecretCode;
                    octopusParameters.UserId = mqttService.UserId;
                    octopusParameters.UserToken = mqttService.UserToken;
                    octopusParameters.Version = "1.0.0";
                    octopusParameters.AppEstateId = Model.StaffInfo.CurrentUser.AppEstateId;
                    octopusParameters.DeviceInfo = "TelriRix Admin";
                    octopusParameters.Location = PublishFunction.GetMacAddr_Local();
                    octopusParameters.Language = (long)LanguageType.T;
                    octopusParameters.ClientType = (long)ClientType2.WEB;
                    octopusParameters.InvoiceIdList = freshReceiptNo;
                    octopusParameters.ChargeMethod = ConvertToChargeMethod(data.payMethod);

                    var orderNo = data.outTradeNO;

                    octopusParameters.OrdersNo = orderNo;
                    octopusParameters.OutOrdersNo = orderNo;

                    // The channel trade number falls back to refNo when transactionNo is empty;
                    // batch and trace numbers are joined with "|".
                    octopusParameters.Channeltradeno = string.IsNullOrEmpty(data.transactionNo) ? data.refNo : data.transactionNo;
                    octopusParameters.Pgwno = data.batchNo + "|" + data.traceNo;
                    octopusParameters.commitTime = data.commitTime;

                    // payAmount is a zero-padded digit string. "000150" trims to "150", giving
                    // 150; "0000" trims to "", which PadLeft turns back into "0". Non-numeric text
                    // makes Convert throw, and the outer catch reports it as an upload failure.
                    var payAmt = Convert.ToInt32(data.payAmount.TrimStart('0').PadLeft(1, '0'));
                    octopusParameters.AmountOfRecharge = payAmt;
                    octopusParameters.Message = "status=0,msg=" + data.description;
                    // Only a positive amount adds a prefix: 150 with description "ok" gives
                    // "amount=150,status=0,msg=ok".
                    if (payAmt > 0)
                        octopusParameters.Message = "amount=" + octopusParameters.AmountOfRecharge.ToString() + "," + octopusParameters.Message;


                    // The shared parameters field is replaced. The serialized request is
                    // DES-encoded with the master secret and sent with a 60000 ms timeout.
                    parameters = new Dictionary<object, object>();
                    parameters.Add("JsonData", Helper.CryptoUtils.DESEncode(JsonConvert.SerializeObject(octopusParameters), Settings.MasterSecretCode));
                    string jsonStr = HttpWebRequestHelper.CreateHttpResponse(
                                StaffInfo.CurrentUser.InterfaceUrl,
                                StaffInfo.CurrentUser.InterfaceStartHeader,
                                parameters,
                                "PayInvoiceByA8",
                                60000);
                    BookPayResult retObj = null;
                    try
                    {
                        // A blank reply or unparsable JSON leaves retObj null, which is reported
                        // as charged but not uploaded.
                        if (!string.IsNullOrWhiteSpace(jsonStr))
                        {
                            retObj = new Model.BookPayResult();
                            retObj = JsonConvert.DeserializeObject<BookPayResult>(jsonStr);
                        }
                    }
                    catch (Exception err)
                    {
                        Log.Instance.SaveLogAt(LogType.Normal, "[PayInvoiceByA8] " + err.Message);
                        retObj = null;
                    }

                    // Only the first StateList entry is read. An empty list throws into the outer
                    // catch, which shows the same upload failure.
                    if (retObj != null)
                    {
                        // 雲端回傳成功
                        if (retObj.StateList[0].StateCode == ((int)State.Code.HttpOK))
                        {
                            /////////////////////////////////////
                            // 自動列印
                            if (!string.IsNullOrWhiteSpace(octopusParameters.InvoiceIdList) && StaffInfo.CurrentUser.AutoPrint)
                            {
                                // With auto-print on, the receipt list and print details are
                                // stored on StaffInfo.CurrentUser, and the first comma-separated
                                // id becomes txtInvoiceId. Nothing is printed in this method.
                                string[] invoiceIds = octopusParameters.InvoiceIdList.Split(',');
                                octopusParameters.OctopusReceiptNo = octopusParameters.InvoiceIdList;
                                octopusParameters.PrintType = 1;
                                StaffInfo.CurrentUser.txtOctopusReceiptNo = octopusParameters.InvoiceIdList;
                                StaffInfo.CurrentUser.txtInvoiceId = invoiceIds == null || invoiceIds.Length == 0 ? octopusParameters.InvoiceIdList : invoiceIds[0];
                                StaffInfo.CurrentUser.IsPayment = true;
                                StaffInfo.CurrentUser.OctopusDoType = 1;
                                StaffInfo.CurrentUser.OctopusParameters = octopusParameters;

                            }
                            paras[0] = "交易成功";
                            paras[1] = Convert.ToInt32(State.Code.HttpOK).ToString();
                            paras[2] = "0";
                            js = "ShowPollStatusSuccess";
                        }
                        else
                        {
                            // 通知開發人員
                            string mailTitle = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin KPay收費系統扣費異常：" + DateTime.Now.ToString();
                            // The payment went through but the cloud did not return HttpOK. An
                            // alert mail holding the device MAC and IP, the sent request and the
                            // raw reply is sent through the cloud interface, and the page shows a
                            // failure.
                            string content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin KPay收費系統扣費成功但通知雲端系統失敗，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                            content = content != null ? content : "";
                            content = content + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                            content = content + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                            string contentParameter = "OctopusParam：" + PublishFunction.SerializeForMail(octopusParameters) + "<br/>";
                            contentParameter = contentParameter + "ReturnData：" + jsonStr + "<br/>";
                            octopusParameters.EmaiList = "N/A";
                            octopusParameters.Title = mailTitle;
                            octopusParameters.CallHi = "系統管理員：";
                            octopusParameters.Content = content + "<br>";
                            octopusParameters.Content = octopusParameters.Content + contentParameter;
                            string sendMailReturnStr = "";

                            string mailMethod = "SendMail";
                            // Two specific merchant ids use the SendMailVJ method instead of
                            // SendMail.
                            if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                            {
                                mailMethod = "SendMailVJ";
                            }

                            parameters = new Dictionary<object, object>();
                            // Unlike the payment post, the mail request is sent without DES
                            // encoding, and its reply is stored but not checked.
                            parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParameters));
                            sendMailReturnStr = HttpWebRequestHelper.CreateHttpResponse(
                                            StaffInfo.CurrentUser.InterfaceUrl,
                                            StaffInfo.CurrentUser.InterfaceStartHeader,
                                            parameters, mailMethod, 60000);
                            msg = "扣費成功，上傳雲端狀態失敗";

                            paras[0] = msg;
                            paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                            paras[2] = "0";
                            js = "ShowPollStatusFail";
                        }
                    }
                    else
                    {
                        msg = "扣費成功，上傳雲端狀態失敗";
                        paras[0] = msg;
                        paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                        paras[2] = "0";
                        js = "ShowPollStatusFail";
                    }
                }
            }
            catch (Exception error)
            {
                Log.Instance.SaveLog(error);
                paras[0] = "扣費成功，上傳雲端狀態失敗";
                paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                paras[2] = "0";
                js = "ShowPollStatusFail";
            }
            finally
            {
                chromeBrowser.ExecuteScriptAsync(js, paras);
            }

        }

        /// <summary>
        /// Builds a receipt print job from the transaction and publishes it over MQTT. A
        /// Settings.KPayReceiptType of 0 or 1 picks that receipt copy from GetPrintData; any other
        /// value adds copy 0 and then copy 1. Failure texts go to the page through the finally
        /// block.
        /// </summary>
        private void ReprintReceipt(CallBackData data)
        {
            string js = "";
            object[] paras = new object[2];
            try
            {
                if (data == null)
                {
                    paras[0] = "系統異常";
                    paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                    js = "ShowPrintFail";
                }
                PrintData printData = new PrintData
                {
                    steps = new List<PrintItem>()
                };

                if (Settings.KPayReceiptType == 0)
                {
                    printData.steps.AddRange(GetPrintData(data, 0));
                }
                else if (Settings.KPayReceiptType == 1)
                {
                    printData.steps.AddRange(GetPrintData(data, 1));
                }
                else
                {
                    printData.steps.AddRange(GetPrintData(data, 0));
                    printData.steps.AddRange(GetPrintData(data, 1));
                }

                // No steps means GetPrintData returned nothing for this transaction; the return
                // still passes through finally, which shows ShowPrintFail.
                if (printData.steps.Count <= 0)
                {
                    paras[0] = "訂單狀態有誤，無法打印";
                    paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                    js = "ShowPrintFail";
                    return;
                }

                // The job is sent as a POST to /v2/pos/print with the device management id as
                // requester. The mqttUUId initializer also stores the new id in
                // currentPrintResultId, so HandleMQResponse can match the print reply.
                PrintMqRequest printRequest = new PrintMqRequest
                {
                    requesterUserId = StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    requesterUserName = StaffInfo.CurrentUser?.DeviceManagementId.ToString(),
                    apiMethod = "Request4KPayRestApi",
                    reqMethod = "POST",
                    reqPath = "/v2/pos/print",
                    mqttUUId = mqttService.currentPrintResultId = Guid.NewGuid().ToString(),
                    mqttUserName = mqttService.service.serviceId,
                    addTime = DateTime.Now,
                    reqBody = printData,
                };

                mqttService.PublishKPay(JsonConvert.SerializeObject(printRequest));
            }
            catch (Exception ex)
            {
                // Errors while building or publishing the job are logged and shown to the page as
                // a system error.
                Log.Instance.SaveLog(ex);
                paras[0] = "系統異常";
                paras[1] = Convert.ToInt32(State.Code.HttpFail).ToString();
                js = "ShowPrintFail";
            }
            finally
            {
                chromeBrowser.ExecuteScriptAsync(js, paras);
            }
        }
    }
}
