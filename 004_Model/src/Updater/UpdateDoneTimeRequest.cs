using System;

namespace Model.Updater
{
    /// <summary>
    /// 上传更新完成时间请求
    /// </summary>
    public class UpdateDoneTimeRequest : RequestBase
    {
        /// <summary>
        /// 设备更新记录标识
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// 状态（1：下载中/2：下载完成/3：重启中/4：重启完成/5：成功/6：失败）
        /// </summary>
        public int UpdateStatus { get; set; }

        /// <summary>
        /// 完成时间
        /// </summary>
        public DateTime DoneTime { get; set; }

        /// <summary>
        /// 使用累计次数
        /// </summary>
        public long UsedTimes { get; set; }
    }
}
