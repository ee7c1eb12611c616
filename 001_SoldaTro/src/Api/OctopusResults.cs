/*
 * Shapes of the Octopus server's JSON replies. Each reply carries a list of states plus a typed
 * ResultData. The derived classes only fix T for a specific call, for example a list of items in
 * DataResult, or an untyped object for the enquiry and add-value replies.
 */
using System.Collections.Generic;

namespace SoldaTro.Api
{
    /// <summary>
    /// 八達通伺服器 API 回覆中的一項狀態：StateCode 1001 為成功，Message 為錯誤訊息（JSON 字串陣列）
    /// </summary>
    public class ApiState
    {
        public int StateCode { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// 八達通伺服器 API 回覆：StateList 與 ResultData
    /// </summary>
    public class ApiResult<T>
    {
        /// <summary>
        /// The list is created up front, so a reply with no StateList deserializes to an empty list
        /// rather than null.
        /// </summary>
        public List<ApiState> StateList = new List<ApiState>();
        public T ResultData { get; set; }
    }

    /// <summary>
    /// 伺服器發起的交易：TransactionId 為伺服器交易號，TransID 為八達通機的交易號
    /// </summary>
    public class PaymentRequestData
    {
        public string TransactionId { get; set; }
        public string TransID { get; set; }
        public decimal DeductAmount { get; set; }
    }

    public class PaymentRequestResult : ApiResult<PaymentRequestData> { }

    /// <summary>
    /// Adds the opaque handheldSameData to the transaction ids and amount of its base class.
    /// </summary>
    public class HandheldSameTransData : PaymentRequestData
    {
        public object handheldSameData { get; set; }
    }

    public class HandheldSameTransResult : ApiResult<HandheldSameTransData> { }

    public class EnquireOctopusResult : ApiResult<object> { }

    public class AddValueResult : ApiResult<object> { }

    public class DataResult<T> : ApiResult<List<T>> { }

    public class SettlementResultData
    {
        public string XFileName { get; set; }
    }
}
