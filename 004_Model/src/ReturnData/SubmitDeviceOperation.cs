using System;

namespace Model.ReturnData
{
    /// <summary>
    /// Marked Serializable so binary and SOAP serializers accept it. SubmitDeviceOperationResult,
    /// which embeds it, is also marked.
    /// </summary>
    [Serializable]
    public class SubmitDeviceOperation
    {
        /// <summary>
        /// 结果类型
        /// </summary>
        public int ResultType { get; set; }

        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        ///  支持消防演习邮件接收人
        /// </summary>
        public string EmailList { get; set; }

        /// <summary>
        ///  FunctionList
        /// </summary>
        public string FunctionList { get; set; }

        /// <summary>
        /// 客户端更新截止时间
        /// </summary>
        public DateTime CutoffTime { get; set; }

        #region FTP交易日志上传(Kiosk系统专用)

        /// <summary>
        /// FTP主機名
        /// </summary>
        public string FTPHostname { get; set; }

        /// <summary>
        /// FTP用戶名
        /// </summary>
        public string FTPUsername { get; set; }

        /// <summary>
        /// FTP密碼
        /// </summary>
        public string FTPPassword { get; set; }

        /// <summary>
        /// FTP端口
        /// </summary>
        public string FTPPort { get; set; }

        /// <summary>
        /// EnableSSL
        /// </summary>
        public bool FTPEnableSsl { get; set; }

        #endregion

        #region Device Service逻辑常用到的数据

        /// <summary>
        /// 0 设备，1 超级管理员授权
        /// </summary>
        public long Type { get; set; }

        /// <summary>
        /// 接口地址
        /// </summary>
        public string InterfaceUrl { get; set; }

        /// <summary>
        ///接口开始头
        /// </summary>
        public string InterfaceStartHeader { get; set; }

        /// <summary>
        /// OctopusChargePrintUrl
        /// </summary>
        public string OctopusChargePrintUrl { get; set; }

        /// <summary>
        /// 设备LOGO
        /// </summary>
        public string DeviceLogo { get; set; }

        /// <summary>
        /// 广告图片1
        /// </summary>
        public string DeviceScnImage1 { get; set; }

        /// <summary>
        /// 广告图片2
        /// </summary>
        public string DeviceScnImage2 { get; set; }

        /// <summary>
        /// 广告图片3
        /// </summary>
        public string DeviceScnImage3 { get; set; }

        /// <summary>
        /// appMerchantId
        /// </summary>
        public string AppMerchantId { get; set; }

        /// <summary>
        /// AppEstateId
        /// </summary>
        public string AppEstateId { get; set; }

        /// <summary>
        /// AppEstateName
        /// </summary>
        public string AppEstateName { get; set; }

        /// <summary>
        /// 实时对讲系统账户
        /// </summary>
        public string IntercomAccount { get; set; }

        /// <summary>
        /// 实时对讲系统密码
        /// </summary>
        public string IntercomPassword { get; set; }

        /// <summary>
        /// 实时对讲系统服务时间段-开始时间
        /// </summary>
        public DateTime IntercomServiceStartTime { get; set; }

        /// <summary>
        /// 实时对讲系统服务时间段-结束时间
        /// </summary>
        public DateTime IntercomServiceEndTime { get; set; }

        /// <summary>
        /// 场馆不可用提示话术
        /// </summary>
        public string OutIntercomServiceMsg { get; set; }

        /// <summary>
        /// 手带剩余数量
        /// </summary>
        public long HandStrapSurplusQty { get; set; }

        /// <summary>
        /// 领用运动卡安全手带注意事项
        /// </summary>
        public long HandStrapAttentionQty { get; set; }

        /// <summary>
        /// Octopus入闸端口，带小数点（1.10）
        /// </summary>
        public double OctopusAccessReaderPort { get; set; }


        /// <summary>
        /// Octopus充值端口，带小数点（1.10）
        /// </summary>
        public double OctopusChargesReaderPort { get; set; }

        /// <summary>
        /// 是否自动打印发票（true：不显示“打印此票”按钮/false：显示“打印此票”按钮）
        /// </summary>
        public bool AutoPrint { get; set; }

        /// <summary>
        /// 打印发票张数
        /// </summary>
        public int PrintInvoiceQuantity { get; set; }

        /// <summary>
        /// OctopusUpload服务时间
        /// </summary>
        public DateTime CurrentServerTime
        {
            get;
            set;
        }

        /// <summary>
        /// Octopus结算(清机)时间最大值
        /// </summary>
        public DateTime OctopusSettlementLastAddTime
        {
            get;
            set;
        }

        /// <summary>
        /// QRCode打印左边距
        /// </summary>
        public int? QrCodeLeftMargin
        {
            get;
            set;
        }

        /// <summary>
        /// A8设备通迅端口
        /// </summary>
        public string A8Port
        {
            get;
            set;
        }

        /// <summary>
        /// 是否启用Octopus(适用于1.16设备)
        /// </summary>
        public bool EnableOctopus
        {
            get;
            set;
        }
        /// <summary>
        /// 是否启用OctopusV3(适用于1.17设备)
        /// </summary>
        public bool EnableOctopusV3
        {
            get;
            set;
        }
        /// <summary>
        /// 获取Octopus结算数据类型（是否获取API，否则Folder）
        /// </summary>
        public bool IsAPISettlement
        {
            get;
            set;
        }
        /// <summary>
        /// 退出设备密码
        /// </summary>
        public string DeviceExitPassword
        {
            get;
            set;
        }

        /// <summary>
        /// 最后一次执行Octopus manual upload
        /// </summary>
        public string LastCutoffTime { get; set; }

        /// <summary>
        /// 最后一次获取设备通知时间
        /// </summary>
        public string LastUploadTime { get; set; }

        /// <summary>
        /// 是否打印手带
        /// </summary>
        public bool CanPrintWristband { get; set; }

        /// <summary>
        /// 设备管理表
        /// </summary>
        public long DeviceManagementId { get; set; }

        public string Location { get; set; }

        /// <summary>
        /// 提交原因
        /// </summary>
        public string ActionDescription { get; set; }

        /// <summary>
        /// The MQTT host, port and KPay id are the settings for the payment message channel used by
        /// the MqRequest types.
        /// </summary>
        public string MQTTHost { get; set; }

        public int MQTTPort { get; set; }

        public string MQTTKPayId { get; set; }

        /// <summary>
        /// KPay商户号对应的中文名
        /// </summary>
        public string KPayMerchantChiName { get; set; }

        /// <summary>
        /// KPay商户号对应的英文名
        /// </summary>
        public string KPayMerchantEnName { get; set; }
        #endregion
    }
}
