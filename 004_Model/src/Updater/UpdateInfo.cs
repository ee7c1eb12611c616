namespace Model.Updater
{
    /// <summary>
    /// Update settings stored as plain strings so they can round-trip through the XML config. Each
    /// property becomes one element under the root.
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>
        ///版本号 
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 更新工具版本号
        /// </summary>
        public string ToolVersion { get; set; }

        /// <summary>
        /// Download location of the update tool itself, kept separate from DownLoadUrl for the
        /// package.
        /// </summary>
        public string AutoUpdateToolUrl { get; set; }

        /// <summary>
        /// XML版本号
        /// </summary>
        public string VersionXml { get; set; }

        /// <summary>
        /// 更新内容
        /// </summary>
        public string UpdateContent { get; set; }

        /// <summary>
        /// 下载地址
        /// </summary>
        public string DownLoadUrl { get; set; }

        /// <summary>
        /// Status, IsReturnStatus and UsedTimes hold numeric codes as text. Parse them before doing
        /// any comparison.
        /// </summary>
        public string SoftName { get; set; }

        /// <summary>
        /// 更新文件单位
        /// </summary>
        public string DownloadFileUnit { get; set; }

        /// <summary>
        /// 时间
        /// </summary>
        public string Time { get; set; }

        /// <summary>
        /// 大小
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// 设备更新记录标识
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// 记录添加时间
        /// </summary>
        public string RecordAddTime { get; set; }

        /// <summary>
        /// 状态1：下载中/2：下载完成/3：重启中/4：重启完成/5：成功/6：失败
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 是否上传更新状态（0：否/1：是）
        /// </summary>
        public string IsReturnStatus { get; set; }

        /// <summary>
        /// 完成时间
        /// </summary>
        public string DoneTime { get; set; }

        /// <summary>
        /// 累计使用次数
        /// </summary>
        public string UsedTimes { get; set; }

        /// <summary>
        /// 设备退出系统密码
        /// </summary>
        public string DeviceExitPassword { get; set; }
    }
}
