/*
 * Static helpers for the kiosk: hex and number conversions, timestamp conversion, reader time and
 * device ID queries through OctopusFunction.DoTimeVer, local IPv4, MAC and adapter lookups via DNS
 * and WMI, and formatting of logged server responses and error messages. The methods share no
 * state; each call builds what it needs, and each reader query runs its own TimeVer poll. The WMI
 * lookups catch their own failures and return a placeholder, while the reader queries throw on a
 * non-zero poll result.
 */
using Helper;
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;

namespace SoldaTro
{
    public class PublishFunction
    {
        /// <summary>
        /// The parameters as JSON for an alert mail's body, with the master secret and user token
        /// left out; they are put back, so the SendMail request itself still carries them.
        /// </summary>
        public static string SerializeForMail(Model.OctopusParam param)
        {
            var masterSecret = param.MasterSecret;
            var userToken = param.UserToken;
            param.MasterSecret = null;
            param.UserToken = null;
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(param);
            param.MasterSecret = masterSecret;
            param.UserToken = userToken;
            return json;
        }

        #region Publish Function
        /// <summary>
        /// Reads two hex characters into one byte, for example "3F" or "3f" gives 3*16+15=63; a
        /// string shorter than two characters throws.
        /// </summary>
        public static byte toDec(string v)
        {
            byte a = 0;
            byte mB;
            byte mbA;
            int mRtnData;
            mB = System.Text.Encoding.ASCII.GetBytes(v.ToUpper().Substring(0, 1))[0];
            mbA = System.Text.Encoding.ASCII.GetBytes(v.ToUpper().Substring(1, 1))[0];
            // After ToUpper, a byte at or above 'A' counts as a letter digit (A=10 to F=15) and
            // anything else as a decimal digit; other characters still produce a number, for
            // example "0G" gives 0*16+16=16, while "ZZ" gives 35*16+35=595 and Convert.ToByte
            // throws an OverflowException.
            if (mB >= System.Text.Encoding.ASCII.GetBytes("A")[0])
            {
                mRtnData = mB - System.Text.Encoding.ASCII.GetBytes("A")[0] + 10;
            }
            else
            {
                mRtnData = mB - System.Text.Encoding.ASCII.GetBytes("0")[0];
            }

            if (mbA >= System.Text.Encoding.ASCII.GetBytes("A")[0])
            {
                mRtnData = mRtnData * 16 + (mbA - System.Text.Encoding.ASCII.GetBytes("A")[0] + 10);
            }
            else
            {
                mRtnData = mRtnData * 16 + (mbA - System.Text.Encoding.ASCII.GetBytes("0")[0]);
            }
            a = Convert.ToByte(mRtnData);
            return a;
        }

        /// <summary>
        /// Parses a decimal string and renders it as uppercase hex without padding, for example
        /// "255" gives "FF" and "10" gives "A"; non-numeric text or text outside the int range
        /// throws.
        /// </summary>
        public static string StrToHex(string mStr)
        {
            return Convert.ToInt32(mStr).ToString("X");
        }

