/*
 * Writes text log entries to files under a configurable folder through one shared instance
 * obtained from Instance. Every public write path ends in one of three writers: SaveLog(string,
 * LogType, string), SaveLogByFtp or OSaveLog. Each writer does nothing unless the IsSaveLog
 * setting is "true", locks the instance, creates the folder if needed, appends the entry and
 * swallows any exception. The exception overloads first flatten an exception and up to two inner
 * levels into multi-line text. LogType member names become file names, so renaming a member
 * changes where its entries go.
 */
using System;
using System.IO;
using System.Configuration;
namespace Helper
{
    //日志类型
    public enum LogType { CommonFault, GrossError, Serious, Message, OctopusReconnect, RequestData, OctopusFizzError, SendErrorMail, Custom, ERROR, Error, Octopus, KioskHasPaySuccessInvoiceByOctopus, INFO, INCOMING, WARNING, Normal, TransactionDataInterface, SystemErrorLog, A8, Sys, Damage, EXCEPTION }

    public class Log
    {
        /// <summary>
        /// The constructor is private, so the only instance is the one Instance creates.
        /// </summary>
        private Log() { }

        private static Log instance = null;
        /// <summary>
        /// Guards the lazy creation in Instance, while writes lock on the instance itself.
        /// </summary>
        private static readonly object padlock = new object();

