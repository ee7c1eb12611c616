/*
 * Provides static conversions between hexadecimal and decimal text, two conversions from
 * timestamps to DateTime, and lookups of the machine's IPv4 and MAC address. The methods do not
 * call one another, and Log uses GetIpAddress to name some of its files.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;

namespace Helper
{
    /// <summary>
    /// 公路方案需要使用发布静态方法类
    /// </summary>
    public class PublishFunction
    {
        /// <summary>
        /// Upper-cases the input and reads its first two characters as a hex byte, high digit
        /// first; "3f" gives 3*16+15 = 63. Later characters are ignored, and fewer than two make
        /// Substring throw. Non-hex characters give values outside 0–255 that make Convert.ToByte
        /// throw; for example, "ZZ" gives 35*16+35 = 595.
        /// </summary>
        public static Byte toDec(String v)
        {
            Byte dec = 0;
            Byte v1, v0;
            int temp = 0;
            v1 = System.Text.Encoding.ASCII.GetBytes(v.ToUpper().Substring(0, 1))[0];
            v0 = System.Text.Encoding.ASCII.GetBytes(v.ToUpper().Substring(1, 1))[0];

            temp = (v1 >= System.Text.Encoding.ASCII.GetBytes("A")[0]) ? (v1 - System.Text.Encoding.ASCII.GetBytes("A")[0] + 10) : (v1 - System.Text.Encoding.ASCII.GetBytes("0")[0]);
            temp = temp * 16 + ((v0 >= System.Text.Encoding.ASCII.GetBytes("A")[0]) ? (v0 - System.Text.Encoding.ASCII.GetBytes("A")[0] + 10) : (v0 - System.Text.Encoding.ASCII.GetBytes("0")[0]));

            dec = Convert.ToByte(temp);
            return dec;
        }

        /// <summary>
        /// 10转换为16进制
        /// </summary>
        /// <param name="mStr">需要转换的10进制值</param>
        /// <returns>返回16进制</returns>
        public static String StrToHex(String mStr)
        {
            // Turns decimal text into uppercase hex, so "255" gives "FF". A negative number shows
            // its 32-bit two's complement, so "-1" gives "FFFFFFFF".
            return Convert.ToInt32(mStr).ToString("X");
        }

        /// <summary>
        /// 16进制转换为10进制
        /// </summary>
        /// <param name="mHex">需要转换的16进制值</param>
        /// <returns>返回10进制</returns>
        public static Int32 HexToStr(String mHex)
        {
            // Reverses StrToHex and accepts no "0x" prefix. "FFFFFFFF" parses to -1 because the
            // digits are read as a 32-bit pattern.
            return Int32.Parse(mHex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// 时间戳（秒）转换成日期
        /// </summary>
        /// <param name="Year">年份</param>
        /// <param name="unixTime">时间戳</param>
        /// <returns></returns>
        public static DateTime FromUnixTime(int Year, long unixTime)
        {
            // The epoch is the start of Year in UTC, so Year 1970 gives ordinary Unix time, and
            // unixTime 86400 lands one day after that start.
            DateTime start = new DateTime(Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return start.AddSeconds(unixTime);
        }

        /// <summary>
        /// 时间戳转换成日期
        /// </summary>
        /// <param name="timeStamp">时间戳</param>
        /// <returns></returns>
        public static DateTime StampToDateTime(string timeStamp)
        {
            // The start value goes through the current time zone's ToLocalTime before the seconds
            // are added.
            DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(2000, 1, 1));
            // Appending seven zeros multiplies by 10^7, turning seconds into 100-nanosecond ticks,
            // so "60" becomes 600000000 ticks, one minute. A fractional value such as "1.5" makes
            // long.Parse throw.
            long lTime = long.Parse(timeStamp + "0000000");
            TimeSpan toNow = new TimeSpan(lTime);
            return dateTimeStart.Add(toNow);
        }

        /// <summary>
        /// 获取本机IP
        /// </summary>
        /// <returns></returns>
        public static string GetIpAddress()
        {
            // Resolving the host name can throw SocketException. The loop keeps the last IPv4
            // address in the list, so the result follows the order the lookup returns, and the
            // all-zero default remains when none is found.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            string strIP = "0.0.0.0";
            if (host.AddressList != null && host.AddressList.Count() > 0)
            {
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily.ToString() == "InterNetwork")
                    {
                        strIP = ip.ToString();
                    }
                }

            }
            return strIP;
        }

        /// <summary>
        /// 获取本地计算机的MAC地址
        /// </summary>
        /// <returns>MAC地址</returns>
        public static string GetMacAddr_Local()
        {
            try
            {
                string MoRet = null;

                //通过ManagementClass类获取网络信息，存储到网络信息集合ManagementObjectCollection中  
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();

                //遍历集合，通过ManagementObject类获取MAC地址信息  
                foreach (ManagementObject mo in moc)
                {
                    // Each IP-enabled adapter overwrites MoRet, so the result is the last such
                    // adapter in enumeration order, with colons replaced by hyphens.
                    if (Convert.ToBoolean(mo["IPEnabled"]))
                    {
                        MoRet = mo["MacAddress"].ToString();
                        MoRet = MoRet.Replace(':', '-');
                    }
                    mo.Dispose();
                }
                if (MoRet == null)
                {
                    return "unknown";
                }
                return MoRet;
            }
            catch (Exception)
            {
                // Any failure here, including a null MacAddress, gives "unknown", the same as the
                // no-adapter case.
                return "unknown";
            }
        }
    }
}
