using System;

namespace Model.Updater
{
    /// <summary>
    /// 更新设备收到更新通知的时间
    /// </summary>
    public class UpdateReceiveTimeRequest : RequestBase
    {
        /// <summary>
        /// 设备更新记录标识
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// 设备收到更新工具的更新时间
        /// </summary>
        public DateTime ReceiveUpdateTime { get; set; }
    }
}
