using System;

namespace Model.KPay
{
    #region MQ请求

    /// <summary>
    /// 临时服务请求
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MqRequest<T>
    {
        /// <summary>
        /// 支付系统返回的Path
        /// </summary>
        public string apiMethod { get; set; }

        /// <summary>
        /// 支付请求方法：POST
        /// </summary>
        public string reqMethod { get; set; }

        /// <summary>
        /// 普通支付请求Path
        /// </summary>
        public string reqPath { get; set; }

        /// <summary>
        /// 请求UUID（Client生成） 这个是APP内部生成的实际id
        /// </summary>
        public string mqttUUId { get; set; }

        /// <summary>
        /// Client ID  KPay内部生成的id,用于订阅mqtt消息
        /// </summary>
        public string mqttUserName { get; set; }

        /// <summary>
        /// 请求来源:系统商户号
        /// </summary>
        public string requesterAppMerchantId { get; set; }

        /// <summary>
        /// 请求来源:场馆编号
        /// </summary>
        public string requesterAppEstateId { get; set; }

        /// <summary>
        /// 请求来源:操作员(收银)用户ID
        /// </summary>
        public string requesterUserId { get; set; }

        /// <summary>
        /// 请求来源:操作员(收银)用户名称
        /// </summary>
        public string requesterUserName { get; set; }

        /// <summary>
        /// 添加时间，查请求耗时用
        /// </summary>
        public DateTime addTime { get; set; }

        /// <summary>
        /// 请求内容
        /// </summary>
        public T reqBody { get; set; }
    }

    /// <summary>
    /// 支付请求参数
    /// </summary>
    public class ReqBody
    {
        /// <summary>
        /// 订单商品Description(暂不用,为了统一模型含有)
        /// </summary>
        public string description { get; set; }

        /// <summary>
        /// Discount(暂不用,为了统一模型含有)
        /// </summary>
        public string discountAmount { get; set; }

        /// <summary>
        /// Goes with discountAmount. It is kept for a uniform model and is not otherwise read here.
        /// </summary>
        public string discountDescription { get; set; }

        /// <summary>
        /// 是否调用前置摄像头（sunmiH3不支持扫码枪，接收到这个值，true表示打开摄像头扫query否则默认是扫码枪）
        /// </summary>
        public bool frontCamera { get; set; }

        /// <summary>
        /// 是否打印小票
        /// </summary>
        public bool includeReceipt { get; set; }

        /// <summary>
        /// 会员编号（通过用户ID（场馆用户唯一识别码取得））
        /// </summary>
        public string memberCode { get; set; }

        /// <summary>
        /// 外部订单号
        /// </summary>
        public string outTradeNo { get; set; }

        /// <summary>
        /// 支付金额
        /// </summary>
        public string payAmount { get; set; }

        /// <summary>
        /// 币种
        /// </summary>
        public string payCurrency { get; set; }

        /// <summary>
        /// 支付方式
        /// </summary>
        public int paymentType { get; set; }

        /// <summary>
        /// 二维码内容 or Authentication code（qr code 或 auth code）
        /// </summary>
        public string qrCodeContent { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string remark { get; set; }

        /// <summary>
        /// 订单商品Tax(暂不用,为了统一模型含有)
        /// </summary>
        public string taxAmount { get; set; }

        /// <summary>
        /// Tips(暂不用,为了统一模型含有)
        /// </summary>
        public string tipsAmount { get; set; }
    }

    /// <summary>
    /// 取消交易请求
    /// </summary>
    public class CancelBody
    {
        /// <summary>
        /// 外部订单号(必填)
        /// </summary>
        public string outTradeNo { get; set; }

        /// <summary>
        /// 原外部订单号(必填)
        /// </summary>
        public string originOutTradeNo { get; set; }

        /// <summary>
        /// 是否打印小票
        /// </summary>
        public bool includeReceipt { get; set; }

        /// <summary>
        /// 管理员(manager)银联密码
        /// </summary>
        public string managerPassword { get; set; }
    }

    /// <summary>
    /// 退款请求
    /// </summary>
    public class RefundBody
    {
        /// <summary>
        /// 外部订单号(必填)
        /// </summary>
        public string outTradeNo { get; set; }

        /// <summary>
        /// 退款类型(必填)
        /// </summary>
        public long refundType { get; set; }

        /// <summary>
        /// Transaction no
        /// </summary>
        public string transactionNo { get; set; }

        /// <summary>
        /// Ref no
        /// </summary>
        public string refNo { get; set; }

        /// <summary>
        /// Commit时间 
        /// </summary>
        public long commitTime { get; set; }

        /// <summary>
        /// 是否打印小票
        /// </summary>
        public bool includeReceipt { get; set; }

        /// <summary>
        /// 管理员(manager)银联密码
        /// </summary>
        public string managerPassword { get; set; }

        /// <summary>
        /// 退款金额
        /// </summary>
        public string refundAmount { get; set; }
    }

    #endregion
}
