/*
 * Drives one update run in a window. Init reads VersionConfig.xml from the base directory,
 * downloads the archive to temp.zip in the current directory, and installs it through
 * DownloadHelper. It then relaunches the configured program, or rolls back from the backup folder
 * if installing fails. Init runs on a worker task and pushes its UI changes through
 * Dispatcher.Invoke, while a 100 ms DispatcherTimer polls temp.zip's size for progress, speed and
 * remaining time. SaveConfigXml writes the outcome and elapsed time back to the config file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Helper;
using Updater.Models;
using Updater.Utils;

namespace Updater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This is a DispatcherTimer, so dt_Tick runs on the UI thread and can set proBar directly.
        /// </summary>
        private DispatcherTimer dt = new DispatcherTimer();
        private UpdateVM vm = new Models.UpdateVM();
        /// <summary>
        /// This must name the same file DownloadZip writes into the directory Init passes in,
        /// because dt_Tick measures progress from its length.
        /// </summary>
        private string zipFile = Path.Combine(Directory.GetCurrentDirectory(), "temp.zip");
        /// <summary>
        /// Init replaces this with the config's DownLoadUrl before any download starts.
        /// </summary>
        private string sourceUrl = Path.Combine(Directory.GetCurrentDirectory(), "update.zip");
        private string softName = string.Empty;    
        private double zipCompleteSize;
        private double zipTotalSize;
        /// <summary>
        /// This unit applies to every size and speed shown. The config overrides it, and the
        /// conversions only handle Byte, KB, MB and GB.
        /// </summary>
        private string zipUnit = "KB";
        private bool DownloadIsComplete = false;
        /// <summary>
        /// Kept as a field so the count survives Init being called again after a failed download.
        /// </summary>
        private int retryDownload = 0;
        /// <summary>
        /// Started once in Window_Loaded, so the UsedTimes value that SaveConfigXml records covers
        /// every retry.
        /// </summary>
        Stopwatch sw = new Stopwatch();

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = vm;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            sw.Start();
            Init();
        }

        private void Init()
        {
            Task.Run(async () =>
            {
                try
                {                 
                    Dispatcher.Invoke(() => {
                        NLogger.DeviceEvent.Info("開始更新POS版本");
                        vm.CurrentState = "準備下載";
                        vm.Status = "正在獲取更新版本信息，請耐心等待";
                        lb_Status.Foreground =new SolidColorBrush((Color)ColorConverter.ConvertFromString("#a8996e"));
                    });
                    // GetVersionInfo appends the file name with no separator, so it relies on
                    // BaseDirectory ending in one.
                    Tuple<bool,UpdateInfo> resultRemote = GetVersionInfo(AppDomain.CurrentDomain.BaseDirectory);
                    // Returns without calling SaveConfigXml. The CurrentState set here is one of
                    // the two values that enable the tap-to-exit gesture.
                    if (!resultRemote.Item1)
                    {
                        sw.Stop();
                        Dispatcher.Invoke(() => {
                            NLogger.DeviceEvent.Info("獲取更新版本信息失敗");
                            vm.CurrentState = "獲取更新版本信息失敗";
                            vm.Status = "獲取更新版本信息失敗";
                            lb_Status.Foreground = new SolidColorBrush(Colors.Red);
                        });
                        return;
                    }


                    sourceUrl = resultRemote.Item2.DownLoadUrl;
                    softName = resultRemote.Item2.SoftName;
                    zipUnit =resultRemote.Item2.DownloadFileUnit;
                    if (!string.IsNullOrEmpty(resultRemote.Item2.DeviceExitPassword))
                    {
                        // Decrypted only when present. An empty value leaves DeviceExitPassword
                        // unset, so the exit gesture closes the app without asking for a password.
                        vm.DeviceExitPassword = CryptoUtils.Decrypt(resultRemote.Item2.DeviceExitPassword, "CHANGEME");
                    }

                    await Task.Delay(100);
                    bool retry = false;
                    Dispatcher.Invoke(() =>
                    {
                        string tempContent = resultRemote.Item2.UpdateContent;
                        if (!string.IsNullOrEmpty(tempContent))
                        {
                            lblIntro.Visibility = Visibility.Visible;
                            tb_IntroduceContent.Visibility = Visibility.Visible;
                            vm.VersionRemark = resultRemote.Item2.UpdateContent;
                        }
                        vm.CurrentState = "正在下載...";
                        vm.Status = "獲取更新版本信息成功，開始下載文件!";
                    });
                    await Task.Delay(100);
                    GetZipFileTotalSize();
                    // Seeds the estimate before any speed has been measured: 1 unit/s for MB,
                    // otherwise 1024. For example, a 50 MB total shows 50 s remaining, and a 2048
                    // KB total shows 2 s.
                    speed = zipUnit.ToUpper() == "MB" ? 1 : 1024;
                    FormatDownloadParms(speed);

                    string dir = Directory.GetCurrentDirectory();
                    // Started just before the blocking DownloadZip call, so temp.zip's growth is
                    // polled while the worker waits.
                    StartTimer();
                    var errMsg = "";
                    var flag = false;
                    try
                    {
                        flag = DownloadHelper.DownloadZip(sourceUrl, dir);
                    }
                    catch (Exception ex)
                    {
                        flag = false;
                        dt.Stop();
                    }

                    Dispatcher.Invoke(() =>
                    {
                        vm.SpeedStr = string.Empty;
                        vm.RemainStr = string.Empty;
                        if (flag)
                        {
                            DownloadIsComplete = true;
                            vm.Status = "文件已下載，正在複製文件";
                        }
                        else
                        {
                            //Download File Failed
                            if (++retryDownload <= 3) retry = true;
                            // The condition ++retryDownload <= 3 allows a retry after failures one
                            // to three, and the fourth failure falls back instead. Each tick
                            // decrements before displaying, so the countdown shows 11 down to 0
                            // and acts 12 seconds after it starts.
                            int cdSec = 12;

                            errMsg = "下載更新版本失敗";
                            // Runs inside Dispatcher.Invoke, so the pings block the UI thread for
                            // up to five 120 ms timeouts. The result only changes the error text.
                            var isTestConn = TestConnection();
                            if (!isTestConn)
                            {
                                errMsg = "網絡異常";
                            }
                            vm.Status = errMsg;

                            DispatcherTimer _timer1 = new DispatcherTimer();
                            _timer1.Interval = TimeSpan.FromSeconds(1);

                            // At zero, a retry calls Init again from the config read. Otherwise it
                            // records status "2" and launches SoftName.exe from the base
                            // directory, shutting down only if the launch succeeds.
                            // resultRemote.Item1 is always true here, because a false result
                            // returned earlier.
                            _timer1.Tick += (object s, EventArgs a) => { cdSec--; vm.Status = errMsg + (retry ? $"，將在{cdSec}秒後重試" : $"，將在{cdSec}秒後返回POS程式"); if (cdSec == 0) { _timer1.Stop(); { if (retry) { Init(); } else { SaveConfigXml(resultRemote.Item2, "2"); vm.Status = "正在重啟POS程式,請稍後!"; string baseDir = AppDomain.CurrentDomain.BaseDirectory; if (resultRemote.Item1 && !string.IsNullOrEmpty(resultRemote.Item2.SoftName)) { var name = resultRemote.Item2.SoftName; string upath = Path.Combine(baseDir, $"{name}.exe"); if (StartMainProcess(upath)) { Application.Current.Shutdown(); } } } } } };
                            _timer1.Start();

                            NLogger.DeviceEvent.Info(errMsg);
                            lb_Status.Foreground = new SolidColorBrush(Colors.Red);
                            dt.Stop();
                        }
                    });
                    // After a failed download the worker ends here, and what happens next is
                    // driven only by _timer1.
                    if (!flag) return;
                    flag = false;
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            vm.CurrentState = "正在更新";
                            vm.Status = "正在解壓文件...";
                        });
                        await Task.Delay(2000);
                        // proBar is reused for extraction progress. The download poller has
                        // already cleared the bar and stopped on a tick during the 2 s delay.
                        flag = DownloadHelper.UnZip(dir, dir, proBar);
                    }
                    catch (Exception ex)
                    {
                        flag = false;
                    }
                    this.Dispatcher.Invoke(() =>
                    {
                        if (flag)
                        {
                            // Records status "1" before relaunching. This path launches from the
                            // current directory, while the download-failure path launches from the
                            // base directory.
                            SaveConfigXml(resultRemote.Item2, "1");

                            vm.CurrentState = "更新完成";
                            vm.Status = "更新完成";
                            NLogger.DeviceEvent.Info("版本更新完成，當前版本號為:" + resultRemote.Item2.Version);
                            vm.Status = "正在重啟應用,請稍後!";
                            if (resultRemote.Item1 && !string.IsNullOrEmpty(resultRemote.Item2.SoftName))
                            {

                                var name = resultRemote.Item2.SoftName;
                                string upath = Path.Combine(dir, $"{name}.exe");
                                RebootKiosk(upath);

                            }
                           
                        }
                    });
                    // Success ends here. If the launch failed, StartMainProcess has already shown
                    // an error and the window stays open.
                    if (flag) return;

                    await Task.Delay(100);
                    var rollBackflag = false;
                    if (!flag)
                    {
                        try
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                errMsg = "更新失敗,正在恢復程式!";
                                vm.Status = errMsg;
                                lb_Status.Foreground = new SolidColorBrush(Colors.Red);
                                NLogger.DeviceEvent.Info(errMsg);
                            });
                            await Task.Delay(2000);
                            // RollBack copies the backup folder over the directory. It is false
                            // when no backup exists or the copy throws.
                            rollBackflag = DownloadHelper.RollBack(dir);
                        }
                        catch (Exception ex)
                        {
                            flag = false;
                        }
                    }

                    await Task.Delay(100);
                    // Status "2" is written whether or not the rollback succeeded.
                    SaveConfigXml(resultRemote.Item2, "2");
                    if (rollBackflag == true)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                        errMsg = "恢復成功,準備重啟POS程式!";
                        vm.Status = errMsg;
                        lb_Status.Foreground = new SolidColorBrush(Colors.Red);
                        NLogger.DeviceEvent.Info(errMsg);
                        if (resultRemote.Item1 && !string.IsNullOrEmpty(resultRemote.Item2.SoftName))
                        {
                            var name = resultRemote.Item2.SoftName;
                            string upath = Path.Combine(dir, $"{name}.exe");
                            RebootKiosk(upath);
                        }
                       });
                    }else {
                        this.Dispatcher.Invoke(() =>
                        {
                            // Together with the CurrentState set on the next line, this is the
                            // second end state that enables the exit gesture.
                            errMsg = "程式恢復失敗，如需協助，請聯絡職員。";
                            vm.CurrentState = "程式恢復失敗";
                            vm.Status = errMsg;
                            lb_Status.Foreground = new SolidColorBrush(Colors.Red);
                            NLogger.DeviceEvent.Info(errMsg);
                        });
                    }

                }
                catch(Exception ex)
                {
                    // Any other exception on the worker shows its stack trace, and the window
                    // stays open.
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(ex.StackTrace);
                       
                    });
                }


            });
        }


        /// <summary>
        /// Stops the stopwatch so UsedTimes is fixed at the moment of the first save. It stamps
        /// status, finish time and elapsed milliseconds, then hands a single-entry list to
        /// XmlHelper. Errors are only logged.
        /// </summary>
        private void SaveConfigXml(UpdateInfo up, string status)
        {
            try
            {
                sw.Stop();
                up.Status = status;
                up.DoneTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                up.UsedTimes = sw.ElapsedMilliseconds.ToString();
                XmlHelper.Instance.SaveToXml(AppDomain.CurrentDomain.BaseDirectory + "VersionConfig.xml", new System.Collections.Generic.List<UpdateInfo>() { up });
            }
            catch(Exception ex)
            {
                NLogger.Exception.Info(ex);
            }

        }

        /// <summary>
        /// Called inside Dispatcher.Invoke, so the 5 s sleep holds the UI thread before shutdown.
        /// If the launch fails, the app stays open with the error status.
        /// </summary>
        private void RebootKiosk(string exePath)
        {
            if (StartMainProcess(exePath))
            {
                System.Threading.Thread.Sleep(5000);
                Application.Current.Shutdown();
            }
        }
        /// <summary>
        /// The remaining time is truncated to whole seconds. For example, 3725 units left at 1
        /// unit/s gives 3725 s, shown as 01:02:05.
        /// </summary>
        private void FormatDownloadParms(double speed)
        {
            double sub = zipTotalSize - zipCompleteSize;
            int second = (int)(sub / speed);
            int hour = second / 3600;
            int minute = (second % 3600) / 60;
            int sec = (second % 3600) % 60;

            this.Dispatcher.Invoke(() =>
            {
                vm.Status = $"已下載:{zipCompleteSize} { zipUnit}/ {zipTotalSize} { zipUnit}";
                vm.SpeedStr = "下載速度:" + speed.ToString("F2") + $"{zipUnit}/S";
                // No measured progress (speed 0, or below 0 after a retried download) keeps the last estimate.
                if (speed > 0)
                    vm.RemainStr = "剩餘時間:" + hour.ToString().PadLeft(2, '0') + ":" + minute.ToString().PadLeft(2, '0') + ":" + sec.ToString().PadLeft(2, '0');
            });           
        }

        /// <summary>
        /// Kills every running process whose name matches, given without the .exe extension.
        /// </summary>
        private void KillProcess(string name)
        {
            Process[] pros = Process.GetProcessesByName(name);
            foreach (Process pro in pros)
            {
                pro.Kill();
            }
        }

        /// <summary>
        /// The runas verb needs UseShellExecute. If the elevation prompt is refused, Process.Start
        /// throws and this returns false. The method touches lb_Status, so it must run on the UI
        /// thread.
        /// </summary>
        private bool StartMainProcess(string path)
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo();
                start.UseShellExecute = true;
                start.FileName = path;
                start.Verb = "runas";
                Process.Start(start);
                return true;
            }
            catch(Exception ex)
            {
                NLogger.Exception.Info(ex);
                vm.Status = "啟動POS程式失敗，如需協助，請聯絡職員。";
                lb_Status.Foreground = new SolidColorBrush(Colors.Red);
                return false;
            }

        }
        /// <summary>
        /// Accepts either a full path that already contains the file name, or a directory that ends
        /// in a separator.
        /// </summary>
        private Tuple<bool, UpdateInfo> GetVersionInfo(string path)
        {
            string configPath = string.Empty;
            if (path.Contains("VersionConfig.xml"))
            {
                configPath = path;
            }
            else
            {
                configPath = path + "VersionConfig.xml";
            }

            return DownloadHelper.GetConfigInfo(configPath);
        }

        /// <summary>
        /// For example, 5,242,880 bytes becomes 5 with the MB unit or 5120 with KB. There is no
        /// Byte case, so bytes stay unchanged. A failed size lookup leaves 0, which makes dt_Tick
        /// skip its updates.
        /// </summary>
        private void GetZipFileTotalSize()
        {
            zipTotalSize = DownloadHelper.GetZipTotalSize(sourceUrl);
            switch (zipUnit)
            {
                case "KB":
                    zipTotalSize = zipTotalSize / 1024;
                    break;
                case "MB":
                    zipTotalSize = zipTotalSize / 1024 / 1024;
                    break;
                case "GB":
                    zipTotalSize = zipTotalSize / 1024 / 1024 / 1024;
                    break;
            }      
            zipTotalSize = Math.Round(zipTotalSize, 2);
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single handler when Init runs again on a
        /// retry.
        /// </summary>
        private void StartTimer()
        {
            dt.Interval = TimeSpan.FromMilliseconds(100);
            dt.Tick -= dt_Tick;
            dt.Tick += dt_Tick;
            dt.Start();
        }

        private void btnClose_Click(Object sender, RoutedEventArgs e)
        {

            Application.Current.Shutdown();
        }

        private int tickTimes = 0;
        double lastDown = 0;
        double speed = 0;
        private void dt_Tick(object sender, EventArgs e)
        { 
            // Nothing happens until DownloadZip has created temp.zip.
            if (File.Exists(zipFile))
            {
                if (zipTotalSize == 0)
                {
                    return;
                }

                switch (zipUnit) {
                    case "Byte":
                        zipCompleteSize = Math.Round((double)new FileInfo(zipFile).Length, 2);
                        break;
                    case "KB":
                        zipCompleteSize =Math.Round(new FileInfo(zipFile).Length/1024.0, 2);
                        break;
                    case "MB":
                        zipCompleteSize = Math.Round(new FileInfo(zipFile).Length / 1024.0 / 1024, 2);
                        break;
                    case "GB":
                        zipCompleteSize = Math.Round(new FileInfo(zipFile).Length / 1024.0 / 1024 /1024, 2);
                        break;
                }


                // Once the download has finished, the bar is cleared and polling stops.
                if (DownloadIsComplete)
                {
                    proBar.Value = 0;
                    dt.Stop();
                }
                else
                {
                    // For example, 50 KB of a 200 KB total gives 25. Every tenth tick, about one
                    // second, speed becomes the units gained since the last measurement.
                    proBar.Value = Convert.ToDouble(Math.Round(((zipCompleteSize / zipTotalSize) * 100), 2));
                    if (++tickTimes == 10)
                    {
                        speed = zipCompleteSize - lastDown;
                        lastDown = zipCompleteSize;
                        tickTimes = 0;
                    }
                    FormatDownloadParms(speed);

                }

      
            }
       
        }

        /// <summary>
        /// A ring of the last five tap times, in ticks, starting at zero.
        /// </summary>
        long[]  mouseDownTimes = new long[5];
        int mouseDownTimesPointer = -1;
        private void imgDownload_MouseDown(object sender, MouseButtonEventArgs e)
        {
            mouseDownTimesPointer = (mouseDownTimesPointer + 1) % mouseDownTimes.Length;
            mouseDownTimes[mouseDownTimesPointer] = DateTime.Now.Ticks;

            var start = mouseDownTimes[mouseDownTimesPointer];
            var nextPointer = mouseDownTimesPointer + 1;
            if (nextPointer == mouseDownTimes.Length) nextPointer = 0;

            var nextDown = mouseDownTimes[nextPointer];
            // After the current tap is stored, the next slot holds the oldest of the last five
            // taps. A difference of at most TicksPerSecond (10,000,000) therefore means five taps
            // within one second. The zeroed initial slots stop the gesture from firing before five
            // taps have been recorded.
            if (start-nextDown <= TimeSpan.TicksPerSecond)
            {
                // Only the config-read failure and the restore failure end states respond to the
                // gesture.
                if (vm.CurrentState == "程式恢復失敗" || vm.CurrentState == "獲取更新版本信息失敗")
                {
                    if (string.IsNullOrEmpty(vm.DeviceExitPassword))
                    {
                        NLogger.DeviceEvent.Info($"Without Password Updater ShutDown");
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        // Shows the password control cleared and focused, so typing goes straight
                        // to it.
                        vm.IsShowLogoutInput = true;
                        epInput.txbUserPass.Password = string.Empty;
                        epInput.txbUserPass.Focus();
                    }
                }


            }
        }

        private void Grid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Sends up to five pings with a 120 ms timeout to a fixed public host and returns true on
        /// the first success. A PingException counts as no connection.
        /// </summary>
        public bool TestConnection()
        {
            Ping ping = new Ping();//创建Ping对象  
            try
            {
                int pingCount = 5;
                bool flag = false;
                while(pingCount-- >0)
                {
                    PingReply pingReply = ping.Send("www.baidu.com", 120);//Ping的地址和超时时间为ms  
                    if (pingReply.Status == IPStatus.Success)
                    {
                        flag = true;
                        break;
                    }
                }
                return flag;
            }
            catch (PingException e)
            {
                return false;
            }
        }
    }
}