        /// <summary>
        /// Read from appSettings on each call rather than cached here. A missing or empty
        /// LogFolderPath falls back to a fixed default folder. A configured path gets a trailing
        /// backslash so names can be appended directly; for example, D:\Logs becomes D:\Logs\.
        /// </summary>
        private static string ConfigBasePath
        {
            get
            {
                string basePath = string.Empty;
                if (ConfigurationManager.AppSettings.Get("LogFolderPath") != null)
                    basePath = ConfigurationManager.AppSettings.Get("LogFolderPath");

                if (string.IsNullOrEmpty(basePath))
                {
                    basePath = @"c:\LogFolder\";
                }
                else
                {
                    if (!basePath.EndsWith(@"\"))
                        basePath += @"\";
                }

                return basePath;
            }
        }

        /// <summary>
        /// Logging is off unless IsSaveLog is present and equals "true" in any letter case; any
        /// other value, such as "1" or "yes", disables it.
        /// </summary>
        public static bool IsSaveLog
        {
            get
            {
                string isSaveLog = string.Empty;
                if (ConfigurationManager.AppSettings.Get("IsSaveLog") != null)
                    isSaveLog = ConfigurationManager.AppSettings.Get("IsSaveLog");

                if (!string.IsNullOrEmpty(isSaveLog))
                    return isSaveLog.ToLower() == "true";
                else
                    return false;
            }
        }

        public static Log Instance
        {
            get
            {
                // Locking on every read stops two threads from each creating an instance on first
                // use.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new Log();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Plain messages logged with an explicit folder go to the CommonFault file.
        /// </summary>
        public void SaveLog(string message, string basePath)
        {
            SaveLog(message, LogType.CommonFault, basePath);
        }
        public void SaveLog(Exception ex)
        {
            SaveLog(ex, ConfigBasePath);
        }
        /// <summary>
        /// Message-only overload, written to the CommonFault file under the configured folder.
        /// </summary>
        public void SaveLog(string messages)
        {
            SaveLog(messages, ConfigBasePath);
        }

        /// <summary>
        /// Uses the same flattening as SaveLog(Exception, ...), but Parameter becomes the first
        /// line and the caller chooses the file through logType.
        /// </summary>
        public void SaveLogAt(Exception ex, LogType logType, string Parameter)
        {
            string innerMessage = string.Empty;

            // Inner messages are ordered deepest first. For ex wrapping A wrapping B, the text is
            // B's message, a line break, then A's message. Anything deeper than B is dropped, and
            // without an inner exception the last line is empty.
            if (ex.InnerException != null)
            {
                if (ex.InnerException.InnerException != null)
                {
                    innerMessage = ex.InnerException.InnerException.Message;
                }
                if (!string.IsNullOrEmpty(innerMessage))
                {
                    innerMessage += "\r\n";
                }
                innerMessage += ex.InnerException.Message;
            }

            string message = string.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", Parameter, ex.Message, ex.Source, ex.StackTrace, innerMessage);

            SaveLog(message, logType, ConfigBasePath);
        }
        /// <summary>
        /// Appends a line break and writes to the logType file under the configured folder.
        /// </summary>
        public void SaveLogAt(LogType logType, string Message)
        {
            string message = string.Format("{0}\r\n", Message);
            SaveLog(message, logType, ConfigBasePath);
        }

        /// <summary>
        /// Writes into a daily file directly under the configured folder, as SaveLogByFtp lays it
        /// out.
        /// </summary>
        public void SaveLogAtByFtp(LogType logType, string Message)
        {
            string message = string.Format("{0}\r\n", Message);
            SaveLogByFtp(message, logType, ConfigBasePath);
        }

        /// <summary>
        /// This exception overload always writes to the GrossError file.
        /// </summary>
        public void SaveLog(Exception ex, string basePath)
        {
            string innerMessage = string.Empty;

            if (ex.InnerException != null)
            {
                if (ex.InnerException.InnerException != null)
                {
                    innerMessage = ex.InnerException.InnerException.Message;
                }
                if (!string.IsNullOrEmpty(innerMessage))
                {
                    innerMessage += "\r\n";
                }
                innerMessage += ex.InnerException.Message;
            }

            string message = string.Format("{0}\r\n{1}\r\n{2}\r\n{3}", ex.Message, ex.Source, ex.StackTrace, innerMessage);

            SaveLog(message, LogType.GrossError, basePath);
        }

        /// <summary>
        /// Like SaveLog(Exception, string), but with the caller's text as the first line.
        /// </summary>
        public void SaveLog(Exception ex, string errMessage, string basePath)
        {
            string innerMessage = string.Empty;

            if (ex.InnerException != null)
            {
                if (ex.InnerException.InnerException != null)
                {
                    innerMessage = ex.InnerException.InnerException.Message;
                }
                if (!string.IsNullOrEmpty(innerMessage))
                {
                    innerMessage += "\r\n";
                }
                innerMessage += ex.InnerException.Message;
            }

            string message = string.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", errMessage, ex.Message, ex.Source, ex.StackTrace, innerMessage);

            SaveLog(message, LogType.GrossError, basePath);
        }

        /// <summary>
        /// Like SaveLog(Exception, string), but the caller chooses the target file.
        /// </summary>
        public void SaveLog(Exception ex, LogType logType, string basePath)
        {
            string innerMessage = string.Empty;

            if (ex.InnerException != null)
            {
                if (ex.InnerException.InnerException != null)
                {
                    innerMessage = ex.InnerException.InnerException.Message;
                }
                if (!string.IsNullOrEmpty(innerMessage))
                {
                    innerMessage += "\r\n";
                }
                innerMessage += ex.InnerException.Message;
            }

            string message = string.Format("{0}\r\n{1}\r\n{2}\r\n{3}", ex.Message, ex.Source, ex.StackTrace, innerMessage);

            SaveLog(message, logType, basePath);
        }

        public void SaveLog(string message, LogType logType, string basePath)
        {
            // Checked before any file work, so with logging disabled nothing is created, not even
            // the folder.
            if (!IsSaveLog) return;

            try
            {
                // Locking on the single instance serializes appends from all threads in this
                // process, but does nothing to coordinate with other processes writing the same
                // file.
                lock (this)
                {
                    // The "/" in the format is the culture's date separator. When it is "/", the
                    // path becomes a year folder holding a month folder, and CreateDirectory
                    // creates both levels.
                    string path = string.Format("{0}{1}\\", basePath, DateTime.Now.ToString("yyyy/MM"));

                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);

                    // One file per log type per month, named after the enum member, for example
                    // GrossError.txt.
                    string fileName = string.Format("{0}{1}.txt", path, logType);
                    // Each entry starts with a blank line and ends with a dashed separator, and
                    // the timestamp uses the current culture's default format.
                    string logMessage = string.Format("\r\n{0} at：{1}\r\n-----------------------------\r\n", message, DateTime.Now);

                    File.AppendAllText(fileName, logMessage);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes to daily files named by log type plus yyyyMMdd, for example Message followed by
        /// the eight-digit date, placed directly in basePath with no month folder.
        /// </summary>
        public void SaveLogByFtp(string message, LogType logType, string basePath)
        {
            if (!IsSaveLog) return;

            try
            {
                lock (this)
                {
                    // Adds another backslash to basePath, which already ends with one when it
                    // comes from ConfigBasePath.
                    string path = string.Format("{0}\\", basePath);

                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);

                    string pathDate = logType.ToString() + DateTime.Now.ToString("yyyyMMdd");

                    string fileName = string.Format("{0}{1}.txt", path, pathDate);
                    string logMessage = string.Format("\r\n{0} at：{1}\r\n-----------------------------\r\n", message, DateTime.Now);

                    File.AppendAllText(fileName, logMessage);
                }
            }
            catch (Exception) { }
        }

        //八达通日志
        public void OctopusSaveLog(string messages, DateTime dtnow)
        {
            // Any failure during the address lookup is swallowed here as well. IsSaveLog is
            // checked only inside OSaveLog, so the name lookup runs even when logging is off.
            try
            {
                // The fourth dot-separated part of the local IPv4 address becomes a file-name
                // prefix. For example, an address ending in .25 gives "25" followed by dtnow as
                // yyyyMMdd. With no IPv4 address, GetIpAddress yields the all-zero default, so the
                // prefix is "0".
                string strLastIpaddress = "";
                string str_ip = PublishFunction.GetIpAddress();
                if (!string.IsNullOrEmpty(str_ip))
                {
                    strLastIpaddress = str_ip.Split('.')[3];
                }
                string FileName = strLastIpaddress + dtnow.ToString("yyyyMMdd");
                OSaveLog(messages, FileName, ConfigBasePath);
            }
            catch (Exception) { }
        }

        public void OSaveLog(string message, string FileName, string basePath)
        {
            if (!IsSaveLog) return;

            try
            {
                lock (this)
                {
                    // altpath is empty, so the folder is basePath followed by one more backslash.
                    string altpath = "";
                    string path = string.Format("{0}{1}\\", basePath, altpath);

                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);

                    // Files here use the .log extension, and entries carry no timestamp, unlike
                    // SaveLog's.
                    string fileName = string.Format("{0}{1}.log", path, FileName);
                    string logMessage = string.Format("\r\n{0}{1}\r\n-----------------------------\r\n", message, "");

                    File.AppendAllText(fileName, logMessage);
                }
            }
            catch (Exception) { }
        }
    }
}
