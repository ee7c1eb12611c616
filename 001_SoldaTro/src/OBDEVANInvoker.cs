/*
 * Gives the app static entry points to a terminal over a serial port: native ICLink.dll calls for
 * the version and logging, and port open, close and JSON requests passed to OBDEVANInvoke. Most
 * public wrappers catch every exception and log it through Log.Instance. They then return false or
 * an empty string instead of throwing. The HandleProcessCorruptedStateExceptions attribute lets
 * these catch blocks also receive corrupted-state errors, such as access violations raised inside
 * native code. PollStatus, SyncCall and AsyncCall each open the port, send one request and close
 * the port before returning.
 */
using Helper;
using SerialPortRequest;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SoldaTro
{
    /// <summary>
    /// Wrappers over the terminal library. The static methods below go through OBDEVANInvoke. Each
    /// request opens the port, sends one JSON request and closes the port again, so no port is held
    /// open between calls.
    /// </summary>
    public class OBDEVANInvoker
    {
        /// <summary>
        /// 获取版本号：返回值:STATUS|ICLINK_VERSION
        /// </summary>
        [DllImport("ICLink.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ICBuild();
        /// <summary>
        /// 指定是否记录日志：默认记录日志
        /// </summary>
        /// <param name="debugLevel"> -1:不记录; 默认情况下为0 </param>
        [DllImport("ICLink.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ICLog(int debugLevel);
        /// <summary>
        /// 打开物理口：COM1,COM2
        /// </summary>
        [DllImport("ICLink.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ICOpen(string port);
        /// <summary>
        /// 关闭物理口：COM1,COM2
        /// </summary>
        [DllImport("ICLink.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ICClose();
        /// <summary>
        /// 通讯调用，网络超时120秒，通讯超时由网络库控制【目前没有任何意义】
        /// </summary>
        [DllImport("ICLink.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ICSyncCall(string json, ref byte dest, ulong size, ulong timeOutMs);
        /// <summary>
        /// 异步调用（实质为UI线程和通信线程并发）
        /// </summary>
        [DllImport("ICLink.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong ICAsyncCall(string json, ref byte dest, ulong size, ulong timeOutMs);
        /// <summary>
        /// 操作调用，兼容接口
        /// 目前接口：兼容第三方的接口：接口函数为同步调用，但没有网络超时。
        /// </summary>
        [DllImport("ICLink.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern string ICSyncCall_Compatible(string json, ulong timeOutMs);
        /// <summary>
        /// 异步调用，兼容接口
        /// </summary>
        [DllImport("ICLink.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern string ICAsyncCall_Compatible(string json, ulong timeOutMs);

        /// <summary>
        /// 获取版本号
        /// </summary>
        public static ulong GetVersion()
        {
            // Calls the native function directly with no try/catch, so a native failure reaches
            // the caller.
            return ICBuild();
        }
        /// <summary>
        /// 记录日志
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void RecordLog()
        {
            // The catch logs the stack trace and the message as two separate error entries, so a
            // native fault leaves the caller running.
            try
            {
                // Level 0 turns native logging on, matching the library's default.
                ICLog(0);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLogAt(LogType.Error, "[RecordLog] " + ex.StackTrace);
                Log.Instance.SaveLogAt(LogType.Error, "[RecordLog] " + ex.Message);
            }
        }
        /// <summary>
        /// 不记录日志
        /// </summary>
        public static void NoRecordLog()
        {
            // Level -1 turns native logging off; unlike RecordLog, any exception here reaches the
            // caller.
            ICLog(-1);
        }
        /// <summary>
        /// 打开串口
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static bool OpenPort(string port)
        {
            try
            {
                // A true result means OBDEVANInvoke opened the port; an exception is logged and
                // turned into false.
                return OBDEVANInvoke.OpenPort(port);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLogAt(ex, LogType.Error, "[OpenPort]");
            }
            return false;
        }
        /// <summary>
        /// 关闭串口
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void ClosePort()
        {
            try
            {
                // Exceptions are logged and swallowed, so the caller always continues.
                OBDEVANInvoke.ClosePort();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLogAt(ex, LogType.Error, "[ClosePort]");
            }
        }

        /// <summary>
        /// 打开端口并轮询
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static string PollStatus(string port, string json)
        {
            try
            {
                // Stays empty when the port does not open. The caller then gets the same empty
                // string it gets for an empty reply or a caught exception.
                string res = "";
                if (OBDEVANInvoke.OpenPort(port))
                {
                    // Passes 500 to SendData, a third of the 1500 that SyncCall and AsyncCall
                    // pass, so a poll gives up sooner.
                    res = OBDEVANInvoke.SendData(json, 500);
                    OBDEVANInvoke.ClosePort();
                }
                return res;
            }
            catch (Exception ex)
            {
                // PollStatus logs under the "[SyncCall]" tag, so its entries in the log share a
                // tag with SyncCall.
                Log.Instance.SaveLogAt(ex, LogType.Error, "[SyncCall]");
            }
            return "";
        }

        /// <summary>
        /// 打开口并发送
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static string SyncCall(string port, string json, bool openLog = true)
        {
            try
            {
                string res = "";
                // The port is opened for this one request and closed right after the reply, so two
                // calls on the same port do not share an open port.
                if (OBDEVANInvoke.OpenPort(port))
                {
                    res = OBDEVANInvoke.SendData(json, 1500);
                    OBDEVANInvoke.ClosePort();
                }
                return res;
            }
            catch (Exception ex)
            {
                // Logged with the "[SyncCall]" tag; the method still returns an empty string to
                // the caller.
                Log.Instance.SaveLogAt(ex, LogType.Error, "[SyncCall]");
            }
            return "";
        }
        /// <summary>
        /// 异步调用
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static string AsyncCall(string port, string json, bool openLog = true)
        {
            try
            {
                string res = "";
                // Follows exactly the same steps as SyncCall: open, SendData with 1500, close. So
                // this method also blocks its caller until SendData returns.
                if (OBDEVANInvoke.OpenPort(port))
                {
                    res = OBDEVANInvoke.SendData(json, 1500);
                    OBDEVANInvoke.ClosePort();
                }
                return res;
            }
            catch (Exception ex)
            {
                // Only the log tag differs from SyncCall; the caller again gets an empty string.
                Log.Instance.SaveLogAt(ex, LogType.Error, "[AsyncCall]");
            }
            return "";
        }
    }
}
