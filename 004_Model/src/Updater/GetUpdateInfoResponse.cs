/*
 * Models the reply to an update query as an UpdateResInfo record plus a status list. The status
 * list starts empty. ResultData has no initializer, so it stays null unless the reply sets it.
 */
#region using

using System;
using System.Collections.Generic;

#endregion

namespace Model.Updater
{
    /// <summary>
    /// 获取更新信息响应（版本信息）
    /// </summary>
    public class GetUpdateInfoResponse
    {
        public UpdateResInfo ResultData { get; set; }

        /// <summary>
        /// Because this list is created empty, callers can read StateList directly but must test
        /// ResultData for null.
        /// </summary>
        public List<State> StateList = new List<State>();
    }

    public class UpdateResInfo
    {
        /// <summary>
        /// 设备更新记录标识
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// 完成时间
        /// </summary>
        public DateTime? DoneTime { get; set; }

        /// <summary>
        /// 更新状态
        /// </summary>
        public int UpdateStatus { get; set; }

        public int Type { get; set; }

        public int KioskDataType { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// 版本号（设备内部软件要求的格式，1.0x.xx.xsz）
        /// </summary>
        public string Imprint { get; set; }

        /// <summary>
        /// 文件下载链接
        /// </summary>
        public string FileUrl { get; set; }

        /// <summary>
        /// This is a DateTime, while UpdateInfo keeps RecordAddTime as a string, so moving a value
        /// from one to the other needs a conversion.
        /// </summary>
        public DateTime RecordAddTime { get; set; }
    }
}
