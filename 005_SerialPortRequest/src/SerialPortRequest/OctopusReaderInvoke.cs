/*
 * Drives a card reader through three functions of a native library. connect opens a port,
 * cmdExchange sends one NUL-terminated UTF-8 JSON command and fills a 4096-byte reply buffer, and
 * disconnect frees the port. Each JSON command builds its request from a constant template, sends
 * it through write, parses the reply into a dictionary and maps the reply's "result" of "ok",
 * "fail" or "processing" to a return value; most of them copy the raw reply to ResponseData.
 * Transaction requests (deduct, add value, card enquiry, settle) go through RequestAction, which
 * hands back the reply's transactionId, and that id is what PerformAction and CancelAction format
 * into trans.perform and trans.cancel. Each JSON command gathers its sent and received JSON into
 * one string and passes it to Helper.Log in a finally block, so one log entry is written per call
 * even when parsing throws.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SerialPortRequest
{
    /// <summary>
    /// The class holds no instance fields, so ORInstance and any other instance work through the
    /// same static native functions; the connection is not tied to an object.
    /// </summary>
    public class OctopusReaderInvoke
    {
        /// <summary>
        /// Shared instance created when the type is first used; the field is public and not
        /// readonly.
        /// </summary>
        static public OctopusReaderInvoke ORInstance = new OctopusReaderInvoke();

        /// <summary>
        /// Prefix for every log line: local time in brackets down to milliseconds, then one space,
        /// so callers append the message directly.
        /// </summary>
        private static string get_datetime()
        {
            return DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff] ");
        }

        /// <summary>
        /// Appends one timestamped line to a per-day file under the Response folder of
        /// Serial_Log_PathOR, only when FileLogEnable is 1; any exception during the write is
        /// swallowed so logging does not reach the caller.
        /// </summary>
        private static void Serial_Log_Write(string SerialWriteStr)
        {
            try
            {
                if (CalveLix.LogFile.FileLogEnable == 1)
                {
                    // The path is built in the shared CalveLix.LogFile.fileName field, first as
                    // the folder and then with the file name appended, so anything else reading
                    // that field sees the last path written here.
                    CalveLix.LogFile.fileName = CalveLix.LogFile.Serial_Log_PathOR + "\\" + "Response" + "\\";
                    // Only the folder has to be created; File.AppendAllText creates the file
                    // itself when it does not exist yet.
                    if (!Directory.Exists(CalveLix.LogFile.fileName))
                        Directory.CreateDirectory(CalveLix.LogFile.fileName);
                    // One file per calendar day, named by the local date in yyyy-MM-dd form plus
                    // .txt.
                    CalveLix.LogFile.fileName = CalveLix.LogFile.fileName + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                    File.AppendAllText(CalveLix.LogFile.fileName, get_datetime() + SerialWriteStr + "\r\n");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes an exception to the Error folder's daily file: message, source and stack trace,
        /// then the inner exception's message, preceded by the inner exception's own inner message
        /// on a separate line when one exists.
        /// </summary>
        private static void Serial_Log_Write(Exception ex)
        {
            try
            {
                if (CalveLix.LogFile.FileLogEnable == 1)
                {
                    string tmpMsg = "";
                    // Only two levels of inner exceptions are read; anything deeper is left out of
                    // the log.
                    if (ex.InnerException != null)
                    {
                        if (ex.InnerException.InnerException != null)
                        {
                            tmpMsg = ex.InnerException.InnerException.Message;
                        }
                        if (!string.IsNullOrEmpty(tmpMsg))
                        {
                            tmpMsg += "\r\n";
                        }

                        tmpMsg += ex.InnerException.Message;
                    }

                    // With no inner exception the fourth part is empty, so the entry ends in a
                    // blank line after the stack trace.
                    string logMsg = string.Format("{0}\r\n{1}\r\n{2}\r\n{3}", ex.Message, ex.Source, ex.StackTrace, tmpMsg);

                    CalveLix.LogFile.fileName = CalveLix.LogFile.Serial_Log_PathOR + "\\" + "Error" + "\\";
                    if (!Directory.Exists(CalveLix.LogFile.fileName))
                        Directory.CreateDirectory(CalveLix.LogFile.fileName);
                    CalveLix.LogFile.fileName = CalveLix.LogFile.fileName + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                    File.AppendAllText(CalveLix.LogFile.fileName, get_datetime() + logMsg + "\r\n");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The library is loaded on the first call to any of the three imports below; if it cannot
        /// be loaded, that call throws, which InitComm catches and turns into -1.
        /// </summary>
        private const string DLL_PATH = @"OctopusReader3.0\\ocrl.dll";
        /// <summary>
        /// Templates with a {0} placeholder go through string.Format, so their literal braces are
        /// doubled; those without placeholders (settle, scheme enquiry, config get, upgrade, Wi-Fi
        /// off, DHCP on) are sent as they stand with single braces, and adding a placeholder to one
        /// of them means doubling its braces too.
        /// </summary>
        private const string transPerformJson = "{{\"command\":\"trans.perform\",\"transactionId\": \"{0}\"}}";
        private const string transCancelJson = "{{\"command\":\"trans.cancel\",\"transactionId\": \"{0}\"}}";
        /// <summary>
        /// transactionValue is inserted without quotes, so the amount string must already read as a
        /// JSON number, such as "12.5"; receiptNumber is placed inside quotes.
        /// </summary>
        private const string transRequestJson = "{{\"command\":\"trans.request\",\"transactionData\": {{\"type\":\"{0}\",\"transactionValue\":{1},\"receiptNumber\":\"{2}\"}}}}";
        private const string enquiryRequestJson = "{{\"command\": \"trans.request\",\"transactionData\": {{\"type\": \"{0}\"}}}}";
        private const string settleRequestJson = "{\"command\": \"trans.request\",\"transactionData\": {\"type\": \"settle\"}}";
        private const string schemeEnquiryJson = "{\"command\": \"scheme.enquiry\"}";
        private const string displayImgJson = "{{\"command\": \"display.img\",\"resId\": \"{0}\"}}";
        private const string configGetJson = "{\"command\": \"config.get\"}";
        private const string upgradeRequestJson = "{\"command\": \"system.upgrade\"}";
        private const string setOnWifiJson = "{{\"command\": \"config.set\",\"wifi\": \"on\",\"ssid\": \"{0}\",\"ssidPin\": \"{1}\"}}";
        private const string setOffWifiJson = "{\"command\": \"config.set\",\"wifi\": \"off\"}";
        /// <summary>
        /// {0} receives a ready JSON array built by SetOnIP, not a quoted string.
        /// </summary>
        private const string setOnIPJson = "{{\"command\": \"config.set\",\"ethDHCP\": \"false\",\"ethStatic\": {0}}}";
        private const string setOffIPJson = "{\"command\": \"config.set\",\"ethDHCP\": \"true\"}";


        /// <summary>
        /// Callers treat a negative return from cmdExchange as a failed exchange, and InitComm
        /// treats any non-zero return from connect as a failed connection.
        /// </summary>
        [DllImport(DLL_PATH)]
        private static extern int cmdExchange(Byte[] requestJSON, Byte[] responseJSON, int maxLength);
        [DllImport(DLL_PATH)]
        private static extern int connect(Byte[] sPort);
        [DllImport(DLL_PATH)]
        private static extern int disconnect();


        /// <summary>
        /// Converts from the system default code page to UTF-8; the appended NUL marks the end of
        /// the text in the byte buffer handed to the native side.
        /// </summary>
        public Byte[] stringToUTF8(string text)
        {
            return Encoding.Convert(Encoding.Default, Encoding.UTF8, Encoding.Default.GetBytes(text + "\0"));
        }

        public int write(string requestJSON, out string responseJSON)
        {
            // The reply buffer has a fixed size of 4096 bytes, and that same size is passed to
            // cmdExchange as maxLength.
            Byte[] respBuf = new Byte[4096];
            int result = cmdExchange(this.stringToUTF8(requestJSON), respBuf, 4096);
            // The NUL padding after the reply is dropped, so ResponseData and the logs hold the
            // reply alone.
            responseJSON = Encoding.UTF8.GetString(respBuf).TrimEnd('\0');
            // The native status is returned unchanged; callers only parse the reply text when it
            // is zero or more.
            return result;
        }

        /// <summary>
        /// The port name goes through the same conversion as the commands; a return of 0 is what
        /// InitComm reads as success.
        /// </summary>
        public int initComPort(string sPort)
        {
            return connect(this.stringToUTF8(sPort));
        }

        public int closeComPort()
        {
            return disconnect();
        }

        /// <summary>
        /// Returns 1 for an "ok" reply and -1 for "fail". It returns 0 for any other result, a
        /// negative exchange status, or an exception while building the request or parsing the
        /// reply.
        /// </summary>
        public int SetOnIP(string ethStatic, ref string ResponseData)
        {
            int result = 0;
            int ret = 0;
            string responseText = "";
            string logMsg = "";

            try
            {
                string[] array = ethStatic.Split(',');

                StringBuilder jsonArray = new StringBuilder();
                jsonArray.Append("[");
                for (int j = 0; j < array.Length; j++)
                {
                    jsonArray.Append("\"" + array[j] + "\"");
                    // The comma goes between items only, not after the last one.
                    if (j < array.Length - 1)
                    {
                        jsonArray.Append(",");
                    }
                }
                jsonArray.Append("]");

                string ethStaticText = jsonArray.ToString();
                string requestText = string.Format(setOnIPJson, ethStaticText);
                // The request is parsed only to re-serialize it indented for the log; if it is not
                // valid JSON, parsing throws before anything is sent and the outer catch leaves
                // the result at 0.
                Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestText);
                logMsg += "Send:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                ret = write(requestText, out responseText);
                // A negative status skips parsing, so only the status code is logged and the
                // result stays 0.
                if (ret >= 0)
                {
                    try
                    {
                        object objResult = null;
                        dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        // ResponseData is set only after the reply parses; a reply that fails to
                        // parse leaves the caller's value unchanged.
                        ResponseData = responseText;
                        logMsg += "Receive:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                        dictObj.TryGetValue("result", out objResult);
                        // If the reply has no "result" key, objResult is null and ToString throws
                        // into the catch below, so the result stays 0 and the raw reply is logged.
                        if (objResult.ToString() == "fail")
                        {
                            result = -1;
                        }
                        else if (objResult.ToString() == "ok")
                        {
                            result = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        logMsg += "Response JSON Error:$" + ex.Message + "\n" + responseText + "\r\n";
                    }
                }
                else
                {
                    logMsg += string.Format("cmdExchange({0})\r\n", ret);
                }
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                // Runs whether or not an exception was caught, so the Send and Receive text
                // gathered so far is logged after any exception text.
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + logMsg, DateTime.Now);
            }

            return result;
        }

        /// <summary>
        /// Sends the DHCP-on request exactly as the constant holds it; the reply is handled and
        /// mapped to 1, -1 or 0 as in SetOnIP.
        /// </summary>
        public int SetOffIP(ref string ResponseData)
        {
            int result = 0;
            int ret = 0;
            string responseText = "";
            string logMsg = "";

            try
            {
                // Parsing the constant only produces the indented copy for the log.
                Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(setOffIPJson);
                logMsg += "Send:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                ret = write(setOffIPJson, out responseText);
                if (ret >= 0)
                {
                    try
                    {
                        object objResult = null;
                        dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        ResponseData = responseText;
                        logMsg += "Receive:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                        dictObj.TryGetValue("result", out objResult);
                        if (objResult.ToString() == "fail")
                        {
                            result = -1;
                        }
                        else if (objResult.ToString() == "ok")
                        {
                            result = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        logMsg += "Response JSON Error:$" + ex.Message + "\n" + responseText + "\r\n";
                    }
                }
                else
                {
                    logMsg += string.Format("cmdExchange({0})\r\n", ret);
                }
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + logMsg, DateTime.Now);
            }

            return result;
        }

        /// <summary>
        /// The PIN is sent to the reader unchanged but masked in the logged copy of the request.
        /// </summary>
        public int SetOnWifi(string ssid, string ssidPin, ref string ResponseData)
        {
            int result = 0;
            int ret = 0;
            string responseText = "";
            string logMsg = "";

            try
            {
                string requestText = string.Format(setOnWifiJson, ssid, ssidPin);
                Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestText);
                // Only the dictionary used for logging is changed; requestText, which write sends,
                // keeps the real PIN.
                if (dictObj != null && dictObj.ContainsKey("ssidPin"))
                    dictObj["ssidPin"] = "****";
                logMsg += "Send:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                ret = write(requestText, out responseText);
                if (ret >= 0)
                {
                    try
                    {
                        object objResult = null;
                        dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        ResponseData = responseText;
                        logMsg += "Receive:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                        dictObj.TryGetValue("result", out objResult);
                        if (objResult.ToString() == "fail")
                        {
                            result = -1;
                        }
                        else if (objResult.ToString() == "ok")
                        {
                            result = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        logMsg += "Response JSON Error:$" + ex.Message + "\n" + responseText + "\r\n";
                    }
                }
                else
                {
                    logMsg += string.Format("cmdExchange({0})\r\n", ret);
                }
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + logMsg, DateTime.Now);
            }

            return result;
        }

        /// <summary>
        /// Wi-Fi off takes no arguments; the reply is mapped to 1, -1 or 0 like the other config
        /// commands.
        /// </summary>
        public int SetOffWifi(ref string ResponseData)
        {
            int result = 0;
            int ret = 0;
            string responseText = "";
            string logMsg = "";

            try
            {
                Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(setOffWifiJson);
                logMsg += "Send:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                ret = write(setOffWifiJson, out responseText);
                if (ret >= 0)
                {
                    try
                    {
                        object objResult = null;
                        dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        ResponseData = responseText;
                        logMsg += "Receive:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                        dictObj.TryGetValue("result", out objResult);
                        if (objResult.ToString() == "fail")
                        {
                            result = -1;
                        }
                        else if (objResult.ToString() == "ok")
                        {
                            result = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        logMsg += "Response JSON Error:$" + ex.Message + "\n" + responseText + "\r\n";
                    }
                }
                else
                {
                    logMsg += string.Format("cmdExchange({0})\r\n", ret);
                }
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + logMsg, DateTime.Now);
            }
            

            return result;
        }

        /// <summary>
        /// The configuration itself reaches the caller only through the raw reply in ResponseData;
        /// the return value is 1, -1 or 0 as in SetOnIP.
        /// </summary>
        public int GetConfig(ref string ResponseData)
        {
            int result = 0;
            int ret = 0;
            string responseText = "";
            string logMsg = "";

            try
            {
                Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(configGetJson);
                logMsg += "Send:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                ret = write(configGetJson, out responseText);
                if (ret >= 0)
                {
                    try
                    {
                        object objResult = null;
                        dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        ResponseData = responseText;
                        logMsg += "Receive:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                        dictObj.TryGetValue("result", out objResult);
                        if (objResult.ToString() == "fail")
                        {
                            result = -1;
                        }
                        else if (objResult.ToString() == "ok")
                        {
                            result = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        logMsg += "Response JSON Error:$" + ex.Message + "\n" + responseText + "\r\n";
                    }
                }
                else
                {
                    logMsg += string.Format("cmdExchange({0})\r\n", ret);
                }
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + logMsg, DateTime.Now);
            }
           
            return result;
        }

        /// <summary>
        /// Maps the reply to 1, -1 or 0 like the config commands, and on "fail" also copies the
        /// reply's errorMessage into errorMsg.
        /// </summary>
        public int SystemUpgrade(ref string ResponseData, ref string errorMsg)
        {
            int result = 0;
            int ret = 0;
            string responseText = "";
            string logMsg = "";

            try
            {
                Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(upgradeRequestJson);
                logMsg += "Send:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                ret = write(upgradeRequestJson, out responseText);
                if (ret >= 0)
                {
                    try
                    {
                        object objResult = null;
                        dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        ResponseData = responseText;
                        logMsg += "Receive:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                        dictObj.TryGetValue("result", out objResult);
                        if (objResult.ToString() == "fail")
                        {
                            result = -1;
                            object objErrMsg = "";
                            dictObj.TryGetValue("errorMessage", out objErrMsg);
                            logMsg += string.Format("Response JSON errorMessage:${0}\r\n", objErrMsg);
                            // result is already -1 here, so if errorMessage is absent and ToString
                            // throws, the catch logs the reply, the method still returns -1, and
                            // errorMsg keeps its old value.
                            errorMsg = objErrMsg.ToString();
                        }
                        else if (objResult.ToString() == "ok")
                        {
                            result = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        logMsg += "Response JSON Error:$" + ex.Message + "\n" + responseText + "\r\n";
                    }
                }
                else
                {
                    logMsg += string.Format("cmdExchange({0})\r\n", ret);
                }
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + logMsg, DateTime.Now);
            }
            
            return result;
        }


        /// <summary>
        /// Exceptions from loading or calling the native library are logged here, and -1 is
        /// returned for them.
        /// </summary>
        public int InitComm(string port)
        {
            // Returns 0 only when connect returns 0; any non-zero native code is passed back
            // unchanged.
            int ret = 0;
            try
            {
                ret = initComPort(port);
            }
            catch (Exception ex)
            {
                ret = -1;
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                // Logs one line either way: a success message when ret is 0, otherwise the port
                // name followed by a failure message.
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + (ret == 0 ? "八達通COM初始化成功" : port + "連接失敗"), DateTime.Now);
            }

            return ret;
        }

        /// <summary>
        /// Frees the port so that the caller's InitComm opens it afresh; negative once it is free.
        /// </summary>
        public int OROpenPort(string port)
        {
            // The result of disconnect is discarded and the port argument is not used.
            closeComPort();
            return -1;
        }


        /// <summary>
        /// Sends a trans.request of type deduct and returns the transactionId for PerformAction: ""
        /// after a failed request, and null for an "ok" reply without an id.
        /// </summary>
        public string Deduct(string Amount, string receiptNumber, ref string ResponseData, ref string errorMessage)
        {
            string result = "";

            try
            {
                // Example: Amount "12.5" with receiptNumber "A1" gives
                // {"command":"trans.request","transactionData":{"type":"deduct","transactionValue":12.5,"receiptNumber":"A1"}}.
                string request = string.Format(transRequestJson, "deduct", Amount, receiptNumber);
                result = RequestAction(request, ref ResponseData, ref errorMessage);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }

            return result;
        }

        /// <summary>
        /// Shared path for every trans.request and for scheme.enquiry and display.img. It returns
        /// transactionId as text on "ok", or null when the key is absent. It returns the initial ""
        /// for "fail", other results, exchange errors and parse errors. ResponseData gets the raw
        /// reply whenever write returns, parsed or not.
        /// </summary>
        public string RequestAction(string request, ref string ResponseData, ref string errorMsg)
        {
            // Starts as "" rather than null so that a failed call can be told apart from an "ok"
            // reply with no id; QueryDiscountStatus relies on that difference.
            object transactionId = "";
            string logMsg = "";

            try
            {
                object objResult = "";
                string responseText = "";
                // The request is logged as raw text, not re-serialized, so it is never parsed
                // before sending.
                int ret = write(request, out responseText);
                logMsg += "Send:" + request + "\r\n";
                if (ret >= 0)
                {
                    try
                    {
                        Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        logMsg += "Receive:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n" + "\r\n";
                        dictObj.TryGetValue("result", out objResult);
                        if (objResult.ToString() == "fail")
                        {
                            object objErrMsg = "";
                            dictObj.TryGetValue("errorMessage", out objErrMsg);
                            logMsg += string.Format("Response JSON errorMessage:${0}\r\n", objErrMsg);
                            // errorMsg is overwritten only when the reply carries an errorMessage;
                            // otherwise the caller's value stays.
                            if (objErrMsg != null)
                                errorMsg = objErrMsg.ToString();
                        }
                        else if (objResult.ToString() == "ok")
                        {
                            // TryGetValue sets transactionId to null when the key is missing,
                            // replacing the initial "".
                            dictObj.TryGetValue("transactionId", out transactionId);
                        }
                    }
                    catch (Exception)
                    {
                        logMsg += "Response JSON Error:" + responseText + "\r\n";
                    }
                }
                else
                {
                    logMsg += string.Format("Error {0}\r\n", ret);
                }
                ResponseData = responseText;
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + logMsg, DateTime.Now);
            }

            // The null-conditional keeps a missing id as null instead of throwing.
            return transactionId?.ToString();
        }


        /// <summary>
        /// Sends trans.perform for an id from RequestAction. It returns 1 on "ok" with
        /// transactionData copied into transData, and -1 on "fail" with retry and errorMsg filled
        /// in. It returns 0 for "processing", any other result, a negative exchange status or a
        /// parse error.
        /// </summary>
        public int PerformAction(string transactionId, ref string transData, ref string ResponseData, ref string errorMsg, ref int ret, ref bool retry)
        {
            string logMsg = "";
            int result = 0;

            try
            {
                object objResult = "";
                string request = string.Format(transPerformJson, transactionId);
                string responseText = "";
                // Reset first, so if write throws, the caller's ret is left at 0 rather than at an
                // earlier value; otherwise it carries the raw cmdExchange status back.
                ret = 0;
                ret = write(request, out responseText);
                logMsg += "Send:" + request + "\r\n";
                if (ret >= 0)
                {
                    try
                    {
                        Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        logMsg += "Receive:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                        dictObj.TryGetValue("result", out objResult);
                        if (objResult.ToString() == "fail")
                        {
                            // A missing "retry" reads as false, and errorMsg is still read.
                            result = -1;
                            object objretry = false;
                            dictObj.TryGetValue("retry", out objretry);
                            retry = objretry != null && (bool)objretry;
                            object objErrMsg = "";
                            dictObj.TryGetValue("errorMessage", out objErrMsg);
                            logMsg += string.Format("Response JSON errorMessage:${0}\r\n", objErrMsg);
                            if (objErrMsg != null)
                                errorMsg = objErrMsg.ToString();
                        }
                        else if (objResult.ToString() == "ok")
                        {
                            result = 1;
                            object objTransData = "";
                            dictObj.TryGetValue("transactionData", out objTransData);
                            // transactionData is a nested JSON object, which Json.NET parses into
                            // a JObject; ToString turns it back into indented JSON text for the
                            // caller.
                            if (objTransData != null)
                                transData = objTransData.ToString();
                        }
                        else if (objResult.ToString() == "processing")
                        {
                            // On "processing" an errorMessage, if present, is passed up but the
                            // result stays 0, the same as for an unrecognised result, so errorMsg
                            // or ResponseData are what tell the two apart.
                            object objErrMsg = "";
                            dictObj.TryGetValue("errorMessage", out objErrMsg);
                            if (objErrMsg != null)
                                errorMsg = objErrMsg.ToString();
                            result = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        logMsg += "Response JSON Error:$" + ex.Message + "\n" + responseText + "\r\n";
                    }
                }
                else
                {
                    logMsg += string.Format("Error ({0})\r\n", ret);
                }
                // Set after the branches, so the raw reply is returned even when it fails to
                // parse.
                ResponseData = responseText;
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + logMsg, DateTime.Now);
            }


            
            return result;
        }


        /// <summary>
        /// Sends trans.cancel for a transaction id and returns true only when the reply's result is
        /// "ok".
        /// </summary>
        public bool CancelAction(string transactionId, ref string ResponseData, ref string errorMsg)
        {
            string logMsg = "";
            bool ret = false;

            try
            {
                string request = string.Format(transCancelJson, transactionId);
                string responseText = "";
                object objResult = "";
                int retTemp = write(request, out responseText);
                logMsg += "Send:" + request + "\r\n";
                if (retTemp >= 0)
                {
                    try
                    {
                        Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                        dictObj.TryGetValue("result", out objResult);
                        logMsg += "Receive:" + JsonConvert.SerializeObject(dictObj, Formatting.Indented) + "\r\n";
                        // On "fail" the errorMessage reaches errorMsg; no other result value is
                        // acted on inside this block.
                        if (objResult.ToString() == "fail")
                        {
                            object objErrMsg = "";
                            dictObj.TryGetValue("errorMessage", out objErrMsg);
                            logMsg += string.Format("Response JSON errorMessage:${0}\r\n", objErrMsg);
                            if (objErrMsg != null)
                                errorMsg = objErrMsg.ToString();
                        }
                    }
                    catch (Exception)
                    {
                        logMsg += "Response JSON Error:" + responseText + "\r\n";
                    }
                }
                else
                {
                    logMsg += string.Format("Error {0}\r\n", retTemp);
                }

                // objResult starts as "", so a failed exchange or an unparsable reply compares ""
                // and returns false. If the reply parsed but had no "result" key, objResult is
                // null here and ToString throws into the outer catch, which skips ResponseData and
                // still returns false.
                if (objResult.ToString() == "ok")
                {
                    ret = true;
                }
                ResponseData = responseText;
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
            finally
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + logMsg, DateTime.Now);
            }
            return ret;
        }


        /// <summary>
        /// Same as Deduct with type addValue; the amount is again inserted unquoted.
        /// </summary>
        public string AddValue(string Amount, string receiptNumber, ref string ResponseData, ref string errorMessage)
        {
            string result = "";

            try
            {
                string request = string.Format(transRequestJson, "addValue", Amount, receiptNumber);
                result = RequestAction(request, ref ResponseData, ref errorMessage);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }

            return result;
        }


        /// <summary>
        /// card.enquiry carries no amount or receipt number; on "ok" it returns the reply's
        /// transactionId like the other requests.
        /// </summary>
        public string Enquiry(ref string ResponseData, ref string errorMessage)
        {
            string result = "";

            try
            {
                string request = string.Format(enquiryRequestJson, "card.enquiry");
                result = RequestAction(request, ref ResponseData, ref errorMessage);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }

            return result;
        }


        public string Settle(ref string ResponseData, ref string errorMessage)
        {
            string result = "";

            try
            {
                // The settle request is a fixed string, so nothing is formatted.
                result = RequestAction(settleRequestJson, ref ResponseData, ref errorMessage);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }

            return result;
        }


        /// <summary>
        /// ResponseData receives only the reply's "schemes" element as JSON text. It stays
        /// unchanged if the reply is empty, does not parse, or has no such element.
        /// </summary>
        public void SchemeEnquiry(ref string ResponseData, ref string errorMessage)
        {
            try
            {
                string schemeResponseData = "";
                // A separate buffer keeps the full reply away from the caller; the returned
                // transactionId is ignored.
                RequestAction(schemeEnquiryJson, ref schemeResponseData, ref errorMessage);
                if (!string.IsNullOrEmpty(schemeResponseData))
                {
                    Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(schemeResponseData);
                    object objSchemes = null;
                    dictObj.TryGetValue("schemes", out objSchemes);
                    if (objSchemes != null)
                        ResponseData = objSchemes.ToString();
                }
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
        }


        /// <summary>
        /// scheme.enquiry with the whole reply in ResponseData; 1 for "ok" (RequestAction gives
        /// null, as the reply has no transactionId), -1 otherwise.
        /// </summary>
        public int QueryDiscountStatus(ref string ResponseData)
        {
            string errorMessage = "";
            // errorMessage is a local, so any error text from the reader is dropped here.
            return RequestAction(schemeEnquiryJson, ref ResponseData, ref errorMessage) == null ? 1 : -1;
        }


        /// <summary>
        /// The reply is discarded; only an errorMessage from a "fail" reply reaches the caller.
        /// </summary>
        public void DisplayImage(string resId, ref string errorMessage)
        {
            try
            {
                // resId is placed inside quotes exactly as given.
                string request = string.Format(displayImgJson, resId);
                string displayResponseData = "";
                RequestAction(request, ref displayResponseData, ref errorMessage);
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.OctopusSaveLog(get_datetime() + ex.ToString(), DateTime.Now);
            }
        }
    }
}
