/*
 * Moves files between this machine and an FTP server with FtpWebRequest, and reports outcomes
 * through the local log, a remote log call and an emailed failure notice. Each operation builds a
 * fresh request through GetRequest, which sets credentials, turns off the proxy and keep-alive,
 * and can turn on SSL. Uploads first write to a GUID-named file and then rename it to its final
 * name, deleting the temporary file if the rename fails. Downloads write to a GUID-named local
 * file and move it onto the target name only after a complete transfer. UploadFileA8 sends the
 * notice on any failure, while UploadFile and DownloadFile send it only once the caller's attempt
 * number passes a threshold. Calls share the static parameters dictionary, the current user's
 * log-routing flag and, once SSL is used, the process-wide certificate callback.
 */
using Helper;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using Model;
using System.Net.Sockets;

namespace SoldaTro
{
    public class FTPHelper
    {
        /// <summary>
        /// Form data for the failure notice: each notice assigns a new dictionary here holding a
        /// single JsonData entry and then posts it.
        /// </summary>
        private static Dictionary<Object, Object> parameters;
        /// <summary>
        /// Returns 1 on success, 2 when targetDir is blank, 3 when writing the data fails, 4 when
        /// the rename fails and 5 when the cleanup delete also fails. A blank targetDir does not
        /// stop the upload, and code 2 is kept only if no later step fails. Any code other than 1
        /// triggers the failure notice.
        /// </summary>
        public static int UploadFileA8(FileInfo fileinfo, string targetDir, string hostname, string username, string password, string Port, bool FTPEnableSsl)
        {
            Int32 ResultType = 1;
            try
            {
                string Error = "";
                if (targetDir.Trim() == "")
                {
                    ResultType = 2;
                }
                string GuidName = Guid.NewGuid().ToString();
                // The GUID name keeps the partly written data under a name no other file uses
                // until the rename step gives it its final name.
                string uri = "FTP://" + hostname + ":" + Port + "//" + targetDir + "/" + GuidName;
                var request = GetRequest(uri, username, password, FTPEnableSsl);
                // STOR creates or overwrites the file at uri. UseBinary sends the bytes unchanged,
                // and passive mode has the client open the data connection.
                request.Method = "STOR";

                request.UseBinary = true;

                request.UsePassive = true;
                request.Proxy = null;

                // Declares the upload size in advance from the local file length.
                request.ContentLength = fileinfo.Length;
                int buffLength = 2048;
                byte[] buff = new byte[buffLength];
                int contentLen;
                //打开一个文件流(System.IO.FileStream) 去读上传的文件
                using (FileStream fs = fileinfo.OpenRead())
                {
                    try
                    {
                        //把上传的文件写入流
                        using (Stream strm = request.GetRequestStream())
                        {

                            // Copies the file in 2048-byte chunks and stops after the first read
                            // that returns fewer than 2048 bytes. A 5000-byte file goes out as
                            // 2048, 2048 and 904 bytes. A 4096-byte file ends with one extra
                            // zero-length write.
                            do
                            {
                                contentLen = fs.Read(buff, 0, buffLength);
                                strm.Write(buff, 0, contentLen);
                            } while (contentLen >= buffLength);
                            strm.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // GetRequestStream connects and logs in, so a refused connection or login
                        // also lands here and is reported as code 3.
                        Helper.Log.Instance.SaveLog(ex);
                        ResultType = 3;
                        Error = ex.ToString();
                    }
                    finally
                    {
                        fs.Close();
                    }
                }
                // 更改文件名
                request = null;
                // A used FtpWebRequest cannot be sent again, so the rename needs a new request on
                // the same GUID uri. Because KeepAlive is off, it opens its own connection.
                request = GetRequest(uri, username, password, FTPEnableSsl);
                request.Method = "RENAME";
                // The target is a bare name, so the file stays in targetDir. Example: settle.dat
                // becomes settle.dat followed by 14 digits of local time. After a failed write the
                // rename is skipped, so the partial file keeps its GUID name and the result stays 3.
                request.RenameTo = fileinfo.Name + DateTime.Now.ToString("yyyyMMddHHmmss");
                try
                {

                    //獲取FTP服務器的響應

                    if (ResultType != 3)
                        request.GetResponse();
                }
                catch (Exception ex)
                {
                    Helper.Log.Instance.SaveLog(ex);
                    // At this point the data is on the server under the GUID name but could not be
                    // renamed, so a third request deletes the temporary file. Code 5 means that
                    // file may still be there.
                    ResultType = 4;
                    Error = ex.ToString();
                    //如果出現錯誤會刪除上傳的文件
                    try
                    {
                        request = GetRequest(uri, username, password, FTPEnableSsl);
                        request.Method = "DELE";
                        request.GetResponse();
                    }
                    catch (Exception ex2)
                    {
                        Helper.Log.Instance.SaveLog(ex2);
                        ResultType = 5;
                        Error = ex2.ToString();
                    }
                }
                finally
                {
                }
                if (ResultType == 1)
                {
                    string Mesaage = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                    Mesaage += "<Function call><Upload File>\r\n";
                    Mesaage += "<Log Message>\r\n";
                    Mesaage += "<return code,file name,FTP><success," + fileinfo.FullName + ",FTP://" + hostname + "/" + targetDir + "/" + fileinfo.Name + ">";
                    Helper.Log.Instance.SaveLog(Mesaage);
                }
                else
                {
                    string Mesaage = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                    Mesaage += "<Function call><Upload File>\r\n";
                    Mesaage += "<Log Message>\r\n";
                    Mesaage += "<return code,file name,FTP><failed," + fileinfo.FullName + ",FTP://" + hostname + "/" + targetDir + "/" + fileinfo.Name + ">";
                    Helper.Log.Instance.SaveLog(Mesaage);
                    // Builds the notice from the signed-in user's session on
                    // StaffInfo.CurrentUser, this machine's IP and MAC address, the local and
                    // remote file locations and the result code, then sends it as JSON.
                    OctopusParam _para = new OctopusParam();
                    _para.MasterSecret = Settings.MasterSecretEnCode;
                    _para.UserId = StaffInfo.CurrentUser.UserId;
                    _para.UserToken = StaffInfo.CurrentUser.UserToken;
                    _para.Version = "1.0.0";
                    _para.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    _para.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                    _para.Location = PublishFunction.GetMacAddr_Local();
                    _para.Language = 1;
                    _para.ClientType = 5;
                    _para.EmaiList = "N/A";
                    _para.Title = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統上載文件失敗";
                    _para.CallHi = "系統管理員：";
                    _para.Content = "以下為失敗信息 <br>";
                    _para.Content += "機器MAC：" + PublishFunction.GetMacAddr_Local() + "<br>";
                    _para.Content += "機器IP：" + PublishFunction.GetIpAddress() + "<br>";
                    _para.Content += "需上載文件位置：" + fileinfo.FullName + "<br>";
                    _para.Content += "上載位置：FTP://" + hostname + ":" + Port + "/" + targetDir + "/" + fileinfo.Name + "<br>";
                    _para.Content += "ResultType" + ResultType.ToString();
                    string CallbackUrl = "";
                    string Operation = "SendMail";
                    // Two specific merchant ids switch the operation name to SendMailVJ; every
                    // other merchant uses SendMail.
                    if ((StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB") || (StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6"))
                    {
                        Operation = "SendMailVJ";
                    }
                    parameters = new Dictionary<Object, Object>();
                    parameters.Add("JsonData", JsonConvert.SerializeObject(_para));
                    // Posts the single JsonData field with the chosen operation to the interface
                    // URL and header stored on the current user.
                    CallbackUrl = Helper.HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader,
                    parameters, Operation, 60000);
                }

                request = null;
            }
            catch (Exception ex)
            {
                // Logs any exception not handled by the inner blocks before ResultType is
                // returned.
                Helper.Log.Instance.SaveLog(ex);
            }
            return ResultType;
        }
        /// <summary>
        /// Runs the same temporary-name upload as UploadFileA8, with 180-second timeouts, an
        /// optional Device prefix on the final name and no timestamp. Result codes are the same.
        /// Again is the caller's attempt number: it is logged on a failed rename and gates the
        /// failure notice.
        /// </summary>
        public static int UploadFile(FileInfo fileinfo, string targetDir, string hostname, string username, string password, string Port, bool FTPEnableSsl, int Again, string Device)
        {
            Int32 ResultType = 1;
            try
            {
                // For uploads into the log directory, this sets the current user's flag so this
                // method's own result messages go only to the local log and not to the remote log
                // call. The flag is cleared near the end of the method.
                if (targetDir.Trim() == "log")
                {
                    StaffInfo.CurrentUser.ProhibitWritingToLogOctopus = true;
                }
                string Error = "";
                if (targetDir.Trim() == "")
                {
                    ResultType = 2;
                }
                string GuidName = Guid.NewGuid().ToString();
                string uri = "FTP://" + hostname + ":" + Port + "//" + targetDir + "/" + GuidName;
                var request = GetRequest(uri, username, password, FTPEnableSsl);
                // Errors outside the write itself, such as opening the local file, are logged here
                // together with the uri. Only the inner handler sets code 3.
                try
                {
                    request.Method = "STOR";

                    request.UseBinary = true;

                    request.UsePassive = true;
                    request.Proxy = null;

                    request.ContentLength = fileinfo.Length;
                    // Both timeouts are in milliseconds, so 180000 / 1000 gives 180 seconds, or 3
                    // minutes each.
                    request.Timeout = 180000;
                    request.ReadWriteTimeout = 180000;
                    int buffLength = 2048;
                    byte[] buff = new byte[buffLength];
                    int contentLen;
                    //打开一个文件流(System.IO.FileStream) 去读上传的文件
                    using (FileStream fs = fileinfo.OpenRead())
                    {
                        try
                        {
                            //把上传的文件写入流
                            using (Stream strm = request.GetRequestStream())
                            {

                                // Uses the same chunked copy as UploadFileA8, ending after the
                                // first read shorter than 2048 bytes.
                                do
                                {
                                    contentLen = fs.Read(buff, 0, buffLength);
                                    strm.Write(buff, 0, contentLen);
                                } while (contentLen >= buffLength);
                                strm.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logs the local path ahead of the exception so the failure can be
                            // tied to its file. Code 3 makes the rename below be skipped.
                            Helper.Log.Instance.SaveLog("文件寫入失敗：" + fileinfo.FullName);
                            Helper.Log.Instance.SaveLog(ex);
                            ResultType = 3;
                            Error = ex.ToString();
                        }
                        finally
                        {
                            fs.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Helper.Log.Instance.SaveLog(ex.ToString() + "\r\n URI:" + uri);
                }

                // 更改文件名
                request = null;
                // A fresh request is needed here for the same reason as in UploadFileA8.
                request = GetRequest(uri, username, password, FTPEnableSsl);
                request.Method = "RENAME";
                // Prefix the device name so that files with the same name from different devices do not clash
                if (!string.IsNullOrWhiteSpace(Device))
                {
                    // Example: Device A1 and file batch.txt give the final name A1_batch.txt. A
                    // null, empty or whitespace Device keeps batch.txt.
                    request.RenameTo = Device + "_" + fileinfo.Name;
                }
                else
                {
                    request.RenameTo = fileinfo.Name;
                }
                
                //並將名字修改為文件上傳時的名字（寫入失敗時不改名）
                try
                {

                    //獲取FTP服務器的響應

                    if (ResultType != 3)
                        request.GetResponse();
                }
                catch (Exception ex)
                {
                    // On a failed rename, the GUID file is deleted as in UploadFileA8. The attempt
                    // number is then logged, with a message that depends on whether targetDir is
                    // log.
                    Helper.Log.Instance.SaveLog(ex);
                    ResultType = 4;
                    Error = ex.ToString();
                    //如果出現錯誤會刪除上傳的文件
                    try
                    {
                        request = GetRequest(uri, username, password, FTPEnableSsl);
                        request.Method = "DELE";
                        request.GetResponse();
                    }
                    catch (Exception ex2)
                    {
                        Helper.Log.Instance.SaveLog("文件上傳失敗：" + fileinfo.FullName);
                        Helper.Log.Instance.SaveLog(ex2);
                        ResultType = 5;
                        Error = ex2.ToString();
                    }

                    if (targetDir.Trim() == "log")
                    {
                        Helper.Log.Instance.SaveLog("第" + Again.ToString() + "次重試上載【Log文件】URI：" + uri);
                    }
                    else
                    {
                        Helper.Log.Instance.SaveLog("第" + Again.ToString() + "次重試上載【上數文件】URI：" + uri);
                    }
                }
                finally
                {
                }
                // On success, the summary goes to the local log while the log-directory flag is
                // set, and to the remote log call otherwise.
                if (ResultType == 1)
                {
                    string Mesaage = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                    Mesaage += "<Function call><Upload File>\r\n";
                    Mesaage += "<Log Message>\r\n";
                    Mesaage += "<return code,file name,FTP><success," + fileinfo.FullName + ",FTP://" + hostname + "/" + targetDir + "/" + fileinfo.Name + ">";
                    //本機寫Log不需要去打API上資料
                    if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                    {
                        Helper.Log.Instance.SaveLog(Mesaage);
                    }
                    else
                    {
                        Helper.Log.Instance.OctopusSaveLog(Mesaage, DateTime.Now);
                    }
                    
                }
                else
                {
                    // Failures on attempts up to 3 return with only the earlier logging. Example:
                    // Again 3 sends nothing, while Again 4 logs the failure summary and sends the
                    // notice.
                    if (Again > 3)
                    {
                        string Mesaage = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                        Mesaage += "<Function call><Upload File>\r\n";
                        Mesaage += "<Log Message>\r\n";
                        Mesaage += "<return code,file name,FTP><failed," + fileinfo.FullName + ",FTP://" + hostname + "/" + targetDir + "/" + fileinfo.Name + ">";
                        //本機寫Log不需要去打API上資料
                        if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                        {
                            Helper.Log.Instance.SaveLog(Mesaage);
                        }
                        else
                        {
                            Helper.Log.Instance.OctopusSaveLog(Mesaage, DateTime.Now);
                        }
                        OctopusParam _para = new OctopusParam();
                        _para.MasterSecret = Settings.MasterSecretEnCode;
                        _para.UserId = StaffInfo.CurrentUser.UserId;
                        _para.UserToken = StaffInfo.CurrentUser.UserToken;
                        _para.Version = "1.0.0";
                        _para.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                        _para.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                        _para.Location = PublishFunction.GetMacAddr_Local();
                        _para.Language = 1;
                        _para.ClientType = 5;
                        _para.EmaiList = "N/A";
                        // The notice title is one text for the log directory and another for every
                        // other directory.
                        if (targetDir.Trim() == "log")
                        {
                            _para.Title = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統上載【Log文件】失敗";
                        }
                        else
                        {
                            _para.Title = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統上載【上數文件】失敗";
                        }
                        
                        _para.CallHi = "系統管理員：";
                        _para.Content = "以下為失敗信息 <br>";
                        _para.Content += "機器MAC：" + PublishFunction.GetMacAddr_Local() + "<br>";
                        _para.Content += "機器IP：" + PublishFunction.GetIpAddress() + "<br>";
                        _para.Content += "需上載文件位置：" + fileinfo.FullName + "<br>";
                        _para.Content += "上載位置：FTP://" + hostname + ":" + Port + "/" + targetDir + "/" + fileinfo.Name + "<br>";
                        _para.Content += "ResultType" + ResultType.ToString();
                        string CallbackUrl = "";
                        string Operation = "SendMail";
                        if ((StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB") || (StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6"))
                        {
                            Operation = "SendMailVJ";
                        }
                        parameters = new Dictionary<Object, Object>();
                        parameters.Add("JsonData", JsonConvert.SerializeObject(_para));
                        CallbackUrl = Helper.HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader,
                        parameters, Operation, 60000);
                    }                
                }
                // Clears the flag set at the start, so later uploads and downloads send their
                // summaries to the remote log call again.
                if (targetDir.Trim() == "log")
                {
                    StaffInfo.CurrentUser.ProhibitWritingToLogOctopus = false;
                }   
                request = null;
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
            }
            return ResultType;
        }
        /// <summary>
        /// Downloads FtpDir/FtpFile into localDir under a GUID name and moves it to
        /// localDir/FtpFile after a complete transfer. Returns 1 on success. index is the caller's
        /// attempt number and gates the failure notice.
        /// </summary>
        public static int DownloadFile(string localDir, string FtpDir, string FtpFile, string hostname, string username, string password, string Port, bool FTPEnableSsl, int index)
        {
            Int32 ResultType = 1;
            string uri = "FTP://" + hostname + ":" + Port + "/" + FtpDir + "/" + FtpFile;
            string GuidName = Guid.NewGuid().ToString();
            // The temporary file sits in the same localDir as the target, so the final move stays
            // within one directory.
            string _localfile = localDir + "/" + GuidName;

            var request = GetRequest(uri, username, password, FTPEnableSsl);
            try
            {

                request.Method = "RETR";

                request.UseBinary = true;

                request.UsePassive = true;
                request.Proxy = null;
                request.Timeout = 180000;
                request.ReadWriteTimeout = 180000;
                // Copies the RETR data stream into a new local file. FileMode.CreateNew throws if
                // that path already exists.
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    using (Stream ftpStream = response.GetResponseStream())
                    {
                        using (FileStream fs = new FileStream(_localfile, FileMode.CreateNew))
                        {
                            try
                            {

                                byte[] bytes = new byte[2048];

                                int size = 0;

                                // Reads until the server stream returns 0 bytes. A 5000-byte file
                                // arrives as 2048, 2048, 904 and then 0.
                                do
                                {

                                    size = ftpStream.Read(bytes, 0, bytes.Length);

                                    fs.Write(bytes, 0, size);

                                } while (size != 0);
                                ftpStream.Close();
                                fs.Flush();
                                fs.Close();
                            }
                            catch (Exception ex)
                            {
                                Helper.Log.Instance.SaveLog(ex);
                                // A transfer error sets 2 and removes the partial temporary file.
                                ResultType = 2;
                                fs.Close();
                                File.Delete(_localfile);
                            }
                        }
                        ftpStream.Close();
                    }
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                // Covers connection, login and missing-file errors raised by GetResponse, logged
                // with the uri and the remote file name.
                ResultType = 3;
                Helper.Log.Instance.SaveLog(ex.ToString() + "\r\n URI:" + uri + "\r\n FtpFile：" + FtpFile);
            }

            // File.Move will not overwrite an existing file, so any old copy is deleted first,
            // but only after a complete download; otherwise the move fails and the old copy stays.
            // File.Delete does not throw when the file is absent.
            try
            {
                if (ResultType == 1)
                    File.Delete(localDir + "/" + FtpFile);
                File.Move(_localfile, localDir + "/" + FtpFile);
            }
            catch (Exception ex)
            {
                // Trace of code 2: the temporary file was already deleted, so File.Move throws on
                // the missing source and the result becomes 3. In the same way, a download failure
                // before the move ends as 3.
                Helper.Log.Instance.SaveLog("第" + index.ToString() + "次重試下載文件URI：" + uri);
                Helper.Log.Instance.SaveLog(ex);
                ResultType = 3;
                File.Delete(_localfile);
            }
            //對文件做重新命名
            if (ResultType == 1)
            {
                string Mesaage = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                Mesaage += "<Function call><Download File>\r\n";
                Mesaage += "<Log Message>\r\n";
                Mesaage += "<return code,file name,FTP><success," + localDir + "\\" + FtpFile + "," + uri.ToString() + ">";
                // Routes the summary as in UploadFile: while a log-directory upload has the flag
                // set, it goes only to the local log.
                if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                {
                    Helper.Log.Instance.SaveLog(Mesaage);
                }
                else
                {
                    Helper.Log.Instance.OctopusSaveLog(Mesaage, DateTime.Now);
                }
            }
            else
            {
                // With index 2 or lower the method returns quietly. From index 3 onward it logs
                // the failure summary and sends the notice.
                if (index > 2)
                {
                    string Mesaage = "<Date & Time><" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ">\r\n";
                    Mesaage += "<Function call><Download File>\r\n";
                    Mesaage += "<Log Message>\r\n";
                    Mesaage += "<return code,file name,FTP><failed," + localDir + "\\" + FtpFile + "," + uri.ToString() + ">";
                    if (StaffInfo.CurrentUser.ProhibitWritingToLogOctopus)
                    {
                        Helper.Log.Instance.SaveLog(Mesaage);
                    }
                    else
                    {
                        Helper.Log.Instance.OctopusSaveLog(Mesaage, DateTime.Now);
                    }
                    OctopusParam _para = new OctopusParam();
                    _para.MasterSecret = Settings.MasterSecretEnCode;
                    _para.UserId = StaffInfo.CurrentUser.UserId;
                    _para.UserToken = StaffInfo.CurrentUser.UserToken;
                    _para.Version = "1.0.0";
                    _para.AppEstateId = StaffInfo.CurrentUser.AppEstateId;
                    _para.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                    _para.Location = PublishFunction.GetMacAddr_Local();
                    _para.Language = 1;
                    _para.ClientType = 5;
                    _para.EmaiList = "N/A";
                    _para.Title = StaffInfo.CurrentUser.AppEstateName + " TelriRix Admin八達通收費系統下載文件失敗";
                    _para.CallHi = "系統管理員：";
                    _para.Content = "以下為失敗信息 <br>";
                    _para.Content += "機器MAC：" + PublishFunction.GetMacAddr_Local() + "<br>";
                    _para.Content += "機器IP：" + PublishFunction.GetIpAddress() + "<br>";
                    _para.Content += "需下載文件位置：" + localDir + "\\" + FtpFile + "<br>";
                    _para.Content += "下載位置：" + uri.ToString();
                    string CallbackUrl = "";
                    string Operation = "SendMail";
                    if ((StaffInfo.CurrentUser.AppMerchantId == "7EF9D42AB0EB7BEB") || (StaffInfo.CurrentUser.AppMerchantId == "2690D4C0B8C9C1F6"))
                    {
                        Operation = "SendMailVJ";
                    }
                    parameters = new Dictionary<Object, Object>();
                    parameters.Add("JsonData", JsonConvert.SerializeObject(_para));
                    CallbackUrl = Helper.HttpWebRequestHelper.CreateHttpResponse(Model.StaffInfo.CurrentUser.InterfaceUrl, Model.StaffInfo.CurrentUser.InterfaceStartHeader,
                    parameters, Operation, 60000);
                }
                
            }
            request = null;
            return ResultType;
        }
        /// <summary>
        /// Returns the names the server lists for targetDir, an empty list when nothing is listed
        /// and null on any error, so a caller can tell an empty listing from a failed request.
        /// SearchPattern is appended as the last path segment of the URL.
        /// </summary>
        public static List<string> ListDirectory(string targetDir, string hostname, string username, string password, string Port, bool FTPEnableSsl, string SearchPattern)
        {

            List<string> lstDirectory = new List<string>();

            try
            {
                string _url = "FTP://" + hostname + ":" + Port + "/" + targetDir + "/" + SearchPattern;

                var request = GetRequest(_url, username, password, FTPEnableSsl);

                request.Method = "NLST";

                request.UsePassive = true;
                request.UseBinary = true;
                request.Proxy = null;

                string Response = GetStringResponse(request);
                // Turns CRLF endings into CR and drops trailing CRs. Example: "a.txt\r\nb.txt\r\n"
                // becomes "a.txt\rb.txt" and splits into a.txt and b.txt.
                Response = Response.Replace("\r\n", "\r").TrimEnd('\r');
                Response = Response.Replace("\n", "\r");

                // The check avoids adding one empty name for an empty listing, since splitting an
                // empty string yields a single empty element.
                if (Response != string.Empty) lstDirectory.AddRange(Response.Split('\r'));
                return lstDirectory;
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                return null;
            }
        }
        /// <summary>
        /// Sends ftp and reads the whole response body as text in Encoding.Default, disposing the
        /// reader, stream and response before returning. Exceptions from the request pass to the
        /// caller.
        /// </summary>
        private static string GetStringResponse(FtpWebRequest ftp)
        {
            string result = "";

            using (FtpWebResponse response = (FtpWebResponse)ftp.GetResponse())
            {
                long size = response.ContentLength;
                using (Stream datastream = response.GetResponseStream())
                {

                    using (StreamReader sr = new StreamReader(datastream, System.Text.Encoding.Default))
                    {

                        result = sr.ReadToEnd();
                        sr.Close();
                    }
                    datastream.Close();
                }
                response.Close();
            }

            return result;
        }
        /// <summary>
        /// Creates dirName on the server with MKD. Any failure, such as a directory that already
        /// exists, is only logged, so the caller gets no outcome back.
        /// </summary>
        public static void MakeDirA8(string dirName, string ftpHostIP, string username, string password, string Port, bool FTPEnableSsl)
        {

            try
            {
                string uri = "ftp://" + ftpHostIP + ":" + Port + "/" + dirName;
                FtpWebRequest request = GetRequest(uri, username, password, FTPEnableSsl);
                request.Method = "MKD";
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                response.Close();
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
            }
        }
        /// <summary>
        /// Instance counterpart of MakeDirA8, with the same MKD request and the same log-only error
        /// handling.
        /// </summary>
        public void MakeDir(string dirName, string ftpHostIP, string username, string password, string Port, bool FTPEnableSsl)
        {

            try
            {
                string uri = "ftp://" + ftpHostIP + ":" + Port + "/" + dirName;
                FtpWebRequest request = GetRequest(uri, username, password, FTPEnableSsl);
                request.Method = "MKD";
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                response.Close();
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
            }
        }
        /// <summary>
        /// Removes dirName with RMD. Any error is only logged and not passed back to the caller.
        /// </summary>
        public void delDir(string dirName, string ftpHostIP, string username, string password, string Port, bool FTPEnableSsl)
        {

            try
            {
                string uri = "ftp://" + ftpHostIP + ":" + Port + "/" + dirName;
                FtpWebRequest request = GetRequest(uri, username, password, FTPEnableSsl);
                request.Method = "RMD";
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                response.Close();
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
            }
        }
        /// <summary>
        /// 重新命名
        /// </summary>
        public void Rename(string currentFilename, string newFilename, string ftpServerIP, string username, string password, string Port, bool FTPEnableSsl)
        {

            try
            {
                // Only the file-name part of currentFilename is used, so both dir\old.txt and
                // old.txt address the server path old.txt right after the port. RenameTo is sent
                // exactly as given.
                FileInfo fileInf = new FileInfo(currentFilename);
                string uri = "ftp://" + ftpServerIP + ":" + Port + "/" + fileInf.Name;
                FtpWebRequest reqFTP = GetRequest(uri, username, password, FTPEnableSsl);
                reqFTP.Method = WebRequestMethods.Ftp.Rename;
                reqFTP.RenameTo = newFilename;
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                response.Close();
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
            }
        }
        /// <summary>
        /// Every request in this class is built here: credentials from username and password, no
        /// proxy, and KeepAlive off so each request closes its connection when done.
        /// </summary>
        private static FtpWebRequest GetRequest(string URI, string username, string password, bool FTPEnableSsl)
        {
            //根据服务器信息FtpWebRequest建立联系，并附上用户名和密码
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(URI);
            request.Credentials = new NetworkCredential(username, password);
            request.Proxy = null;
            if (FTPEnableSsl)
            {
                request.EnableSsl = true;
                // ServicePointManager is process-wide, so this callback also applies to
                // certificate checks of later web requests elsewhere in the process.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            }
            request.KeepAlive = false;
            return request;
        }
        /// <summary>
        /// Returns true when an NLST of the path succeeds and false on any exception, so a network
        /// or login error also reads as a missing file.
        /// </summary>
        private bool ftpIsExistsFile(string dirName, string ftpHostIP, string username, string password, string Port, bool FTPEnableSsl)
        {
            bool Result = true;
            try
            {
                string uri = "ftp://" + ftpHostIP + ":" + Port + "/" + dirName;
                FtpWebRequest request = GetRequest(uri, username, password, FTPEnableSsl);
                request.Method = "NLST";//爆出错误则文件不存在
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                response.Close();
            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
                Result = false;
            }
            return Result;
        }
        /// <summary>
        /// Accepts the server certificate only when the SSL stack reports no policy errors. A name
        /// mismatch or an untrusted chain returns false, and the connection then fails.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
    }
}
