/*
 * Static helpers behind one update run: read the version config, download the archive as temp.zip,
 * install it, and undo the install if needed. UnZip extracts sourcePath/temp.zip into
 * targetPath/temp, then CopyDirectory copies the result over sourcePath. Before a file is
 * overwritten, CopyDirectory saves it under sourcePath/backup. RollBack later copies that backup
 * tree back over the directory. Failures are reported through return values rather than
 * exceptions, and most catch blocks log to NLogger.Exception.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Controls;
using CL.IO.Zip;
using Updater.Utils;

namespace Updater
{
    public class DownloadHelper
    {

        /// <summary>
        /// Returns (false, null) for a null or empty url and for any exception, without logging. An
        /// absolute local path passed to new Uri becomes a file URI, so WebClient also reads local
        /// files here.
        /// </summary>
        public static Tuple<bool, UpdateInfo> GetConfigInfo(string url)
        {
            try
            {
                if(string.IsNullOrEmpty(url))
                {
                    return new Tuple<bool, UpdateInfo>(false, null);
                }
                var wc = new WebClient();
                Stream stream = wc.OpenRead(new Uri(url));
                var updateInfo = XmlHelper.Instance.ReadVersionConfig(stream);
                stream.Close();
                return new Tuple<bool, UpdateInfo>(true, updateInfo);
            }
            catch(Exception e)
            {
                return new Tuple<bool, UpdateInfo>(false, null);
            }
        }

        public static bool UnZip(string sourcePath, string targetPath, ProgressBar pBar)
        {
            try
            {
                var zip = ZipHandler.GetInstance();

                string zipPath = Path.Combine(sourcePath, "temp.zip");
                string unZipPath = Path.Combine(targetPath, "temp");

                // The unpacker reports progress on its own thread, so each value is marshalled
                // onto the progress bar's dispatcher before it is assigned.
                zip.UnpackAll(zipPath, unZipPath, (double num) => { pBar.Dispatcher.Invoke(() => { pBar.Value = num; }); });


                // If the archive wraps everything in a top-level SeriesApp folder, that folder's
                // contents are installed instead. For example, temp/SeriesApp/x.exe lands at
                // sourcePath/x.exe.
                if (Directory.Exists(Path.Combine(unZipPath, "SeriesApp")))
                {
                    unZipPath = Path.Combine(unZipPath, "SeriesApp");
                }

                // The zip file and the temp folder are deleted only after the copy finishes. If
                // any step throws, both are left on disk and false is returned.
                CopyDirectory(unZipPath, sourcePath);
                File.Delete(zipPath);
                Directory.Delete(Path.Combine(targetPath, "temp"), true);

                return true;
            }
            catch(Exception exSys)
            {
                NLogger.Exception.Info(exSys);
                return false;
            }          
        }

        /// <summary>
        /// The target directory must already exist, because it is never created here. The file name
        /// is fixed as temp.zip, which is the same name UnZip reads, and an existing file with that
        /// name is overwritten.
        /// </summary>
        public static bool DownloadZip(string zipUrl,string targetDirPath)
        {
            string zipFileName = Path.Combine(targetDirPath, "temp.zip");
            if (!Directory.Exists(targetDirPath))
            {
                return false;
            }
            try
            {
                var wc = new WebClient();
                wc.DownloadFile(new Uri(zipUrl), zipFileName);
                return true;
            }
            catch(Exception ex)
            {
                NLogger.Exception.Info(ex);
                return false;
            }
        }

        /// <summary>
        /// Saves the downloaded file as VersionConfig.xml in targetPath and logs any failure.
        /// </summary>
        public static bool DownLoadXMLConfig(string url, string targetPath)
        {
            try
            {
                var xmlSaveAddr = Path.Combine(targetPath, "VersionConfig.xml");
                var wc = new WebClient();
                wc.DownloadFile(new Uri(url), xmlSaveAddr);
                return true;
            }
            catch (Exception ex)
            {
                NLogger.Exception.Info(ex);
                return false;
            }
        }

        /// <summary>
        /// Downloads the whole resource into memory only to count its bytes. It returns 0 on
        /// failure, which callers treat as an unknown size.
        /// </summary>
        public static double GetZipTotalSize(string zipUrl)
        {
            try
            {
                var wc = new WebClient();

                byte[] b = wc.DownloadData(new Uri(zipUrl));

                return b.Length;

            }
            catch(Exception ex)
            {
                NLogger.Exception.Info(ex);
                return 0;
            }
        }

        /// <summary>
        /// Returns false when no backup folder exists. Exceptions thrown while copying are
        /// swallowed without logging, and false is returned.
        /// </summary>
        public static bool RollBack(string dir)
        {
            try
            {
                var path = Path.Combine(dir, "backup");
                if (!Directory.Exists(path)) return false;
                CopyDirectoryWithoutBackup(path, dir);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Recursively copies every file and subfolder, overwriting whatever is at the target. The
        /// first file that fails aborts the rest of the copy.
        /// </summary>
        private static void CopyDirectoryWithoutBackup(string sourcePath, string targetPath)
        {
            try
            {
                //是否存在目标目录
                if (!Directory.Exists(targetPath))
                {
                    //不存在就新建一个目标目录
                    Directory.CreateDirectory(targetPath);
                }
                string[] sourceFiles = Directory.GetFiles(sourcePath);
                //直接复制文件
                foreach (string file in sourceFiles)
                {
                    try
                    {
                        string name = Path.GetFileName(file);

                        string dest = targetPath + @"\" + name;

                        File.Copy(file, dest, true);
                    }
                    catch (Exception ex3)
                    {
                        throw ex3;
                    }
                }
                //遍历所有的文件夹
                string[] folders = Directory.GetDirectories(sourcePath);
                foreach (string folder in folders)
                {
                    CopyDirectoryWithoutBackup(folder, targetPath + @"\" + Path.GetFileName(folder));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A top-level call creates targetPath/backup. Each recursive call builds its backup folder
        /// by appending the target folder's name to the parent's backup path. So replacing
        /// app/lib/a.dll first saves the old copy to app/backup/lib/a.dll.
        /// </summary>
        private static void CopyDirectory(string sourcePath, string targetPath, bool isChild=false, string backupPathMain = "")
        {
            try
            {
                //是否存在目标目录
                if (!Directory.Exists(targetPath))
                {
                    //不存在就新建一个目标目录
                    Directory.CreateDirectory(targetPath);
                }
                string backupPath = "";
                // Backup folders are created even when no files end up being replaced.
                if (!isChild)
                {
                    backupPath = Path.Combine(targetPath, "backup");
                    if (!Directory.Exists(backupPath))
                    {
                        Directory.CreateDirectory(backupPath);
                    }
                }
                else
                {
                    var name = Path.GetFileName(targetPath);
                    backupPath = Path.Combine(backupPathMain, name);
                    if (!Directory.Exists(backupPath))
                    {
                        Directory.CreateDirectory(backupPath);
                    }
                }

                string[] sourceFiles = Directory.GetFiles(sourcePath);

                //直接复制文件
                foreach (string file in sourceFiles)
                {
                    try
                    {
                        string name = Path.GetFileName(file);

                        string dest = targetPath + @"\" + name;
                        string backupDest = Path.Combine(backupPath, name);
                        // Only files that already exist are backed up. A backup from an earlier
                        // run is overwritten only when the same file is replaced again.
                        if (File.Exists(dest))
                        {
                            File.Copy(dest, backupDest, true);                           
                        }

                        File.Copy(file, dest, true);
                    }
                    catch (Exception ex3)
                    {
                        throw ex3;
                    }
                }

                //遍历所有的文件夹
                string[] folders = Directory.GetDirectories(sourcePath);
                foreach (string folder in folders)
                {
                    CopyDirectory(folder, targetPath + @"\" + Path.GetFileName(folder), true,backupPath);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


    }
}
