/*
 * Starts the kiosk as a single Windows Forms instance and routes unhandled failures from the UI
 * thread, unobserved tasks and the AppDomain into logs. Main takes a named mutex, registers the
 * three exception handlers and the catch mode, and then runs the Kiosk form. Each handler first
 * appends a block to a daily crash file through WriteCrashLog and then writes to the shared Log
 * singleton. UI and task failures show an Abort/Retry/Ignore dialog and exit only on Abort or when
 * the dialog fails. AppDomain failures are also written to the Windows event log, and a helper
 * reports the wininet connection state.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Configuration;
using System.Reflection;
using System.Threading;
using System.Net.NetworkInformation;
using Model;
using Helper;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace SoldaTro
{
    static class Program
    {
        static bool glExitApp = false;

        /// <summary>
        /// Native wininet call; its Boolean result is what IsConnectInternet returns.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(int Description, int ReservedValue);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createNew;
            // The mutex name is the assembly's full name, so a second launch of the same build
            // finds it already owned, gets createNew false and exits with code 0 without showing
            // anything; the using block holds the mutex for the whole of Application.Run.
            using (Mutex mutex = new Mutex(true, Assembly.GetExecutingAssembly().FullName, out createNew))
            {
                if (!createNew)
                {
                    Environment.Exit(0);
                }
                else
                {
                    // Handlers are wired before any form exists because SetUnhandledExceptionMode
                    // must run before the first window is created or it throws; CatchException
                    // sends UI-thread exceptions to Application_ThreadException instead of ending
                    // the process.
                    Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
                    TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                    // Catches what escapes everywhere else, including the rethrow from the catch
                    // block around Application.Run below.
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                    glExitApp = true;
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    try
                    {
                        // Blocks until the Kiosk form closes or a handler calls Application.Exit.
                        Application.Run(new Kiosk());
                    }
                    catch (Exception ex)
                    {
                        // An exception escaping the message loop is logged to both logs and then
                        // rethrown, so it reaches CurrentDomain_UnhandledException and the process
                        // ends.
                        WriteCrashLog("Main.ApplicationRun", ex);
                        Log.Instance.SaveLog(ex);
                        throw;
                    }
                    finally
                    {
                        // Runs on a normal exit too, so every run leaves an exit marker in the
                        // crash file.
                        WriteCrashLog("Main.ApplicationRun.Finally", "Application.Run exited");
                    }
                }
            }
        }

        /// <summary>
        /// Invoked for task exceptions that nobody awaited or read; Retry and Ignore both keep the
        /// program running, and only Abort or a failing dialog leads to Application.Exit.
        /// </summary>
        static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            WriteCrashLog("TaskScheduler.UnobservedTaskException", e.Exception);
            Log.Instance.SaveLog("TaskScheduler_UnobservedTaskException:" + e.Exception.Message);
            Log.Instance.SaveLog(e.Exception);
            // Result stays Cancel if the dialog itself throws; Abort exits the program below.
            DialogResult result = DialogResult.Cancel;
            try
            {
                // Mark exception as observed to prevent .Net 4 from tearing down the process
                e.SetObserved();

                // Show Dialog
                result = ShowThreadExceptionDialog("Windows Forms Error", e.Exception);
            }
            catch
            {
                // If even the detailed dialog fails, a plain box is shown and the finally block
                // exits whichever button is pressed.
                try
                {
                    MessageBox.Show("Fatal Windows Forms Error", "Fatal Windows Forms Error",
                        MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
                }
                finally
                {
                    Application.Exit();
                }
            }

            // Exits the program when the user clicks Abort.
            if (result == DialogResult.Abort)
                Application.Exit();
        }

        /// <summary>
        /// Runs for exceptions from any thread; when IsTerminating is true the process ends after
        /// this returns, so the handler can only record the failure.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            WriteCrashLog("AppDomain.UnhandledException", e.ExceptionObject);
            Log.Instance.SaveLog("CurrentDomain_UnhandledException");
            Log.Instance.SaveLog("IsTerminating : " + e.IsTerminating.ToString());
            Log.Instance.SaveLog(e.ExceptionObject.ToString());
            try
            {
                // The cast throws for an exception object that is not an Exception, which lands in
                // the catch below just as an event-log failure does.
                Exception ex = (Exception)e.ExceptionObject;
                string errorMsg = "An application error occurred. Please contact the adminstrator " +
                    "with the following information:\n\n";

                // Since we can't prevent the app from terminating, log this to the event log.
                if (!EventLog.SourceExists("ThreadException"))
                {
                    // Creating an event source needs administrative rights; without them this
                    // throws, and the catch below shows the fatal box and calls Application.Exit.
                    EventLog.CreateEventSource("ThreadException", "Application");
                }

                // Create an EventLog instance and assign its source.
                EventLog myLog = new EventLog();
                myLog.Source = "ThreadException";
                myLog.WriteEntry(errorMsg + ex.Message + "\n\nStack Trace:\n" + ex.StackTrace);
                Log.Instance.SaveLog("ThreadException");
                Log.Instance.SaveLog(ex.Message);
                Log.Instance.SaveLog(ex.StackTrace);
            }
            catch (Exception exc)
            {
                WriteCrashLog("AppDomain.UnhandledException.HandlerFailed", exc);
                Log.Instance.SaveLog(exc.Message);
                try
                {
                    MessageBox.Show("Fatal Non-UI Error. Could not write the error to the event log. Reason: "
                        + exc.Message, "Fatal Non-UI Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Builds the text from the exception's Message and StackTrace and returns which of Abort,
        /// Retry or Ignore was clicked; the callers treat only Abort as a request to exit.
        /// </summary>
        static DialogResult ShowThreadExceptionDialog(string title, Exception e)
        {
            // log exception
            Log.Instance.SaveLog("ShowThreadExceptionDialog:");
            Log.Instance.SaveLog(e);
            string errorMsg = "An application error occurred. Please contact the adminstrator " +
                "with the following information:\n\n";
            errorMsg = errorMsg + e.Message + "\n\nStack Trace:\n" + e.StackTrace;
            return MessageBox.Show(errorMsg, title, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
        }
        /// <summary>
        /// Receives UI-thread exceptions because of the CatchException mode set in Main; it follows
        /// the unobserved-task handler except that there is nothing to mark observed.
        /// </summary>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            WriteCrashLog("Application.ThreadException", e.Exception);
            Log.Instance.SaveLog("Application_ThreadException:" + e.Exception.Message);
            Log.Instance.SaveLog(e.Exception);
            DialogResult result = DialogResult.Cancel;
            try
            {
                result = ShowThreadExceptionDialog("Windows Forms Error", e.Exception);
            }
            catch
            {
                try
                {
                    MessageBox.Show("Fatal Windows Forms Error", "Fatal Windows Forms Error",
                        MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Stop);
                }
                finally
                {
                    Application.Exit();
                }
            }

            // Exits the program when the user clicks Abort.
            if (result == DialogResult.Abort)
                Application.Exit();
        }

        /// <summary>
        /// Appends one block per call to a per-day file named Crash_ plus the yyyyMMdd date, so all
        /// failures of one day share a file; the folder comes from the LogFolderPath app setting,
        /// with a fixed folder used when the setting is missing or blank.
        /// </summary>
        private static void WriteCrashLog(string source, object exceptionObject)
        {
            try
            {
                string folder = ConfigurationManager.AppSettings.Get("LogFolderPath");
                if (string.IsNullOrWhiteSpace(folder))
                {
                    folder = @"C:\RWL\log";
                }

                // CreateDirectory returns without error when the folder already exists, so it can
                // run on every call.
                Directory.CreateDirectory(folder);

                string file = Path.Combine(folder, "Crash_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
                Process process = Process.GetCurrentProcess();

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("==================================================");
                sb.AppendLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.AppendLine("Source: " + source);
                sb.AppendLine("Application: " + Application.ProductName);
                sb.AppendLine("Version: " + Application.ProductVersion);
                sb.AppendLine("ProcessId: " + process.Id);
                sb.AppendLine("ProcessName: " + process.ProcessName);
                sb.AppendLine("MachineName: " + Environment.MachineName);
                sb.AppendLine("UserName: " + Environment.UserName);
                sb.AppendLine("OSVersion: " + Environment.OSVersion);
                sb.AppendLine("Is64BitOS: " + Environment.Is64BitOperatingSystem);
                sb.AppendLine("Is64BitProcess: " + Environment.Is64BitProcess);
                sb.AppendLine("CurrentDirectory: " + Environment.CurrentDirectory);
                sb.AppendLine("BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory);
                sb.AppendLine("Exception:");
                // ToString on an exception includes its type, message, inner exceptions and stack
                // trace; a null object is written as the text null.
                sb.AppendLine(exceptionObject == null ? "null" : exceptionObject.ToString());
                sb.AppendLine();

                File.AppendAllText(file, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
                // Never let crash logging crash again.
            }
        }
        #region Other Function

        #region Network Status
        /// <summary>
        /// 網絡連線狀態
        /// 
        /// false(0)：表示網絡沒有連線，
        /// true(1)：表示網絡有連線。
        /// </summary>
        /// <returns></returns>
        public static bool IsConnectInternet()
        {
            int Description = 0;
            return InternetGetConnectedState(Description, 0);
        }
        #endregion


        #endregion
    }
}
