using Model.Updater;

namespace Model.StateLog
{
    /// <summary>
    /// 提交设备状态日志
    /// </summary>
    public class StateLogRequest : RequestBase
    {
        /// <summary>
        /// 设备状态日志Json字符串数据
        /// </summary>
        public string DeviceStateLogData { get; set; }
    }
}
