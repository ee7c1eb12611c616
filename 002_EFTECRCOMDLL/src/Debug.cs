/*
 * Static text-file logger shared by the whole library. Open, usually through DebugOn, fixes the
 * file path in LogFileName, and every write method appends to that file while Enabled is true.
 * Each append is retried on IOException up to ten times at 500 ms intervals, so a locked file can
 * stall a caller for about 5 s. Writes made before any Open have no file name; they fail with a
 * non-IO exception and return null without retrying.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;


namespace EFTECRCOMDLL
{
    class Debug
    {
        /// <summary>
        /// Public and static, so one flag serves all controllers; Open clears it when the log file
        /// cannot be written.
        /// </summary>
        public static bool Enabled = true;

        private static string LogFileName;
        private static char[] TrimCrLf = new char[] { '\r', '\n' };

        /// <summary>
        /// Forces logging on before opening, so it overrides an earlier DebugOff.
        /// </summary>
        public static void DebugOn(string FileName, string FilePath= "C:/LOG/")
        {
            Debug.Enabled = true;
            Debug.Open(FileName, FilePath);
        }
        public static void DebugOff()
        {
            Debug.Enabled = false;
        }

        /// <summary>
        /// FilePath is concatenated, not combined, so it must end with a separator, as in "C:/LOG/"
        /// + name. Makes up to ten attempts 100 ms apart to create the folder and write a start
        /// line. Returns that line, or after the last failure disables logging and returns an error
        /// text.
        /// </summary>
        public static string Open(string FileName, string FilePath = "C:/LOG/")
        {
            LogFileName = FilePath + FileName;
            bool retry = false;
            int writeAttempts = 10;
            do
            {
                retry = false;
                try
                {
                    Directory.CreateDirectory(FilePath);
                    // A new file gets a "created" start line, and an existing one an "appended"
                    // line.
                    if (!File.Exists(LogFileName))
                    {
                        File.WriteAllText(LogFileName, System.Environment.NewLine + '[' + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + '.' + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "] : " + "SYSTEM LOGGING IS STARTED, File:{" + LogFileName + "} is created: " + System.Environment.NewLine);
                        return System.Environment.NewLine + '[' + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + '.' + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "] : " + "SYSTEM LOGGING IS STARTED, File:{" + LogFileName + "} is created: " + System.Environment.NewLine;
                    }
                    File.AppendAllText(LogFileName, System.Environment.NewLine + '[' + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + '.' + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "] : " + "SYSTEM LOGGING IS STARTED, File:{" + LogFileName + "} is appended: " + System.Environment.NewLine);

                    
                    return System.Environment.NewLine + '[' + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + '.' + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "] : " + "SYSTEM LOGGING IS STARTED, File:{" + LogFileName + "} is appended: " + System.Environment.NewLine;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    retry = true;
                    Thread.Sleep(100);
                }
                if (!retry)
                {
                    break;
                }
            } while (--writeAttempts>0);
            Debug.Enabled = false;
            return FileName + " file handle error.";
        }

        /// <summary>
        /// Only turns logging off; no file is held open, since File.AppendAllText opens and closes
        /// the file on each write.
        /// </summary>
        public static void Close()
        {
            if (!Debug.Enabled)
            {
                return;
            }
            Debug.Enabled = false;
        }

        /// <summary>
        /// Appends message as is, without timestamp or line end; returns it, or null when disabled
        /// or every attempt fails.
        /// </summary>
        public static string Write(string message)
        {
            if (!Debug.Enabled)
            {
                return null;
            }
            bool retry = false;
            int writeAttempts = 10;
            do
            {
                try
                {
                    File.AppendAllText(LogFileName, message);
                    return message;
                }
                catch (Exception e)
                {
                    if (e is IOException)
                    {
                        retry = true;
                        Thread.Sleep(500);
                    }
                }
                if (!retry)
                {
                    break;
                }
            } while (--writeAttempts>0);
            return null;
        }

        /// <summary>
        /// Leading line breaks are written on their own; a message made only of them leaves an
        /// empty stamped line.
        /// </summary>
        public static string TimeStamp(string message)
        {
            //Strip any leading CrLf to start on a new line, and report they were removed
            while (message.Length > 0 && (message[0]=='\r' || message[0]=='\n'))
            {
                Write(message[0].ToString());
                message = message.Substring(1, message.Length - 1);
            }

            // WriteLine adds its own prefix, so the stored line carries two timestamps in
            // different formats.
            string Log = "[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + '.' + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "] : " + message;
            Debug.WriteLine(Log);

            return Log;
        }

        public static string TimeStampTitle(string title)
        {
            //Strip any leading CrLf to start on a new line, and report they were removed
            while (title.Length > 0 && (title[0] == '\r' || title[0] == '\n'))
            {
                Write(title[0].ToString());
                title = title.Substring(1, title.Length - 1);
            }

            // Title lines start with a line break and wrap the title in << >>; WriteLine again
            // adds its own prefix.
            string Log = System.Environment.NewLine+'[' + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + '.' + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "] : << "+title+" >>";
            Debug.WriteLine(Log);

            return Log;
        }

        /// <summary>
        /// Main logging call: prefixes "dd-MMM-yyyy HH:mm:ss.fff: " and ends with CRLF. Returns
        /// message without the prefix, or null when disabled or every attempt fails.
        /// </summary>
        public static string WriteLine(string message)
        {
            if (!Debug.Enabled)
            {
                return null;
            }

            string Log = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss")+'.'+DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + ": ";
            bool retry = false;
            int writeAttempts = 10;
            do
            {
                try
                {
                    File.AppendAllText(LogFileName, Log + message + "\r\n");
                    return message;
                }
                catch (Exception e)
                {
                    if (e is IOException)
                    {
                        retry = true;
                        Thread.Sleep(500);
                    }
                }
                if (!retry)
                {
                    break;
                }
            } while (--writeAttempts>0);
            return null;
        }

        /// <summary>
        /// Like WriteLine but with no timestamp prefix.
        /// </summary>
        public static string ErrorWriteLine(string message)
        {
            if (!Debug.Enabled)
            {
                return null;
            }
            bool retry = false;
            int writeAttempts = 10;
            do
            {
                try
                {
                    File.AppendAllText(LogFileName, message + "\r\n");
                    return message;
                }
                catch (Exception e)
                {
                    if (e is IOException)
                    {
                        retry = true;
                        Thread.Sleep(500);
                    }
                }
                if (!retry)
                {
                    break;
                }
            } while (--writeAttempts>0);
            return null;
        }
    }
}
