/*
 * Wraps the exports of the native library rwl.dll in instance methods that call an export, turn
 * its integer result into a two-line English and Chinese message for the operator, and write a
 * tagged log record. Poll, Deduct and AddValue results above 100000 are handled as error codes and
 * smaller values as card values; the other checked calls treat 0 as success. DoInitComm and
 * DoXFile call DoHouseKeeping (DoInitComm may also call DoTxnAmt) before writing their own record,
 * so the inner records come first in the log. DoDeduct and DoAddValue write their own record first
 * and then call DoGetExtraInfo. Every public method has a catch-all that logs the exception and
 * returns a fallback value instead of throwing.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SoldaTro
{
    /// <summary>
    /// Holds no per-call state apart from the IsDoTxnAmt setting, so one instance can serve every
    /// reader call; the static externs are shared by all instances.
    /// </summary>
    public class OctopusFunction
    {
        /// <summary>
        /// Sequential layout makes the fields sit in declaration order, matching the native
        /// structure that GetSysInfo writes through the ref parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct AC_SysInfo
        {
            /// <summary>
            /// Logged by DoGetSysInfo after a successful call but not used in any decision.
            /// </summary>
            public int ActionListVer;
            /// <summary>
            /// DoGetSysInfo reads 0 here as an outdated blacklist and any other value as up to
            /// date.
            /// </summary>
            public int BlkUpToDate;
            /// <summary>
            /// ByValArray with SizeConst 256 places the 256 bytes inline after the two ints, giving
            /// a 264-byte block rather than a pointer to a separate array.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] ucRes;
        } 



        [DllImport(@"rwl.dll", EntryPoint = "_InitComm@8")]
        static extern int InitComm(byte cPort, int cBaud);
        [DllImport(@"rwl.dll", EntryPoint = "_TxnAmt@16")]
        static extern int TxnAmt(int V, int RV, byte LED, byte Sound);
        [DllImport(@"rwl.dll", EntryPoint = "_TimeVer@4")]
        static extern int TimeVer(ref TimeVerPollData Ver);
        /// <summary>
        /// PollData is a caller-owned unmanaged buffer; the library writes into it and DoPoll later
        /// reads it back as an ANSI string, so it must be large enough and stay allocated until
        /// DoPoll returns.
        /// </summary>
        [DllImport(@"rwl.dll", EntryPoint = "_Poll@12")]
        static extern int Poll(byte SubCom, byte TimeOut, IntPtr PollData);
        [DllImport(@"rwl.dll", EntryPoint = "_PollEx@12")]
        static extern int PollEx(byte SubCom, byte TimeOut, IntPtr PollData);
        [DllImport(@"rwl.dll", EntryPoint = "_Deduct@8")]
        static extern int Deduct(int V, byte[] AI);
        [DllImport(@"rwl.dll", EntryPoint = "_AddValue@12")]
        static extern int AddValue(int V, byte AVType, byte[] AI);
        [DllImport(@"rwl.dll", EntryPoint = "_Reset@0")]
        static extern int Reset();
        [DllImport(@"rwl.dll", EntryPoint = "_PortClose@0")]
        static extern int PortClose();
        [DllImport(@"rwl.dll", EntryPoint = "_PIN@8")]
        static extern int PIN(int oldpin, int newpin);
        [DllImport(@"rwl.dll", EntryPoint = "_WriteID@4")]
        static extern int WriteID(int id);
        /// <summary>
        /// The file name comes back through this pointer: DoXFile reads it as an ANSI string only
        /// when XFile returned 0.
        /// </summary>
        [DllImport(@"rwl.dll", EntryPoint = "_XFile@4")]
        static extern int XFile(IntPtr XFileName);
        [DllImport(@"rwl.dll", EntryPoint = "_HouseKeeping@0")]
        static extern int HouseKeeping();
        /// <summary>
        /// FirmUpg, DeferDeduct and SendBlack take .NET strings, which the interop layer converts
        /// to ANSI for the call because no CharSet is set on these imports.
        /// </summary>
        [DllImport(@"rwl.dll", EntryPoint = "_FirmUpg@4")]
        static extern int FirmUpg(string filename);
        [DllImport(@"rwl.dll", EntryPoint = "_DeferDeduct@12")]
        static extern int DeferDeduct(byte State, int i, string AI);
        [DllImport(@"rwl.dll", EntryPoint = "_SendBlack@4")]
        static extern int SendBlack(string filename);
        [DllImport(@"rwl.dll", EntryPoint = "_GetExtraInfo@12")]
        static extern int GetExtraInfo(int uiCom, int uiParam, IntPtr ucResult);
        [DllImport(@"rwl.dll", EntryPoint = "_GetSysInfo@4")]
        static extern int GetSysInfo(ref AC_SysInfo id);

        /// <summary>
        /// Read once when the instance is created: only an app setting of exactly "0" disables the
        /// TxnAmt call in DoInitComm; a missing key (null) or any other value enables it.
        /// </summary>
        private bool IsDoTxnAmt = System.Configuration.ConfigurationManager.AppSettings.Get("IsDoTxnAmt") == "0" ? false : true;

        /// <summary>
        /// Opens the reader connection and, on success, runs the start-up sequence: an optional
        /// TxnAmt followed by HouseKeeping. It returns the InitComm code, or -1 if anything throws;
        /// the result of the follow-up calls is not returned.
        /// </summary>
        public int DoInitComm(byte cPort, int cBaud, out string ShowMessage)
        {
            try
            {
                // Because the variable starts at -1, the guard below always passes and InitComm
                // runs once per call.
                int ResultIdDoInitComm = -1;

                if (ResultIdDoInitComm != 0)
                {
                    ResultIdDoInitComm = OctopusFunction.InitComm(cPort, cBaud);
                }

                // The follow-up calls run only when the port opened; on any other code the caller
                // gets only the error message.
                if (ResultIdDoInitComm == 0)
                {
                    if (this.IsDoTxnAmt == true)
                    {
                        // Passes the fixed arguments 0 and -30000 with LED and Sound 0; the
                        // message it writes is overwritten on the next line, so a TxnAmt failure
                        // shows only in the log.
                        this.DoTxnAmt(0, -30000, 0, 0, out ShowMessage);
                    }
                    ShowMessage = "";
                    string ShowMessageDoHouseKeeping = "";
                    // The HouseKeeping code and message are dropped; its own log record is written
                    // before the InitComm record below.
                    DoHouseKeeping(out ShowMessageDoHouseKeeping);
                }
                else if (ResultIdDoInitComm == 100001)
                {
                    // Codes 100001 and 100005 both produce the connection-failure text; every
                    // other non-zero code, including the three listed separately below, gets the
                    // generic "Error n" text with the code in both languages.
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else if (ResultIdDoInitComm == 100005)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else if (ResultIdDoInitComm == 100101)
                {
                    ShowMessage = "Error " + ResultIdDoInitComm.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoInitComm.ToString();
                }
                else if (ResultIdDoInitComm == 100102)
                {
                    ShowMessage = "Error " + ResultIdDoInitComm.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoInitComm.ToString();
                }
                else if (ResultIdDoInitComm == 100099)
                {
                    ShowMessage = "Error " + ResultIdDoInitComm.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoInitComm.ToString();
                }
                else
                {
                    ShowMessage = "Error " + ResultIdDoInitComm.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoInitComm.ToString();
                }
                // Each record is a sequence of <label><value> lines: timestamp, function name,
                // parameters and return code. The "/" in the date format is replaced by the
                // current culture's date separator.
                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><InitComm>\r\n";
                DataRecord = DataRecord + "<Log Message,Parameters><Byte cPort=" + cPort.ToString() + ", int cBaud=" + cBaud.ToString() + ">\r\n";
                DataRecord = DataRecord + "<return code><" + ResultIdDoInitComm.ToString() + ">";
                // When the current user's flag is set, the record goes to the general log through
                // SaveLog; otherwise it goes to the dedicated log with the current time. Every
                // method in this class uses this same switch.
                if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(DataRecord);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                }
                

                return ResultIdDoInitComm;

            }
            catch (Exception err)
            {
                // Exceptions are always written with OctopusSaveLog, whatever the user's log flag
                // is, and the caller sees -1 with an empty message.
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                ShowMessage = "";
                return -1;
            }
        }

        /// <summary>
        /// Passes the four values straight to TxnAmt and maps the code: 0 gives an empty message,
        /// 100001 the connection-failure text, and anything else the generic error text.
        /// </summary>
        public int DoTxnAmt(int V, int RV, byte LED, byte Sound, out string ShowMessage)
        {

            try
            {
                int ResultIdDoTxnAmt = OctopusFunction.TxnAmt(V, RV, LED, Sound);

                if (ResultIdDoTxnAmt == 0)
                {
                    ShowMessage = "";
                }
                else if (ResultIdDoTxnAmt == 100001)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else
                {
                    ShowMessage = "Error " + ResultIdDoTxnAmt.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoTxnAmt.ToString();
                }
                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><TxnAmt>\r\n";
                DataRecord = DataRecord + "<Log Message,Parameters><int V=" + V.ToString() +
                    ", int RV=" + RV.ToString() +
                    ", Byte LED=" + LED.ToString() +
                    ", Byte Sound=" + Sound.ToString() +
                    ">\r\n";
                // The arguments are written twice, once in the parameter line and once after the
                // return code in the result line.
                DataRecord = DataRecord + "<return code,V,RV,LED,Sound><" + ResultIdDoTxnAmt.ToString() +
                    "," + V.ToString() +
                    "," + RV.ToString() +
                    "," + LED.ToString() +
                    "," + Sound.ToString() +
                    ">";
                if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(DataRecord);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                }

                return ResultIdDoTxnAmt;

            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                ShowMessage = "";
                return -1;
            }

        }

        /// <summary>
        /// Fills the caller's TimeVerPollData through the ref parameter and returns the TimeVer
        /// code; the struct's contents are not logged, only the code.
        /// </summary>
        public int DoTimeVer(ref TimeVerPollData Ver, out string ShowMessage)
        {
            try
            {
                int ResultIdDoTimeVer = OctopusFunction.TimeVer(ref Ver);

                if (ResultIdDoTimeVer == 0)
                {
                    ShowMessage = "";
                }
                else if (ResultIdDoTimeVer == 100001)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else
                {
                    ShowMessage = "Error " + ResultIdDoTimeVer.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoTimeVer.ToString();
                }
                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><TimeVer>\r\n";
                DataRecord = DataRecord + "<Log Message,Parameters><>\r\n";
                DataRecord = DataRecord + "<return code><" + ResultIdDoTimeVer.ToString() + ">";
                if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(DataRecord);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                }

                return ResultIdDoTimeVer;

            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                ShowMessage = "";
                return -1;
            }

        }


        /// <summary>
        /// Polls the reader for a card. A result of 100000 or less is treated as the card's
        /// remaining value and PollData then holds a comma-separated string whose first field is
        /// the card ID; a larger result is an error code mapped to a message. Returns -100001 with
        /// "Error" if anything throws.
        /// </summary>
        public int DoPoll(byte SubCom, byte TimeOut, IntPtr PollData, out string ShowMessage)
        {
            try
            {
                // The same PollData buffer is reused by the retry below, so the second call
                // overwrites whatever the first one wrote.
                int ResultIdDoPoll = OctopusFunction.Poll(SubCom, TimeOut, PollData);

                if (ResultIdDoPoll > 100000)
                {
                    // A first result of 100032 causes exactly one more Poll call; if that also
                    // returns 100032 the method reports "Present card again" rather than trying a
                    // third time.
                    if (ResultIdDoPoll == 100032)
                    {
                        ResultIdDoPoll = OctopusFunction.Poll(SubCom, TimeOut, PollData);
                    }
                }

                // 100001 and 100005 give the connection text; 100016, 100017 and 100034 give
                // read-card error; 100019 and 100024 give invalid card; 100021 gives the
                // contact-customer-service text; every other code, including a successful value,
                // falls through to the generic error text.
                if (ResultIdDoPoll == 100001)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else if (ResultIdDoPoll == 100005)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else if (ResultIdDoPoll == 100016)
                {
                    ShowMessage = "Read card error, retry please \r\n";
                    ShowMessage = ShowMessage + "讀卡錯誤，請重試";
                }
                else if (ResultIdDoPoll == 100017)
                {
                    ShowMessage = "Read card error, retry please \r\n";
                    ShowMessage = ShowMessage + "讀卡錯誤，請重試";
                }
                else if (ResultIdDoPoll == 100019)
                {
                    ShowMessage = "Invalid card \r\n";
                    ShowMessage = ShowMessage + "此卡失效";
                }
                else if (ResultIdDoPoll == 100021)
                {
                    ShowMessage = "Invalid Octopus, please contact MTR Customer Service Centre \r\n";
                    ShowMessage = ShowMessage + "此八達通卡或產品已失效，請聯絡港鐵客務中心";
                }
                else if (ResultIdDoPoll == 100023)
                {
                    ShowMessage = "Error " + ResultIdDoPoll.ToString() + " \r\n ";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoPoll.ToString();
                }
                else if (ResultIdDoPoll == 100024)
                {
                    ShowMessage = "Invalid card \r\n";
                    ShowMessage = ShowMessage + "此卡失效";
                }
                else if (ResultIdDoPoll == 100032)
                {
                    ShowMessage = "Present card again \r\n";
                    ShowMessage = ShowMessage + "請再拍卡";
                }
                else if (ResultIdDoPoll == 100034)
                {
                    ShowMessage = "Read card error, retry please \r\n";
                    ShowMessage = ShowMessage + "讀卡錯誤，請重試";
                }
                else if (ResultIdDoPoll == 100035)
                {
                    ShowMessage = "Error " + ResultIdDoPoll.ToString() + " \r\n ";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoPoll.ToString();
                }
                else if (ResultIdDoPoll == 100066)
                {
                    ShowMessage = "Error " + ResultIdDoPoll.ToString() + " \r\n ";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoPoll.ToString();
                }
                else
                {
                    ShowMessage = "Error " + ResultIdDoPoll.ToString() + " \r\n ";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoPoll.ToString();
                }

                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><Poll>\r\n";
                DataRecord = DataRecord + "<Log Message,Parameters><Byte SubCom=" + SubCom.ToString() +
                    ", Byte TimeOut=" + TimeOut.ToString() +
                    ", IntPtr PollData=" + PollData.ToString() +
                    ">\r\n";

                // Splits on the same threshold as the error handling: for example 100019 is logged
                // as a return code, while 150 is logged as the remaining value next to the card ID
                // taken from PollData.
                if (ResultIdDoPoll > 100000)
                {
                    //error
                    DataRecord = DataRecord + "<return code><" + ResultIdDoPoll.ToString() + ">";
                }
                else
                {
                    // If PollData holds "A,B,C", the card ID logged is "A"; a buffer with no comma
                    // logs the whole string as the ID.
                    DataRecord = DataRecord + "<card ID, card remaining value><" + 
                        Marshal.PtrToStringAnsi(PollData).Split(',')[0] +
                        "," + ResultIdDoPoll.ToString() + ">";

                    DataRecord = DataRecord + "<PollData><" + Marshal.PtrToStringAnsi(PollData) + ">";
                }
                if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(DataRecord);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                }

                return ResultIdDoPoll;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                ShowMessage = "Error";
                // This fallback is -100001, unlike the -1 that the other wrappers return.
                return -100001;
            }

        }

        /// <summary>
        /// Thin wrapper with no message or log record for the result: it widens PollEx's int result
        /// to long and returns it, or -1 after logging an exception.
        /// </summary>
        public long DoPollEx(byte SubCom, byte TimeOut, IntPtr PollData)
        {
            try
            {
                long ResultIdDoPollEx = OctopusFunction.PollEx(SubCom, TimeOut, PollData);
                return ResultIdDoPollEx;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                return -1;
            }

        }

        /// <summary>
        /// Deducts V from the presented card using the caller's AI bytes. AIStr is used only to
        /// write AI into the log. On a result of 100000 or less, which is logged as the new
        /// remaining value, it also fetches the card's last add-value date, type and device ID
        /// through GetExtraInfo; on an error code those three outputs are empty strings.
        /// </summary>
        public int DoDeduct(int V, byte[] AI, string AIStr, string OctopusCardNo, string ReceiptNumber, int ResultIdDoPoll,
             out string LastAddValueDate, out string LastAddValueType, out string LastAddValueDeviceID, out string ShowMessage)
        {
            try
            {
                // Returns either the new remaining value or an error code above 100000; the same
                // value is returned to the caller unchanged.
                int ResultIdDoDeduct = OctopusFunction.Deduct(V, AI);

                if (ResultIdDoDeduct == 100001)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器 \r\n";
                }
                else if (ResultIdDoDeduct == 100003)
                {
                    ShowMessage = "Error " + ResultIdDoDeduct.ToString() + " \r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoDeduct.ToString();
                }
                else if (ResultIdDoDeduct == 100005)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else if (ResultIdDoDeduct == 100016)
                {
                    ShowMessage = "Read card error, retry please \r\n";
                    ShowMessage = ShowMessage + "讀卡錯誤，請重試";
                }
                else if (ResultIdDoDeduct == 100017)
                {
                    ShowMessage = "Read card error, retry please \r\n";
                    ShowMessage = ShowMessage + "讀卡錯誤，請重試";
                }
                else if (ResultIdDoDeduct == 100019)
                {
                    ShowMessage = "Invalid card \r\n";
                    ShowMessage = ShowMessage + "此卡失效";
                }
                else if (ResultIdDoDeduct == 100020)
                {
                    ShowMessage = "Present card again \r\n";
                    ShowMessage = ShowMessage + "請再拍卡";
                }
                else if (ResultIdDoDeduct == 100022 || ResultIdDoDeduct == 100025)
                {
                    // Codes 100022 and 100025 produce one long message that joins the English
                    // warning, the Chinese warning and the retry request with the card number,
                    // without line breaks between them.
                    ShowMessage = "+++ DO NOT CANCEL THE TXN +++";
                    ShowMessage = ShowMessage + "Transaction Incomplete";
                    ShowMessage = ShowMessage + "Please request customer to present the same card again to complete the transaction";

                    ShowMessage = ShowMessage + "+++ 請勿取消交易 +++";
                    ShowMessage = ShowMessage + "交易未能完成";
                    ShowMessage = ShowMessage + "請通知顧客用同一張卡再次拍卡，以確保交易無誤";

                    ShowMessage = ShowMessage + "Retry please (Octopus no. " + OctopusCardNo +")";
                    ShowMessage = ShowMessage + "請重試(八達通號碼 " + OctopusCardNo + ")";
                }
                else if (ResultIdDoDeduct == 100023)
                {
                    ShowMessage = "Error " + ResultIdDoDeduct.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoDeduct.ToString();
                }
                else if (ResultIdDoDeduct == 100048)
                {
                    // 100048 is the only code here that tells the operator the card lacks value;
                    // 100020 asks for the card to be presented again.
                    ShowMessage = "Insufficient value on card. Transaction cancelled. Please add value first \r\n";
                    ShowMessage = ShowMessage + "卡內餘額不足，交易取消。請先行增值";
                }
                else
                {
                    ShowMessage = "Error " + ResultIdDoDeduct.ToString() + " \r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoDeduct.ToString();
                }

                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><Deduct>\r\n";
                // AIStr, not the AI array, is logged, so the log shows whatever text the caller
                // supplied for the bytes.
                DataRecord = DataRecord + "<Log Message,Parameters><int V=" + V.ToString() + 
                                                          ", byte[] AI=" + AIStr + 
                                                          ", string OctopusCardNo=" + OctopusCardNo +
                                                          ">\r\n";


                // Error and success are told apart by the same 100000 threshold as in DoPoll; both
                // branches write the record before anything else happens.
                if (ResultIdDoDeduct > 100000)
                {
                    DataRecord = DataRecord + "<return code,CardId, receipt number, deduct value><" 
                        + ResultIdDoDeduct.ToString()
                        + "," + OctopusCardNo 
                        + "," + ReceiptNumber 
                        + "," + V.ToString()
                        + ">";
                    if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                    {
                        Helper.Log.Instance.SaveLog(DataRecord);
                    }
                    else
                    {
                        Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                    }
                    LastAddValueDate = "";
                    LastAddValueType = "";
                    LastAddValueDeviceID = "";
                }
                else
                {
                    // For example a deduction of 30 that leaves 170 logs "card, receipt, 30, 170".
                    DataRecord = DataRecord + "<card ID, receipt number, deduct value, new remaining value><" 
                        + OctopusCardNo + ","
                        + ReceiptNumber + ","
                        + V.ToString() + ","
                        + ResultIdDoDeduct.ToString() + ">";
                    if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                    {
                        Helper.Log.Instance.SaveLog(DataRecord);
                    }
                    else
                    {
                        Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                    }

                    // Starts as IntPtr.Zero so the finally block can tell whether the allocation
                    // succeeded before freeing it.
                    IntPtr bufPtr = IntPtr.Zero;
                    try
                    {
                        // 1024 bytes of unmanaged memory passed to GetExtraInfo with command 0 and
                        // parameter 1; the same values are used in DoAddValue.
                        bufPtr = Marshal.AllocHGlobal(1024);
                        string ShowMessageDoGetExtraInfo = "";
                        int ResultIdDoGetExtraInfo = DoGetExtraInfo(0, 1, bufPtr, out ShowMessageDoGetExtraInfo);
                        // The buffer is read only when GetExtraInfo returned 0; after an error it
                        // was not written, so "" is parsed and the catch below blanks the outputs.
                        // The string is expected to be "date,type,deviceID,...", for example
                        // "a,b,c" gives date "a", type "b" and device ID "c".
                        string xString = ResultIdDoGetExtraInfo == 0 ? System.Runtime.InteropServices.Marshal.PtrToStringAnsi(bufPtr) : "";
                        LastAddValueDate = xString.Split(',')[0];
                        LastAddValueType = xString.Split(',')[1];
                        LastAddValueDeviceID = xString.Split(',')[2];
                    }
                    catch (Exception err)
                    {
                        Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                        ShowMessage = "";
                        LastAddValueDate = "";
                        LastAddValueType = "";
                        LastAddValueDeviceID = "";
                    }
                    finally
                    {
                        // Freed here on every path, including when the parse throws, so the buffer
                        // never outlives this block.
                        if (bufPtr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(bufPtr);
                        }
                    }
                }


                return ResultIdDoDeduct;
            }
            catch (Exception err)
            {
                // Reached only for exceptions outside the extra-info block, such as a missing DLL;
                // all four outputs are cleared and -1 is returned.
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                ShowMessage = "";
                LastAddValueDate = "";
                LastAddValueType = "";
                LastAddValueDeviceID = "";
                return -1;
            }

        }


        /// <summary>
        /// Mirrors DoDeduct for adding V to the card with the given AVType: maps the AddValue code
        /// to a message, logs it, and on a result of 100000 or less fetches the last add-value
        /// date, type and device ID through GetExtraInfo.
        /// </summary>
        public int DoAddValue(int V, byte AVType, byte[] AI, string OctopusCardNo, string ReceiptNumber,
            out string LastAddValueDate, out string LastAddValueType, out string LastAddValueDeviceID, out string ShowMessage)
        {
            try
            {
                // A result of 100000 or less is logged below as the card's new remaining value,
                // above 100000 as an error code.
                int ResultIdDoAddValue = OctopusFunction.AddValue(V, AVType, AI);

                if (ResultIdDoAddValue == 100001)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else if (ResultIdDoAddValue == 100003)
                {
                    ShowMessage = "Error " + ResultIdDoAddValue.ToString() + " \r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoAddValue.ToString();
                }
                else if (ResultIdDoAddValue == 100005)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else if (ResultIdDoAddValue == 100016)
                {
                    ShowMessage = "Please tap card again \r\n";
                    ShowMessage = ShowMessage + "請再次拍卡";
                }
                else if (ResultIdDoAddValue == 100017)
                {
                    ShowMessage = "Please tap card again \r\n";
                    ShowMessage = ShowMessage + "請再次拍卡";
                }
                else if (ResultIdDoAddValue == 100019)
                {
                    ShowMessage = "Invalid Octopus. Please use another Octopus \r\n";
                    ShowMessage = ShowMessage + "此卡失效。請使用另一張八達通卡";
                }
                else if (ResultIdDoAddValue == 100020)
                {
                    ShowMessage = "Please tap card again \r\n";
                    ShowMessage = ShowMessage + "請再次拍卡";
                }
                else if (ResultIdDoAddValue == 100022 || ResultIdDoAddValue == 100025)
                {
                    // Unlike DoDeduct, this version of the incomplete-transaction message inserts
                    // line breaks between its parts.
                    ShowMessage = "+++ DO NOT CANCEL THE TXN +++ \r\n \r\n \r\n";
                    ShowMessage = ShowMessage + "Transaction Incomplete \r\n \r\n \r\n";
                    ShowMessage = ShowMessage + "Please request customer to present the same card again to complete the transaction \r\n";

                    ShowMessage = ShowMessage + "+++ 請勿取消交易 +++ \r\n \r\n \r\n";
                    ShowMessage = ShowMessage + "交易未能完成 \r\n \r\n \r\n";
                    ShowMessage = ShowMessage + "請通知顧客用同一張卡再次拍卡，以確保交易無誤";

                    ShowMessage = ShowMessage + "Retry please (Octopus no. " + OctopusCardNo + ")  \r\n \r\n";
                    ShowMessage = ShowMessage + "請重試(八達通號碼 " + OctopusCardNo + ")";
                }
                else if (ResultIdDoAddValue == 100023)
                {
                    ShowMessage = "Error " + ResultIdDoAddValue.ToString() + " \r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoAddValue.ToString();
                }
                else if (ResultIdDoAddValue == 100049)
                {
                    // 100049 is the only code that reports the card's stored-value limit; 100016,
                    // 100017 and 100020 all ask for the card to be tapped again.
                    ShowMessage = "Stored value on card exceeds limit. Please use another Octopus \r\n";
                    ShowMessage = ShowMessage + "卡上儲值額超出上限，請使用另一張八達通卡";
                }
                else if (ResultIdDoAddValue == 100050)
                {
                    ShowMessage = "Error " + ResultIdDoAddValue.ToString() + " \r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoAddValue.ToString();
                }
                else
                {
                    ShowMessage = "Error " + ResultIdDoAddValue.ToString() + " \r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoAddValue.ToString();
                }

                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><AddValue>\r\n";
                // The AI array is concatenated directly into the record, so what appears is the
                // array's ToString text and not its bytes.
                DataRecord = DataRecord + "<Log Message,Parameters><int V=" + V.ToString() + 
                    ", Byte AVType=" + AVType.ToString() + 
                    ", byte[] AI=" + AI +
                    ", string OctopusCardNo=" + OctopusCardNo +
                    ">\r\n";



                // Error and success are split on the same 100000 threshold as DoDeduct, and the
                // three last-add-value outputs are cleared on the error side.
                if (ResultIdDoAddValue > 100000)
                {
                    DataRecord = DataRecord + "<return code,card ID, receipt number, add value><" 
                        + ResultIdDoAddValue.ToString()
                        + "," + OctopusCardNo
                        + "," + ReceiptNumber
                        + "," + V.ToString() 
                        + ">";

                    if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                    {
                        Helper.Log.Instance.SaveLog(DataRecord);
                    }
                    else
                    {
                        Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                    }
                    LastAddValueDate = "";
                    LastAddValueType = "";
                    LastAddValueDeviceID = "";
                }
                else
                {
                    // For example adding 100 to a card that ends at 250 logs "card, receipt, 100,
                    // 250".
                    DataRecord = DataRecord + "<card ID, receipt number, add value, new remaining value><" +
                        OctopusCardNo + ","
                        + ReceiptNumber + ","
                        + V.ToString() + "," 
                        + ResultIdDoAddValue.ToString() + ">";
                    if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                    {
                        Helper.Log.Instance.SaveLog(DataRecord);
                    }
                    else
                    {
                        Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                    }

                    // As in DoDeduct, the buffer is read only when GetExtraInfo returned 0, and a
                    // parse failure of the extra-info string only blanks the three outputs: the
                    // value AddValue returned is still passed back. The buffer is freed by the
                    // finally block.
                    IntPtr bufPtr = Marshal.AllocHGlobal(1024);
                    try
                    {
                        string ShowMessageDoGetExtraInfo = "";
                        int ResultIdDoGetExtraInfo = DoGetExtraInfo(0, 1, bufPtr, out ShowMessageDoGetExtraInfo);
                        string xString = ResultIdDoGetExtraInfo == 0 ? System.Runtime.InteropServices.Marshal.PtrToStringAnsi(bufPtr) : "";
                        LastAddValueDate = xString.Split(',')[0];
                        LastAddValueType = xString.Split(',')[1];
                        LastAddValueDeviceID = xString.Split(',')[2];
                    }
                    catch (Exception err)
                    {
                        Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                        ShowMessage = "";
                        LastAddValueDate = "";
                        LastAddValueType = "";
                        LastAddValueDeviceID = "";
                    }
                    finally
                    {
                        // The allocation happens before the try, so bufPtr is always a valid
                        // pointer here and is freed without a zero check.
                        Marshal.FreeHGlobal(bufPtr);
                    }
                }


                // The AddValue result is returned even when reading the extra information failed.
                return ResultIdDoAddValue;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                ShowMessage = "";
                LastAddValueDate = "";
                LastAddValueType = "";
                LastAddValueDeviceID = "";
                return -1;
            }

        }

        /// <summary>
        /// Thin wrapper: passes the file name to FirmUpg and returns its code widened to long; it
        /// writes no log record and no message, only logging exceptions, after which it returns -1.
        /// </summary>
        public long DoFirmUpg(string filename)
        {
            try
            {
                long ResultIdDoFirmUpg = OctopusFunction.FirmUpg(filename);
                return ResultIdDoFirmUpg;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                return -1;
            }

        }


        /// <summary>
        /// Same pattern as DoFirmUpg: DeferDeduct's code is returned as is, and only an exception
        /// is logged.
        /// </summary>
        public long DoDeferDeduct(byte State, int i, string AI)
        {
            try
            {
                long ResultIdDoDeferDeduct = OctopusFunction.DeferDeduct(State, i, AI);
                return ResultIdDoDeferDeduct;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                return -1;
            }

        }
        /// <summary>
        /// Same pattern: SendBlack receives the file name and its code is returned without a
        /// message or record.
        /// </summary>
        public long DoSendBlack(string filename)
        {
            try
            {
                long ResultIdDoSendBlack = OctopusFunction.SendBlack(filename);
                return ResultIdDoSendBlack;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                return -1;
            }
        }

        /// <summary>
        /// Returns Reset's code, or -1 after logging an exception.
        /// </summary>
        public long DoReset()
        {
            try
            {
                long ResultIdDoReset = OctopusFunction.Reset();
                return ResultIdDoReset;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                return -1;
            }
        }


        /// <summary>
        /// Returns PortClose's code, or -1 after logging an exception; nothing here tracks whether
        /// the port was open.
        /// </summary>
        public long DoPortClose()
        {
            try
            {
                long ResultIdDoPortClose = OctopusFunction.PortClose();
                return ResultIdDoPortClose;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                return -1;
            }
        }

        /// <summary>
        /// Passes the old and new values to PIN unchanged and returns its code, or -1 after an
        /// exception.
        /// </summary>
        public long DoPIN(int oldpin, int newpin)
        {
            try
            {
                long ResultIdDoPIN = OctopusFunction.PIN(oldpin, newpin);
                return ResultIdDoPIN;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                return -1;
            }
        }


        /// <summary>
        /// Passes id to WriteID and returns its code, or -1 after an exception.
        /// </summary>
        public long DoWriteID(int id)
        {
            try
            {
                long ResultIdDoWriteID = OctopusFunction.WriteID(id);
                return ResultIdDoWriteID;
            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                return -1;
            }
        }

        /// <summary>
        /// Calls XFile, maps its code to a message, and on 0 reads the file name back from
        /// XFileName and runs HouseKeeping. When Settings.EnableDEBUG is on, it also writes entry
        /// and result lines to the general log.
        /// </summary>
        public int DoXFile(IntPtr XFileName, out string ShowMessage)
        {
            try
            {
                // These debug lines always go to SaveLog, independent of the user's log flag.
                if (Settings.EnableDEBUG == true)
                {
                    string DEBUG_log1 = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";

                    DEBUG_log1 = DEBUG_log1 + "<Log Message,Parameters><【進入DoXFile】>\r\n";

                    Helper.Log.Instance.SaveLog(DEBUG_log1);
                }

                // XFileName is passed straight through; the library writes the name into it, and
                // the method reads it only after a 0 result.
                int ResultIdDoXFile = OctopusFunction.XFile(XFileName);


                if (Settings.EnableDEBUG == true)
                {
                    string DEBUG_log2 = "<Log Message,ResultIdDoXFile><【XFile返回值：ResultIdDoXFile=" + ResultIdDoXFile.ToString() + "】>\r\n";

                    Helper.Log.Instance.SaveLog(DEBUG_log2);
                }

                // Only 100001 gets its own text; 90001 to 90008 and every other code end with the
                // generic "Error n" text because the second assignment in each branch replaces the
                // first.
                if (ResultIdDoXFile == 100001)
                {
                    ShowMessage = "MOP connection failure.未能接駁八達通收費器。";
                }
                else if (ResultIdDoXFile == 90001)
                {
                    ShowMessage = "Error in obtaining AR from R/W during XFile.";
                    ShowMessage = "Error " + ResultIdDoXFile.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoXFile.ToString();
                }
                else if (ResultIdDoXFile == 90002)
                {
                    ShowMessage = "Error in Writing AR to File during XFile.";
                    ShowMessage = "Error " + ResultIdDoXFile.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoXFile.ToString();
                }
                else if (ResultIdDoXFile == 90003)
                {
                    ShowMessage = "Failure to Write the RWLI Version value to File during XFile.";
                    ShowMessage = "Error " + ResultIdDoXFile.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoXFile.ToString();
                }
                else if (ResultIdDoXFile == 90004)
                {
                    ShowMessage = "Failure to Sign the File during XFile.";
                    ShowMessage = "Error " + ResultIdDoXFile.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoXFile.ToString();
                }
                else if (ResultIdDoXFile == 90005)
                {
                    ShowMessage = "Failure to Write the End of File Marker to File during XFile.";
                    ShowMessage = "Error " + ResultIdDoXFile.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoXFile.ToString();
                }
                else if (ResultIdDoXFile == 90006)
                {
                    ShowMessage = "Failure to Update/Write File Header to File during XFile.";
                    ShowMessage = "Error " + ResultIdDoXFile.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoXFile.ToString();
                }
                else if (ResultIdDoXFile == 90007)
                {
                    ShowMessage = "Failure to Update/Write UD Blk Header to File during XFile.";
                    ShowMessage = "Error " + ResultIdDoXFile.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoXFile.ToString();
                }
                else if (ResultIdDoXFile == 90008)
                {
                    ShowMessage = "Failure to Purge UD in device during XFile.";
                    ShowMessage = "Error " + ResultIdDoXFile.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoXFile.ToString();
                }
                else
                {
                    ShowMessage = "System error.";
                    ShowMessage = "Error " + ResultIdDoXFile.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoXFile.ToString();
                }

                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><XFile>\r\n";
                DataRecord = DataRecord + "<Log Message,Parameters><IntPtr XFileName>\r\n";


                // On success, the record gets the file name and HouseKeeping runs; HouseKeeping
                // writes its own record before this one is saved.
                if (ResultIdDoXFile == 0)
                {
                    // Read as a null-terminated ANSI string, so the library must have written a
                    // terminated name into the buffer.
                    string DataRecordXFileName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(XFileName);
                    DataRecord = DataRecord + "<return code,filename><" + ResultIdDoXFile.ToString() + "," + DataRecordXFileName +">";
                    string ShowMessageHouseKeeping = "";
                    // The HouseKeeping result and message are not used further; the XFile code is
                    // what the caller gets.
                    DoHouseKeeping(out ShowMessageHouseKeeping);
                }
                else
                {
                    DataRecord = DataRecord + "<return code><" + ResultIdDoXFile.ToString() + ">";
                }

                // The XFile record is written after any HouseKeeping record, so in the log the two
                // appear in reverse order of the calls.
                if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(DataRecord);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                }

                return ResultIdDoXFile;
            }
            catch (Exception err)
            {
                // Debug lines already written stay in the log; the caller gets -1 and an empty
                // message.
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                ShowMessage = "";
                return -1;
            }
        }

        /// <summary>
        /// Runs HouseKeeping, logs its code, and returns it; 0 gives the message "Successful." and
        /// every other code, including 100099, gives the generic error text because the first
        /// assignment in the 100099 branch is replaced.
        /// </summary>
        public int DoHouseKeeping(out string ShowMessage)
        {
            try
            {
                int ResultIdDoHouseKeeping = OctopusFunction.HouseKeeping();

                if (ResultIdDoHouseKeeping == 0)
                {
                    ShowMessage = "Successful.成功。";
                }
                else if (ResultIdDoHouseKeeping == 100099)
                {
                    ShowMessage = "If firmware upgrade has performed.";
                    ShowMessage = "Error " + ResultIdDoHouseKeeping.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoHouseKeeping.ToString();
                }
                else
                {
                    ShowMessage = "Error " + ResultIdDoHouseKeeping.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoHouseKeeping.ToString();
                }
                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><HouseKeeping>\r\n";
                DataRecord = DataRecord + "<Log Message,Parameters><>\r\n";
                DataRecord = DataRecord + "<return code><" + ResultIdDoHouseKeeping.ToString() + ">";
                if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(DataRecord);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                }

                return ResultIdDoHouseKeeping;

            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                ShowMessage = "";
                return -1;
            }
        }

        /// <summary>
        /// Calls GetExtraInfo with the caller's command, parameter and buffer. The buffer belongs
        /// to the caller: it must stay allocated during the call and is read here only for the log
        /// when the result is 0.
        /// </summary>
        public int DoGetExtraInfo(int uiCom, int uiParam, IntPtr ucResult, out string ShowMessage)
        {
            try
            {
                // After a non-zero result the buffer is left unread, which is why DoDeduct and
                // DoAddValue check for 0 before parsing it.
                int ResultIdDoGetExtraInfo = OctopusFunction.GetExtraInfo(uiCom, uiParam, ucResult);
                if (ResultIdDoGetExtraInfo == 0)
                {
                    ShowMessage = "";
                }
                else if (ResultIdDoGetExtraInfo == 100001)
                {
                    ShowMessage = "MOP connection failure \r\n";
                    ShowMessage = ShowMessage + "未能接駁八達通收費器";
                }
                else
                {
                    ShowMessage = "Error " + ResultIdDoGetExtraInfo.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoGetExtraInfo.ToString();
                }

                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><GetExtraInfo>\r\n";
                // On success the buffer's text is logged in place of the pointer; on failure the
                // ucResult field is left empty in the record.
                if (ResultIdDoGetExtraInfo == 0)
                {
                    string ucResultString = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ucResult);

                    DataRecord = DataRecord + "<Log Message,Parameters><int uiCom=" + uiCom.ToString() +
                                                                  ", int uiParam=" + uiParam.ToString() +
                                                                  ", IntPtr ucResult=" + ucResultString +
                                                                  ">\r\n";
                }
                else
                {
                    DataRecord = DataRecord + "<Log Message,Parameters><int uiCom=" + uiCom.ToString() +
                                                              ", int uiParam=" + uiParam.ToString() +
                                                              ", IntPtr ucResult=" +
                                                              ">\r\n";
                }
                DataRecord = DataRecord + "<return code><" + ResultIdDoGetExtraInfo.ToString() + ">";
                if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(DataRecord);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                }

                return ResultIdDoGetExtraInfo;

            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                ShowMessage = "";
                return -1;
            }
        }

        /// <summary>
        /// Returns a message instead of a code: empty when GetSysInfo succeeds and BlkUpToDate is
        /// non-zero, the outdated-blacklist warning when it is 0, the connection text for 100001,
        /// and the generic error text otherwise. Callers cannot tell success from an exception,
        /// since both give "".
        /// </summary>
        public string DoGetSysInfo()
        {
            try
            {
                AC_SysInfo ucResult;
                // A fresh struct with zeroed ints is passed by reference, and the library writes
                // the system information into it.
                ucResult = new AC_SysInfo();
                int ResultIdDoGetSysInfo = OctopusFunction.GetSysInfo(ref ucResult);
                int ResultIdDoGetSysInfo_DataTemp = 0;

                string ShowMessage = "";

                if (ResultIdDoGetSysInfo == 0)
                {
                    ResultIdDoGetSysInfo_DataTemp = ucResult.BlkUpToDate;
                    // BlkUpToDate is read only after a 0 result; on any error the struct is not
                    // checked.
                    if (ResultIdDoGetSysInfo_DataTemp == 0)
                    {
                        ShowMessage = "Blacklist outdated. Please contact technical support.黑名單過期，請聯絡技術支援。";
                    }
                    else
                    {
                        ShowMessage = "";
                    }
                }
                else if (ResultIdDoGetSysInfo == 100001)
                {
                    ShowMessage = "MOP connection failure.未能接駁八達通收費器。";
                }
                else
                {
                    ShowMessage = "System error.";
                    ShowMessage = "Error " + ResultIdDoGetSysInfo.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + ResultIdDoGetSysInfo.ToString();
                }



                string DataRecord = "<Date & Time><" + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                DataRecord = DataRecord + "<Function call><GetSysInfo>\r\n";
                DataRecord = DataRecord + "<Log Message,Parameters><IntPtr ResultMessage>\r\n";
                // The two int fields are logged only on success; the 256 reserved bytes are never
                // logged.
                if (ResultIdDoGetSysInfo == 0)
                {
                    DataRecord = DataRecord + "<return code,ResultMessage><" + ResultIdDoGetSysInfo.ToString() +
                        ",ActionListVer:" + ucResult.ActionListVer.ToString() +
                        ",BlkUpToDate:" + ucResult.BlkUpToDate.ToString() + ">";
                }
                else
                {
                    DataRecord = DataRecord + "<return code><" + ResultIdDoGetSysInfo.ToString() + ">";
                }
                if (Model.StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(DataRecord);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(DataRecord, DateTime.Now);
                }

                // The return code itself is not returned; it is only in the log record.
                return ShowMessage;

            }
            catch (Exception err)
            {
                Helper.Log.Instance.OctopusSaveLog(err.ToString(), DateTime.Now);
                
                // The exception is logged but the caller gets the same empty string as for a
                // successful, up-to-date result.
                return "";
            }
        }
    }
}
