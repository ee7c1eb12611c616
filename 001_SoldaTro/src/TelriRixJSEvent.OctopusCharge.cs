/*
 * Drives the Octopus card reader for facility rental charging by a staff user. A balance enquiry
 * reads the card and its recent transactions, and a charge checks the invoices with the server
 * before the amount is set on the reader. Each entry point first reads the reader's device data
 * with DoTimeVer. If that fails, it reopens the port with DoInitComm, retries once, and uploads
 * the device data to UploadOctopusDevInfo. Server calls share one shape: an OctopusParam holding
 * common client fields, serialized under JsonData into the class-level parameters dictionary and
 * posted through HttpWebRequestHelper. Outcomes are not returned but stored in
 * StaffInfo.CurrentUser.WBJSFunctionName and objArray. The class-level Message is overwritten by
 * every reader call, and charging runs through OctopusCharge, TaskCharge, StartCharge and then
 * ChargeEnd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Management;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Data.OleDb;
using Model;
using EFTECRCOMDLL;
using Helper;
using Spire.Pdf;
using Spire.Pdf.Texts;
using Spire.Pdf.Graphics;
using System.Net.Sockets;

namespace SoldaTro
{
    public partial class TelriRixJSEvent
    {
        #region 設施租用八達通收費

        /// <summary>
        /// 查詢餘額
        /// </summary>
        public async Task TaskEnquiry()
        {
            // Only when Settings.IsDoTxnAmt is set, the reader gets DoTxnAmt with -30000 for both
            // values before the device check. EnquiryShow makes the matching calls after a card
            // has been read.
            if (Settings.IsDoTxnAmt)
            {
                octopusFunction.DoTxnAmt(-30000, -30000, 0, 0, out Message);
            }

            // This object starts with only the common client fields, with DeviceInfo built as
            // "TelriRix Admin|ip|version". The log lines take their location from it, the upload
            // adds to it after a reconnect, and the alert mail reuses it if the reader stays
            // unreachable.
            OctopusParam octopusParam = new OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretEnCode; ;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
            octopusParam.Location = PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;

            TimeVerPollData timeVerPollData = new TimeVerPollData();
            // DoTimeVer fills timeVerPollData with the reader's device data and returns 0 on
            // success. Any other value leads to exactly one reconnect attempt below.
            int DoTimeVerResult = octopusFunction.DoTimeVer(ref timeVerPollData, out Message);
            if (DoTimeVerResult != 0)
            {
                Log.Instance.SaveLogAtByFtp(LogType.OctopusFizzError, string.Format("[{0}][{1}][{2}] 八達通斷線重連 MOP connection failure.未能接駁八達通收費器。", StaffInfo.CurrentUser.AppEstateName, octopusParam.Location, StaffInfo.CurrentUser.OctopusChargesReaderPort));
                // The stored reader port is cast to a byte, so it has to fit in 0 to 255 before
                // DoInitComm reopens it with 115200 as the second argument.
                byte cPort = (byte)StaffInfo.CurrentUser.OctopusChargesReaderPort;
                int ResultDoInitComm = octopusFunction.DoInitComm(cPort, 115200, out Message);
                if (ResultDoInitComm != 0)
                {
                    Log.Instance.SaveLogAtByFtp(LogType.OctopusFizzError, string.Format("[{0}][{1}][{2}] 八達通斷線重連 失敗！！！Message={3}", StaffInfo.CurrentUser.AppEstateName, octopusParam.Location, StaffInfo.CurrentUser.OctopusChargesReaderPort, Message));
                }
                else
                {
                    // The device data are read again into a fresh struct, and DoTimeVerResult is
                    // overwritten, so the check further down sees this retry and not the first
                    // failure. The success line is logged once DoInitComm returns 0, whatever this
                    // retry returns.
                    timeVerPollData = new TimeVerPollData();
                    DoTimeVerResult = octopusFunction.DoTimeVer(ref timeVerPollData, out Message);
                    Log.Instance.SaveLogAtByFtp(LogType.OctopusFizzError, string.Format("[{0}][{1}][{2}] 八達通斷線重連 成功！！！Message={3}", StaffInfo.CurrentUser.AppEstateName, octopusParam.Location, StaffInfo.CurrentUser.OctopusChargesReaderPort, Message));

                    // For the upload, the staff user's id and token join the common fields,
                    // followed by each device field from the retried read. DevID is passed through
                    // StrToHex first.
                    octopusParam.MasterSecret = Settings.MasterSecretEnCode; ;
                    octopusParam.UserId = StaffInfo.CurrentUser.UserId;
                    octopusParam.UserToken = StaffInfo.CurrentUser.UserToken;
                    octopusParam.Version = "1.0.0";
                    octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                    octopusParam.Location = PublishFunction.GetMacAddr_Local();
                    octopusParam.Language = 1;
                    octopusParam.ClientType = 5;

                    octopusParam.DevID = PublishFunction.StrToHex(timeVerPollData.DevID.ToString());
                    octopusParam.OperID = timeVerPollData.OperID;
                    octopusParam.DevTime = timeVerPollData.DevTime;
                    octopusParam.CompID = timeVerPollData.CompID;
                    octopusParam.KeyVer = timeVerPollData.KeyVer;
                    octopusParam.EODVer = timeVerPollData.EODVer;
                    octopusParam.BLVer = timeVerPollData.BLVer;
                    octopusParam.FIRMVer = timeVerPollData.FIRMVer;
                    octopusParam.CCHSVer = timeVerPollData.CCHSVer;
                    octopusParam.LocID = timeVerPollData.LocID;
                    octopusParam.IntBLVer = timeVerPollData.IntBLVer;
                    octopusParam.FuncBLVer = timeVerPollData.IntBLVer;

                    parameters = new Dictionary<object, object>();
                    parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));

                    // The reply from UploadOctopusDevInfo is only written to the log, so a failed
                    // upload does not stop the enquiry.
                    var ReturnData = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "UploadOctopusDevInfo", 60000);

                    Log.Instance.SaveLogAtByFtp(LogType.OctopusFizzError, string.Format("[{0}][{1}][{2}] 八達通斷線重連 成功！！！調用接口 UploadOctopusDevInfo.ReturnData={3}", StaffInfo.CurrentUser.AppEstateName, octopusParam.Location, StaffInfo.CurrentUser.OctopusChargesReaderPort, ReturnData));

                    string MessageTemp = octopusFunction.DoGetSysInfo();
                    if (!string.IsNullOrEmpty(MessageTemp))
                    {
                    }
                }
            }

            // Reached when the first read failed and either the port could not be reopened or the
            // retry also failed. The failure becomes the ShowFailResult outcome, with the reader
            // code as its second value, and an alert mail goes to the server.
            if (DoTimeVerResult != 0)
            {
                object[] objArray = new object[2];
                objArray[0] = "MOP connection failure.未能接駁八達通收費器。";
                objArray[1] = DoTimeVerResult.ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = objArray;

                string Title = "【通知】" + StaffInfo.CurrentUser.AppEstateName + "未能接駁八達通收費器：" + DateTime.Now.ToString();
                string Content = StaffInfo.CurrentUser.AppEstateName + "Vending Kit connection failure. 未能接駁八達通收費器。<br/>";
                Content = Content + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                Content = Content + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                Content = Content + "Error Code：" + DoTimeVerResult.ToString() + "<br/>";
                string SecondContent = "時間：" + DateTime.Now.ToString() + "<br/>";

                // The mail request reuses OctopusParam: EmaiList, Title, CallHi and Content make
                // up the message, and Content is HTML whose lines are joined with br tags.
                octopusParam.EmaiList = "N/A";
                octopusParam.Title = Title;
                octopusParam.CallHi = "系統管理員：";
                octopusParam.Content = Content + "<br>";
                octopusParam.Content += SecondContent;

                string Result = "";
                string InterfaceName = "SendMail";
                // These two merchant ids send the mail through SendMailVJ; every other merchant
                // uses SendMail.
                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                {
                    InterfaceName = "SendMailVJ";
                }
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                Result = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
            }
            // EnquiryShow runs whether or not the reader answered, so a failed device check is
            // followed by a poll attempt as well.
            await EnquiryShow(timeVerPollData, Message);
        }

        /// <summary>
        /// 查詢餘額彈窗時異步查詢餘額
        /// </summary>
        public async Task EnquiryShow(TimeVerPollData timeVerPollData, string Message)
        {
            // DoPoll, called with 2 and 30, writes the card text into the unmanaged PollData
            // buffer, which is read back as an ANSI string. Its out value replaces the Message
            // parameter. The return value is used as data: below 100000 it is taken as the balance
            // in tenths, otherwise as a failure code.
            int ResultIdDoPoll = -1000;
            ResultIdDoPoll = octopusFunction.DoPoll(2, 30, PollData, out Message);
            string ResultPollData = Marshal.PtrToStringAnsi(PollData);

            OctopusParam octopusParam = new OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretEnCode; ;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
            octopusParam.Location = PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;

            // Example: DoPoll returning 1234 gives Balance 123.4, which is shown as "123.4".
            if (ResultIdDoPoll < 100000)
            {
                // The reader's own id is the StrToHex output without its first two characters.
                // Each log entry's machine id is compared against it.
                string CurrentMachineID = PublishFunction.StrToHex(timeVerPollData.DevID.ToString()).Substring(2);
                decimal Balance = Convert.ToDecimal(ResultIdDoPoll) / 10;
                // PollData is comma-separated. Field 0 is the card id, and the part of field 1
                // before the first '-' is the card type. Field 2 is skipped, and from field 3 on
                // each transaction takes five fields. A string with fewer than two fields throws
                // here, and the exception reaches the caller through the returned Task.
                string CardId = ResultPollData.Split(',')[0];
                string OctopusType = ResultPollData.Split(',')[1].Split('-')[0];
                string[] CardLogArray = ResultPollData.Split(',').Skip(3).ToArray();
                List<CardLog> CardLogList = new List<CardLog>();
                int StartList = 0;
                // Count is the number of whole five-field groups, so an incomplete trailing group
                // is ignored; for example, 17 fields after the skip give Count 3. The size check
                // stops adding once the list holds 11 entries, so at most 11 transactions are
                // kept.
                for (int i = 0, Count = CardLogArray.Count() / 5; i < Count; i++)
                {
                    if (CardLogList != null)
                    {
                        if (CardLogList.Count() < 11)
                        {
                            if (i == 0)
                            {
                                StartList = 0;
                            }
                            else
                            {
                                // StartList moves by five on each pass, so it always equals i * 5:
                                // 0, 5, 10 for the first three groups. The offsets from it are +0
                                // SPType, +1 amount in tenths, +2 timestamp, +3 machine id and +4
                                // service info.
                                StartList = StartList + 5;
                            }
                            CardLog CardLogModel = new CardLog();
                            CardLogModel.MachineID = PublishFunction.StrToHex(CardLogArray[StartList + 3]);
                            // An entry made on this same reader gets " #" after its one-based
                            // number, such as "2 #". Entries from other machines keep the plain
                            // number.
                            if (CurrentMachineID == CardLogModel.MachineID)
                            {
                                CardLogModel.No = (i + 1).ToString() + " #";
                            }
                            else
                            {
                                CardLogModel.No = (i + 1).ToString();
                            }
                            CardLogModel.SPType = CardLogArray[StartList];
                            // Amounts are in tenths: "-25" becomes -2.5, shown as "-2.5", and "50"
                            // becomes "+5.0". Zero is shown as "0.0" with no sign, because the
                            // plus is added only above zero.
                            decimal TransactionAmt = Convert.ToDecimal(CardLogArray[StartList + 1]) / 10;
                            CardLogModel.TransactionAmt = TransactionAmt > 0 ? "+" + TransactionAmt.ToString("0.0") : TransactionAmt.ToString("0.0");
                            // The timestamp must parse as an Int32 or Convert throws. It is turned
                            // back into a string for StampToDateTime and then formatted as
                            // yyyy/MM/dd HH:mm:ss for display.
                            CardLogModel.TransactionTime = PublishFunction.StampToDateTime(Convert.ToInt32(CardLogArray[StartList + 2]).ToString());
                            CardLogModel.TransactionTimeStr = CardLogModel.TransactionTime.ToString("yyyy/MM/dd HH:mm:ss");
                            CardLogModel.ServiceInfo = CardLogArray[StartList + 4];
                            CardLogList.Add(CardLogModel);
                        }
                    }
                }

                // The EnquiryShowSuccessResult outcome carries four values in this order: card id,
                // balance with one decimal, the log list as JSON, and card type.
                object[] objArray = new object[4];
                objArray[0] = CardId;
                objArray[1] = Balance.ToString("0.0");
                objArray[2] = JsonConvert.SerializeObject(CardLogList);
                objArray[3] = OctopusType;
                StaffInfo.CurrentUser.WBJSFunctionName = "EnquiryShowSuccessResult";
                StaffInfo.CurrentUser.objArray = objArray;

                // With IsDoTxnAmt set, DoTxnAmt gets -30000 and the raw poll value, and a second
                // call with 0 and -30000 follows only if the first returns 0. With the flag off,
                // ResultDoTxnAmt stays 0 and the reader gets no call.
                int ResultDoTxnAmt = 0;
                if (Settings.IsDoTxnAmt)
                {
                    ResultDoTxnAmt = octopusFunction.DoTxnAmt(-30000, ResultIdDoPoll, 0, 0, out Message);
                }
                if (ResultDoTxnAmt == 0)
                {
                    if (Settings.IsDoTxnAmt)
                    {
                        octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
                    }
                }
            }
            else
            {
                // On a poll failure, the reader's Message goes to UploadErrorMessageByOctopus
                // together with the function name, the code and the call arguments as text. The
                // server reply is not checked, and the same Message and code become the
                // ShowFailResult outcome.
                string ShowMessage = Message;

                octopusParam.ErrorFunction = "DoPoll";
                octopusParam.ErrorCode = ResultIdDoPoll.ToString();
                octopusParam.Parameters = "Byte SubCom=2, Byte TimeOut=30, IntPtr PollData";
                octopusParam.Message = ShowMessage;
                string InterfaceName = "UploadErrorMessageByOctopus";
                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                {
                    InterfaceName = "UploadErrorMessageByOctopus";
                }
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);

                object[] objArray = new object[2];
                objArray[0] = ShowMessage;
                objArray[1] = ResultIdDoPoll.ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = objArray;
            }
        }

        /// <summary>
        /// 出租並充值
        /// </summary>
        /// <param name="ChargeCode"></param>
        public void OctopusCharge(string ChargeCode)
        {
            // ChargeCode is '#'-separated: invoice id list, amount, user id, token, then an
            // optional charge type. For "12,13#50.5#8#abc#CarPark" this gives invoices "12,13",
            // amount 50.5, user 8, token "abc" and type "CarPark". Fewer than four fields, or an
            // amount or user id that does not parse, throws here before any charge starts.
            string InvoiceIdList = ChargeCode.Split('#')[0];
            decimal ChargeAmount = Convert.ToDecimal(ChargeCode.Split('#')[1]);
            long UserId = Convert.ToInt64(ChargeCode.Split('#')[2]);
            string UserToken = ChargeCode.Split('#')[3];
            string ChargeType = "";
            // The fifth field is used only when there are more than four fields and "#CarPark"
            // appears anywhere in ChargeCode; otherwise ChargeType stays empty.
            if (ChargeCode.Split('#').Length > 4)
            {
                if (ChargeCode.Contains("#CarPark"))
                {
                    try
                    {
                        ChargeType = ChargeCode.Split('#')[4];
                    }
                    catch
                    {
                        ChargeType = "";
                    }
                }
            }
            // TaskCharge is started without await, so this method returns before the charge ends,
            // and the outcome is found only in StaffInfo.CurrentUser.
            TaskCharge(InvoiceIdList, ChargeAmount, UserId, UserToken, ChargeType);
        }

        public async Task TaskCharge(string InvoiceIdList, decimal ChargeAmount, long UserId, string UserToken,string ChargeType)
        {
            try
            {
                // TempIsDoTxnAmt is set to true here, so the reader amount calls below do not
                // depend on Settings.IsDoTxnAmt as they do in the enquiry. CanPay is likewise
                // always true, and the coupon code and price are passed on as empty and 0. The
                // receipt number is cleared at the start of each attempt.
                bool TempIsDoTxnAmt = true;
                StaffInfo.CurrentUser.txtOctopusReceiptNo = "";
                bool CanPay = true;

                string CouponCode = "";
                decimal CouponPrice = 0;

                string strSeconds = "";
                // When CheckTime returns true, nothing is charged, and the wait message includes
                // the strSeconds text that CheckTime fills in.
                if (CheckTime(ref strSeconds))
                {
                    object[] objArray = new object[2];
                    objArray[0] = "非常抱歉，當前處於上數中，請閣下耐心等待" + strSeconds + "（為保證上數文件中的記錄不丟失，在到達上數時間前後90秒內將暫時無法繳費）";
                    objArray[1] = "0";
                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                    StaffInfo.CurrentUser.objArray = objArray;
                }
                else
                {
                    if (CanPay)
                    {
                        // An empty invoice list or a negative amount ends with the choose-an-item
                        // message; an amount of exactly 0 goes through.
                        if (!string.IsNullOrEmpty(InvoiceIdList) && ChargeAmount >= 0)
                        {
                            // Only the first id in the comma list is stored as txtInvoiceId, for
                            // example "12" for "12,13".
                            StaffInfo.CurrentUser.txtInvoiceId = InvoiceIdList.Split(',')[0];
                            TimeVerPollData timeVerPollData = new TimeVerPollData();
                            // The device check and single reconnect follow the enquiry's steps,
                            // with octopusParamV2 used for the logs and the upload. A reader that
                            // is still unreachable does not stop the flow here, because
                            // StartCharge checks it again.
                            int DoTimeVerResult = octopusFunction.DoTimeVer(ref timeVerPollData, out Message);
                            if (DoTimeVerResult != 0)
                            {
                                OctopusParam octopusParamV2 = new OctopusParam();
                                octopusParamV2.Location = PublishFunction.GetMacAddr_Local();

                                if (DoTimeVerResult != 0)
                                {
                                    Log.Instance.SaveLogAtByFtp(LogType.OctopusFizzError, string.Format("[{0}][{1}][{2}] 八達通斷線重連 MOP connection failure.未能接駁八達通收費器。", StaffInfo.CurrentUser.AppEstateName, octopusParamV2.Location, StaffInfo.CurrentUser.OctopusChargesReaderPort));
                                    byte cPort = (byte)StaffInfo.CurrentUser.OctopusChargesReaderPort;
                                    int ResultDoInitComm = octopusFunction.DoInitComm(cPort, 115200, out Message);
                                    if (ResultDoInitComm != 0)
                                    {
                                        Log.Instance.SaveLogAtByFtp(LogType.OctopusFizzError, string.Format("[{0}][{1}][{2}] 八達通斷線重連 失敗！！！Message={3}", StaffInfo.CurrentUser.AppEstateName, octopusParamV2.Location, StaffInfo.CurrentUser.OctopusChargesReaderPort, Message));
                                    }
                                    else
                                    {
                                        timeVerPollData = new TimeVerPollData();
                                        DoTimeVerResult = octopusFunction.DoTimeVer(ref timeVerPollData, out Message);
                                        Log.Instance.SaveLogAtByFtp(LogType.OctopusFizzError, string.Format("[{0}][{1}][{2}] 八達通斷線重連 成功！！！Message={3}", StaffInfo.CurrentUser.AppEstateName, octopusParamV2.Location, StaffInfo.CurrentUser.OctopusChargesReaderPort, Message));

                                        octopusParamV2.MasterSecret = Settings.MasterSecretEnCode;
                                        octopusParamV2.UserId = StaffInfo.CurrentUser.UserId;
                                        octopusParamV2.UserToken = StaffInfo.CurrentUser.UserToken;
                                        octopusParamV2.Version = "1.0.0";
                                        octopusParamV2.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                                        octopusParamV2.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                                        octopusParamV2.Location = PublishFunction.GetMacAddr_Local();
                                        octopusParamV2.Language = 1;
                                        octopusParamV2.ClientType = 5;

                                        octopusParamV2.DevID = PublishFunction.StrToHex(timeVerPollData.DevID.ToString());
                                        octopusParamV2.OperID = timeVerPollData.OperID;
                                        octopusParamV2.DevTime = timeVerPollData.DevTime;
                                        octopusParamV2.CompID = timeVerPollData.CompID;
                                        octopusParamV2.KeyVer = timeVerPollData.KeyVer;
                                        octopusParamV2.EODVer = timeVerPollData.EODVer;
                                        octopusParamV2.BLVer = timeVerPollData.BLVer;
                                        octopusParamV2.FIRMVer = timeVerPollData.FIRMVer;
                                        octopusParamV2.CCHSVer = timeVerPollData.CCHSVer;
                                        octopusParamV2.LocID = timeVerPollData.LocID;
                                        octopusParamV2.IntBLVer = timeVerPollData.IntBLVer;
                                        octopusParamV2.FuncBLVer = timeVerPollData.IntBLVer;

                                        parameters = new Dictionary<object, object>();
                                        parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParamV2));

                                        var ReturnData = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "UploadOctopusDevInfo", 60000);

                                        Log.Instance.SaveLogAtByFtp(LogType.OctopusFizzError, string.Format("[{0}][{1}][{2}] 八達通斷線重連 成功！！！調用接口 UploadOctopusDevInfo.ReturnData={3}", StaffInfo.CurrentUser.AppEstateName, octopusParamV2.Location, StaffInfo.CurrentUser.OctopusChargesReaderPort, ReturnData));

                                        string MessageTemp = octopusFunction.DoGetSysInfo();
                                        if (!string.IsNullOrEmpty(MessageTemp))
                                        {
                                        }
                                    }
                                }
                            }

                            // The invoice check sends the user id and token taken from ChargeCode,
                            // not those of the logged-in staff user. It also sends the reader's
                            // DevID as OctopusDeviceID, from whichever DoTimeVer call last filled
                            // timeVerPollData.
                            OctopusParam octopusParam = new OctopusParam();
                            octopusParam.MasterSecret = Settings.MasterSecretEnCode;
                            octopusParam.UserId = UserId;
                            octopusParam.UserToken = UserToken;
                            octopusParam.Version = "1.0.0";
                            octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                            octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                            octopusParam.Location = PublishFunction.GetMacAddr_Local();
                            octopusParam.Language = 1;
                            octopusParam.ClientType = 5;
                            octopusParam.InvoiceIdList = InvoiceIdList;
                            octopusParam.OctopusDeviceID = PublishFunction.StrToHex(timeVerPollData.DevID.ToString());
                            octopusParam.ChargeType = ChargeType;

                            string ReturnDataCheckInvoice = "";
                            parameters = new Dictionary<object, object>();
                            parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                            // The charge goes on only if the first StateList entry of the reply is
                            // Success. A null or empty reply, malformed JSON or an empty StateList
                            // throws, and that ends in the catch block below.
                            ReturnDataCheckInvoice = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "CheckInvoiceByOctopus", 60000);
                            BookInfoResult FormResultaCheckInvoice = JsonConvert.DeserializeObject<BookInfoResult>(ReturnDataCheckInvoice);
                            if (FormResultaCheckInvoice.StateList[0].StateCode == State.Success)
                            {
                                // FeeDeduction is the amount in tenths, so 50.5 becomes 505.
                                // Convert.ToInt32 rounds any finer fraction to the nearest integer
                                // with halves to even, so 505.5 becomes 506.
                                int FeeDeduction = Convert.ToInt32(ChargeAmount * 10);
                                int ResultDoTxnAmt = 0;
                                if (TempIsDoTxnAmt)
                                {
                                    // Only a 0 result from setting FeeDeduction on the reader
                                    // leads to StartCharge. Any other result is reported to the
                                    // server and shown as ShowFailResult, and then DoTxnAmt is
                                    // called again with 0 as its first value.
                                    ResultDoTxnAmt = octopusFunction.DoTxnAmt(FeeDeduction, -30000, 0, 0, out Message);
                                }
                                if (ResultDoTxnAmt == 0)
                                {
                                    await StartCharge(InvoiceIdList, ChargeAmount, UserId, UserToken, FeeDeduction, CouponCode, CouponPrice, ChargeType);
                                }
                                else
                                {
                                    // The error report records the call as text in Parameters with
                                    // a fixed Message, while the reader's own Message is what the
                                    // user sees in the outcome.
                                    octopusParam.ErrorFunction = "DoTxnAmt";
                                    octopusParam.ErrorCode = ResultDoTxnAmt.ToString();
                                    octopusParam.Parameters = "int V=" + FeeDeduction.ToString() + ", int RV=10000, Byte LED=0, Byte Sound=0";
                                    octopusParam.Message = "R/W not connected";
                                    string InterfaceName = "UploadErrorMessageByOctopus";
                                    if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                                    {
                                        InterfaceName = "UploadErrorMessageByOctopus";
                                    }
                                    parameters = new Dictionary<object, object>();
                                    parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                                    Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);

                                    object[] objArray = new object[2];
                                    objArray[0] = Message;
                                    objArray[1] = ResultDoTxnAmt.ToString();
                                    StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                    StaffInfo.CurrentUser.objArray = objArray;
                                    if (TempIsDoTxnAmt)
                                    {
                                        octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
                                    }
                                }
                            }
                            else
                            {
                                // A non-success invoice check shows the expired-bill retry message
                                // with code "0", and the reader is then given DoTxnAmt with 0 as
                                // its first value.
                                Message = "存在已失效的未繳費帳單，請重試。";
                                object[] objArray = new object[2];
                                objArray[0] = Message;
                                objArray[1] = "0";
                                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                                StaffInfo.CurrentUser.objArray = objArray;
                                if (TempIsDoTxnAmt)
                                {
                                    octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
                                }
                            }
                        }
                        else
                        {
                            Message = "請選擇要繳費的項目。";
                            object[] objArray = new object[2];
                            objArray[0] = Message;
                            objArray[1] = "0";
                            StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                            StaffInfo.CurrentUser.objArray = objArray;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the charge flow ends here. An urgent mail is sent to the
                // administrators, then the staff user sees the failure and the reader's amount is
                // cleared.
                OctopusParam octopusParam = new OctopusParam();
                octopusParam.MasterSecret = Settings.MasterSecretEnCode;
                octopusParam.UserId = UserId;
                octopusParam.UserToken = UserToken;
                octopusParam.Version = "1.0.0";
                octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                octopusParam.Location = PublishFunction.GetMacAddr_Local();
                octopusParam.Language = 1;
                octopusParam.ClientType = 5;

                string Title = "【緊急通知】" + StaffInfo.CurrentUser.AppEstateName + "Admin八達通收費系統扣費異常：" + DateTime.Now.ToString();
                string Content = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統扣費異常，相關參數已同步至系統，請立即通知開發人員進行驗證與修復！！！<br/>";
                Content = Content + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                Content = Content + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                // MasterSecret and UserToken are set to null only while the parameters are
                // serialized into the mail body, then restored. The body leaves them out, while
                // the mail request itself still carries them.
                var SavedMasterSecret = octopusParam.MasterSecret;
                var SavedUserToken = octopusParam.UserToken;
                octopusParam.MasterSecret = null;
                octopusParam.UserToken = null;
                string SecondContent = "OctopusParam：" + JsonConvert.SerializeObject(octopusParam) + "<br/>";
                octopusParam.MasterSecret = SavedMasterSecret;
                octopusParam.UserToken = SavedUserToken;
                SecondContent = SecondContent + "Exception：" + ex.ToString() + "<br/>";

                octopusParam.EmaiList = "N/A";
                octopusParam.Title = Title;
                octopusParam.CallHi = "系統管理員：";
                octopusParam.Content = Content + "<br>";
                octopusParam.Content += SecondContent;

                string Result = "";
                string InterfaceName = "SendMail";
                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                {
                    InterfaceName = "SendMailVJ";
                }
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                Result = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
                // The failure text is placed in the outcome array before the last DoTxnAmt,
                // because that call's out parameter overwrites Message again.
                Message = "繳費失敗。";
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = new object[] { Message, "0" };
                octopusFunction.DoTxnAmt(0, -30000, 0, 0, out Message);
            }
        }

        /// <summary>
        /// 出租並充值
        /// </summary>
        /// <param name="InvoiceIdList"></param>
        /// <param name="ChargeAmount"></param>
        /// <param name="UserId"></param>
        /// <param name="UserToken"></param>
        /// <returns></returns>
        public async Task StartCharge(string InvoiceIdList, decimal ChargeAmount, long UserId, string UserToken, int FeeDeduction, string CouponCode, decimal CouponPrice,string ChargeType)
        {
            // The parameter object is built first so the alert mail below can reuse it, and it
            // carries the invoice list from ChargeCode.
            OctopusParam octopusParam = new OctopusParam();
            octopusParam.MasterSecret = Settings.MasterSecretEnCode; ;
            octopusParam.UserId = UserId;
            octopusParam.UserToken = UserToken;
            octopusParam.Version = "1.0.0";
            octopusParam.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
            octopusParam.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
            octopusParam.Location = PublishFunction.GetMacAddr_Local();
            octopusParam.Language = 1;
            octopusParam.ClientType = 5;
            octopusParam.InvoiceIdList = InvoiceIdList;

            TimeVerPollData timeVerPollData = new TimeVerPollData();
            // The reader is checked once more here, with no reconnect attempt. On failure, the
            // outcome is set to a connecting message and an alert mail is sent, but the method
            // still goes on to the CheckTime test and may still call ChargeEnd.
            int DoTimeVerResult = octopusFunction.DoTimeVer(ref timeVerPollData, out Message);
            if (DoTimeVerResult != 0)
            {
                object[] objArray = new object[2];
                objArray[0] = "Connecting now. Please wait a moment.連線中，請稍後。";
                objArray[1] = DoTimeVerResult.ToString();
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = objArray;

                string Title = "【通知】" + StaffInfo.CurrentUser.AppEstateName + "未能接駁八達通收費器：" + DateTime.Now.ToString();
                string Content = StaffInfo.CurrentUser.AppEstateName + "Vending Kit connection failure. 未能接駁八達通收費器。<br/>";
                Content = Content + "MAC：" + PublishFunction.GetMacAddr_Local() + "<br/>";
                Content = Content + "IP：" + PublishFunction.GetIpAddress() + "<br/>";
                Content = Content + "Error Code：" + DoTimeVerResult.ToString() + "<br/>";
                string SecondContent = "時間：" + DateTime.Now.ToString() + "<br/>";

                octopusParam.EmaiList = "N/A";
                octopusParam.Title = Title;
                octopusParam.CallHi = "系統管理員：";
                octopusParam.Content = Content + "<br>";
                octopusParam.Content += SecondContent;

                string Result = "";
                string InterfaceName = "SendMail";
                if (StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB" || StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6")
                {
                    InterfaceName = "SendMailVJ";
                }
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(octopusParam));
                Result = Helper.HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, InterfaceName, 60000);
            }

            string strSeconds = "";
            // The upload-window test from TaskCharge is repeated at this later point. A true
            // result replaces the outcome with the wait message, and ChargeEnd is not called.
            if (CheckTime(ref strSeconds))
            {
                object[] objArray = new object[2];
                objArray[0] = "非常抱歉，當前處於上數中，請閣下耐心等待" + strSeconds + "（為保證上數文件中的記錄不丟失，在到達上數時間前後90秒內將暫時無法繳費）";
                objArray[1] = "0";
                StaffInfo.CurrentUser.WBJSFunctionName = "ShowFailResult";
                StaffInfo.CurrentUser.objArray = objArray;
            }
            else
            {
                // ChargeEnd gets the device data from this method's own read, the current Message,
                // and every charge value, including FeeDeduction and the empty coupon values from
                // TaskCharge.
                await ChargeEnd(timeVerPollData, Message, InvoiceIdList, ChargeAmount, UserId, UserToken, FeeDeduction, CouponCode, CouponPrice, ChargeType);
            }
        }

        #endregion
    }
}
