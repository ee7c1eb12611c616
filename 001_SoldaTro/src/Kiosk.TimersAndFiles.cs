/*
 * Runs the kiosk's background work: three timer handlers and a set of file-transfer helpers.
 * A8TimeEvent fetches a pending instruction set from the merchant service, polls the device at
 * A8Port until it reports done, runs the instructions there, and reports the reply back.
 * ORTimeEvent fetches a named command, dispatches it to TelriRixJSEvent.Instance, and reports a
 * status text. InterfaceTimeEvent replays logged payment notifications found in request log files.
 * Each handler guards itself with its own running flag, and the remaining methods check the cutoff
 * window, detect the master machine, and move files between local folders and a remote store over
 * FTP or an HTTP service, archiving each sent file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Timers;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Helper;
using SerialPortRequest;
using Model;

namespace SoldaTro
{
    /// <summary>
    /// Kiosk
    /// </summary>
    public partial class Kiosk : Form
    {
        #region A8

        /// <summary>
        /// A8TimeEvent
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void A8TimeEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                // The flag is shared by overlapping timer ticks. A tick that arrives while an
                // earlier run is still polling returns here without touching the flag, so only the
                // run that set it clears it.
                if (A8isRunning)
                {
                    return;
                }
                A8isRunning = true;
                // Stays empty unless polling succeeds. It then holds the raw SyncCall reply, which
                // is reported back as ResponseData.
                string retA8Message = "";
                // Both a port and a token are required. If either is blank, the tick only sets and
                // clears the flag.
                if (!string.IsNullOrWhiteSpace(StaffInfo.CurrentUser.A8Port) && !string.IsNullOrWhiteSpace(StaffInfo.CurrentUser.A8Token))
                {
                    // The fetch request carries the session identity plus empty request fields.
                    // The same local dictionary is cleared and refilled for the final report.
                    Dictionary<object, object> parameters = new Dictionary<object, object>();
                    parameters.Add("UserId", StaffInfo.CurrentUser.UserId);
                    parameters.Add("UserToken", StaffInfo.CurrentUser.UserToken);
                    parameters.Add("AppEstateId", StaffInfo.CurrentUser.AppEstateId);
                    parameters.Add("AddIpAddress", PublishFunction.GetMacAddr_Local());
                    parameters.Add("RequestParameters", "");
                    parameters.Add("ResponseData", "");
                    parameters.Add("RequestType", "");

                    TelriRixJSEvent telriRixEvent = new TelriRixJSEvent();
                    // Asks the merchant service for the next pending instruction set. An empty or
                    // whitespace reply ends the tick.
                    string jsonResult = telriRixEvent.RequestMerchant("GetA8Instructions", parameters);
                    if (!string.IsNullOrWhiteSpace(jsonResult))
                    {
                        // The returned JSON may hold the placeholder {TempA8Token}. It is swapped
                        // for the stored token before parsing, so the instruction text later sent
                        // to the device carries the real token.
                        jsonResult = jsonResult.Replace("{TempA8Token}", StaffInfo.CurrentUser.A8Token);
                        iA8InstructionsRs iA8InstructionsRs = JsonConvert.DeserializeObject<iA8InstructionsRs>(jsonResult);
                        // Missing ResultData or blank Instructions means nothing is pending, and
                        // nothing is reported.
                        if (iA8InstructionsRs.ResultData != null && !string.IsNullOrWhiteSpace(iA8InstructionsRs.ResultData.Instructions))
                        {
                            // Go to A8
                            bool success = false;

                            // Polls at most 10 times, 3 seconds apart, which is about 30 seconds
                            // in all. If the device never reports done, the instructions are
                            // neither run nor reported.
                            for (int i = 0; i < 10; i++)
                            {
                                // The poll body is a JSON object built by concatenation from the
                                // name spos.poll and the stored token.
                                string token = "{\"name\":\"spos.poll\",\"token\":\"" + StaffInfo.CurrentUser.A8Token + "\"}";
                                var status = OBDEVANInvoker.PollStatus(StaffInfo.CurrentUser.A8Port, token);
                                if (!string.IsNullOrWhiteSpace(status))
                                {
                                    var dic = JsonConvert.DeserializeObject<Dictionary<string, object>>(status);
                                    // Success needs both a result field equal to the text 200 and
                                    // the words state.done somewhere in the raw reply. A 200
                                    // without state.done keeps polling.
                                    if (dic.ContainsKey("result") && dic["result"].ToString() == "200")
                                    {
                                        if (status.Contains("state.done"))
                                        {
                                            success = true;
                                            break;
                                        }
                                    }
                                }

                                // The sleep runs after every failed or empty poll, including the
                                // tenth.
                                Thread.Sleep(3000);
                            }
                            if (success)
                            {
                                // Runs the fetched instructions on the device. The reply is kept
                                // for the report and, for a query, for the invoice update below.
                                retA8Message = OBDEVANInvoker.SyncCall(StaffInfo.CurrentUser.A8Port, iA8InstructionsRs.ResultData.Instructions, true);

                                // Upload Result of Octopus to App
                                if (!string.IsNullOrWhiteSpace(retA8Message) && iA8InstructionsRs.ResultData.Instructions.Contains("spos.query") && !string.IsNullOrWhiteSpace(iA8InstructionsRs.ResultData.InvoiceIdList))
                                {
                                    // Only the first payload entry is used. Later entries are
                                    // ignored.
                                    QueryReturn QR = JsonConvert.DeserializeObject<QueryReturn>(retA8Message);
                                    if (QR.payload != null && QR.payload.Count > 0)
                                    {
                                        // Builds the invoice payment record from the stored
                                        // session, the configured master secret and the
                                        // InvoiceIdList that came with the instructions.
                                        OctopusParam orp = new OctopusParam();
                                        orp.MasterSecret = Settings.MasterSecretCode;
                                        orp.UserId = StaffInfo.CurrentUser.UserId;
                                        orp.UserToken = StaffInfo.CurrentUser.UserToken;
                                        orp.Version = "1.0.0";
                                        orp.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                                        orp.DeviceInfo = "TelriRix Admin";
                                        orp.Location = PublishFunction.GetMacAddr_Local();
                                        orp.Language = 1;
                                        orp.ClientType = 5;
                                        orp.InvoiceIdList = iA8InstructionsRs.ResultData.InvoiceIdList;

                                        // Channel codes 11, 12, 21, 22 and 23 map to fixed labels.
                                        // Any other code leaves ChargeMethod empty.
                                        string Channel = "";
                                        if (QR.payload[0].channel == 11)
                                        {
                                            Channel = "WeChat(線下支付終端)";
                                        }
                                        else if (QR.payload[0].channel == 12)
                                        {
                                            Channel = "Alipay(線下支付終端)";
                                        }
                                        else if (QR.payload[0].channel == 21)
                                        {
                                            Channel = "VISA(線下支付終端)";
                                        }
                                        else if (QR.payload[0].channel == 22)
                                        {
                                            Channel = "MASTERCARD(線下支付終端)";
                                        }
                                        else if (QR.payload[0].channel == 23)
                                        {
                                            Channel = "UNIONPAY(線下支付終端)";
                                        }

                                        orp.OrdersNo = QR.payload[0].misid;
                                        orp.ChargeMethod = Channel;
                                        orp.OutOrdersNo = QR.payload[0].outtradeno;
                                        orp.Channeltradeno = QR.payload[0].channeltradeno;
                                        orp.Pgwno = QR.payload[0].pgwno;
                                        orp.AmountOfRecharge = QR.payload[0].amount;
                                        // With amount 150, status 0 and msg ok, the final text
                                        // after the line below is amount=150,status=0,msg=ok. For
                                        // a zero amount it stays status=0,msg=ok.
                                        orp.Message = "status=" + QR.payload[0].status + ",msg=" + QR.payload[0].msg;

                                        if (QR.payload[0].amount > 0)
                                            orp.Message = "amount=" + QR.payload[0].amount + "," + orp.Message;

                                        // Only a positive amount posts PayInvoiceByA8. A zero or
                                        // negative amount builds the record but sends nothing.
                                        if (QR.payload[0].amount > 0)
                                        {
                                            this.parameters = new Dictionary<object, object>();
                                            // The record's JSON is DES-encoded with the master
                                            // secret. It goes out through the class field
                                            // parameters, not the local dictionary of the same
                                            // name, and the reply is not checked.
                                            this.parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(orp), Settings.MasterSecretCode));
                                            string ret = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, this.parameters, "PayInvoiceByA8", 60000);
                                        }
                                    }
                                }

                                // Update to Cloud and Trigger Access Payment
                                parameters.Clear();
                                // The local dictionary is reused after Clear, so every key is
                                // added fresh. This report runs after any successful poll, whether
                                // or not the query branch ran.
                                parameters.Add("RequestParameters", iA8InstructionsRs.ResultData.Instructions);
                                parameters.Add("ResponseData", retA8Message);
                                parameters.Add("UserId", StaffInfo.CurrentUser.UserId);
                                parameters.Add("UserToken", StaffInfo.CurrentUser.UserToken);
                                parameters.Add("AppEstateId", StaffInfo.CurrentUser.AppEstateId);
                                parameters.Add("AddIpAddress", PublishFunction.GetMacAddr_Local());
                                parameters.Add("RequestType", "A8Instructions");
                                // A8RequestData sends the instructions and the device reply back
                                // to the merchant service. Its reply is not read.
                                telriRixEvent.RequestMerchant("A8RequestData", parameters);
                            }
                        }
                    }
                }
                // Cleared both here and in the catch, so an exception in any step still lets the
                // next tick run.
                A8isRunning = false;
            }
            catch (Exception ex)
            {
                // Any failure in the request, parsing or device calls is logged, and the rest of
                // this tick is dropped.
                Log.Instance.SaveLog(ex);
                A8isRunning = false;
            }
        }

        #endregion
        #region OR

        #region Octopus
        /// <summary>
        /// ORStartTask
        /// </summary>
        private void ORStartTask()
        {
            // Each call adds one more handler to ORtime's Elapsed event before enabling the timer.
            // Calling it twice would therefore run ORTimeEvent twice per tick.
            ORtime.Elapsed += new ElapsedEventHandler(ORTimeEvent);
            ORtime.Enabled = true;
        }

        /// <summary>
        /// ORTimeEvent
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void ORTimeEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                // Same guard as in A8TimeEvent: an overlapping tick returns without clearing the
                // flag held by the running one.
                if (ORisRunning)
                {
                    return;
                }
                ORisRunning = true;
                // With EnableOctopusV3 off, the tick only sets and clears the flag.
                if (StaffInfo.CurrentUser.EnableOctopusV3)
                {
                    string retOROrder = "";
                    int status = 0;
                    // The port is opened once. IsInitComm on the shared user record remembers the
                    // success across ticks.
                    if (!StaffInfo.CurrentUser.IsInitComm)
                    {
                        // The port name is COM plus the configured number, so 3 gives COM3.
                        // InitComm returns 0 on success.
                        status = OctopusReaderInvoke.ORInstance.InitComm("COM" + StaffInfo.CurrentUser.OctopusChargesReaderPort);
                        // On a non-zero status the tick ends with IsInitComm still false, so the
                        // next tick tries to open the port again. The status text set here is not
                        // reported anywhere.
                        if (status != 0)
                        {
                            retOROrder = "八達通機連接異常，請檢查連接線和COM口";
                            ORisRunning = false;
                            return;
                        }

                        StaffInfo.CurrentUser.IsInitComm = true;
                    }

                    Dictionary<object, object> parameters = new Dictionary<object, object>();
                    parameters.Add("UserId", StaffInfo.CurrentUser.UserId);
                    parameters.Add("UserToken", StaffInfo.CurrentUser.UserToken);
                    parameters.Add("AppEstateId", StaffInfo.CurrentUser.AppEstateId);
                    parameters.Add("AddIpAddress", PublishFunction.GetMacAddr_Local());
                    parameters.Add("RequestParameters", "");
                    parameters.Add("ResponseData", "");
                    parameters.Add("RequestType", "");

                    TelriRixJSEvent telriRixEvent = new TelriRixJSEvent();
                    // Fetches the next pending command. The reply is parsed into the same
                    // iA8InstructionsRs shape used by A8TimeEvent, but without any placeholder
                    // replacement.
                    string jsonResult = telriRixEvent.RequestMerchant("GetORInstructions", parameters);
                    if (!string.IsNullOrWhiteSpace(jsonResult))
                    {
                        iA8InstructionsRs iA8InstructionsRs = JsonConvert.DeserializeObject<iA8InstructionsRs>(jsonResult);
                        if (iA8InstructionsRs.ResultData != null && !string.IsNullOrWhiteSpace(iA8InstructionsRs.ResultData.Instructions))
                        {
                            // Go to OR
                            if (iA8InstructionsRs.ResultData.Instructions == "Settle")
                            {
                                // Get the Transaction Record from Octopus device.
                                string xFileName = "";
                                // AutoSettlePerform fills xFileName through ref, and the name is
                                // then put into the notification.
                                bool checkOctUpload = TelriRixJSEvent.Instance.AutoSettlePerform(ref xFileName);

                                if (checkOctUpload)
                                {
                                    retOROrder = "上數成功";

                                    String MsgSubject = "【通知】" + StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統上數成功：" + DateTime.Now.ToString();
                                    // The notification body joins lines with <br/> tags and
                                    // carries the estate name, MAC, IP, file name and time. It is
                                    // sent with message type 2.
                                    String Message = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統上數成功。<br/>";
                                    Message += "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                                    Message += "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                                    Message += "XfileName：" + xFileName + "<br/>";
                                    Message += "上數時間：" + DateTime.Now.ToString() + "<br/>";
                                    UploadOctopusMessage(2, Message, "");
                                    // The last-upload marker moves forward only after a successful
                                    // settlement.
                                    UpdateLastUploadTimeMarker(DateTime.Now);
                                }
                                else
                                {
                                    retOROrder = "上數失敗";
                                }
                            }
                            if (iA8InstructionsRs.ResultData.Instructions == "SystemUpgrade")
                            {
                                bool result = TelriRixJSEvent.Instance.SystemUpgrade();
                                if (result)
                                {
                                    retOROrder = "系統/固件更新成功";
                                }
                                else
                                {
                                    retOROrder = "系統/固件更新失敗";
                                }
                            }
                            if (iA8InstructionsRs.ResultData.Instructions == "GetConfig")
                            {
                                bool result = TelriRixJSEvent.Instance.GetConfig();
                                if (result)
                                {
                                    retOROrder = "獲取配置成功";
                                }
                                else
                                {
                                    retOROrder = "獲取配置失敗";
                                }
                            }
                            if (iA8InstructionsRs.ResultData.Instructions == "SetOnWifi")
                            {
                                // The InvoiceIdList and TransactionId fields of the reply are
                                // passed through unchanged as the two command arguments. SetOnIP
                                // below takes InvoiceIdList alone.
                                bool result = TelriRixJSEvent.Instance.SetOnWifi(iA8InstructionsRs.ResultData.InvoiceIdList, iA8InstructionsRs.ResultData.TransactionId);
                                if (result)
                                {
                                    retOROrder = "配置成功";
                                }
                                else
                                {
                                    retOROrder = "配置失敗";
                                }
                            }
                            if (iA8InstructionsRs.ResultData.Instructions == "SetOffWifi")
                            {
                                bool result = TelriRixJSEvent.Instance.SetOffWifi();
                                if (result)
                                {
                                    retOROrder = "配置成功";
                                }
                                else
                                {
                                    retOROrder = "配置失敗";
                                }
                            }

                            if (iA8InstructionsRs.ResultData.Instructions == "SetOnIP")
                            {
                                bool result = TelriRixJSEvent.Instance.SetOnIP(iA8InstructionsRs.ResultData.InvoiceIdList);
                                if (result)
                                {
                                    retOROrder = "配置成功";
                                }
                                else
                                {
                                    retOROrder = "配置失敗";
                                }
                            }

                            if (iA8InstructionsRs.ResultData.Instructions == "SetOffIP")
                            {
                                bool result = TelriRixJSEvent.Instance.SetOffIP();
                                if (result)
                                {
                                    retOROrder = "配置成功";
                                }
                                else
                                {
                                    retOROrder = "配置失敗";
                                }
                            }

                            // Update to Cloud and Mark the Instruction as Done while it has done before fetch it here
                            Dictionary<object, object> parameters2 = new Dictionary<object, object>();
                            // The command name and its status text are reported under
                            // ORRequestData, whatever the outcome. This includes an empty text for
                            // unrecognised names.
                            parameters2.Add("RequestParameters", iA8InstructionsRs.ResultData.Instructions);
                            parameters2.Add("ResponseData", retOROrder);
                            parameters2.Add("UserId", StaffInfo.CurrentUser.UserId);
                            parameters2.Add("UserToken", StaffInfo.CurrentUser.UserToken);
                            parameters2.Add("AppEstateId", StaffInfo.CurrentUser.AppEstateId);
                            parameters2.Add("AddIpAddress", PublishFunction.GetMacAddr_Local());
                            parameters2.Add("RequestType", "ORInstructions");
                            telriRixEvent.RequestMerchant("ORRequestData", parameters2);
                        }
                    }
                }
                ORisRunning = false;
            }
            catch (Exception ex)
            {
                // Logging and clearing the flag here lets the next tick retry after a failed fetch
                // or command.
                Log.Instance.SaveLog(ex);
                ORisRunning = false;
            }
        }
        #endregion

        #region Interface
        /// <summary>
        /// InterfaceStartTask
        /// </summary>
        private void InterfaceStartTask()
        {
            Interfacetime.Elapsed += new ElapsedEventHandler(InterfaceTimeEvent);
            Interfacetime.Enabled = true;
        }

        /// <summary>
        /// InterfaceTimeEvent
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void InterfaceTimeEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                // Same overlap guard as the other handlers.
                if (InterfaceisRunning)
                {
                    return;
                }
                InterfaceisRunning = true;

                //獲取LogFile，只取出HasPaySuccessInvoiceByOctopus的信息，再呼叫API去Update
                string LogFolderPath = Settings.LogFolderPath;
                // Only files in the log folder whose names start with RequestData and end in .txt
                // are scanned.
                string seachPattern = "RequestData*.txt";
                // ToList takes a fixed snapshot, so files created during the resend are not among
                // those deleted at the end.
                var FilesList = Directory.EnumerateFiles(LogFolderPath, seachPattern).ToList();
                List<string> JsonList = new List<string>();
                if (FilesList != null && FilesList.Count() > 0)
                {
                    foreach (string filePath in FilesList)
                    {
                        using (StreamReader stream = new StreamReader(filePath))
                        {
                            string line;
                            while ((line = stream.ReadLine()) != null)
                            {
                                // Only lines mentioning KioskHasPaySuccessInvoiceByOctopus are
                                // replayed.
                                if (!line.Contains("KioskHasPaySuccessInvoiceByOctopus"))
                                    continue;
                                // The lazy pattern takes text from the first { up to the first }.
                                // A line like x {"JsonData":"abc"} y yields {"JsonData":"abc"},
                                // while a nested object would be cut at its first inner closing
                                // brace.
                                var match = Regex.Match(line, "{.*?}");

                                // Fragments without a JsonData key are dropped.
                                if (match.Success && !string.IsNullOrWhiteSpace(match.Value) && match.Value.Contains("JsonData"))
                                {
                                    JsonList.Add(match.Value);
                                }
                            }
                        }
                    }
                }
                // After this loop, every scanned file is deleted, whether its lines were resent,
                // written to the failure log, or held nothing to replay.
                if (JsonList != null && JsonList.Count > 0)
                {
                    foreach (string requestData in JsonList)
                    {
                        // Each kept fragment is parsed back into a dictionary and posted
                        // unchanged, so the original request body is sent again.
                        Dictionary<object, object> parameters = JsonConvert.DeserializeObject<Dictionary<object, object>>(requestData);

                        string ret = HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "KioskHasPaySuccessInvoiceByOctopus", 60000);
                        // An empty reply counts as failure. The fragment goes to the
                        // TransactionDataInterface log and, once its file is deleted, is not
                        // retried by this handler.
                        if (string.IsNullOrWhiteSpace(ret))
                        {
                            Log.Instance.SaveLogAtByFtp(Helper.LogType.TransactionDataInterface, requestData);
                        }
                    }
                }
                //重送完（失敗的已記入日誌）後才刪除檔案
                FilesList.ForEach(File.Delete);
                InterfaceisRunning = false;
            }
            catch (Exception ex)
            {
                // An exception, such as EnumerateFiles failing on a missing folder, skips the
                // deletion, so the files remain for the next tick.
                Log.Instance.SaveLog(ex);
                InterfaceisRunning = false;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Compares the current time with today's cutoff. Type 1 is true after the cutoff,
        /// deferring to the settlement checks when settlement is enabled and otherwise unless
        /// txtXFileTime already shows today's date. Type 2 is true from 5 minutes before the cutoff
        /// when txtMaintenance is empty, and any other Type is true from 5 minutes after it. All
        /// comparisons are strict.
        /// </summary>
        private bool CheckTime(long Type)
        {
            // Joins today's date with CutoffTime's hour and minute, so a cutoff of 23:30 gives
            // today at 23:30. Seconds in CutoffTime are dropped.
            DateTime start = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + StaffInfo.CurrentUser.CutoffTime.ToString("HH:mm"));
            if (Type == 1)
            {
                if (DateTime.Now > start)
                {
                    // When settlement is enabled, the decision passes wholly to
                    // ShouldSkipOctopusUploadForTodayCutoff, and txtXFileTime is not consulted.
                    if (this.IsOctopusSettlementEnabled())
                    {
                        return !this.ShouldSkipOctopusUploadForTodayCutoff();
                    }
                    // Compares against the yyyy-MM-dd form of today, so the text box must hold
                    // exactly that format to return false.
                    if (txtXFileTime.Text == DateTime.Now.ToString("yyyy-MM-dd"))
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            else if (Type == 2)
            {
                // With a cutoff of 23:30 this holds from just after 23:25. Because start is
                // rebuilt from today's date on each call, it turns false again at midnight.
                if (DateTime.Now > start.AddMinutes(-5))
                {
                    if (txtMaintenance.Text == "")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // With a cutoff of 23:30 this turns true just after 23:35, and, like the other
                // types, false again after midnight.
                if (DateTime.Now > start.AddMinutes(5))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Treats this machine as master when its IP equals FTPHostname or when FTPHostname is the
        /// literal N/A. The comparison is exact text.
        /// </summary>
        private bool CheckIsMaster()
        {
            // Check is Master POS
            string IP = PublishFunction.GetIpAddress();
            if (IP == StaffInfo.CurrentUser.FTPHostname || StaffInfo.CurrentUser.FTPHostname == "N/A")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Pushes every file in the UploadPath and LogFolderPath settings to the FTP folders upload
        /// and log, moving each uploaded file into the matching Old_ folder. Again goes to every
        /// FTPHelper call, and Device only to the log uploads. Returns false if the upload folder
        /// is missing, if any entry is a subfolder, if any upload does not return 1, or on any
        /// exception; a missing log folder alone keeps true.
        /// </summary>
        private Boolean UploadFile(int Again, string Device)
        {
            bool status = true;

            try
            {
                // Upload一般文件夾的内容
                ArrayList fileList = new ArrayList();
                string UploadPath = ConfigurationManager.AppSettings.Get("UploadPath");
                string Old_UploadPath = ConfigurationManager.AppSettings.Get("Old_UploadPath");
                DirectoryInfo DirInfo = new DirectoryInfo(UploadPath);

                if (DirInfo != null && DirInfo.Exists == true)
                {
                    // CountLOG.log is never uploaded or moved, so it stays in place between runs.
                    foreach (System.IO.FileSystemInfo fi in DirInfo.GetFileSystemInfos().Where(a => a.Name != "CountLOG.log"))
                    {
                        FileInfo f = fi as FileInfo;
                        if (f != null)
                        {
                            int ret = FTPHelper.UploadFile(f, "upload", StaffInfo.CurrentUser.FTPHostname,
                            StaffInfo.CurrentUser.FTPUsername, StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl, Again, "");

                            // Only a return of 1 counts as uploaded. Anything else leaves the file
                            // for a later run and marks the whole call false.
                            if (ret == 1)
                            {
                                string filePath = Old_UploadPath + "/" + f.Name;
                                // The archive path joins Old_UploadPath, a slash and the file
                                // name. File.Move throws if that name already exists there, which
                                // the catch turns into false, and the remaining files are skipped.
                                File.Move(f.FullName, filePath);
                            }
                            else
                            {
                                status = false;
                            }
                        }
                        else
                        {
                            // Subfolders are not uploaded, yet they still make the result false.
                            status = false;
                        }
                    }
                }
                else
                {
                    status = false;
                }

                // Upload文件夾的内容
                string LogFolderPath = ConfigurationManager.AppSettings.Get("LogFolderPath");
                string Old_LogFolderPath = ConfigurationManager.AppSettings.Get("Old_LogFolderPath");

                DirectoryInfo LogDirInfo = new DirectoryInfo(LogFolderPath);
                if (LogDirInfo != null && LogDirInfo.Exists == true)
                {
                    // Unlike the upload folder, no file is excluded here.
                    foreach (System.IO.FileSystemInfo fi in LogDirInfo.GetFileSystemInfos())
                    {
                        FileInfo f = fi as FileInfo;
                        if (f != null)
                        {
                            int ret = FTPHelper.UploadFile(f, "log", StaffInfo.CurrentUser.FTPHostname,
                            StaffInfo.CurrentUser.FTPUsername, StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl, Again, Device);

                            if (ret == 1)
                            {
                                string filePath = Old_LogFolderPath + "/" + f.Name;
                                // The same throw-on-existing-name rule applies to
                                // Old_LogFolderPath.
                                File.Move(f.FullName, filePath);
                            }
                            else
                            {
                                status = false;
                            }
                        }
                        else
                        {
                            status = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
                status = false;
            }

            return status;
        }

        /// <summary>
        /// Lists the remote download folder and acts only when it names at least one file. It then
        /// moves the local DownloadPath files into a per-minute folder under Old_DownloadPath and
        /// fetches each remote file with up to three attempts. Returns false when any file fails
        /// all three attempts, and an exception is logged but leaves the result as it was.
        /// </summary>
        private Boolean DownloadFile()
        {
            bool status = true;

            try
            {
                List<string> fileNameList = new List<string>();
                fileNameList = FTPHelper.ListDirectory("download", StaffInfo.CurrentUser.FTPHostname,
                        StaffInfo.CurrentUser.FTPUsername, StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl, "");

                if (fileNameList != null && fileNameList.Count() > 0)
                {
                    string filePath = Settings.DownloadPath;

                    // Download文件夹如果有文件，转移到Old_Download文件夹内
                    if (Directory.Exists(filePath))
                    {
                        // Existing files are moved aside first, so the folder then holds only what
                        // this call fetches.
                        string[] fName = Directory.GetFiles(filePath);
                        if (fName != null && fName.Length > 0)
                        {
                            foreach (string f in fName)
                            {
                                FileInfo fileInfo = new FileInfo(f);
                                // Folder names use yyyyMMddHHmm, so two runs in the same minute
                                // share one archive folder. There, a repeated file name makes
                                // File.Move throw.
                                string timeNow = DateTime.Now.ToString("yyyyMMddHHmm") + "/";
                                string NewPath_time = Settings.Old_DownloadPath + timeNow;
                                if (!Directory.Exists(NewPath_time)) Directory.CreateDirectory(NewPath_time);

                                string NewPath = string.Format("{0}{1}", NewPath_time, fileInfo.Name);
                                // The source path is formed by concatenation, so DownloadPath must
                                // end with a separator to point at the file.
                                string Path = filePath + fileInfo.Name;
                                File.Move(Path, NewPath);
                            }
                        }
                    }

                    // 开始下载Download文件夹内容
                    foreach (string str in fileNameList)
                    {
                        // With a blank DownloadPath, no download is tried and the result stays
                        // true.
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            // The last argument is the attempt number 1, 2 or 3. The later
                            // attempts first wait 200 ms and then 300 ms.
                            int ret = FTPHelper.DownloadFile(filePath, "download", str, StaffInfo.CurrentUser.FTPHostname,
                                                StaffInfo.CurrentUser.FTPUsername, StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl, 1);

                            if (ret != 1)
                            {
                                Thread.Sleep(200);
                                ret = FTPHelper.DownloadFile(filePath, "download", str, StaffInfo.CurrentUser.FTPHostname,
                                                StaffInfo.CurrentUser.FTPUsername, StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl, 2);
                            }
                            if (ret != 1)
                            {
                                Thread.Sleep(300);
                                ret = FTPHelper.DownloadFile(filePath, "download", str, StaffInfo.CurrentUser.FTPHostname,
                                                StaffInfo.CurrentUser.FTPUsername, StaffInfo.CurrentUser.FTPPassword, StaffInfo.CurrentUser.FTPPort, StaffInfo.CurrentUser.FTPEnableSsl, 3);
                            }
                            // Only the third failure marks the call false, and the remaining files
                            // are still tried.
                            if (ret != 1)
                            {
                                status = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }

            return status;
        }

        /// <summary>
        /// Reads every file in UploadPath into memory and tags each with the FTP user name and the
        /// folders RWL and upload. Each record is then posted DES-encoded under OctopusUploadFile.
        /// A reply of exactly 1 moves the file into a timestamped folder under Old_UploadPath; any
        /// other reply leaves it for the next call, and any exception ends the pass with nothing
        /// logged.
        /// </summary>
        public static void UploadFileByAPI()
        {
            try
            {
                List<TelriRixFileInfo> fileInfos = new List<TelriRixFileInfo>();

                // Upload一般文件夾的内容
                string filePath = Settings.UploadPath;
                if (Directory.Exists(filePath))
                {
                    // All contents are loaded before the first post, so memory use grows with the
                    // total size of the folder.
                    string[] fName = Directory.GetFiles(filePath);
                    if (fName != null && fName.Length > 0)
                    {
                        foreach (string f in fName)
                        {
                            FileInfo fileInfo = new FileInfo(f);
                            TelriRixFileInfo telriRixFile = new TelriRixFileInfo()
                            {
                                Name = fileInfo.Name,
                                Length = fileInfo.Length,
                                LastModifyTime = fileInfo.LastWriteTime
                            };

                            // GetFiles already returns paths under filePath, and Path.Combine with
                            // a rooted second part yields that part. So when filePath is absolute,
                            // the file read is f itself.
                            string UploadPath = Path.Combine(filePath, f);
                            telriRixFile.FileContent = File.ReadAllBytes(UploadPath);
                            telriRixFile.SaveFolder1 = StaffInfo.CurrentUser.FTPUsername;
                            telriRixFile.SaveFolder2 = "RWL";
                            telriRixFile.SaveFolder3 = "upload";
                            fileInfos.Add(telriRixFile);
                        }
                    }
                }

                // 循環upload
                foreach (TelriRixFileInfo cloudFile in fileInfos)
                {
                    string uri = "https://sync.example/TelriRixService.svc";
                    string uriClass = "ITelriRixService";
                    string uriAction = "OctopusUploadFile";

                    Dictionary<object, object> parameters = new Dictionary<object, object>();
                    {
                        // The JSON of the whole record, content included, is DES-encoded with the
                        // master secret. Each file goes in its own request with a 60 second
                        // timeout.
                        parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(cloudFile), Settings.MasterSecretCode));
                    }

                    string ret = HttpWebRequestHelper.CreateHttpResponse(uri, uriClass, parameters, uriAction, 60000);
                    // Only the exact text 1 counts as stored. An empty reply, an error text or a
                    // timeout leaves the file in UploadPath.
                    if (ret == "1")
                    {
                        // Archive folders are named to the second with yyyyMMddHHmmss plus a
                        // backslash, so files moved within the same second share one folder.
                        string timeNow = DateTime.Now.ToString("yyyyMMddHHmmss") + @"\";
                        string oldPath = Settings.Old_UploadPath + timeNow;
                        if (!Directory.Exists(oldPath)) Directory.CreateDirectory(oldPath);

                        string NewPath = string.Format("{0}{1}", oldPath, cloudFile.Name);
                        // The source is rebuilt from filePath and the name. It points at the file
                        // just read only when UploadPath ends with a separator.
                        string Path = filePath + cloudFile.Name;
                        File.Move(Path, NewPath);
                    }
                    else
                    {
                        // Do Nothing
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Follows the same flow as UploadFileByAPI for LogFolderPath, with log as the third folder
        /// and archives under Old_LogFolderPath. The archive folder is named to the minute rather
        /// than the second.
        /// </summary>
        public static void UploadLogFileByAPI()
        {
            try
            {
                List<TelriRixFileInfo> fileInfos = new List<TelriRixFileInfo>();

                // Upload一般文件夾的内容
                string filePath = Settings.LogFolderPath;
                if (Directory.Exists(filePath))
                {
                    string[] fName = Directory.GetFiles(filePath);
                    if (fName != null && fName.Length > 0)
                    {
                        foreach (string f in fName)
                        {
                            FileInfo fileInfo = new FileInfo(f);
                            TelriRixFileInfo telriRixFile = new TelriRixFileInfo()
                            {
                                Name = fileInfo.Name,
                                Length = fileInfo.Length,
                                LastModifyTime = fileInfo.LastWriteTime
                            };

                            string LogPath = Path.Combine(filePath, f);
                            telriRixFile.FileContent = File.ReadAllBytes(LogPath);
                            telriRixFile.SaveFolder1 = StaffInfo.CurrentUser.FTPUsername;
                            telriRixFile.SaveFolder2 = "RWL";
                            telriRixFile.SaveFolder3 = "log";
                            fileInfos.Add(telriRixFile);
                        }
                    }
                }

                // 循環upload
                foreach (TelriRixFileInfo cloudFile in fileInfos)
                {
                    string uri = "https://sync.example/TelriRixService.svc";
                    string uriClass = "ITelriRixService";
                    string uriAction = "OctopusUploadFile";

                    Dictionary<object, object> parameters = new Dictionary<object, object>();
                    {
                        parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(cloudFile), Settings.MasterSecretCode));
                    }

                    string ret = HttpWebRequestHelper.CreateHttpResponse(uri, uriClass, parameters, uriAction, 60000);
                    if (ret == "1")
                    {
                        string timeNow = DateTime.Now.ToString("yyyyMMddHHmm") + @"\";
                        string oldPath = Settings.Old_LogFolderPath + timeNow;
                        if (!Directory.Exists(oldPath)) Directory.CreateDirectory(oldPath);

                        string NewPath = string.Format("{0}{1}", oldPath, cloudFile.Name);
                        string Path = filePath + cloudFile.Name;
                        File.Move(Path, NewPath);
                    }
                    else
                    {
                        // Do Nothing
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Asks the sync service for the files in the user's RWL download folder, with a 10 minute
        /// timeout. Replies 0, 2 and 3 leave local files untouched. Any other reply is read as a
        /// JSON list of files: the current DownloadPath contents are archived under
        /// Old_DownloadPath, then each listed file is written into DownloadPath.
        /// </summary>
        public static void DownloadFileByAPI()
        {
            try
            {
                DownloadFileInfo fileInfo = new DownloadFileInfo();
                fileInfo.SaveFolder1 = StaffInfo.CurrentUser.FTPUsername;
                fileInfo.SaveFolder2 = "RWL";
                fileInfo.SaveFolder3 = "download";
                string uri1 = "https://sync.example/TelriRixService.svc";
                string uriClass = "ITelriRixService";
                string uriAction = "OctopusDownloadFile";
                var param = CryptoUtils.DESEncode(JsonConvert.SerializeObject(fileInfo), Settings.MasterSecretCode);
                Dictionary<object, object> parameters1 = new Dictionary<object, object>();
                {
                    parameters1.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(fileInfo), Settings.MasterSecretCode));
                }
                // 600000 ms is ten minutes, ten times the timeout used by the uploads.
                int timeout = 600000;
                string res = HttpWebRequestHelper.CreateHttpResponse(uri1, uriClass, parameters1, uriAction, timeout);

                // Any other text, including an empty reply, goes on to be parsed. If parsing fails
                // or yields null, the catch ends the call after the local files have already been
                // archived.
                if (res != "0" && res != "2" && res != "3")
                {
                    string filePath = Settings.DownloadPath;

                    // Download文件夹如果有文件，转移到Old_Download文件夹内
                    if (Directory.Exists(filePath))
                    {
                        string[] fName = Directory.GetFiles(filePath);
                        if (fName != null && fName.Length > 0)
                        {
                            foreach (string f in fName)
                            {
                                FileInfo fileInfo2 = new FileInfo(f);
                                string timeNow = DateTime.Now.ToString("yyyyMMddHHmm") + @"\";
                                string NewPath_time = Settings.Old_DownloadPath + timeNow;
                                if (!Directory.Exists(NewPath_time)) Directory.CreateDirectory(NewPath_time);

                                string NewPath = string.Format("{0}{1}", NewPath_time, fileInfo2.Name);
                                string Path = filePath + fileInfo2.Name;
                                File.Move(Path, NewPath);
                            }
                        }
                    }

                    var fileList = JsonConvert.DeserializeObject<List<TelriRixFileInfo>>(res);
                    foreach (TelriRixFileInfo file in fileList)
                    {
                        // Each entry's FileContent is written whole. A null content throws, which
                        // ends the loop and leaves later entries unwritten.
                        MemoryStream ms = new MemoryStream(file.FileContent);
                        string fileName = file.Name;
                        string fileDictory = Settings.DownloadPath;
                        string newPath;
                        newPath = fileDictory + fileName;
                        // Names that resolve outside DownloadPath, such as ..\x.txt, or that
                        // resolve to the folder itself, are skipped while the rest are still
                        // written.
                        if (!IsPathInsideFolder(fileDictory, newPath))
                        {
                            continue;
                        }
                        // The folder is created here in case it was missing when the archive step
                        // ran.
                        if (!Directory.Exists(fileDictory))
                        {
                            Directory.CreateDirectory(fileDictory);
                        }
                        // FileMode.Create overwrites a file of the same name, so a later list
                        // entry with a repeated name wins.
                        FileStream fs = new FileStream(newPath, FileMode.Create);
                        ms.WriteTo(fs);
                        ms.Close();
                        fs.Close();
                        fs = null;
                        ms = null;
                    }
                }
                else
                {
                    // Do Nothing
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and accepts path only if it lies strictly below
        /// folder. For example, folder D:\down with path D:\down\a.txt gives true, while
        /// D:\down\..\a.txt resolves to D:\a.txt and gives false. The comparison ignores case, and
        /// any error resolving a path returns false.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            try
            {
                // A null or empty folder means the current directory.
                string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                // The trailing separator keeps a sibling such as D:\down2\a.txt from passing for
                // D:\down, since the prefix check then needs D:\down\ exactly.
                if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += System.IO.Path.DirectorySeparatorChar;
                }
                string full = System.IO.Path.GetFullPath(path);
                // The length check rejects the folder itself, so D:\down\ with nothing after it
                // returns false.
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) && full.Length > baseFull.Length;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
