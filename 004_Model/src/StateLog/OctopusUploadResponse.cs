#region using

using System;
using System.Collections.Generic;

#endregion

namespace Model.StateLog
{
    /// <summary>
    /// 获取最近2次Octopus清机时间响应
    /// </summary>
    public class OctopusUploadResponse
    {
        /// <summary>
        /// OctopusUpload数据（由近到远）
        /// </summary>
        public List<OctopusUploadData> ResultData { get; set; }

        /// <summary>
        /// Initialised inline, so a response always has a non-null state list. ResultData may still
        /// be null.
        /// </summary>
        public List<State> StateList = new List<State>();
    }

    /// <summary>
    /// 时间
    /// </summary>
    public class OctopusUploadData
    {
        /// <summary>
        /// IC卡数据提交日志索引标识
        /// </summary>
        public long OctopusUploadId { get; set; }

        /// <summary>
        /// 终端设备表标识
        /// </summary>
        public long DeviceManagementId { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// 添加人登录IP地址
        /// </summary>
        public string AddIpAddress { get; set; }

        /// <summary>
        /// 添加时间
        /// </summary>
        public DateTime AddTime { get; set; }
    }
}
