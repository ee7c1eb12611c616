/*
 * Round-trips VersionConfig.xml through XmlHelper.SaveToXml and DownloadHelper.GetConfigInfo,
 * which returns a success flag and the UpdateInfo it read. Also checks that the exit password
 * decrypts with CryptoUtils.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Helper;
using Updater;
using Updater.Utils;
using Xunit;

namespace Tests
{
    // The Updater (006): VersionConfig.xml beside the program, as it records it and reads it back, and the exit password.
    public class UpdaterTests
    {
        /// <summary>
        /// The seventeen UpdateInfo properties the file holds, set and compared through reflection.
        /// </summary>
        static readonly string[] Names = { "UUID", "Version", "UpdateContent", "DownLoadUrl", "Time", "Size", "DownloadFileUnit",
            "SoftName", "AutoUpdateToolUrl", "ToolVersion", "RecordAddTime", "Status", "IsReturnStatus", "DoneTime",
            "UsedTimes", "DeviceExitPassword", "VersionXml" };

        /// <summary>
        /// A fresh temporary directory per call, so no two tests share a file.
        /// </summary>
        static string ConfigPath() => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, "VersionConfig.xml");

        [Fact]
        public void RecordedVersionConfigIsReadBackIntoUpdateInfo()
        {
            var saved = new UpdateInfo();
            // Each property gets its own name plus -v, so a value read into the wrong property
            // fails.
            foreach (var n in Names) typeof(UpdateInfo).GetProperty(n).SetValue(saved, n + "-v");
            var path = ConfigPath();
            XmlHelper.Instance.SaveToXml(path, new List<UpdateInfo> { saved });

            var read = DownloadHelper.GetConfigInfo(path);

            Assert.True(read.Item1);
            foreach (var n in Names) Assert.Equal(n + "-v", typeof(UpdateInfo).GetProperty(n).GetValue(read.Item2));
        }

        [Fact]
        public void VersionConfigMissingAnElementFailsTheRead()
        {
            var path = ConfigPath();
            // Writes an AutoConfig root with every element except SoftName.
            new XElement("AutoConfig", Names.Where(n => n != "SoftName").Select(n => new XElement(n, "x"))).Save(path);

            var read = DownloadHelper.GetConfigInfo(path);

            // One missing element fails the whole read instead of leaving that property empty.
            Assert.False(read.Item1);
            Assert.Null(read.Item2);
        }

        [Fact]
        public void ExitPasswordDecryptsWithTheUpdaterKey()
        {
            // the key MainWindow decrypts the served DeviceExitPassword with
            var stored = CryptoUtils.Encrypt("135790", "CHANGEME");

            Assert.Equal("135790", CryptoUtils.Decrypt(stored, "CHANGEME"));
        }

        [Fact]
        public void ExitPasswordThatDoesNotDecryptGivesNoPassword()
        {
            // served unencrypted, or encrypted with another key
            Assert.Null(CryptoUtils.Decrypt("135790", "CHANGEME"));
            Assert.Null(CryptoUtils.Decrypt(CryptoUtils.Encrypt("135790", "OTHERKEY"), "CHANGEME"));
        }
    }
}
