namespace Model.KPay
{
    /// <summary>
    /// 支付方式 (CallBackData.payMethod)
    /// </summary>
    public enum KPayPayMethod { Visa = 1, MasterCard = 2, ChinaUnionPayQuickPass = 3, WeChatPay = 4, Alipay = 5, AmericanExpress = 6, DinersCard = 7, JCB = 8, ChinaUnionPayCloud = 9, Octopus = 11, PayMegift = 12, FPS = 14 }

    /// <summary>
    /// 付款结果 (CallBackData.payResult)
    /// </summary>
    public enum KPayPayResult { Timeout, Pending, Succeed, Failed, Refunded, Closed, Cancelled }

    /// <summary>
    /// Merchant 数据库的支付方式
    /// </summary>
    public enum KPayPaymentType { VISA, MasterCard, ChinaUnionPayQuickPass, WeChatPay, Alipay, AmericanExpress, DinersCard, JCB, ChinaUnionPayCloud, Octopus, PayMegift, FPS }

    /// <summary>
    /// OctopusParam.Language
    /// </summary>
    public enum LanguageType { T = 1 }

    /// <summary>
    /// OctopusParam.ClientType
    /// </summary>
    public enum ClientType2 { WEB = 5 }
}
