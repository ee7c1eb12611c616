using System;

namespace Model.StateLog
{
    /// <summary>
    /// 设备状态日志
    /// </summary>
    public class DeviceStateLogData
    {
        /// <summary>
        /// DataType, Type and Level are plain numeric codes. Their allowed values are set by the
        /// caller.
        /// </summary>
        public long DataType { get; set; }

        /// <summary>
        /// 设备mac地址
        /// </summary>
        public string MacAdd { get; set; }

        /// <summary>
        /// 日志来源类名.方法名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// A free-form origin tag, separate from Name.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public long Type { get; set; }

        /// <summary>
        /// 详细描述
        /// </summary>
        public string Detail { get; set; }

        /// <summary>
        /// 级别
        /// </summary>
        public long Level { get; set; }

        /// <summary>
        /// 添加时间
        /// </summary>
        public DateTime Time { get; set; }
    }
}
