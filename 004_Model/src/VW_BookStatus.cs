/*
 * Models one row of booking status, joining facility, user, invoice and charge details, and a
 * result wrapper that pairs such rows with a status list.
 */
using System;

namespace Model
{
    public class VW_BookStatus
    {
        public string FacilityName { get; set; }
        public long BookId { get; set; }
        public long BookType { get; set; }
        public long UserId { get; set; }
        public string UserChiName { get; set; }
        public string UserEngName { get; set; }
        /// <summary>
        /// The nullable members, including the three bool? flags, can be left unset, so callers
        /// must handle null.
        /// </summary>
        public DateTime? UseStartTime { get; set; }
        public DateTime? UseEndTime { get; set; }
        public long InvoiceId { get; set; }
        public bool? Valid { get; set; }
        public DateTime UseDate { get; set; }
        public string FacilityChiName { get; set; }
        public string FacilityEngName { get; set; }
        public string ReceiptNo { get; set; }
        public decimal ChargeAmount { get; set; }
        public DateTime? ChargeTime { get; set; }
        public string Building { get; set; }
        public string Unit { get; set; }
        public string Floor { get; set; }
        public string ResidentCard { get; set; }
        public long Category { get; set; }
        public bool? IsPaid { get; set; }
        public string BookRemark { get; set; }
        public long AccountingId { get; set; }
        public string ChargeMethod { get; set; }
        public long FacilityId { get; set; }
        public string FacilityNo { get; set; }
        public bool? InvoiceValid { get; set; }
        public string Remarks { get; set; }
        public DateTime? AbolishTime { get; set; }
        public DateTime BookTime { get; set; }
        public DateTime? CurrentTime { get; set; }
        public int Status { get; set; }
    }
    /// <summary>
    /// Both lists start empty, so an empty result yields zero rows rather than a null list.
    /// </summary>
    public class VW_BookStatusResult
    {
        public System.Collections.Generic.List<State> StateList = new System.Collections.Generic.List<State>();

        public System.Collections.Generic.List<VW_BookStatus> ResultData = new System.Collections.Generic.List<VW_BookStatus>();
    }
}