        /// <summary>
        /// The reverse of StrToHex: parses hex digits of either case into an int, for example "FF"
        /// gives 255; HexNumber does not accept a 0x prefix, so such input throws.
        /// </summary>
        public static int HexToStr(string mHex)
        {
            return int.Parse(mHex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Counts unixTime seconds from midnight UTC on the first of January of the given year, so
        /// the result's Kind is Utc; for example 86400 gives midnight UTC on the second of January
        /// of that year.
        /// </summary>
        public static System.DateTime FromUnixTime(int Year, long unixTime)
        {
            System.DateTime start = new System.DateTime(Year, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            return start.AddSeconds(unixTime);
        }

        /// <summary>
        /// Appending seven zeros multiplies the seconds count by 10,000,000 and turns it into .NET
        /// ticks, for example "60" becomes 600000000 ticks, one minute; that span is added to the
        /// epoch built on the first line, as converted by the current time zone's ToLocalTime. Text
        /// with non-digits makes long.Parse throw.
        /// </summary>
        public static System.DateTime StampToDateTime(string timeStamp)
        {
            System.DateTime dateTimeStart = System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(2000, 1, 1));
            long lTime = long.Parse(timeStamp + "0000000");
            System.TimeSpan toNow = new System.TimeSpan(lTime);
            return dateTimeStart.Add(toNow);
        }

        /// <summary>
        /// Polls the reader with DoTimeVer and converts its DevTime, read as a seconds count,
        /// through StampToDateTime; each call creates its own OctopusFunction.
        /// </summary>
        public static DateTime GetRWTime()
        {
            OctopusFunction octopusObj = new OctopusFunction();
            string mRtnData = "";

            TimeVerPollData mPollData = new TimeVerPollData();

            // A failed poll leaves the values unfilled (the time would read 2000-01-01), so it
            // throws with the reader's message instead.
            int mIntData = octopusObj.DoTimeVer(ref mPollData, out mRtnData);
            if (mIntData != 0) throw new InvalidOperationException("TimeVer " + mIntData + ": " + mRtnData);

            return StampToDateTime(mPollData.DevTime.ToString());
        }

        /// <summary>
        /// Runs the same TimeVer poll as GetRWTime and returns DevID in uppercase hex via StrToHex,
        /// so a DevID of 4660 reads as "1234".
        /// </summary>
        public static string GetRWDEVID()
        {
            OctopusFunction octopusObj = new OctopusFunction();
            string mRtnData = "";

            TimeVerPollData mPollData = new TimeVerPollData();

            int mIntData = octopusObj.DoTimeVer(ref mPollData, out mRtnData);
            if (mIntData != 0) throw new InvalidOperationException("TimeVer " + mIntData + ": " + mRtnData);

            return StrToHex(mPollData.DevID.ToString());
        }

        /// <summary>
        /// 获取IP地址
        /// </summary>
        /// <returns></returns>
        public static string GetIpAddress()
        {
            IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());
            string IP = "0.0.0.0";
            if (ipEntry.AddressList != null && ipEntry.AddressList.Count() > 0)
                foreach (IPAddress address in ipEntry.AddressList)
                {
                    if (address.AddressFamily.ToString() == "InterNetwork")
                    {
                        IP = address.ToString();
                    }
                }
            return IP;
        }

        public static string GetMacAddr_Local()
        {
            string mac = null;
            try
            {
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                // Every IP-enabled adapter overwrites mac, so the last one listed by WMI wins,
                // with its colons turned into dashes.
                foreach (ManagementObject mo in moc)
                {
                    if (Convert.ToBoolean(mo["IPEnabled"]))
                    {
                        mac = mo["MacAddress"].ToString();
                        mac = mac.Replace(':', '-');
                    }
                    mo.Dispose();
                }

                // With no IP-enabled adapter the configured default is returned, while a WMI
                // failure or a missing MacAddress value is logged and gives "unknown".
                if (mac == null)
                {
                    return Settings.DefaultMacAddrWhenUnknown;
                }
                else
                    return mac;
            }
            catch (Exception e)
            {
                Helper.Log.Instance.SaveLog(e);
                return "unknown";
            }
        }

        /// <summary>
        /// Same adapter scan as GetMacAddr_Local but returns the Description of the last IP-enabled
        /// adapter; here both no match and an exception give "unknown".
        /// </summary>
        public static string GetNICDescription()
        {
            string mac = null;
            try
            {
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if (Convert.ToBoolean(mo["IPEnabled"]))
                    {
                        mac = mo["Description"].ToString();
                    }
                    mo.Dispose();
                }

                if (mac == null)
                {
                    return "unknown";
                }
                else
                    return mac;
            }
            catch (Exception e)
            {
                Helper.Log.Instance.SaveLog(e);
                return "unknown";
            }
        }

        /// <summary>
        /// 記錄八達通伺服器請求的結果：結果的 JSON 存入 ResponseData 並寫入八達通日誌，失敗返回 false
        /// </summary>
        public static bool SetPeformLogData(Model.OctopusParam OctopusParam, object Result)
        {
            try
            {
                // ResponseData is set before the log write, so if the logging throws, the
                // parameter object still holds the JSON while the method returns false.
                OctopusParam.ResponseData = Newtonsoft.Json.JsonConvert.SerializeObject(Result);
                Helper.Log.Instance.OctopusSaveLog("八達通伺服器請求 BookingNo=" + OctopusParam.BookingNo + "|" + OctopusParam.ResponseData, DateTime.Now);
                return true;
            }
            catch (Exception e)
            {
                Helper.Log.Instance.SaveLog(e);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// 錯誤信息：JSON 字串數組以 " / " 連接，其他文字原樣返回；為空時以 fallback 代之
        /// </summary>
        public static string FormatErrMsg(string errorMessage, string fallback = "")
        {
            // An empty message is replaced by the fallback, which goes through the same formatting
            // once; an empty fallback is returned as it is, so null or "" comes back unchanged.
            if (string.IsNullOrEmpty(errorMessage))
                return string.IsNullOrEmpty(fallback) ? fallback : FormatErrMsg(fallback);
            try
            {
                // A JSON array of strings such as ["Card error","Retry"] becomes "Card error /
                // Retry"; text that is not such an array throws a JsonException and is returned
                // unchanged, as are an empty array and the JSON literal null.
                string[] msgarray = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(errorMessage);
                if (msgarray != null && msgarray.Length > 0)
                    return string.Join(" / ", msgarray);
            }
            catch (Newtonsoft.Json.JsonException)
            {
            }
            return errorMessage;
        }

        /// <summary>
        /// 接口日誌頭：時間、用戶及接口名稱
        /// </summary>
        public static string BaiduTJAPILogHead(long UserId, string ApiName)
        {
            // Produces three CRLF-ended lines of the form <Date & Time><...>, <UserId><...> and
            // <Api><...>, with the local time written as dd/MM/yyyy HH:mm:ss.
            return "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n<UserId><" + UserId + ">\r\n<Api><" + ApiName + ">\r\n";
        }
    }
}
