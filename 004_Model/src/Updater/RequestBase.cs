using System;

namespace Model.Updater
{
    /// <summary>
    /// 请求基类
    /// </summary>
    public class RequestBase
    {
        /// <summary>
        /// 主密钥
        /// </summary>
        public string MasterSecret { get; set; }

        /// <summary>
        /// 设备信息（Device Service取得）
        /// </summary>
        public string DeviceInfo { get; set; }

        /// <summary>
        /// 服务器时间
        /// </summary>
        public DateTime CurrentServerTime { get; set; }

        /// <summary>
        /// 版本（WEB版本号）
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 客户端类型（FW桌面版/FW移动版）
        /// </summary>
        public long ClientType { get; set; }

        /// <summary>
        /// 语言
        /// </summary>
        public long Language { get; set; }

        /// <summary>
        /// AppEstateId
        /// </summary>
        public string AppEstateId { get; set; }

        /// <summary>
        /// 系统商户号
        /// </summary>
        public string AppMerchantId { get; set; }

        /// <summary>
        /// 请求类型
        /// </summary>
        public long Type { get; set; }

        /// <summary>
        /// 当Type为4（表单Report）时，当前要请求的表单是什么
        /// </summary>
        public long DoType { get; set; }

        /// <summary>
        /// 位置
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// MAC地址（MAC地址或CPU垭位号，互相做备用）
        /// </summary>
        public string MacAdd { get; set; }

        /// <summary>
        /// Defaults to an empty string rather than null, so a request built without a token still
        /// serializes a value.
        /// </summary>
        public string UserToken { get; set; } = "";

        /// <summary>
        /// The long identifiers and Type default to 0 when a request omits them.
        /// </summary>
        public long UserId { get; set; }
    }
}
