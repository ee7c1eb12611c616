using System;

namespace Model.KPay
{
    #region MQ响应

    /// <summary>
    /// MQ响应基类
    /// </summary>
    public class BaseResponse
    {
        /// <summary>
        /// 请求支付系统PAth
        /// </summary>
        public string apiMethod { get; set; }

        /// <summary>
        /// 请求UUID（Client生成） 这个是APP内部生成的实际id
        /// </summary>
        public string mqttUUId { get; set; }

        /// <summary>
        /// 添加时间，查请求耗时用
        /// </summary>
        public DateTime addTime { get; set; }

        /// <summary>
        /// ClientId KPay内部生成的id,用于订阅mqtt消息
        /// </summary>
        public string mqttUserName { get; set; }
    }

    /// <summary>
    /// MQ响应
    /// </summary>
    public class MqResponse:BaseResponse
    {
        /// <summary>
        /// Null when the reply carries no result block.
        /// </summary>
        public ResultData resultData { get; set; }
    }

    /// <summary>
    /// Generic result: code and message with an untyped payload. data must be cast or re-parsed by
    /// the consumer.
    /// </summary>
    public class ResultData
    {
        public int code { get; set; }

        public string message { get; set; }

        public object data { get; set; }
    }

    /// <summary>
    /// Mq回调响应
    /// </summary>
    public class MqCallbackResponse : BaseResponse
    {
        /// <summary>
        /// 流程状态通知url
        /// </summary>
        public string callbackUrl { get; set; }

        public CallBackData body { get; set; }
    }

    /// <summary>
    /// Transaction details from a payment callback. The numeric codes and string amounts follow the
    /// payment message format.
    /// </summary>
    public class CallBackData
    {
        /// <summary>
        /// 外部订单号，业务自己生成
        /// </summary>
        public string outTradeNO { get; set; }

        /// <summary>
        /// 交易流水号
        /// </summary>
        public string transactionNo { get; set; }

        /// <summary>
        /// 参考号
        /// </summary>
        public string refNo { get; set; }

        /// <summary>
        /// 订单描述
        /// </summary>
        public string description { get; set; }

        /// <summary>
        /// 会员编号（通过用户ID（场馆用户唯一识别码取得））
        /// </summary>
        public string memberCode { get; set; }

        /// <summary>
        /// 交易失败的原因
        /// </summary>
        public string reason { get; set; }

        /// <summary>
        /// 支付金额,单位分
        /// </summary>
        public string payAmount { get; set; }

        /// <summary>
        /// tips金额
        /// </summary>
        public string tipsAmount { get; set; }

        /// <summary>
        /// doller/renminbi
        /// </summary>
        public string payCurrency { get; set; }

        /// <summary>
        /// 支付方式
        /// </summary>
        public int payMethod { get; set; }

        /// <summary>
        /// 交易类型
        /// </summary>
        public int transactionType { get; set; }

        /// <summary>
        /// 付款结果
        /// </summary>
        public int payResult { get; set; }

        /// <summary>
        /// 是否需要签名
        /// </summary>
        public bool needSignature { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string remark { get; set; }

        /// <summary>
        /// Discount
        /// </summary>
        public string discountAmount { get; set; }

        /// <summary>
        /// Discount 说明，最终金额展示使用
        /// </summary>
        public string discountDescription { get; set; }

        /// <summary>
        /// Order Amount
        /// </summary>
        public string orderAmount { get; set; }

        /// <summary>
        /// Kpay out trade no
        /// </summary>
        public string kpayOutTradeNo { get; set; }

        /// <summary>
        /// 商户号
        /// </summary>
        public string kpayMerchantNo { get; set; }

        /// <summary>
        /// 中文商户名
        /// </summary>
        public string kpayMerchantNameZH { get; set; }

        /// <summary>
        /// 英文商户名
        /// </summary>
        public string kpayMerchantNameEN { get; set; }

        /// <summary>
        /// 商户地址
        /// </summary>
        public string kpayMerchantAddress { get; set; }

        /// <summary>
        /// 卡号
        /// </summary>
        public string cardNo { get; set; }

        /// <summary>
        /// Card Input Code
        /// </summary>
        public string cardInputCode { get; set; }

        /// <summary>
        /// 批次号
        /// </summary>
        public string batchNo { get; set; }

        /// <summary>
        /// Trace No
        /// </summary>
        public string traceNo { get; set; }

        /// <summary>
        /// Org Trace No
        /// </summary>
        public string orgTraceNo { get; set; }

        /// <summary>
        /// Org Transaction No
        /// </summary>
        public string orgTransactionNo { get; set; }

        /// <summary>
        /// Auth Code
        /// </summary>
        public string authCode { get; set; }

        /// <summary>
        /// alipay / alipay pos 特有的paymentid
        /// </summary>
        public string paymentId { get; set; }

        /// <summary>
        /// commitTime
        /// </summary>
        public long commitTime { get; set; }

        /// <summary>
        /// Aid
        /// </summary>
        public string aid { get; set; }

        /// <summary>
        /// Aid Label
        /// </summary>
        public string aidLabel { get; set; }

        /// <summary>
        /// App Version
        /// </summary>
        public string appVersion { get; set; }

        /// <summary>
        /// Tc
        /// </summary>
        public string tc { get; set; }

        /// <summary>
        /// Terminal Type
        /// </summary>
        public string terminalType { get; set; }

        /// <summary>
        /// DeviceI D
        /// </summary>
        public string deviceID { get; set; }

        /// <summary>
        /// 回执里面的免责声明EN
        /// </summary>
        public string receiptDisclaimersEN { get; set; }

        /// <summary>
        /// 回执里面的免责声明ZH
        /// </summary>
        public string receiptDisclaimersZH { get; set; }

        /// <summary>
        /// 回执里面的免责声明EN
        /// </summary>
        public string receiptNoSignatureEN { get; set; }

        /// <summary>
        /// 回执里面的免责声明ZH
        /// </summary>
        public string receiptNoSignatureZH { get; set; }

        /// <summary>
        /// 回执里面的签名确认EN
        /// </summary>
        public string receiptSignatureConfirmEN { get; set; }

        /// <summary>
        /// 回执里面的签名确认ZH
        /// </summary>
        public string receiptSignatureConfirmZH { get; set; }

        /// <summary>
        /// 回执里面的签名EN
        /// </summary>
        public string receiptSignatureEN { get; set; }

        /// <summary>
        /// 回执里面的签名ZH
        /// </summary>
        public string receiptSignatureZH { get; set; }

        /// <summary>
        /// Nullable, so a missing balance stays distinct from zero.
        /// </summary>
        public string oemRefNo { get; set; }

        public decimal? balance { get; set; }
    }

    #endregion
}
