/*
 * Runs housekeeping and device I/O for the kiosk form. Static routines send every file in the
 * upload and log folders to the merchant web service and pull the download folder's files from it.
 * Each transfer tries at most twice, with a two-second pause between tries, and moves handled
 * files into time-stamped archive folders. File transfers serialize to JSON, encode with
 * Settings.MasterSecretCode and post one JsonData parameter through HttpWebRequestHelper;
 * Settings.EnvironmentalType picks the test or live endpoint. Instance methods marshal UI work
 * onto the form's thread with Invoke, print receipts or wristband labels and report the print,
 * prune old files, set per-user start at logon, and start an MQTT subscription.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json;
using Helper;
using System.Text;
using Model;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Win32;
using Model.ReturnData;

namespace SoldaTro
{
    public partial class Kiosk : Form
    {
        /// <summary>
        /// Reads every file in the upload folder fully into memory first, then posts them one by
        /// one. A file moves to the archive only after the service answers "1", so a file that
        /// fails both tries stays in place and is offered again on the next call. All contents are
        /// loaded before any request, so memory use grows with the total size of the folder.
        /// </summary>
        public static void UploadFileByAPIV2()
        {
            // Any exception, such as a locked file while reading or a failed move, ends the whole
            // run and is logged; files not yet processed wait for the next call.
            try
            {
                // 查詢Upload Folder內的資料
                List<TelriRixFileInfo> FileInfoList = new List<TelriRixFileInfo>();
                // Only files directly in this folder are collected, not subfolders. A missing
                // folder gives an empty list, so no request is sent.
                string uploadFolderPath = Settings.UploadPath;
                if (Directory.Exists(uploadFolderPath))
                {
                    string[] xFileInfoList = Directory.GetFiles(uploadFolderPath);
                    if (xFileInfoList != null && xFileInfoList.Length > 0)
                    {
                        foreach (string file in xFileInfoList)
                        {
                            System.IO.FileInfo Fileinfo = new System.IO.FileInfo(file);
                            TelriRixFileInfo Model = new TelriRixFileInfo()
                            {
                                Name = Fileinfo.Name,
                                Length = Fileinfo.Length,
                                LastModifyTime = Fileinfo.LastWriteTime
                            };
                            // GetFiles already returns full paths, and Path.Combine returns its
                            // second argument unchanged when that argument is rooted, so this
                            // yields the same path.
                            string filepath = Path.Combine(uploadFolderPath, file);
                            Model.FileContent = File.ReadAllBytes(filepath);
                            // The remote target folder has three levels: the current user's FTP
                            // user name with one fixed substring removed, then "RWL", then
                            // "upload". The log and download routines use the same first two
                            // levels.
                            Model.SaveFolder1 = StaffInfo.CurrentUser.FTPUsername.Replace("Octopus", "");
                            Model.SaveFolder2 = "RWL";
                            Model.SaveFolder3 = "upload";
                            FileInfoList.Add(Model);
                        }
                    }
                }
                // The test endpoint is the default; only EnvironmentalType 3 switches to the HTTPS
                // live endpoint, keeping the same interface and operation names.
                string url = "http://merchant-test.example/MerchantService.svc";
                string interfaceHeader = "IMerchantService";
                string interfaceName = "OctopusUploadFile";
                if (Settings.EnvironmentalType == 3)
                {
                    url = "https://merchant.example/MerchantService.svc";
                    interfaceHeader = "IMerchantService";
                    interfaceName = "OctopusUploadFile";
                }
                foreach (TelriRixFileInfo file in FileInfoList)
                {
                    // 呼叫 Merchant 提供的 API 來同步上傳記錄
                    Dictionary<object, object> parameters = new Dictionary<object, object>();
                    // Each file, content included, is serialized as one JSON object and encoded
                    // with the master secret before posting; the 60000 ms timeout applies to each
                    // request separately.
                    parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(file), Settings.MasterSecretCode));
                    string code = HttpWebRequestHelper.CreateHttpResponse(url, interfaceHeader, parameters, interfaceName, 60000);
                    // Only the exact reply "1" counts as success; any other text leads to one
                    // retry.
                    if (code == "1")
                    {
                        // The archive folder is named from the time of the move down to the second
                        // (yyyyMMddHHmmss), so files finished within the same second share one
                        // folder. Old_UploadPath must end with a separator because the stamp is
                        // appended directly.
                        string path = Settings.Old_UploadPath + DateTime.Now.ToString("yyyyMMddHHmmss") + "\\";
                        if (!Directory.Exists(path))
                            Directory.CreateDirectory(path);
                        string targetName = string.Format("{0}{1}", path, file.Name);
                        // The source is rebuilt by appending the name to the folder setting, which
                        // assumes UploadPath ends with a directory separator.
                        string source = (uploadFolderPath + file.Name);
                        File.Move(source, targetName);
                        continue;
                    }
                    else
                    {
                        // The single retry follows a fixed two-second pause that blocks the
                        // calling thread, and resends the same encoded parameters.
                        System.Threading.Thread.Sleep(2000);
                        code = HttpWebRequestHelper.CreateHttpResponse(url, interfaceHeader, parameters, interfaceName, 60000);
                        if (code == "1")
                        {
                            string path = Settings.Old_UploadPath + DateTime.Now.ToString("yyyyMMddHHmmss") + "\\";
                            if (!Directory.Exists(path))
                                Directory.CreateDirectory(path);
                            string targetName = string.Format("{0}{1}", path, file.Name);
                            string source = (uploadFolderPath + file.Name);
                            File.Move(source, targetName);
                            continue;
                        }
                        else
                        {
                            // After the second failure the file is left in the upload folder for a
                            // later run.
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }
        // 上傳Log文件至Mer (Log文件包括檔名 -> System Log / Merchant Log)
        public static void UploadLogFileByAPIV2(string Device)
        {
            // Follows the same two-try flow as the upload routine, but over
            // Settings.LogFolderPath. The name sent to the service carries the Device argument as
            // a prefix, while oldName keeps the local name used to move the file afterwards.
            try
            {
                // 查詢Upload Folder內的資料
                List<TelriRixFileInfo> FileInfoList = new List<TelriRixFileInfo>();
                string logFolderPath = Settings.LogFolderPath;
                if (Directory.Exists(logFolderPath))
                {
                    string[] xFileInfoList = Directory.GetFiles(logFolderPath);
                    if (xFileInfoList != null && xFileInfoList.Length > 0)
                    {
                        foreach (string file in xFileInfoList)
                        {
                            System.IO.FileInfo Fileinfo = new System.IO.FileInfo(file);
                            TelriRixFileInfo Model = new TelriRixFileInfo()
                            {
                                Name = Device + "_" + Fileinfo.Name,
                                oldName = Fileinfo.Name,
                                Length = Fileinfo.Length,
                                LastModifyTime = Fileinfo.LastWriteTime
                            };
                            string filepath = Path.Combine(logFolderPath, file);
                            Model.FileContent = File.ReadAllBytes(filepath);
                            Model.SaveFolder1 = StaffInfo.CurrentUser.FTPUsername.Replace("Octopus", "");
                            Model.SaveFolder2 = "RWL";
                            // The remote third level is "log" here instead of "upload".
                            Model.SaveFolder3 = "log";
                            FileInfoList.Add(Model);
                        }
                    }
                }
                string url = "http://merchant-test.example/MerchantService.svc";
                string interfaceHeader = "IMerchantService";
                string interfaceName = "OctopusUploadFile";
                if (Settings.EnvironmentalType == 3)
                {
                    url = "https://merchant.example/MerchantService.svc";
                    interfaceHeader = "IMerchantService";
                    interfaceName = "OctopusUploadFile";
                }
                foreach (TelriRixFileInfo file in FileInfoList)
                {
                    // 呼叫 Merchant 提供的 API 來同步上傳記錄
                    Dictionary<object, object> parameters = new Dictionary<object, object>();
                    parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(file), Settings.MasterSecretCode));
                    string code = HttpWebRequestHelper.CreateHttpResponse(url, interfaceHeader, parameters, interfaceName, 60000);
                    if (code == "1")
                    {
                        // Log archives are stamped only to the minute (yyyyMMddHHmm), so all logs
                        // moved within one minute land in one folder. A same-named file already
                        // there makes File.Move throw, which skips the remaining files through the
                        // outer catch.
                        string path = Settings.Old_LogFolderPath + DateTime.Now.ToString("yyyyMMddHHmm") + "\\";
                        if (!Directory.Exists(path))
                            Directory.CreateDirectory(path);
                        string targetName = string.Format("{0}{1}", path, file.oldName);     
                        // Built from oldName, not Name, because the local file never carried the
                        // device prefix; LogFolderPath needs a trailing separator.
                        string source = (logFolderPath + file.oldName);
                        File.Move(source, targetName);
                        continue;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(2000);
                        code = HttpWebRequestHelper.CreateHttpResponse(url, interfaceHeader, parameters, interfaceName, 60000);
                        if (code == "1")
                        {
                            string path = Settings.Old_LogFolderPath + DateTime.Now.ToString("yyyyMMddHHmm") + "\\";
                            if (!Directory.Exists(path))
                                Directory.CreateDirectory(path);
                            string targetName = string.Format("{0}{1}", path, file.oldName);
                            string source = (logFolderPath + file.oldName);
                            File.Move(source, targetName);
                            continue;
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }
        // 下載Merchant提供的白名單檔案
        public static void DownloadFileByAPIV2()
        {
            // Asks the service for this user's download files in one request. On a usable reply it
            // first archives whatever is already in Settings.DownloadPath, then writes each
            // returned file there. The folder then holds the newly returned files rather than a
            // mix with the previous set.
            try
            {
                DownloadFileInfo file = new DownloadFileInfo();
                file.SaveFolder1 = StaffInfo.CurrentUser.FTPUsername.Replace("Octopus", "");
                file.SaveFolder2 = "RWL";
                file.SaveFolder3 = "download";
                string url = "http://merchant-test.example/MerchantService.svc";
                string interfaceHeader = "IMerchantService";
                string interfaceName = "OctopusDownloadFile";
                if (Settings.EnvironmentalType == 3)
                {
                    url = "https://merchant.example/MerchantService.svc";
                    interfaceHeader = "IMerchantService";
                    interfaceName = "OctopusDownloadFile";
                }
                string content = CryptoUtils.DESEncode(JsonConvert.SerializeObject(file), Settings.MasterSecretCode);
                Dictionary<object, object> parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", CryptoUtils.DESEncode(JsonConvert.SerializeObject(file), Settings.MasterSecretCode));
                // 600000 ms gives this single request ten minutes, against one minute per request
                // in the uploads.
                int timeout = 600000;
                string code = HttpWebRequestHelper.CreateHttpResponse(url, interfaceHeader, parameters, interfaceName, timeout);
                // Replies "0", "2" and "3" are treated as failure codes and get one retry. Any
                // other reply is taken to be a JSON array of file records and parsed below.
                if (code != "0" && code != "2" && code != "3")
                {
                    // Copy file and Delete
                    string uploadFolderPath = Settings.DownloadPath;
                    if (Directory.Exists(uploadFolderPath))
                    {
                        string[] FileInfoList = Directory.GetFiles(uploadFolderPath);
                        if (FileInfoList != null && FileInfoList.Length > 0)
                        {
                            foreach (string file2 in FileInfoList)
                            {
                                System.IO.FileInfo Fileinfo = new System.IO.FileInfo(file2);
                                // The stamp is computed per file, so if a minute boundary passes
                                // mid-loop the archive is split across two folders.
                                string specifyfolder = Settings.Old_DownloadPath + DateTime.Now.ToString("yyyyMMddHHmm") + "\\";

                                if (!Directory.Exists(specifyfolder))
                                    Directory.CreateDirectory(specifyfolder);

                                string targetName = string.Format("{0}{1}", specifyfolder, Fileinfo.Name);
                                // The name is appended directly, so DownloadPath must end with a
                                // separator.
                                string source = (uploadFolderPath + Fileinfo.Name);
                                File.Move(source, targetName);
                            }
                        }
                    }
                    // Each record's FileContent holds the raw bytes. A null array makes the
                    // MemoryStream constructor throw, which ends the remaining files through the
                    // outer catch.
                    List<TelriRixFileInfo> FileInfoList3 = JsonConvert.DeserializeObject<List<TelriRixFileInfo>>(code);
                    foreach (TelriRixFileInfo file2 in FileInfoList3)
                    {
                        MemoryStream stream = new MemoryStream(file2.FileContent);
                        //檔名
                        string fileName1 = file2.Name;
                        //路徑
                        string fileName2 = Settings.DownloadPath;
                        string fileName = "";
                        // Folder and remote name are joined by plain concatenation, so a name such
                        // as "..\x.txt" would resolve outside the folder; IsWithinFolder rejects
                        // that case.
                        fileName = fileName2 + fileName1;
                        // A file whose resolved path leaves DownloadPath is skipped without a log
                        // entry, and the remaining records are still written.
                        if (!IsWithinFolder(fileName2, fileName))
                        {
                            continue;
                        }
                        if (!Directory.Exists(fileName2))
                        {
                            Directory.CreateDirectory(fileName2);
                        }
                        // FileMode.Create overwrites any file of the same name. The using block
                        // disposes the FileStream after WriteTo has copied the whole buffer.
                        using (FileStream fs = new FileStream(fileName, FileMode.Create))  //新建FileStream對象
                            stream.WriteTo(fs);
                        //關閉流
                        stream.Close();
                        stream = null;
                    }
                }
                else
                {
                    // This is the second and last attempt. If it also returns a failure code,
                    // nothing in the download folder is touched.
                    System.Threading.Thread.Sleep(2000);
                    code = HttpWebRequestHelper.CreateHttpResponse(url, interfaceHeader, parameters, interfaceName, timeout);
                    if (code != "0" && code != "2" && code != "3")
                    {
                        // Copy file and Delete
                        string uploadFolderPath = Settings.DownloadPath;
                        if (Directory.Exists(uploadFolderPath))
                        {
                            string[] FileInfoList = Directory.GetFiles(uploadFolderPath);
                            if (FileInfoList != null && FileInfoList.Length > 0)
                            {
                                foreach (string file2 in FileInfoList)
                                {
                                    System.IO.FileInfo Fileinfo = new System.IO.FileInfo(file2);
                                    string specifyfolder = Settings.Old_DownloadPath + DateTime.Now.ToString("yyyyMMddHHmm") + "\\";

                                    if (!Directory.Exists(specifyfolder))
                                        Directory.CreateDirectory(specifyfolder);

                                    string targetName = string.Format("{0}{1}", specifyfolder, Fileinfo.Name);
                                    string source = (uploadFolderPath + Fileinfo.Name);
                                    File.Move(source, targetName);
                                }
                            }
                        }
                        List<TelriRixFileInfo> FileInfoList3 = JsonConvert.DeserializeObject<List<TelriRixFileInfo>>(code);
                        foreach (TelriRixFileInfo file2 in FileInfoList3)
                        {
                            MemoryStream stream = new MemoryStream(file2.FileContent);
                            //檔名
                            string fileName1 = file2.Name;
                            //路徑
                            string fileName2 = Settings.DownloadPath;
                            string fileName = "";
                            fileName = fileName2 + fileName1;
                            if (!IsWithinFolder(fileName2, fileName))
                            {
                                continue;
                            }
                            if (!Directory.Exists(fileName2))
                            {
                                Directory.CreateDirectory(fileName2);
                            }
                            using (FileStream fs = new FileStream(fileName, FileMode.Create))  //新建FileStream對象
                                stream.WriteTo(fs);
                            //關閉流
                            stream.Close();
                            stream = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }
        /// <summary>
        /// Tests containment on resolved absolute paths. The base gets a trailing separator before
        /// the prefix check, so a sibling such as "C:\data2\f" isn't taken as inside "C:\data".
        /// Example: folder "C:\dl" becomes "C:\dl\"; "C:\dl\a.txt" passes, while "C:\dl\..\a.txt"
        /// resolves to "C:\a.txt" and fails. The comparison ignores case, and an empty or null
        /// folder means the current directory.
        /// </summary>
        private static bool IsWithinFolder(string folder, string filePath)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
        // 刪除Receipt文件
        public static void DeleteReceiptFile()
        {
            // Deletes files directly in the receipt folder whose last write is more than one
            // minute old; subfolders are ignored. An error on one file stops the loop and is
            // logged.
            try
            {
                string receiptFolder = Settings.ReceiptFolderPath;
                if (Directory.Exists(receiptFolder))
                {
                    string[] FileInfoList = Directory.GetFiles(receiptFolder);
                    if (FileInfoList != null && FileInfoList.Length > 0)
                    {
                        foreach (string file in FileInfoList)
                        {
                            System.IO.FileInfo Fileinfo = new System.IO.FileInfo(file);
                            // Example: a file last written 90 seconds ago is deleted, while one
                            // written 30 seconds ago is kept until a later call.
                            if (Fileinfo.LastWriteTime < DateTime.Now.AddMinutes(-1))
                            {
                                Fileinfo.Delete();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }
        // 發送 Device 操作 Message
        public static void UploadOctopusMessage(long DoType, string Content, string XFileTime = "")
        {
            // Reports a device operation to the IoT service: a DoType, free-text Content and an
            // optional XFileTime. The kiosk is identified by IP address, current version and MAC
            // address. The reply is parsed but nothing acts on it, and the empty catch drops every
            // exception without logging, so the caller never learns whether the report arrived.
            try
            {
                OctopusParam data = new OctopusParam();
                data.MasterSecret = "MASTER_SECRET_PLACEHOLDER";
                data.Version = "1.0.0";
                data.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                data.Language = 1;
                data.ClientType = 5;
                // Location and MacAdd both carry the local MAC address.
                data.Location = PublishFunction.GetMacAddr_Local();
                data.MacAdd = PublishFunction.GetMacAddr_Local();
                string back = "";
                data.DoType = DoType;
                data.Content = Content;
                data.XFileTime = XFileTime;
                Dictionary<object, object> parameters = new Dictionary<object, object>();
                // Encrypted with Settings.MerchantCallKey, not the master secret used by the file
                // transfers, and sent to "DeviceOperationEncrypt" rather than the plain
                // "DeviceOperation" used after wristband printing.
                parameters.Add("JsonData", CryptoUtils.Encrypt(JsonConvert.SerializeObject(data), Settings.MerchantCallKey));
                back = HttpWebRequestHelper.CreateHttpResponse(Settings.IoTInterfaceUrl, Settings.IoTInterfaceStartHeader, parameters, "DeviceOperationEncrypt", 60000);
                SubmitDeviceOperationResult result = JsonConvert.DeserializeObject<SubmitDeviceOperationResult>(back);
                // An empty StateList or a reply that doesn't deserialize makes this line throw,
                // and that ends in the empty catch.
                if (result.StateList[0].StateCode == State.Success && result.ResultData.ResultType == 1)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        public void CallClose()
        {
            // Invoke runs the delegate on the form's UI thread and blocks the caller until it
            // finishes, so this can be called from worker threads. It copies the run count and end
            // time into their labels and sets the window title to the current time.
            MethodInvoker setText = new MethodInvoker(() =>
            {
                labRunCount.Text = txtRunCount.Text;
                labEndTime.Text = txtEndTime.Text;
                Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            });
            this.Invoke(setText);
        }
        // Use Javascript call telririx
        public void CallTelriRixShowMessage(string Message)
        {
            // ExecuteScriptAsync calls the page's global JavaScript function TelriRixShowMessage
            // with Message as its one argument, without waiting for the script's result.
            MethodInvoker setText = new MethodInvoker(() =>
            {
                chromeBrowser.ExecuteScriptAsync("TelriRixShowMessage", new object[] { Message });
            });
            this.Invoke(setText);
        }
        /// <summary>
        /// Arms a WinForms timer, then shows a modal message box. MessageBox.Show runs its own
        /// message loop, so the timer still ticks while the box is open. After
        /// autoCloseMilliseconds (3000 by default) the tick stops and disposes the timer, looks up
        /// a window by the caption text and posts it message 0x0010.
        /// </summary>
        private void ShowAutoCloseMessageBox(string message, string caption, int autoCloseMilliseconds = 3000)
        {
            MethodInvoker setText = new MethodInvoker(() =>
            {
                Timer timer = new Timer { Interval = autoCloseMilliseconds };
                timer.Tick += (sender, e) =>
                {
                    timer.Stop();
                    
                    timer.Dispose();

                    // FindWindow returns the first top-level window with this exact title; if none
                    // is found, the tick ends there.
                    IntPtr messageBoxHandle = FindWindow(null, caption);
                    if (messageBoxHandle != IntPtr.Zero)
                        PostMessage(messageBoxHandle, 0x0010, IntPtr.Zero, IntPtr.Zero);
                };
                timer.Start();
                MessageBox.Show(message, caption);
            });
            // Runs directly when already on the UI thread, since a WinForms timer needs a thread
            // with a message loop. Otherwise it marshals with Invoke, which blocks the caller
            // until the box is dismissed.
            if (this.InvokeRequired)
                this.Invoke(setText);
            else
                setText();
        }

        // Print Receipt
        public void CallTelriRixWBPrint()
        {
            // Prints only when auto-print is on and there is either a receipt number not starting
            // with "NP" or a print URL. The ReceiptPrint dialog opens only if an invoice id,
            // recharge id or print URL is set; separately, any non-empty receipt number is
            // recorded through AddPrintRecord. Example: receipt "NP123" with no print URL prints
            // and records nothing. A print URL with no receipt number prints but records nothing.
            MethodInvoker setText = new MethodInvoker(() =>
            {
                if (StaffInfo.CurrentUser.AutoPrint)
                {
                    if ((!string.IsNullOrEmpty(StaffInfo.CurrentUser.txtOctopusReceiptNo) && !StaffInfo.CurrentUser.txtOctopusReceiptNo.StartsWith("NP")) || !string.IsNullOrEmpty(StaffInfo.CurrentUser.PrintWebUrl))
                    {
                        // Print Receipt
                        if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.txtInvoiceId) || !string.IsNullOrEmpty(StaffInfo.CurrentUser.OctopusRechargeId) || !string.IsNullOrEmpty(StaffInfo.CurrentUser.PrintWebUrl))
                        {
                            // Octopus Receipt
                            ReceiptPrint form = new ReceiptPrint();
                            // ShowDialog blocks inside the Invoke, so the calling thread waits
                            // until the receipt form closes before the record is sent.
                            form.ShowDialog();
                        }
                        // Add Print Record
                        if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.txtOctopusReceiptNo))
                        {
                            // 記錄 Octopus 的打印記錄
                            parameters = new Dictionary<object, object>();
                            // Replaces whatever the shared parameters member held before.
                            // OctopusParameters go out as plain JSON without the encoding used by
                            // the file transfers, and the reply is ignored.
                            parameters.Add("JsonData", JsonConvert.SerializeObject(StaffInfo.CurrentUser.OctopusParameters));
                            HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "AddPrintRecord");
                        }
                    }
                }
            });
            this.Invoke(setText);
        }

        // Print Receipt
        public void CallTelriRixWBPrintBackUp()
        {
            // Alternative print path through the WBPrint browser control. BindWBPrint loads the
            // page for the current OctopusDoType, and printing happens only if WaitWebPageLoad
            // reports the page ready and auto-print is on. A PrintInvoiceQuantity of 2 prints a
            // second copy; any other value prints once.
            MethodInvoker setText = new MethodInvoker(() =>
            {
                // Print Receipt
                BindWBPrint(StaffInfo.CurrentUser.OctopusDoType);
                if (WaitWebPageLoad())
                {
                    if (StaffInfo.CurrentUser.AutoPrint)
                    {
                        WBPrint.Print();
                        if (StaffInfo.CurrentUser.PrintInvoiceQuantity == 2)
                        {
                            WBPrint.Print();
                        }
                        // Add Print Record
                        if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.txtOctopusReceiptNo))
                        {
                            // 記錄 Octopus 的打印記錄
                            parameters = new Dictionary<object, object>();
                            parameters.Add("JsonData", JsonConvert.SerializeObject(StaffInfo.CurrentUser.OctopusParameters));
                            // After recording, the page is bound again, so the next print starts
                            // from a freshly loaded page; this rebinding happens only when a
                            // receipt number exists.
                            HttpWebRequestHelper.CreateHttpResponse(StaffInfo.CurrentUser.InterfaceUrl, StaffInfo.CurrentUser.InterfaceStartHeader, parameters, "AddPrintRecord");

                            // 重新定義頁面
                            BindWBPrint(StaffInfo.CurrentUser.OctopusDoType);
                        }
                    }
                }
            });
            this.Invoke(setText);
        }

        /// <summary>
        /// Creates a WinForms timer with a 1 ms interval that fires on a following message-loop
        /// pass. Timer_Tick stops it after the first tick, so KillMessageBox runs once shortly
        /// after the current UI work.
        /// </summary>
        private void StartKiller()
        {
            Timer timer;
            timer = new Timer();
            timer.Interval = 1;
            timer.Tick += new EventHandler(Timer_Tick);
            timer.Start();
        }
        /// <summary>
        /// Stopping the sender after the first call makes the repeating timer run only once.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            KillMessageBox();
            ((Timer)sender).Stop();
        }
        private void KillMessageBox()
        {
            // Targets a window titled exactly "MessageBox", so only boxes shown with that caption
            // are affected; if none is open, nothing happens.
            IntPtr ptr = FindWindow(null, "MessageBox");
            if (ptr != IntPtr.Zero)
            {
                PostMessage(ptr, 0x0010, IntPtr.Zero, IntPtr.Zero);
            }
        }
        /// <summary>
        /// Adds or removes this program in the current user's Windows Run key, whose entries start
        /// at logon. The value name is the last folder of the startup path and its data the full
        /// path of SoldaTro.exe there. Example: startup path C:\Apps\Kiosk gives name "Kiosk" and
        /// data C:\Apps\Kiosk\SoldaTro.exe. Flag "1" sets the entry and any other value removes it;
        /// a null flag throws and is logged.
        /// </summary>
        private void StartUp(string flag)
        {
            try
            {
                string exePath = Application.StartupPath;
                string proName = exePath.Substring(exePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                // Set Auto Startup
                if (flag.Equals("1"))
                {
                    if (regKey == null)
                    {
                        // CreateSubKey returns a writable key, so the SetValue below works on a
                        // newly created key as well.
                        regKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                    }
                    regKey.SetValue(proName, Path.Combine(exePath, "SoldaTro.exe"));
                }
                // Cancel Auto Startup
                else
                {
                    if (regKey != null)
                    {
                        // The false argument keeps DeleteValue from throwing when the value is
                        // already absent.
                        regKey.DeleteValue(proName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }
        // 清除瀏覽器緩存
        public void ClearWebBrowser()
        {
            // Launches rundll32 hidden with the Internet Options control panel entry point and a
            // fixed flag value. ShellExecute returns at once, so clearing goes on in the
            // background.
            ShellExecute(IntPtr.Zero,
                "open",
                "rundll32.exe",
                " InetCpl.cpl,ClearMyTracksByProcess 255",
                "",
                ShowCommands.SW_HIDE);
        }

        public void ShowServiceCall()
        {
        }
        // 隱藏瀏覽器錯誤視窗
        public void CheckWebBrowser()
        {
            // Clears the marker only when the text box holds exactly "Error"; any other value is
            // left as it is.
            string error = txtWebBrowserErrorCode.Text;
            if (error == "Error")
            {
                txtWebBrowserErrorCode.Text = "";
            }
        }
        // 視窗前置
        public void CheckWindowFront()
        {
            // Runs only when the user setting asks for it. Turning TopMost off and back on puts
            // the form at the top of the z-order again. Cross-thread checking is switched off
            // around these property sets and switched back on afterwards.
            if (StaffInfo.CurrentUser.CheckWindowsFront)
            {
                Control.CheckForIllegalCrossThreadCalls = false;
                TopMost = false;
                BringToFront();
                TopMost = true;
                Control.CheckForIllegalCrossThreadCalls = true;
            }
        }
        /// <summary>
        /// 打印腕帶_通過訪問憑證
        /// </summary>
        public void PrintWristbandByAccessCredentials(string Type, string AccessCredentialsIdList, string Title, string Remarks)
        {
            // Prints one wristband label, then reports the print. The QR payload is the fixed
            // prefix "M003||" plus the access credential id list, encrypted with the QR key, and
            // it appears twice on the label. Title and Remarks are drawn in Arial. Type "0"
            // selects the Adult.PCX image; any other Type selects Child.PCX.
            try
            {
                string key = "QR_ENCRYPTION_KEY_PLACEHOLDER";
                string qrcode = CryptoUtils.Encrypt("M003||" + AccessCredentialsIdList, key);
                // Commands are buffered between openport and closeport: setup configures the
                // label, clearbuffer empties the buffer, and nothing prints until printlabel.
                TSCLIB_DLL.openport("TSC TDP-225");
                TSCLIB_DLL.setup("26", "279", "4", "8", "1", "2", "0");

                TSCLIB_DLL.clearbuffer();
                TSCLIB_DLL.sendcommand("SET TEAR ON\n");
                // The QRCODE command is built by concatenation with the payload wrapped in double
                // quotes, so the payload must contain no double quote itself.
                string setQRCOD = "QRCODE " + 35 + "," + 944 + ",Q,5,A,0,M2,S7,\"" + qrcode + "\"";
                TSCLIB_DLL.sendcommand(setQRCOD);
                string setQRCOD2 = "QRCODE " + 35 + "," + 1751 + ",Q,5,A,0,M2,S7,\"" + qrcode + "\"";
                TSCLIB_DLL.sendcommand(setQRCOD2);
                TSCLIB_DLL.windowsfont(37, 1724, 16, 90, 2, 0, "Arial", Title);
                TSCLIB_DLL.windowsfont(160, 1724, 16, 90, 2, 0, "Arial", Remarks);
                string X = "26";
                string Y = "1188";
                if (Type == "0")
                {
                    TSCLIB_DLL.sendcommand(string.Format($"PUTPCX {X},{Y},\"Adult.PCX\""));
                }
                else
                {
                    TSCLIB_DLL.sendcommand(string.Format($"PUTPCX {X},{Y},\"Child.PCX\""));
                }
                TSCLIB_DLL.printlabel("1", "1");
                TSCLIB_DLL.closeport();
                // After printing, DoType 6 goes to the IoT service's plain DeviceOperation call as
                // unencoded JSON, and the reply in back is not checked.
                OctopusParam data = new OctopusParam();
                data.MasterSecret = "MASTER_SECRET_PLACEHOLDER";
                data.Version = "1.0.0";
                data.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                data.Language = 1;
                data.ClientType = 5;
                data.Location = PublishFunction.GetMacAddr_Local();
                data.MacAdd = PublishFunction.GetMacAddr_Local();
                string back = "";
                data.DoType = 6;
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(data));
                back = HttpWebRequestHelper.CreateHttpResponse(Settings.IoTInterfaceUrl, Settings.IoTInterfaceStartHeader, parameters, "DeviceOperation", 60000);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }
        /// <summary>
        /// 打印腕帶_通過訪問憑證V3
        /// </summary>
        public void PrintWristbandByAccessCredentialsV3(string AppEstateId, string Type, string AccessCredentialsIdList, string Title, string Remarks)
        {
            // Follows the same label flow as the method above, with a different layout. The QR
            // codes use other positions and parameters, and an extra EInfo.PCX image is placed.
            // Title and Remarks are sent as byte arrays with a CJK font name instead of Arial
            // strings.
            try
            {
                string key = "QR_ENCRYPTION_KEY_PLACEHOLDER";
                string qrcode = "";
                // For this one estate id the credential list goes into the QR code as it stands;
                // every other estate gets the encrypted "M003||" form.
                if (AppEstateId == "F6FFD7FCBD9AA981")
                {
                    qrcode = AccessCredentialsIdList; 
                }
                else
                {
                    qrcode = CryptoUtils.Encrypt("M003||" + AccessCredentialsIdList, key); 
                }                
                TSCLIB_DLL.openport("TSC TDP-225");
                TSCLIB_DLL.setup("26", "279", "4", "8", "1", "2", "0");

                TSCLIB_DLL.clearbuffer();
                TSCLIB_DLL.sendcommand("SET TEAR ON\n");
                string setQRCOD = "QRCODE " + 19 + "," + 1753 + ",Q,6,A,0,M2,S7,\"" + qrcode + "\"";
                TSCLIB_DLL.sendcommand(setQRCOD);
                string setQRCOD2 = "QRCODE " + 19 + "," + 934 + ",Q,6,A,0,M2,S7,\"" + qrcode + "\"";
                TSCLIB_DLL.sendcommand(setQRCOD2);
                // Encoding.Unicode produces UTF-16 little-endian bytes, which the byte-array
                // overload of windowsfont receives in place of a string.
                byte[] TitleBytes = System.Text.Encoding.Unicode.GetBytes(Title);
                TSCLIB_DLL.windowsfont(20, 1727, 16, 90, 2, 0, "黑體", TitleBytes);
                byte[] RemarksBytes = System.Text.Encoding.Unicode.GetBytes(Remarks);
                TSCLIB_DLL.windowsfont(175, 1727, 16, 90, 2, 0, "黑體", RemarksBytes);
                string X = "26";
                string Y = "1163";
                if (Type == "0")
                {
                    TSCLIB_DLL.sendcommand(string.Format($"PUTPCX {X},{Y},\"Adult.PCX\""));
                }
                else
                {
                    TSCLIB_DLL.sendcommand(string.Format($"PUTPCX {X},{Y},\"Child.PCX\""));
                }
                string X_EInfo = "260";
                // X is reused as the x position and X_EInfo as the y position, so EInfo.PCX lands
                // at 26, 260.
                TSCLIB_DLL.sendcommand(string.Format($"PUTPCX {X},{X_EInfo},\"EInfo.PCX\""));
                TSCLIB_DLL.printlabel("1", "1");
                TSCLIB_DLL.closeport();
                OctopusParam data = new OctopusParam();
                data.MasterSecret = "MASTER_SECRET_PLACEHOLDER";
                data.Version = "1.0.0";
                data.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                data.Language = 1;
                data.ClientType = 5;
                data.Location = PublishFunction.GetMacAddr_Local();
                data.MacAdd = PublishFunction.GetMacAddr_Local();
                string back = "";
                data.DoType = 6;
                parameters = new Dictionary<object, object>();
                parameters.Add("JsonData", JsonConvert.SerializeObject(data));
                back = HttpWebRequestHelper.CreateHttpResponse(Settings.IoTInterfaceUrl, Settings.IoTInterfaceStartHeader, parameters, "DeviceOperation", 60000);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }
        /// <summary>
        /// Keeps the title label 200 pixels narrower than the form; for example, a 1280-wide form
        /// gives a 1080-wide label.
        /// </summary>
        private void Kiosk_SizeChanged(object sender, EventArgs e)
        {
            titlelabel.Width = this.Width - 200;
        }

        /// <summary>
        /// Walks the tree depth first. It deletes each file whose last write is older than
        /// timeSpan, recurses into every subdirectory, then removes a subdirectory left with no
        /// files and no subdirectories. The starting directory itself is never removed. Example:
        /// with a 7-day span, a file last written 8 days ago is deleted and one from 6 days ago
        /// stays, so its folder stays too.
        /// </summary>
        public void DeleteFilesOlderThan(string directoryPath, TimeSpan timeSpan)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(directoryPath);

                FileInfo[] files = directory.GetFiles();
                foreach (FileInfo file in files)
                {
                    if (DateTime.Now - file.LastWriteTime > timeSpan)
                    {
                        // A failure on one file is logged with its name and the loop goes on.
                        // Failures outside this inner try, such as a missing directory, end that
                        // directory's walk and are logged by the outer catch, while the parent
                        // level continues.
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception ex)
                        {
                            // 处理文件删除错误
                            Log.Instance.SaveLog("Error deleting file: " + file.Name + " - " + ex.Message + ex.ToString());
                        }
                    }
                }
                
                // 递归处理子目录
                DirectoryInfo[] subDirectories = directory.GetDirectories();
                foreach (DirectoryInfo subDirectory in subDirectories)
                {
                    // 递归删除子目录中的文件
                    DeleteFilesOlderThan(subDirectory.FullName, timeSpan);

                    // 如果子目录为空，可以考虑删除子目录本身
                    if (subDirectory.GetFiles().Length == 0 && subDirectory.GetDirectories().Length == 0)
                    {
                        // Directory.Delete without recursion only succeeds on an empty folder,
                        // which the check above ensures. Folders that were already empty before
                        // the call are removed as well.
                        subDirectory.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }

        /// <summary>
        /// Builds a login token from the local MAC address and the user's current server time,
        /// joined by "|". It is encrypted with Encrypt and then encoded again with DESEncode, both
        /// under Settings.MasterSecretCode. Because the time is included, the token differs
        /// whenever the server time differs.
        /// </summary>
        public string GetMacAdressForLogin()
        {
            return CryptoUtils.DESEncode(CryptoUtils.Encrypt(PublishFunction.GetMacAddr_Local() + "|" 
                + StaffInfo.CurrentUser.CurrentServerTime.ToString(), Settings.MasterSecretCode), Settings.MasterSecretCode);
        }

        /// <summary>
        /// Opens the SpeedTest form modally, so the click handler returns only after that form
        /// closes.
        /// </summary>
        private void btnSpeedTest_Click(object sender, EventArgs e)
        {
            SpeedTest SpeedTest = new SpeedTest();
            SpeedTest.ShowDialog();
        }
        /// <summary>
        /// Starts the MQTT client only when the feature setting is on and the user has an MQTT
        /// host. The same service instance is shared with TelriRixJSEvent.Instance. The receive
        /// handler is attached before Start, so messages arriving once started reach
        /// MqttService_UpdateAfterReceive. As an async void method, its exceptions cannot be caught
        /// by the caller.
        /// </summary>
        private async void KPayStartTask()
        {
            if (Settings.EnableKPay && !string.IsNullOrEmpty(StaffInfo.CurrentUser.MQTTHost))
            {
                mqttService = new MqttService();
                TelriRixJSEvent.Instance.mqttService = mqttService;
                mqttService.UpdateAfterReceive += MqttService_UpdateAfterReceive;
                await mqttService.Start();
                // The subscription is sent after Start completes, to a topic built from the
                // service's own id; for example, serviceId 42 gives
                // business/device/42/ThirdUpdateStatus.
                await mqttService.Subscribe(new List<string>() { $"business/device/" + mqttService.service.serviceId + "/ThirdUpdateStatus" }.ToArray());
            }
        }
    }
}
