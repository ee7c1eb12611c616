/*
 * Drives an A8 payment terminal for three operator actions: retrieving a transaction by its
 * number, settling, and fetching totals. Each public A8… entry point splits a '#'-joined argument
 * string and hands the fields to an async worker. The worker checks the terminal port and its
 * inputs, builds a JSON command and passes it to RequestAndResponse. RequestAndResponse writes the
 * command with NewObject.SerialWrite and reads the reply with SerialRead. It forwards sale, refund
 * and summary replies through RequestMerchant and turns the reply STATUS into a pass flag and a
 * display text. Each worker then overwrites the shared Message field, stores a result function
 * name ("ShowFailResult" or "ShowSuccessResult") and its arguments on StaffInfo.CurrentUser, and
 * posts an OctopusParam report to the interface URL; separate SQL helpers build insert and update
 * statements with text passed through EscapeSqlText.
 */
using CefSharp;
using CefSharp.WinForms;
using EFTECRCOMDLL;
using Helper;
using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        #region Octopus A8交易查詢
        public void A8TransactionOrder(string ChargeCode)
        {
            //从A8切换回来获取充值参数
            string PayType = ChargeCode.Split(new char[] { '#' })[0];
            string TransactionNumber = ChargeCode.Split(new char[] { '#' })[1];
            string Print = ChargeCode.Split(new char[] { '#' })[2];
            long UserId = Convert.ToInt64(ChargeCode.Split(new char[] { '#' })[3]);
            string UserToken = ChargeCode.Split(new char[] { '#' })[4];
            string AddIpAddress = ChargeCode.Split(new char[] { '#' })[5];
            string AddHostName = ChargeCode.Split(new char[] { '#' })[6];
            string AppMerchantId = ChargeCode.Split(new char[] { '#' })[7];
            string AppEstateId = ChargeCode.Split(new char[] { '#' })[8];

            //调用A8交易订单方法
            WaitOrShowFail(TransactionOrder(PayType, TransactionNumber, Print, UserId, UserToken,
                             AddIpAddress, AddHostName, AppMerchantId, AppEstateId));
        }

        /// <summary>
        /// A8交易
        /// </summary>
        public async Task TransactionOrder(string PayType, string TransactionNumber, string Print, long UserId, string UserToken,
                                     string AddIpAddress, string AddHostName, string AppMerchantId, string AppEstateId)
        {
            // TransactionOrder is async but contains no await, so its whole body runs on the
            // calling thread before the Task reaches WaitOrShowFail. An exception, such as a JSON
            // parse failure inside RequestAndResponse, is stored in that Task rather than thrown
            // to A8TransactionOrder. methodName labels the posted report, the CreateHttpResponse
            // call and the log lines.
            string methodName = "TransactionOrder";
            // Report posted to the interface URL on every exit path; its error fields are filled
            // in per outcome below. AppEstateId is taken from StaffInfo.CurrentUser, while the
            // AppEstateId argument is only forwarded to RequestAndResponse.
            OctopusParam octopusParam = new OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretCode;
            octopusParam.UserId = UserId;
            octopusParam.UserToken = UserToken;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            octopusParam.DeviceInfo = "TelriRix Admin";
            octopusParam.Location = PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;

            //是否连接上了A8
            if (!NewObject.isPortOpen())
            {
                // When the port check fails, the method leaves before any input check or terminal
                // traffic, and the caller sees ShowFailResult with the CatchError code as text.
                Message = "暫未鏈接上A8，請點擊測試鏈接";
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchError).ToString() };
                parameters = new Dictionary<object, object>();

                // Every outcome uses the same report shape. ErrorFunction names the method,
                // ErrorCode is the numeric State.Code value as a string, Parameters is empty and
                // Message repeats the user text. The report is serialized under the single key
                // "JsonData".
                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchError).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                // The report is posted before the log line is written; the return value of
                // CreateHttpResponse is not read, so the result of the post does not change what
                // the user is shown.
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
                Helper.Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            //判断参数是否正确
            if (string.IsNullOrWhiteSpace(TransactionNumber) || string.IsNullOrWhiteSpace(PayType) || string.IsNullOrWhiteSpace(Print))
            {
                // Only these three fields are checked, and a whitespace-only string counts as
                // empty; the id, token, address, merchant and estate values reach the terminal
                // request unchecked.
                Message = "交易方式、交易號和是否打印不能為空";
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchError).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchError).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
                Helper.Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            //转换A8的交易参数
            string payTypeEng = "EWALLET";
            // Maps the caller's label to the terminal's TYPE code. Exactly "Credit Card" gives EDC
            // and exactly "OCTOPUS" gives OCTOPUS. Anything else, including a different casing,
            // falls back to EWALLET.
            if (PayType == "Credit Card")
            {
                payTypeEng = "EDC";
            }
            else if (PayType == "OCTOPUS")
            {
                payTypeEng = "OCTOPUS";
            }
            // Only the literal "否" becomes "N"; every other value, including "N" itself, becomes
            // "Y".
            Print = Print == "否" ? "N" : "Y";

            // With the example above, the command serializes to a JSON object holding CMD
            // RETRIEVAL, TRACE T001, TYPE OCTOPUS and PRINT N.
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("CMD", "RETRIEVAL");
            dic.Add("TRACE", TransactionNumber);
            dic.Add("TYPE", payTypeEng);
            dic.Add("PRINT", Print);
            string json = JsonConvert.SerializeObject(dic);
            //向A8发送调用请求
            bool request = true;
            string A8Status = "";
            // Message and request are both assigned through out parameters here, so the shared
            // Message field is replaced by whatever RequestAndResponse reports.
            RequestAndResponse("RETRIEVAL", json, UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId,
                               out request, out Message, out A8Status);
            if (!request)
            {
                // RequestAndResponse leaves ShowMessage empty whenever the reply got past its
                // empty and MD5 checks. In that case Message is just the translated status, for
                // example "" + "交易已取消" for a Cancelled reply. For an empty or MD5 ERROR reply,
                // A8Status is empty and Message is the link text alone.
                Message = Message + A8Status;
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchError).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchError).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
                Helper.Log.Instance.SaveLog("[" + methodName + "] " + Message);
            }
            else
            {
                Message = Message + A8Status;
                // Success is reported only when RequestAndResponse saw STATUS Approved; unlike the
                // failure branches, nothing is written to the log here.
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchSuccess).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchSuccess).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
            }
        }
        #endregion

        #region Octopus A8结算
        /// <summary>
        /// A8结算
        /// </summary>
        /// <param name="ChargeCode"></param>
        public void A8Settlement(string ChargeCode)
        {
            //从A8切换回来获取充值参数
            string PayType = ChargeCode.Split(new char[] { '#' })[0];
            // Expects eight '#'-separated fields: pay type, skip-settle value, user id, token, IP
            // address, host name, merchant id, estate id. The indexes differ from
            // A8TransactionOrder because there is no transaction number or print flag.
            string Skipsettle = ChargeCode.Split(new char[] { '#' })[1];
            long UserId = Convert.ToInt64(ChargeCode.Split(new char[] { '#' })[2]);
            string UserToken = ChargeCode.Split(new char[] { '#' })[3];
            string AddIpAddress = ChargeCode.Split(new char[] { '#' })[4];
            string AddHostName = ChargeCode.Split(new char[] { '#' })[5];
            string AppMerchantId = ChargeCode.Split(new char[] { '#' })[6];
            string AppEstateId = ChargeCode.Split(new char[] { '#' })[7];

            //调用A8结算方法
            WaitOrShowFail(Settlement(PayType, Skipsettle, UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId));
        }

        /// <summary>
        /// Follows the same flow as TransactionOrder with a SETTLE command: port check, one input
        /// check, JSON build, terminal call, then a fail or success report. The pay type from
        /// A8Settlement arrives here as Acqname.
        /// </summary>
        public async Task Settlement(string Acqname, string Skipsettle, long UserId, string UserToken,
                                     string AddIpAddress, string AddHostName, string AppMerchantId, string AppEstateId)
        {
            string methodName = "Settlement";
            OctopusParam octopusParam = new OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretCode;
            octopusParam.UserId = UserId;
            octopusParam.UserToken = UserToken;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            octopusParam.DeviceInfo = "TelriRix Admin";
            octopusParam.Location = PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;

            //是否连接上了A8
            if (!NewObject.isPortOpen())
            {
                Message = "暫未鏈接上A8，請點擊測試鏈接";
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchError).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchError).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
                Helper.Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            //判断参数是否正确
            if (string.IsNullOrWhiteSpace(Acqname))
            {
                // Only the pay type is required; Skipsettle may be empty or any text and is sent
                // as it is.
                Message = "請選擇需要結算的交易方式";
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchError).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchError).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
                Helper.Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            //转换A8的交易参数
            string payTypeEng = "ALL";
            // Unlike TransactionOrder, an unrecognized label maps to ALL rather than EWALLET. The
            // mapped value goes into ACQNAME, while TYPE is always the fixed string EDC.
            if (Acqname == "Credit Card")
            {
                payTypeEng = "EDC";
            }
            else if (Acqname == "OCTOPUS")
            {
                payTypeEng = "OCTOPUS";
            }

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("CMD", "SETTLE");
            dic.Add("TYPE", "EDC");
            dic.Add("ACQNAME", payTypeEng);
            // Skipsettle is copied unchanged as a string value, so the terminal receives whatever
            // text the caller put in the second field.
            dic.Add("SKIPSETTLE", Skipsettle);
            string json = JsonConvert.SerializeObject(dic);
            //向A8发送调用请求
            bool request = true;
            string A8Status = "";
            RequestAndResponse("SETTLE", json, UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId,
                               out request, out Message, out A8Status);
            if (!request)
            {
                // A SETTLE reply gets a status only when it contains "BATCH". Otherwise A8Status
                // stays empty, request is false and this branch runs with the bare ShowMessage
                // text.
                Message = Message + A8Status;
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchError).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchError).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
                Helper.Log.Instance.SaveLog("[" + methodName + "] " + Message);
            }
            else
            {
                Message = Message + A8Status;
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchSuccess).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchSuccess).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
            }
        }
        #endregion

        #region Octopus A8交易匯總
        /// <summary>
        /// Expects seven '#'-separated fields: pay type, user id, token, IP address, host name,
        /// merchant id, estate id. Index and number-format failures throw here, before GetTotal is
        /// started.
        /// </summary>
        public void A8GetTotal(string ChargeCode)
        {
            //从A8切换回来获取充值参数
            string PayType = ChargeCode.Split(new char[] { '#' })[0];
            long UserId = Convert.ToInt64(ChargeCode.Split(new char[] { '#' })[1]);
            string UserToken = ChargeCode.Split(new char[] { '#' })[2];
            string AddIpAddress = ChargeCode.Split(new char[] { '#' })[3];
            string AddHostName = ChargeCode.Split(new char[] { '#' })[4];
            string AppMerchantId = ChargeCode.Split(new char[] { '#' })[5];
            string AppEstateId = ChargeCode.Split(new char[] { '#' })[6];

            //调用A8交易匯總
            WaitOrShowFail(GetTotal(PayType, UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId));
        }

        /// <summary>
        /// 交易匯總
        /// </summary>
        public async Task GetTotal(string Acqname, long UserId, string UserToken,
                                     string AddIpAddress, string AddHostName, string AppMerchantId, string AppEstateId)
        {
            // Follows the same shape as Settlement but sends GET_TOTAL, with ACQNAME from the pay
            // type and TYPE fixed to EDC; no skip-settle value is sent.
            string methodName = "GetTotal";
            OctopusParam octopusParam = new OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretCode;
            octopusParam.UserId = UserId;
            octopusParam.UserToken = UserToken;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            octopusParam.DeviceInfo = "TelriRix Admin";
            octopusParam.Location = PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;

            //是否连接上了A8
            if (!NewObject.isPortOpen())
            {
                Message = "暫未鏈接上A8，請點擊測試鏈接";
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchError).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchError).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                                                        parameters, methodName);
                Helper.Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            //判断参数是否正确
            if (string.IsNullOrWhiteSpace(Acqname))
            {
                Message = "請選擇需要匯總的交易方式";
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchError).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchError).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
                Helper.Log.Instance.SaveLog("[" + methodName + "] " + Message);
                return;
            }

            //转换A8的交易参数
            string payTypeEng = "ALL";
            // Uses the same mapping as Settlement: "Credit Card" to EDC, "OCTOPUS" to OCTOPUS,
            // anything else to ALL.
            if (Acqname == "Credit Card")
            {
                payTypeEng = "EDC";
            }
            else if (Acqname == "OCTOPUS")
            {
                payTypeEng = "OCTOPUS";
            }

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("CMD", "GET_TOTAL");
            dic.Add("ACQNAME", payTypeEng);
            dic.Add("TYPE", "EDC");
            string json = JsonConvert.SerializeObject(dic);
            //向A8发送调用请求
            bool request = true;
            string A8Status = "";
            // A GET_TOTAL reply that lacks the text "BATCH" is not parsed. A8Status then stays
            // empty, and the call reports failure even though the terminal answered.
            RequestAndResponse("GET_TOTAL", json, UserId, UserToken, AddIpAddress, AddHostName, AppMerchantId, AppEstateId, 
                               out request,out Message,out A8Status);
            if (!request)
            {
                Message = Message + A8Status;
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchError).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchError).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
                Helper.Log.Instance.SaveLog("[" + methodName + "] " + Message);
            }
            else
            {
                Message = Message + A8Status;
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowSuccessResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, Convert.ToInt32(State.Code.CatchSuccess).ToString() };
                parameters = new Dictionary<object, object>();

                octopusParam.ErrorFunction = methodName;
                octopusParam.ErrorCode = Convert.ToInt32(State.Code.CatchSuccess).ToString();
                octopusParam.Parameters = "";
                octopusParam.Message = Message;
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, methodName);
            }
        }
        #endregion

        #region A8

        /// <summary>
        /// Prepares a value for an N'...' literal by doubling each single quote, so "O'Neil"
        /// becomes "O''Neil". Null gives an empty string and non-string values use ToString(); all
        /// other characters pass through unchanged.
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Writes the request half of a log row. ResponseContent and ResponseTime are written as
        /// empty strings, ActiveStatus as 1, AddClientType as 4, and the bool State as 1 or 0.
        /// RequestTime is formatted to whole seconds and cast to datetime in the statement.
        /// </summary>
        public void InsertAposRequest(AposResponse aposResponse)
        {
            string sql = "insert into AposResponse(AposRequestId,RequestTime,State,RequestName,RequestCondition,ResponseContent,ResponseTime,UserId,UserToken,ActiveStatus,AddIpAddress,AddClientType,AddHostName)";
            sql += string.Format("values(N'{0}',cast(N'{1}' as datetime),{2},N'{3}',N'{4}','','',{5},N'{6}',{7},N'{8}',{9},N'{10}')",
                    EscapeSqlText(aposResponse.AposRequestId), aposResponse.RequestTime.ToString("yyyy-MM-dd HH:mm:ss"), aposResponse.State ? 1 : 0, EscapeSqlText(aposResponse.RequestName),
                    EscapeSqlText(aposResponse.RequestCondition), aposResponse.UserId, EscapeSqlText(aposResponse.UserToken), 1, EscapeSqlText(aposResponse.AddIpAddress), 4, EscapeSqlText(aposResponse.AddHostName));
            DBHelper.ExcuteSQL(sql);
        }

        /// <summary>
        /// Upserts by AposRequestId. When no row has that id, it inserts a complete row and
        /// AposResponseId stays 0. Otherwise it updates only ResponseContent and ResponseTime and
        /// returns the AposResponseId of the first matching row.
        /// </summary>
        public void InsertAposResponse(AposResponse aposResponse, out int AposResponseId)
        {
            AposResponseId = 0;
            string sql = "";

            // The select reads all columns, but only AposResponseId from row 0 is used; several
            // rows with the same request id are not treated as an error.
            DataTable tb = DBHelper.GetTable("select * from AposResponse where AposRequestId=N'" + EscapeSqlText(aposResponse.AposRequestId) + "'");
            if (tb.Rows.Count == 0)
            {
                sql = "insert into AposResponse(AposRequestId,RequestTime,State,RequestName,RequestCondition,ResponseContent,ResponseTime,UserId,UserToken,ActiveStatus,AddIpAddress,AddClientType,AddHostName)";
                sql += string.Format("values(N'{0}',cast(N'{1}' as datetime),{2},N'{3}',N'{4}',N'{5}',cast(N'{6}' as datetime),{7},N'{8}',{9},N'{10}',{11},N'{12}')",
                        EscapeSqlText(aposResponse.AposRequestId), aposResponse.RequestTime.ToString("yyyy-MM-dd HH:mm:ss"), aposResponse.State ? 1 : 0, EscapeSqlText(aposResponse.RequestName),
                        EscapeSqlText(aposResponse.RequestCondition), EscapeSqlText(aposResponse.ResponseContent), aposResponse.ResponseTime.ToString("yyyy-MM-dd HH:mm:ss"), aposResponse.UserId, EscapeSqlText(aposResponse.UserToken),
                        1, EscapeSqlText(aposResponse.AddIpAddress), 4, EscapeSqlText(aposResponse.AddHostName));
            }
            else
            {
                // Only these two columns change; the request fields, State and audit columns keep
                // the values from the first write.
                sql = string.Format(@"update AposResponse set ResponseContent=N'{0}',ResponseTime=cast(N'{1}' as datetime) where 
                                      AposRequestId=N'{2}'", EscapeSqlText(aposResponse.ResponseContent), aposResponse.ResponseTime.ToString("yyyy-MM-dd HH:mm:ss"), EscapeSqlText(aposResponse.AposRequestId));
                // Read from the row fetched before the update, which does not touch this column.
                AposResponseId = Convert.ToInt32(tb.Rows[0]["AposResponseId"]);
            }

            DBHelper.ExcuteSQL(sql);
        }

        /// <summary>
        /// Inserts one terminal transaction with audit fields: AddTime is the local clock at
        /// insert, ActiveStatus is 1, AddClientType is 4 and IsSynch is 0. AMT goes through
        /// Convert.ToDecimal and is written unquoted, so a non-numeric amount throws before any SQL
        /// is sent.
        /// </summary>
        public void InsertAposTransaction(AposTransaction apostTrans, long UserId, string UserToken,
                                          string AddIpAddress, string AddHostName, int AposResponseId,
                                          string AppMerchantId, string AppEstateId)
        {
            //交易彙總號碼
            System.Guid guid = System.Guid.NewGuid();
            byte[] buffer = guid.ToByteArray();
            // The first 8 bytes of a fresh GUID are read as a signed Int64 and prefixed with "CA".
            // The code therefore varies in length and can carry a minus sign, for example
            // "CA-4211…" as well as "CA7302…".
            string TradingNumCode = "CA" + System.BitConverter.ToInt64(buffer, 0).ToString();

            // The column list and the values below must stay in the same order. The 28
            // placeholders map one to one onto the first 28 columns, and IsSynch takes the literal
            // 0.
            string sql = "insert into AposTransaction(AMT,[PROFILE],PROGRAM,RESP,INVOICE,[TYPE],ECRREF,CMD,[TIME],[STATUS],TRACE,[DATE],[CARD],CIAM,REFNUM,ACQNAME,BATCHNO,AddTime,UserId,UserToken,ActiveStatus,AddIpAddress,AddClientType,AddHostName,AposResponseId,TradingNumCode,AppMerchantId,AppEstateId,IsSynch)";
            sql += string.Format(@"values({0},N'{1}',N'{2}',N'{3}',N'{4}',N'{5}',N'{6}',N'{7}',N'{8}',N'{9}',N'{10}',N'{11}',N'{12}',N'{13}',N'{14}',N'{15}',N'{16}',cast(N'{17}' as datetime),
                                              N'{18}',N'{19}',{20},N'{21}',{22},N'{23}',{24},N'{25}',N'{26}',N'{27}',0)",
                                                 Convert.ToDecimal(apostTrans.AMT), EscapeSqlText(apostTrans.PROFILE), EscapeSqlText(apostTrans.PROGRAM),
                                                 EscapeSqlText(apostTrans.RESP), EscapeSqlText(apostTrans.INVOICE), EscapeSqlText(apostTrans.TYPE), EscapeSqlText(apostTrans.ECRREF), EscapeSqlText(apostTrans.CMD), EscapeSqlText(apostTrans.TIME), EscapeSqlText(apostTrans.STATUS),
                                                 EscapeSqlText(apostTrans.TRACE), EscapeSqlText(apostTrans.DATE), EscapeSqlText(apostTrans.CARD), EscapeSqlText(apostTrans.CIAM), EscapeSqlText(apostTrans.REFNUM), EscapeSqlText(apostTrans.ACQNAME),
                                                 EscapeSqlText(apostTrans.BATCHNO), System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), UserId, EscapeSqlText(UserToken), 1, EscapeSqlText(AddIpAddress), 4, EscapeSqlText(AddHostName),
                                                 AposResponseId, TradingNumCode, EscapeSqlText(AppMerchantId), EscapeSqlText(AppEstateId));
            DBHelper.ExcuteSQL(sql);
        }

        /// <summary>
        /// Performs one write-then-read exchange with the terminal and classifies the reply.
        /// request ends true only when the reply got past the empty and MD5 checks and its STATUS
        /// is Approved. ShowMessage is set only for empty or MD5 ERROR replies. A8Status holds
        /// translated text for a known status, or the raw status otherwise. All log lines go to the
        /// A8 log folder.
        /// </summary>
        public void RequestAndResponse(string RequestName, string json, long UserId, string UserToken,
                                       string AddIpAddress, string AddHostName, string AppMerchantId, string AppEstateId, out bool request,
                                       out string ShowMessage, out string A8Status)
        {
            Helper.Log.Instance.SaveLog("-------------------開始請求--------------------", LogType.A8, Settings.A8LogFolderPath);

            // Nothing below assigns AposResponseId, so the forwarded dictionaries carry 0.
            int AposResponseId = 0;
            ShowMessage = "";
            A8Status = "";

            //请求和响应信息
            AposResponse aposResponse = new AposResponse();
            aposResponse.UserId = UserId;
            aposResponse.UserToken = UserToken;
            aposResponse.AddIpAddress = AddIpAddress;
            aposResponse.AddHostName = AddHostName;
            // Each exchange is tagged with a fresh 32-character hex id without hyphens (GUID
            // format "N").
            aposResponse.AposRequestId = Guid.NewGuid().ToString("N");
            aposResponse.RequestName = RequestName;
            aposResponse.RequestCondition = json;
            aposResponse.RequestTime = DateTime.Now;
            // The write result is logged and copied into request, but the read below runs even
            // when the write reports failure.
            aposResponse.State = NewObject.SerialWrite(json);
            Helper.Log.Instance.SaveLog("請求參數----" + json + "，請求狀態：" + aposResponse.State.ToString(), LogType.A8, Settings.A8LogFolderPath);
            request = aposResponse.State;

            aposResponse.ResponseTime = DateTime.Now;
            // The value 60 is passed to SerialRead unchanged. The reply is logged before any
            // check, and the same text is used in every branch below.
            aposResponse.ResponseContent = NewObject.SerialRead(60);
            Helper.Log.Instance.SaveLog("響應內容：" + aposResponse.ResponseContent, LogType.A8, Settings.A8LogFolderPath);
            //向A8发送请求后，A8响应结果数据为空
            if (string.IsNullOrWhiteSpace(aposResponse.ResponseContent))
            {
                // For an empty or whitespace reply, the exchange fails with the no-result text. No
                // status is parsed, no merchant call is made and the end-of-request log line is
                // not written.
                request = false;
                ShowMessage = "A8響應未返回結果";
            }
            else if (aposResponse.ResponseContent.Contains("MD5 ERROR"))
            {
                // Any reply containing "MD5 ERROR" anywhere is treated as a link failure before
                // JSON parsing, so it is never forwarded.
                request = false;
                ShowMessage = "與A8機器鏈接失敗，請稍後再試";
            }
            else
            {
                // SALE and REFUND replies are parsed as AposTransaction and forwarded through
                // RequestMerchant under "GetAposTransaction". The forwarded data holds the raw
                // reply, the caller identity and the original request JSON. A reply that is not
                // valid JSON makes DeserializeObject throw out of this method.
                if (RequestName == "SALE")
                {
                    AposTransaction aposTrans = JsonConvert.DeserializeObject<AposTransaction>(aposResponse.ResponseContent);
                    A8Status = aposTrans.STATUS;

                    Dictionary<object, object> dic = new Dictionary<object, object>();
                    dic.Add("ResponseContent", aposResponse.ResponseContent);
                    dic.Add("UserId", UserId);
                    dic.Add("UserToken", UserToken);
                    dic.Add("AppMerchantId", AppMerchantId);
                    dic.Add("AppEstateId", AppEstateId);
                    dic.Add("AddIpAddress", AddIpAddress);
                    dic.Add("AddHostName", AddHostName);
                    dic.Add("AposResponseId", AposResponseId);
                    // RequestMerchant reads these three: without them it throws and sends nothing
                    dic.Add("RequestParameters", json);
                    dic.Add("ResponseData", aposResponse.ResponseContent);
                    dic.Add("RequestType", RequestName);
                    RequestMerchant("GetAposTransaction", dic);
                }
                else if (RequestName == "REFUND")
                {
                    AposTransaction aposTrans = JsonConvert.DeserializeObject<AposTransaction>(aposResponse.ResponseContent);
                    A8Status = aposTrans.STATUS;

                    Dictionary<object, object> dic = new Dictionary<object, object>();
                    dic.Add("ResponseContent", aposResponse.ResponseContent);
                    dic.Add("UserId", UserId);
                    dic.Add("UserToken", UserToken);
                    dic.Add("AppMerchantId", AppMerchantId);
                    dic.Add("AppEstateId", AppEstateId);
                    dic.Add("AddIpAddress", AddIpAddress);
                    dic.Add("AddHostName", AddHostName);
                    dic.Add("AposResponseId", AposResponseId);
                    dic.Add("RequestParameters", json);
                    dic.Add("ResponseData", aposResponse.ResponseContent);
                    dic.Add("RequestType", RequestName);
                    RequestMerchant("GetAposTransaction", dic);
                }
                else if ((RequestName == "GET_TOTAL" || RequestName == "GET_LAST_TOTAL" || RequestName == "SETTLE") &&
                         aposResponse.ResponseContent.Contains("BATCH"))
                {
                    // Total and settle replies are parsed and forwarded as "GetAposSummary" only
                    // when the text contains "BATCH". Without it, and for RETRIEVAL or any other
                    // command name, nothing is sent to RequestMerchant.
                    AposSumResult aposSumResult = JsonConvert.DeserializeObject<AposSumResult>(aposResponse.ResponseContent);
                    A8Status = aposSumResult.STATUS;

                    Dictionary<object, object> dic = new Dictionary<object, object>();
                    dic.Add("ResponseContent", aposResponse.ResponseContent);
                    dic.Add("UserId", UserId);
                    dic.Add("UserToken", UserToken);
                    dic.Add("AppMerchantId", AppMerchantId);
                    dic.Add("AppEstateId", AppEstateId);
                    dic.Add("AddIpAddress", AddIpAddress);
                    dic.Add("AddHostName", AddHostName);
                    dic.Add("AposResponseId", AposResponseId);
                    dic.Add("RequestParameters", json);
                    dic.Add("ResponseData", aposResponse.ResponseContent);
                    dic.Add("RequestType", RequestName);
                    RequestMerchant("GetAposSummary", dic);
                }
                else if (RequestName == "RETRIEVAL")
                    A8Status = JsonConvert.DeserializeObject<AposTransaction>(aposResponse.ResponseContent).STATUS;

                // From here on the outcome depends only on A8Status, and the write result held in
                // request is discarded. For RETRIEVAL, the status was read just above without
                // forwarding the reply.
                request = false;
                // Exact, case-sensitive matches turn known statuses into display text. Any
                // unlisted value, including an empty status, stays as it is and counts as failure.
                // The last case matches only the string "Unconfirmed:" with its colon. For
                // example, STATUS "Timeout" gives request false and A8Status "交易超時".
                if (A8Status == "Approved")
                {
                    request = true;
                    A8Status = "交易成功";
                }
                else if (A8Status == "Declined")
                    A8Status = "A8設備拒絕交易";
                else if (A8Status == "Cancelled")
                    A8Status = "交易已取消";
                else if (A8Status == "CommError")
                    A8Status = "通信错误";
                else if (A8Status == "Rejected")
                    A8Status = "其他未列出的拒絕原因";
                else if (A8Status == "NotSupported")
                    A8Status = "不支持功能或卡類型";
                else if (A8Status == "Timeout")
                    A8Status = "交易超時";
                else if (A8Status == "AlreadyVoided")
                    A8Status = "交易已作廢";
                else if (A8Status == "Unconfirmed:")
                    A8Status = "主機響應無法檢索";

                // Logged only for replies that got past the empty and MD5 checks.
                Helper.Log.Instance.SaveLog("響應狀態" + A8Status + "-------------------結束請求--------------------", LogType.A8, Settings.A8LogFolderPath);
            }
        }
        #endregion
    }
}
