namespace Model.ReturnData
{
    /// <summary>
    /// General submit reply. Beyond the result code and message, each field is set only by the
    /// operation it belongs to.
    /// </summary>
    public class SubmitInfo
    {
        public int ResultType { get; set; }

        public string ResultMessage { get; set; }

        /// <summary>
        /// Set when a malfunction is recorded, and otherwise 0.
        /// </summary>
        public long MalfunctionId { get; set; }
        /// <summary>
        /// Unread message count, defaulting to 0.
        /// </summary>
        public long UnReadMsgCount { get; set; }

        /// <summary>
        /// 4G摄像头文件地址
        /// </summary>
        public string FileUrl { get; set; }

        /// <summary>
        /// 门禁设备一键开门链接地址
        /// </summary>
        public string QRCodeLinkAddress { get; set; }

        /// <summary>
        /// 人员所属部门中文名
        /// </summary>
        public string NameOfOwner { get; set; }

        /// <summary>
        /// 人员所属部门编制数
        /// </summary>
        public long Attendance { get; set; }

        /// <summary>
        /// 预约的时间段
        /// </summary>
        public string BookTimeslot { get; set; }

        /// <summary>
        /// 创建的WorkShop预约记录ID
        /// </summary>
        public long WorkShopBookRecordId { get; set; }
    }
}
