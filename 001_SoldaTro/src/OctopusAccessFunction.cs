/*
 * Wraps four native reader calls (open port, close port, version check, read card ID) in methods
 * that turn each numeric return code into a user-facing message. Each wrapper calls its native
 * function, treats 0.0 as success, and then writes a timestamped four-line log entry whose
 * destination depends on a flag of the current user. Any exception during the call, message
 * building or logging is logged and turned into a return of -1.0 with empty out strings. Callers
 * presumably open the port before reading and close it afterward, though this class does not
 * enforce that order.
 */
using Model;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SoldaTro
{
    public class OctopusAccessFunction
    {
        /// <summary>
        /// Marshalled by value as an inline fixed buffer of exactly 256 bytes, so the native
        /// ReadIDm fills the array in place through the ref parameter.
        /// </summary>
        private struct AC_APDU
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] CardID;
        }

        /// <summary>
        /// Port number and result are both doubles on the native side; every wrapper below treats a
        /// result of exactly 0.0 as success and any other value as an error code.
        /// </summary>
        [DllImport("select.dll", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        private static extern double OpenPort(double cPort);

        /// <summary>
        /// Returns the native code unchanged. For example, a result of 3 on port 1 gives
        /// ShowMessage "Error 3（Port:1）" plus a line break and then a second line holding the same
        /// code and port.
        /// </summary>
        public double OpenReader(double cPort, out string ShowMessage)
        {
            try
            {
                double result = -1.0;
                result = OpenPort(cPort);
                if (result == 0.0)
                {
                    ShowMessage = "";
                }
                else
                {
                    ShowMessage = "Error " + result.ToString() + "（Port:" + cPort.ToString() + "）\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + result.ToString() + "（Port:" + cPort.ToString() + "）";
                }
                // The entry has four lines: timestamp, function name, parameters and return code.
                // It is written whether the call succeeded or failed.
                string log = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                log += "<Function call><OpenPort>\r\n";
                log = log + "<Log Message,Parameters><Byte cPort=" + cPort.ToString() + ">\r\n";
                log = log + "<return code><" + result.ToString() + ">";
                // When the current user's flag is true, the entry goes to the general log;
                // otherwise it goes to the separate reader log stamped with the current time. A
                // null CurrentUser would throw here and land in the catch, so the method would
                // return -1.0 after the native call had already run.
                if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(log);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(log, DateTime.Now);
                }
                return result;
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                ShowMessage = "";
                return -1.0;
            }
        }

        [DllImport("select.dll", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        private static extern double ClosePort(double cPort);

        /// <summary>
        /// Follows the same flow as OpenReader, but its error message does not include the port.
        /// </summary>
        public double CloseReader(double cPort, out string ShowMessage)
        {
            try
            {
                double result = -1.0;
                result = ClosePort(cPort);
                if (result == 0.0)
                {
                    ShowMessage = "";
                }
                else
                {
                    ShowMessage = "Error " + result.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + result.ToString();
                }
                string log = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                log += "<Function call><ClosePort>\r\n";
                log = log + "<Log Message,Parameters><Byte cPort=" + cPort.ToString() + ">\r\n";
                log = log + "<return code><" + result.ToString() + ">";
                if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(log);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(log, DateTime.Now);
                }
                return result;
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                ShowMessage = "";
                return -1.0;
            }
        }

        [DllImport("select.dll", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        private static extern double VersionCheck(double cPort, ref string Ver);

        /// <summary>
        /// Returns only the status code. The version text filled in by the native call appears only
        /// in the log entry and is not handed back to the caller.
        /// </summary>
        public double VersionCheckReader(double cPort, out string ShowMessage)
        {
            try
            {
                double result = -1.0;
                string Ver = "";
                result = VersionCheck(cPort, ref Ver);
                if (result == 0.0)
                {
                    ShowMessage = "";
                }
                else
                {
                    ShowMessage = "Error " + result.ToString() + "\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + result.ToString();
                }
                string log = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                log += "<Function call><VersionCheck>\r\n";
                log = log + "<Log Message,Parameters><Byte cPort=" + cPort.ToString() + ", Ver=" + Ver + ">\r\n";
                log = log + "<return code><" + result.ToString() + ">";
                if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(log);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(log, DateTime.Now);
                }
                return result;
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                ShowMessage = "";
                return -1.0;
            }
        }

        [DllImport("select.dll", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        private static extern double ReadIDm(double cPort, ref AC_APDU id);

        /// <summary>
        /// On success, OctopusCard receives the card ID decoded from the native buffer. On any
        /// failure or exception it is set to the empty string.
        /// </summary>
        public double ReadIDmReader(double cPort, out string OctopusCard, out string ShowMessage)
        {
            try
            {
                double result = -1.0;
                string Ver = "";
                AC_APDU id = default(AC_APDU);
                result = ReadIDm(cPort, ref id);
                if (result == 0.0)
                {
                    ShowMessage = "";
                    // Decodes all 256 buffer bytes with the platform default encoding, so with a
                    // single-byte encoding the string is 256 characters long, including any
                    // trailing NUL characters. It is then cut to its first 24 characters, and an
                    // ID shorter than that keeps the NULs that follow it.
                    string xIDm = Encoding.Default.GetString(id.CardID);
                    if (xIDm.Length > 24)
                    {
                        xIDm = xIDm.Substring(0, 24);
                    }
                    OctopusCard = xIDm;
                }
                else
                {
                    ShowMessage = "Error " + result.ToString() + "（Port:" + cPort.ToString() + "）\r\n";
                    ShowMessage = ShowMessage + "發生錯誤" + result.ToString() + "（Port:" + cPort.ToString() + "）";
                    OctopusCard = "";
                }
                string log = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                log += "<Function call><ReadIDm>\r\n";
                log = log + "<Log Message,Parameters><Byte cPort=" + cPort.ToString() + ", Ver=" + Ver + ">\r\n";
                log = log + "<return code><" + result.ToString() + ">";
                if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(log);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(log, DateTime.Now);
                }
                return result;
            }
            catch (Exception ex)
            {
                // Both out parameters must be assigned before the method returns, so they are
                // cleared here alongside the -1.0 result.
                Helper.Log.Instance.SaveLog(ex);
                ShowMessage = "";
                OctopusCard = "";
                return -1.0;
            }
        }
    }
}
