/*
 * A plain property bag describes one update, and every value, including times, sizes and counts,
 * is held as a string. XmlHelper maps each property to an XML child element with the same name.
 */
using System;

namespace Updater.Utils
{
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string ToolVersion { get; set; }
        public string AutoUpdateToolUrl { get; set; }
        public string VersionXml { get; set; }
        public string UpdateContent { get; set; }
        public string DownLoadUrl { get; set; }
        public string SoftName { get; set; }
        public string DownloadFileUnit { get; set; }
        public string Time { get; set; }
        public string Size { get; set; }
        public string UUID { get; set; }
        public string RecordAddTime { get; set; }
        public string Status { get; set; }
        public string IsReturnStatus { get; set; }
        public string DoneTime { get; set; }
        public string UsedTimes { get; set; }
        public string DeviceExitPassword { get; set; }
    }
}
