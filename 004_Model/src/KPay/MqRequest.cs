namespace Model.KPay
{
    #region MQ请求

    /// <summary>
    /// 业务
    /// </summary>
    public class BusinessMqRequest : MqRequest<ReqBody>
    {
    }

    /// <summary>
    /// 取消
    /// </summary>
    public class CancelMqRequest : MqRequest<CancelBody>
    {
    }

    /// <summary>
    /// 退款
    /// </summary>
    public class RefundMqRequest : MqRequest<RefundBody>
    {
    }

    /// <summary>
    /// 打印
    /// </summary>
    public class PrintMqRequest : MqRequest<PrintData>
    {
    }

    #endregion
}
