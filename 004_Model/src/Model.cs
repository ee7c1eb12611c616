using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Model
{
    /// <summary>
    /// ResultType 1 means true and 2 means false. The other fields identify the gate, the card and
    /// the device.
    /// </summary>
    public class AccessControlRecordInfo
    {

        /// <summary>
        /// 請求結果 (1真、2假)
        /// </summary>
        public long ResultType { get; set; }


        /// <summary>
        /// 閘機編號
        /// </summary>
        public string AppEstateId { get; set; }

        /// <summary>
        /// 讀卡ID
        /// </summary>
        public string AccessCardNumber { get; set; }

        /// <summary>
        /// 內部編號
        /// </summary>
        public string ACardNoInternalCode { get; set; }

        /// <summary>
        /// MAC地址
        /// </summary>
        public string MacAdd { get; set; }

        /// <summary>
        /// 門控碼類別
        /// </summary>
        public string AccessDoor { get; set; }

        //設備訪問碼
        public string ReaderAccessCode { get; set; }
    }

    /// <summary>
    /// Marked [Serializable] but not [DataContract], so the single [DataMember] attribute below is
    /// ignored by DataContractSerializer. Every public property is serialized either way.
    /// </summary>
    [Serializable()]
    public class AccessCredentials
    {
        /// <summary>
        /// 结果類型
        /// 1001成功
        /// 6001閘機綁定設備不一致
        /// 1002失敗
        /// </summary>
        public int ResultType { get; set; }
        /// <summary>
        /// 结果狀態訊息
        /// </summary>
        public string ResultMessage { get; set; }

        /// <summary>
        /// 通行證ID
        /// </summary>
        public long AccessCredentialsId { get; set; }

        /// <summary>
        /// 通行證ID表
        /// </summary>
        public string AccessCredentialsIdList { get; set; }

        /// <summary>
        /// 手帶圖片
        /// </summary>
        public string HandBeltImage { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remarks { get; set; }

        /// <summary>
        /// 升降机名称
        /// </summary>
        public string LockerGroupLiftName { get; set; }

        /// <summary>
        /// 已便櫃名称
        /// </summary>
        public string LockerGroupLockerName { get; set; }

        /// <summary>
        /// 通行ID二维码媒体
        /// </summary>
        [DataMember(IsRequired = false)]
        public Dictionary<long, string> AccessCredentialsQRCode { get; set; }
    }

    /// <summary>
    /// Plain result wrapper: a list of status entries plus one credential payload.
    /// </summary>
    [Serializable]
    public class AccessCredentialsResult
    {
        /// <summary>
        /// Starts as an empty list so callers can add to or enumerate StateList without a null
        /// check. A deserialized payload that carries null still replaces it.
        /// </summary>
        public List<State> StateList = new List<State>();

        /// <summary>
        /// Starts as an empty AccessCredentials so ResultData is never null before it is filled in.
        /// Its ResultType is 0, which is none of the documented 1001, 6001 or 1002 values.
        /// </summary>
        public AccessCredentials ResultData = new AccessCredentials();
    }

    /// <summary>
    /// Log record of one payment terminal request together with its response.
    /// </summary>
    public class AposResponse
    {
        /// <summary>
        /// 記錄ID
        /// </summary>
        public string AposRequestId { get; set; }

        /// <summary>
        /// 聲波支付請求時間
        /// </summary>
        public DateTime RequestTime { get; set; }

        /// <summary>
        /// 請求 - 真、假
        /// </summary>
        public bool State { get; set; }

        /// <summary>
        /// 請求的方法名
        /// </summary>
        public string RequestName { get; set; }

        /// <summary>
        /// 請求條件
        /// </summary>
        public string RequestCondition { get; set; }

        /// <summary>
        /// 響應內容
        /// </summary>
        public string ResponseContent { get; set; }

        /// <summary>
        /// 返回內容時間
        /// </summary>
        public DateTime ResponseTime { get; set; }

        /// <summary>
        /// 員工ID
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// 員工登入Token
        /// </summary>
        public string UserToken { get; set; }

        /// <summary>
        /// 獲取IP地址
        /// </summary>
        public string AddIpAddress { get; set; }

        /// <summary>
        /// 設備主機名
        /// </summary>
        public string AddHostName { get; set; }
    }

    /// <summary>
    /// Batch summary. All amounts and counts are strings, exactly as the terminal reports them.
    /// </summary>
    public class AposSummary
    {
        // 設置交易狀態;
        public string STATUS { get; set; }

        //设置Void总金额;
        public string VOIDAMT { get; set; }

        //设置CurrentBatch编号;
        public string BATCHNO { get; set; }

        //设置卡品牌名称;
        public string ACQNAME { get; set; }

        //设置销售总金额;
        public String SALEAMT { get; set; }

        //设置TMID;
        public string TERMINALID { get; set; }

        //设置销售总笔数;
        public String SALECNT { get; set; }

        //设置Refund总笔数;
        public String REFUNDCNT { get; set; }

        //设置Void总笔数;
        public String VOIDCNT { get; set; }

        //设置Refund总金额;
        public String REFUNDAMT { get; set; }

        //设置MID;
        public String MERCHANTID { get; set; }
    }

    /// <summary>
    /// Summary result. Every field is a string as sent by the terminal.
    /// </summary>
    public class AposSumResult
    {
        public string STATUS { get; set; }

        /// <summary>
        /// LAST XXXXXXXXX
        /// </summary>
        public string TYPE { get; set; }

        /// <summary>
        /// 8 PAID
        /// </summary>
        public string BATCH { get; set; }
        /// <summary>
        /// Command echoed back by the terminal.
        /// </summary>
        public string CMD { get; set; }
        public string SUCCESS { get; set; }
    }

    /// <summary>
    /// One mobile payment transaction. AMT is the only field that is not a string.
    /// </summary>
    public class AposTransaction
    {

        /// <summary>
        /// 移動支付金額
        /// </summary>
        public decimal AMT { get; set; }

        /// <summary>
        /// X (mAlipay)
        /// </summary>
        public string PROFILE { get; set; }

        /// <summary>
        /// V (七國)
        /// </summary>
        public string PROGRAM { get; set; }

        /// <summary>
        /// 0000([ERROR] Connection timeout)
        /// </summary>
        public string RESP { get; set; }

        /// <summary>
        /// 201901041402008391234567
        /// </summary>
        public string INVOICE { get; set; }

        /// <summary>
        /// Alipay
        /// </summary>
        public string TYPE { get; set; }

        /// <summary>
        /// G72732020190104140200839
        /// </summary>
        public string ECRREF { get; set; }

        /// <summary>
        /// LAST
        /// </summary>
        public string CMD { get; set; }

        /// <summary>
        /// 1402
        /// </summary>
        public string TIME { get; set; }

        /// <summary>
        /// PROCESSING
        /// </summary>
        public string STATUS { get; set; }

        /// <summary>
        /// 000001
        /// </summary>
        public string TRACE { get; set; }

        /// <summary>
        /// 0104
        /// </summary>
        public string DATE { get; set; }


        /// <summary>
        /// Card field, kept as a string.
        /// </summary>
        public string CARD { get; set; }

        /// <summary>
        /// 001
        /// </summary>
        public string CIAM { get; set; }

        /// <summary>
        /// 29668853476850399430808
        /// </summary>
        public string REFNUM { get; set; }

        /// <summary>
        /// XXXXXXXXX
        /// </summary>
        public string ACQNAME { get; set; }

        /// <summary>
        /// 8K25
        /// </summary>
        public string BATCHNO { get; set; }


    }

    /// <summary>
    /// Code and Message describe the outcome. ResultData is an integer.
    /// </summary>
    public class AposResult
    {
        public int Code { get; set; }
        public string Message { get; set; }

        public string sign { get; set; }
        public int ResultData { get; set; }
    }
    /// <summary>
    /// Key exchange reply. ResultData starts non-null.
    /// </summary>
    public class iPublicKeyResult
    {
        public int Code { get; set; }
        public string Message { get; set; }

        public string sign { get; set; }

        /// <summary>
        /// Initialised so that ResultData can be dereferenced even when a reply leaves out that
        /// field.
        /// </summary>
        public iPublicKeyData ResultData = new iPublicKeyData();

        public class iPublicKeyData
        {
            public string ServicePublicKey { get; set; }
            public string ClientPrivateKey { get; set; }
            public iDemoJson DemoJson { get; set; }
        }

        public class iDemoJson
        {
            public string KeyId { get; set; }
            public long UserId { get; set; }
            public string sign { get; set; }
        }
    }

    /// <summary>
    /// With [DataContract], only members marked [DataMember] are serialized. IsRequired = true
    /// makes deserialization fail if any of these four members is absent from the payload.
    /// </summary>
    [DataContract]
    public class iA8InstructionsRs
    {
        [DataMember(IsRequired = true)]
        public int Code { get; set; }

        [DataMember(IsRequired = true)]
        public string Message { get; set; }

        [DataMember(IsRequired = true)]
        public string sign { get; set; }

        /// <summary>
        /// Required, so a reply without ResultData fails to deserialize instead of yielding null.
        /// </summary>
        [DataMember(IsRequired = true)]
        public A8InstructionsInfo ResultData { get; set; }

    }

    /// <summary>
    /// The Instructions payload for the A8 reply. The TransactionId it carries must be kept for a
    /// later refund.
    /// </summary>
    [Serializable()]
    public class A8InstructionsInfo
    {
        public string Instructions { get; set; }
        /// <summary>
        /// 支付完成返回账单ID
        /// </summary>
        public string InvoiceIdList { get; set; }
        /// <summary>
        /// 支付交易ID（A8退款功能需要）
        /// </summary>
        public string TransactionId { get; set; }
    }

    /// <summary>
    /// Login request with a name and payload.
    /// </summary>
    public class UserInfo
    {
        public string name { get; set; }

        /// <summary>
        /// Starts non-null so the username and password can be set directly after construction.
        /// </summary>
        public PayloadInfo payload = new PayloadInfo();
    }

    /// <summary>
    /// Credentials sent inside UserInfo.
    /// </summary>
    public class PayloadInfo
    {
        public string username { get; set; }

        public string password { get; set; }
    }

    /// <summary>
    /// PIN reply. The payload carries the token.
    /// </summary>
    public class PinReturn
    {
        public string name { get; set; }

        public string sn { get; set; }

        public int result { get; set; }

        /// <summary>
        /// Starts non-null. Token stays null until a reply fills it.
        /// </summary>
        public PinPayloadInfo payload = new PinPayloadInfo();

    }

    /// <summary>
    /// Token returned by the PIN reply.
    /// </summary>
    public class PinPayloadInfo
    {
        public string token { get; set; }
    }

    /// <summary>
    /// Sign-out reply.
    /// </summary>
    public class signoutReturn
    {
        public string name { get; set; }

        public string sn { get; set; }

        public int result { get; set; }

        /// <summary>
        /// Nested payload. It repeats the outer name, sn and result fields.
        /// </summary>
        public signoutPayloadInfo payload = new signoutPayloadInfo();

        public class signoutPayloadInfo
        {
            public string name { get; set; }

            public string sn { get; set; }

            public int result { get; set; }
        }
    }

    /// <summary>
    /// Common reply: name, sn and result.
    /// </summary>
    public class CommonReturn
    {
        public string name { get; set; }

        public string sn { get; set; }

        public int result { get; set; }
    }

    /// <summary>
    /// Sale request.
    /// </summary>
    public class Sales
    {
        public string name { get; set; }

        public string token { get; set; }

        /// <summary>
        /// Starts non-null so callers can set the amount and channel directly.
        /// </summary>
        public SalesPayloadInfo payload = new SalesPayloadInfo();
    }

    /// <summary>
    /// Sale payload.
    /// </summary>
    public class SalesPayloadInfo
    {

        /// <summary>
        /// An integer amount, with no decimals held in this field.
        /// </summary>
        public int amount { get; set; }

        public int channel { get; set; }

        public string misid { get; set; }
    }

    /// <summary>
    /// Void request.
    /// </summary>
    public class VoidRequest
    {
        public string name { get; set; }

        public string token { get; set; }

        /// <summary>
        /// Starts non-null so misid can be set straight away.
        /// </summary>
        public VoidPayloadInfo payload = new VoidPayloadInfo();
    }

    /// <summary>
    /// Void payload: the misid to void.
    /// </summary>
    public class VoidPayloadInfo
    {
        public string misid { get; set; }
    }

    /// <summary>
    /// Refund request.
    /// </summary>
    public class Refund
    {
        public string name { get; set; }

        public string token { get; set; }




        /// <summary>
        /// The payload is typed VoidPayloadInfo, so only misid is sent; RefundPayloadInfo with its
        /// amount is not used by this class.
        /// </summary>
        public VoidPayloadInfo payload = new VoidPayloadInfo();
    }

    /// <summary>
    /// Carries an amount next to misid. No class refers to this type.
    /// </summary>
    public class RefundPayloadInfo
    {

        public int amount { get; set; }

        public string misid { get; set; }

    }

    /// <summary>
    /// Settlement request.
    /// </summary>
    public class Settle
    {
        public string name { get; set; }

        public string token { get; set; }

        /// <summary>
        /// Starts non-null so the channel can be set directly.
        /// </summary>
        public SettlePayloadInfo payload = new SettlePayloadInfo();
    }

    /// <summary>
    /// Settlement payload.
    /// </summary>
    public class SettlePayloadInfo
    {
        public int channel { get; set; }

    }

    /// <summary>
    /// Query reply.
    /// </summary>
    public class QueryReturn
    {
        public string name { get; set; }

        public string sn { get; set; }

        public int result { get; set; }

        /// <summary>
        /// A query can return several transactions. This list starts empty, never null, before
        /// deserialization.
        /// </summary>
        public List<QueryStatus> payload = new List<QueryStatus>();
    }

    /// <summary>
    /// One transaction in the query reply. Its status has no default, so it reads as 0 when absent.
    /// </summary>
    public class QueryStatus
    {
        public string transtype { get; set; }
        public string processname { get; set; }
        public int channel { get; set; }
        public int scanchannel { get; set; }
        public string misid { get; set; }
        public string customerid { get; set; }
        public string outtradeno { get; set; }
        public string pgwno { get; set; }
        public string channeltradeno { get; set; }
        public int amount { get; set; }
        public string termid { get; set; }
        public string merid { get; set; }
        public string transdate { get; set; }
        public string transtime { get; set; }
        public string sysno { get; set; }
        public string traceno { get; set; }
        public string batchno { get; set; }
        public string authno { get; set; }
        public string cardno { get; set; }
        public string cardcat { get; set; }
        public string cardorg { get; set; }
        public int period { get; set; }
        public int operation { get; set; }
        public string tipsamount { get; set; }
        public int status { get; set; }
        public string msg { get; set; }
    }

    /// <summary>
    /// Poll reply.
    /// </summary>
    public class PollStatusReturn
    {
        public string name { get; set; }

        public string sn { get; set; }

        public int result { get; set; }

        /// <summary>
        /// Starts non-null. Until a reply fills it, its status reads as 3 (abnormal).
        /// </summary>
        public PollStatus payload = new PollStatus();
    }

    /// <summary>
    /// Polled transaction. Status defaults to 3.
    /// </summary>
    public class PollStatus
    {
        public string transtype { get; set; }
        public string processname { get; set; }
        public int channel { get; set; }
        public int scanchannel { get; set; }
        public string misid { get; set; }
        public string customerid { get; set; }
        public int operation { get; set; }
        public string outtradeno { get; set; }
        public string pgwno { get; set; }
        public string channeltradeno { get; set; }
        public int amount { get; set; }
        public string termid { get; set; }
        public string merid { get; set; }
        public string transdate { get; set; }
        public string transtime { get; set; }
        public string sysno { get; set; }
        public string traceno { get; set; }
        public string batchno { get; set; }
        public string authno { get; set; }
        public string cardno { get; set; }
        public string cardcat { get; set; }
        public string cardorg { get; set; }
        public int period { get; set; }
        public string tipsamount { get; set; }

        /// <summary>
        /// 交易狀態 0成功 1失敗 2 進行中 3 異常
        /// </summary>
        private int _status = 3;

        /// <summary>
        /// Status is backed by a field that starts at 3 rather than 0. A reply that leaves out
        /// status therefore reads as "abnormal" instead of "success", because 0 is the success
        /// value in the comment above.
        /// </summary>
        public int status
        {
            get { return _status; }
            set { _status = value; }
        }
        public string msg { get; set; }
    }

    /// <summary>
    /// Reprint request.
    /// </summary>
    public class Reprint
    {
        public string name { get; set; }

        public string token { get; set; }

        /// <summary>
        /// Starts non-null so misid and transtype can be set directly.
        /// </summary>
        public ReprintPayloadInfo payload = new ReprintPayloadInfo();
    }

    /// <summary>
    /// Reprint payload.
    /// </summary>
    public class ReprintPayloadInfo
    {
        public string misid { get; set; }

        public string transtype { get; set; }
    }

    /// <summary>
    /// Login reply. Code is the result; ResultData holds the account details.
    /// </summary>
    [Serializable()]
    public class LoginResult
    {
        /// <summary>
        /// 接口返回結果碼：
        /// 1001 成功
        /// 2002 AccountNo is error請檢查登入賬戶是否存在
        /// 2002 ErrorPassword 密碼錯誤
        /// 其它狀態碼：
        /// 5001登录名或密码错误
        /// </summary>
        public int Code { get; set; }
        public string Message { get; set; }
        public string sign { get; set; }
        public LoginInfo ResultData { get; set; }
    }

    /// <summary>
    /// Account name and password sent at login.
    /// </summary>
    [Serializable()]
    public class LoginInfo
    {
        /// <summary>
        /// 賬戶名
        /// </summary>
        public string AccountNo { get; set; }

        /// <summary>
        /// 密碼
        /// </summary>
        public string Password { get; set; }

    }

    /// <summary>
    /// ResultType is nullable, so a missing value can be told apart from a failure. 1 means success
    /// and 2 means a serious save error.
    /// </summary>
    public class BookInfo
    {
        /// <summary>
        /// 1成功；
        /// 2：ResultType為2，ResultType代表的意思為儲存訂單過程中發生嚴重錯誤。Service記錄Log，並回傳“3003“
        /// </summary>
        public int? ResultType { get; set; }

        /// <summary>
        /// 充值時間
        /// </summary>
        public DateTime? ChargeTime { get; set; }

        /// <summary>
        /// 八達通訂單號
        /// </summary>
        public string OctopusRechargeId { get; set; }

        /// <summary>
        /// 對應八達通儀表上的數字，為充值確認碼後尾六位
        /// </summary>
        public string OctopusSequenceNo { get; set; }
    }

    /// <summary>
    /// Pairs status entries with the recharge booking result.
    /// </summary>
    public class BookInfoResult
    {
        /// <summary>
        /// Starts empty for the same reason as the other *Result wrappers. Check StateList before
        /// trusting ResultData.
        /// </summary>
        public List<State> StateList = new List<State>();

        /// <summary>
        /// Starts as a BookInfo whose nullable fields are all null, which lets "not returned" be
        /// told apart from real values.
        /// </summary>
        public BookInfo ResultData = new BookInfo();
    }

    /// <summary>
    /// One paid booking together with its printable wristband and QR data. The QR dictionary is
    /// keyed by credential ID.
    /// </summary>
    [Serializable()]
    public class BookPay
    {
        public long BookId { get; set; }
        public long AccessCredentialsId { get; set; }
        public long FacilityFeeId { get; set; }
        public bool IsPrintHandBelt { get; set; }
        public string HandBeltImage { get; set; }
        public string Title { get; set; }
        public string Remarks { get; set; }
        public string LockerGroupLiftName { get; set; }
        public string LockerGroupLockerName { get; set; }
        /// <summary>
        /// 通行ID二维码媒体
        /// </summary>
        public Dictionary<long, string> AccessCredentialsQRCode { get; set; }
    }

    [Serializable]
    public class BookPayResult
    {
        /// <summary>
        /// Same pattern: an empty list, never null, until it is overwritten by deserialization.
        /// </summary>
        public List<State> StateList = new List<State>();

        /// <summary>
        /// A payment can return several bookings. An empty list means nothing was paid for, not an
        /// error by itself.
        /// </summary>
        public List<BookPay> ResultData = new List<BookPay>();
    }

    /// <summary>
    /// One reader log entry. Both TransactionTime and its formatted string are kept.
    /// </summary>
    public class CardLog
    {
        /// <summary>
        /// 交易回合數
        /// </summary>
        public string No { get; set; }

        /// <summary>
        /// 扣費類型
        /// </summary>
        public string SPType { get; set; }

        /// <summary>
        /// 交易金額
        /// </summary>
        public string TransactionAmt { get; set; }

        /// <summary>
        /// 交易時間
        /// </summary>
        public DateTime TransactionTime { get; set; }

        /// <summary>
        /// 交易時間格式化字符
        /// </summary>
        public string TransactionTimeStr { get; set; }

        /// <summary>
        /// 交易設備
        /// </summary>
        public string MachineID { get; set; }

        /// <summary>
        /// 服務類型
        /// </summary>
        public string ServiceInfo { get; set; }
    }

    /// <summary>
    /// FileContent holds the whole file in memory. Length and LastModifyTime describe it so that a
    /// receiver can compare it with a local copy.
    /// </summary>
    [Serializable()]
    public class TelriRixFileInfo
    {
        public string Name { get; set; }
        public string oldName { get; set; }
        public long Length { get; set; }
        public byte[] FileContent { get; set; }

        public DateTime LastModifyTime { get; set; }

        public string SaveFolder1 { get; set; }
        public string SaveFolder2 { get; set; }
        public string SaveFolder3 { get; set; }
    }

    /// <summary>
    /// HasFileList starts empty, never null. The three SaveFolder values appear both here and on
    /// each file.
    /// </summary>
    [Serializable()]
    public class DownloadFileInfo
    {
        public string SaveFolder1 { get; set; }
        public string SaveFolder2 { get; set; }
        public string SaveFolder3 { get; set; }

        /// <summary>
        /// Never null before deserialization, so an empty download can be enumerated safely.
        /// </summary>
        public List<TelriRixFileInfo> HasFileList = new List<TelriRixFileInfo>();
    }

    /// <summary>
    /// One parameter bag shared by recharge, print, login, upload and refund calls. DoType and
    /// PrintType choose which fields matter for a given call.
    /// </summary>
    [Serializable()]
    public class OctopusParam
    {
        public string MasterSecret { get; set; }
        public long ClientType { get; set; }
        public long Language { get; set; }
        public string Version { get; set; }
        public string AppEstateId { get; set; }
        public string DeviceInfo { get; set; }
        public string InvoiceIdList { get; set; }
        public string OctopusDeviceID { get; set; }
        public string OctopusCardID { get; set; }
        public string OctopusCustomerInfo { get; set; }
        public string OctopusIDm { get; set; }
        /// <summary>
        /// Card amounts here are integers. Changing their type changes the wire format.
        /// </summary>
        public int OctopusBalance { get; set; }
        public string OctopusReceiptNo { get; set; }
        public string ErrorFunction { get; set; }
        public string ErrorCode { get; set; }
        public string Parameters { get; set; }
        public string Message { get; set; }
        public string DevID { get; set; }
        public int OperID { get; set; }
        public int DevTime { get; set; }
        public int CompID { get; set; }
        public int KeyVer { get; set; }
        public int EODVer { get; set; }
        public int BLVer { get; set; }
        public int FIRMVer { get; set; }
        public int CCHSVer { get; set; }
        public int LocID { get; set; }
        public int IntBLVer { get; set; }
        public int FuncBLVer { get; set; }
        public int AmountBeforeRecharge { get; set; }
        public int AmountAfterRecharge { get; set; }
        public int AmountOfRecharge { get; set; }
        public string OctopusType { get; set; }
        public string CardId { get; set; }
        public string LastAddValueDate { get; set; }
        public string LastAddValueType { get; set; }
        public string LastAddValueDeviceID { get; set; }
        /// <summary>
        /// Nullable so that "not recorded" can be told apart from a real time.
        /// </summary>
        public DateTime? AddTime { get; set; }


        /// <summary>
        /// 打印样表：1标准收据，2高级收据，3手帯，4不气持重负
        /// </summary>
        public long? PrintType { get; set; }

        /// <summary>
        /// 操作方法：1选择充值金额，2按立即充值，3提交充值结果，4打印重写
        /// </summary>
        public long DoType { get; set; }

        /// <summary>
        /// 優惠券代碼
        /// </summary>
        public string CouponCode { get; set; }

        /// <summary>
        /// 優惠券金額
        /// </summary>
        public decimal CouponPrice { get; set; }

        /// <summary>
        /// 詳使用方法日期进行返回数据，以json字符串方式进行返回
        /// </summary>
        public string AppKey { get; set; }

        /// <summary>
        /// Email列表多个用英文逗号分开
        /// </summary>
        public string EmaiList { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 推送编号标志,然后手动一个字符串做为推送编号，以便用户可以进行归类处理
        /// </summary>
        public string CallHi { get; set; }

        /// <summary>
        /// 发送内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Login name. The matching hash is in HashedValue.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 登錄：账户密码通过MD5加密获得的哈希值
        /// 上傳文件：文件md5值，用于验证文件有没有被修改过
        /// </summary>
        public string HashedValue { get; set; }

        /// <summary>
        /// 推送设备码
        /// </summary>
        public string RegistrationID { get; set; }

        /// <summary>
        /// 经纬度信息（格式如：22.51568;106.824512）
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// 设备MAC地址或计算机名称
        /// </summary>
        public string MacAdd { get; set; }

        /// <summary>
        /// 登入地：1PC端管理平台，2安卓模具，3安卓充值机，4打印机
        /// </summary>
        public long LoginFrom { get; set; }

        /// <summary>
        /// 应用版本
        /// </summary>
        public string AppVersion { get; set; }

        /// <summary>
        /// 员工ID
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// 员工Token
        /// </summary>
        public string UserToken { get; set; }

        /// <summary>
        /// 訂單號清單
        /// </summary>
        public string BookIdList { get; set; }

        /// <summary>
        /// 請求的參數，以Json格式
        /// </summary>
        public string RequestParameters { get; set; }

        /// <summary>
        /// 返回的數據，以Json格式
        /// </summary>
        public string ResponseData { get; set; }

        /// <summary>
        /// 充值方式：1代表網購，2代表線下的充值機充值
        /// </summary>
        public string ChargeMethod { get; set; }

        /// <summary>
        /// 機器上的OctopusRechargeId
        /// </summary>
        public string OutOrdersNo { get; set; }

        // 移動支付ID
        public string Channeltradeno { get; set; }
        /// <summary>
        /// A payment gateway reference, sent next to Channeltradeno.
        /// </summary>
        public string Pgwno { get; set; }

        /// <summary>
        /// 充值机的订单号
        /// </summary>
        public string OrdersNo { get; set; }

        //设施ID
        public string FacilityId { get; set; }

        //设施时间段ID
        public string FacilityTimeslotId { get; set; }

        //场馆预约时间户名
        public string PrintTimeslot { get; set; }

        //租赁开始时间和结束时间
        public string StartTime { get; set; }
        /// <summary>
        /// Kept as a string like StartTime; the format is set by the caller.
        /// </summary>
        public string EndTime { get; set; }
        /// <summary>
        /// These three strings are passed through as given.
        /// </summary>
        public string POSVersionCode { get; set; }
        public string XFileTime { get; set; }
        public string ChargeType { get; set; }

        //退款使用（A8），`TransactionId`为支付时A8返回的交易ID。
        public string TransactionId { get; set; }

        /// <summary>
        /// A8PAY退款是需要的一些参数
        /// </summary>
        public TransDataModel TransData { get; set; }
        //退款需要的一些参数
        public string PrintData { get; set; }

        /// <summary>
        /// 提交时间
        /// </summary>
        public long commitTime { get; set; }

        /// <summary>
        /// V3 server API: "Kinetics_URL=…", "Life_URL=…" or "Swisn_URL=…" picks the server; "" leaves the default.
        /// </summary>
        public string OctopusInfoData { get; set; }
        public decimal DeductAmount { get; set; }
        public decimal AddValueAmount { get; set; }
        public string BookingNo { get; set; }
        public string TransID { get; set; }
        public string VANMerchantId { get; set; }
        public string IpAddress { get; set; }
    }

    /// <summary>
    /// The reader's transaction data, sent back for A8 refunds. Amount fields are integers.
    /// </summary>
    public class TransDataModel
    {
        /// <summary>
        /// 顧客唯一識別碼
        /// </summary>
        public string IDm { get; set; }
        /// <summary>
        /// 卡可用餘額（元）
        /// </summary>
        public int availableFund { get; set; }
        /// <summary>
        /// 卡機Identity identity
        /// 0 成人
        /// 10 學生
        /// 20 65歲或以上的老年人
        /// 30 殘障
        /// 40 特殊僱員
        /// 50 交通意外傷者
        /// 90 有效期不正確
        /// 100 沒有資料
        /// </summary>
        public int cardId { get; set; }
        /// <summary>
        /// 交易日期
        /// </summary>
        public string date { get; set; }
        /// <summary>
        /// 八達通讀卡機製造商內部交易設備號碼
        /// </summary>
        public string deviceId { get; set; }
        /// <summary>
        /// 卡機Identity identity
        /// 0 成人
        /// 10 學生
        /// 20 65歲或以上的老年人
        /// 30 殘障
        /// 40 特殊僱員
        /// 50 交通意外傷者
        /// 90 有效期不正確
        /// 100 沒有資料
        /// </summary>
        public int identity { get; set; }
        /// <summary>
        /// 語言
        /// </summary>
        public int lang { get; set; }
        /// <summary>
        /// 最後增值日期
        /// </summary>
        public string lastAddValueDate { get; set; }
        /// <summary>
        /// 最後增值八達通讀卡機製造商的內部交易設備號碼
        /// </summary>
        public string lastAddValueDevice { get; set; }
        /// <summary>
        /// 最後一次增值類別
        ///- 10 自動增值
        ///－ 50快速增值
        ///- 51 單程車資
        ///- 52 之前的使用
        ///- 60 增值
        ///- 61速度儲物櫃交易
        ///- 80 自動增值
        ///－ 90先登
        ///- 91 魯速進出
        ///- 92進/出客店
        ///- 93 新界遊進出
        ///- 94 安達進出
        ///－ 99 其他格式
        /// </summary>
        public int lastAddValueType { get; set; }
        /// <summary>
        /// 允許的最大增值額
        /// </summary>
        public int maxAddValueAllow { get; set; }
        /// <summary>
        /// 八達通卡類別：
        ///　1 學生人物訂
        ///　2 成人
        ///　3 65歲以上長者使用
        ///　4 殘障人士使用
        ///　5 特殊訂購
        ///　6 交通意外傷者使用
        ///　7 長者
        ///　8 中小學生
        ///　9 小學生
        ///　10 專上院校學生
        /// </summary>
        public int octopusType { get; set; }
        /// <summary>
        /// 乘客횽
        /// </summary>
        public int passenger { get; set; }
        /// <summary>
        /// 八達通讀卡機製造商系統的交易流水號碼
        /// </summary>
        public string receiptNumber { get; set; }
        /// <summary>
        /// 剩餘金額
        /// </summary>
        public int remainingValue { get; set; }
        /// <summary>
        /// 交易時間
        /// </summary>
        public string time { get; set; }
        /// <summary>
        /// 增值金額
        /// </summary>
        public int transactionValue { get; set; }
        /// <summary>
        /// 拓寬交易類型（類似事務類型）
        /// 0 攝政王
        /// 1 佔領
        /// 10 票
        /// 11 搜全球車費優惠
        /// 20 雙赢
        /// 21 首次成功交換全球或什麼乘坐
        /// 50 增值
        /// 52 zipline增值
        /// 51 資訊亭並行增值
        /// 60 自動增值/贏家遊戲
        /// 61 混合增值
        /// 62現金增值+ 8022增值24H
        /// 63現金增值+ 8022增值14H
        /// 64現金增值+ 8022增值10H
        /// 65現金增值+ 8022增值7H
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// 折扣金額
        /// </summary>
        public int discountAmount { get; set; }
        /// <summary>
        /// 服務提供商折扣金額
        /// </summary>
        public int spDiscountAmount { get; set; }
        /// <summary>
        /// OCL折扣金額
        /// </summary>
        public int oclDiscountAmount { get; set; }
        /// <summary>
        /// 促銷識別碼
        /// </summary>
        public string schemeId { get; set; }
        /// <summary>
        /// 促銷名稱（列表，最多5種）
        /// </summary>
        public string[] schemeName { get; set; }
    }

    /// <summary>
    /// All fields are strings, copied as the reader reports them.
    /// </summary>
    public class TransactionLogsModel
    {
        /// <summary>
        /// 折扣金額
        /// </summary>
        public string amount { get; set; }
        /// <summary>
        /// 交易日期
        /// </summary>
        public string date { get; set; }
        /// <summary>
        /// 交易時間
        /// </summary>
        public string time { get; set; }
        /// <summary>
        /// 八達通讀卡機製造商內部交易設備號碼
        /// </summary>
        public string machineId { get; set; }
    }

    /// <summary>
    /// Reader configuration and version report. The version numbers are integers.
    /// </summary>
    public class ORConfigModel
    {
        /// <summary>
        /// SP名單更新（默認為1）
        /// </summary>
        public int spntlist { get; set; }
        /// <summary>
        /// 警告訊息（預設值：1）
        /// </summary>
        public int alertMessage { get; set; }
        /// <summary>
        /// 設備的移動支付硬件ID（要求 - 8:定制移動支付讀頭，Z: Android）
        /// </summary>
        public string hwId { get; set; }
        /// <summary>
        /// 操作系統的自定義字符串（僅調試用）
        /// </summary>
        public string os { get; set; }
        /// <summary>
        /// 用於儲存Wifi無線網絡的（SSID）
        /// </summary>
        public string ssid { get; set; }
        /// <summary>
        /// 用於儲存Wifi無線網絡的未加密的（WEP）密鑰
        /// </summary>
        public string wifi { get; set; }
        /// <summary>
        /// 用於儲存IP地址
        /// </summary>
        public string ip { get; set; }
        /// <summary>
        /// 用於儲存手機運營商
        /// </summary>
        public string carrier { get; set; }
        /// <summary>
        /// 用於存儲SIM卡ID
        /// </summary>
        public string simId { get; set; }
        /// <summary>
        /// 連接類型
        /// 0 -傳真
        /// 1 - leased
        /// 2- GPRS CCIS
        /// 3- SDLC*
        /// 4- ETH
        /// 5- Redundant GPRS1
        /// 6- Redundant GPRS2
        /// 7- TCP CCIS
        /// 8- Bypass
        /// </summary>
        public int network { get; set; }
        /// <summary>
        /// 設備序兩位列號
        /// </summary>
        public string ocrl { get; set; }
        /// <summary>
        /// 啟用動態主 機配置協議（默認為N /無）
        /// N - 禁用DHCP
        /// </summary>
        public string ethDHCP { get; set; }
        /// <summary>
        /// 指令
        /// 固定值。
        /// 9372 - 移動移動支付 DLL
        /// 1255 - minimizeApp（）
        /// </summary>
        public string command { get; set; }
        /// <summary>
        /// 結果
        /// 固定值。
        /// 移動支付中間件的HTTP狀態碼（例如200，400-499，500）
        ///2000  – 移動支付中間件開沒
        ///1000 -設備升級成功（如果有的話）
        ///則所有其他 - 待確認
        /// </summary>
        public string result { get; set; }
        /// <summary>
        /// 讀卡機序列
        /// </summary>
        public string deviceId { get; set; }
        /// <summary>
        /// 設備日期
        /// </summary>
        public string readerDate { get; set; }
        /// <summary>
        /// 設備時間
        /// </summary>
        public string readerTime { get; set; }
        /// <summary>
        /// 組件ID
        /// </summary>
        public int compId { get; set; }
        /// <summary>
        /// 關鍵版本
        /// </summary>
        public int keyVersion { get; set; }
        /// <summary>
        /// EOD版本
        /// </summary>
        public int eod { get; set; }
        /// <summary>
        /// 通用黑名單版本
        /// </summary>
        public int cobrandwhitelist { get; set; }
        /// <summary>
        /// 通用白名單版
        /// </summary>
        public int blacklist { get; set; }
        /// <summary>
        /// 硬件版本
        /// </summary>
        public string firmware { get; set; }
        /// <summary>
        /// CCHS版本
        /// </summary>
        public int cchs { get; set; }
        /// <summary>
        /// 臨時黑名單版本
        /// </summary>
        public int interimBlackList { get; set; }
        /// <summary>
        /// SP品牌列表版本
        /// </summary>
        public int spbmlist { get; set; }
        /// <summary>
        /// 功能黑名單版本
        /// </summary>
        public int funcBlacklist { get; set; }
        /// <summary>
        /// 補貼名單版本
        /// </summary>
        public int subsidylist { get; set; }
        /// <summary>
        /// 行動名單版本
        /// </summary>
        public int actionlist { get; set; }
        /// <summary>
        /// 一般資源文件版本
        /// </summary>
        public int genericResFile { get; set; }
        /// <summary>
        /// 特定的資源文件版本
        /// </summary>
        public int specificResFile { get; set; }
    }

    /// <summary>
    /// Session state for the logged-in staff member and this device's settings. It is reached
    /// through CurrentUser.
    /// </summary>
    public class StaffInfo
    {
        /// <summary>
        /// Backing field for CurrentUser. It stays null until the first read, and nothing
        /// ever assigns it again.
        /// </summary>
        private static StaffInfo _CurrentUser;

        /// <summary>
        /// 用户ID
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 显示名称用户指定的
        /// </summary>
        public string UserDisplayName { get; set; }

        /// <summary>
        /// 用户中文名
        /// </summary>
        public string UserChiDisplayName { get; set; }

        /// <summary>
        /// 用户简体名
        /// </summary>
        public string UserSimChiDisplayName { get; set; }

        /// <summary>
        /// 用户英文名
        /// </summary>
        public string UserEngDisplayName { get; set; }

        /// <summary>
        /// 性别：1男、2女
        /// </summary>
        public string Gender { get; set; }

        /// <summary>
        /// 用户登入Token
        /// </summary>
        public string UserToken { get; set; }

        /// <summary>
        /// 员工状态标签列表，用逗号分开
        /// </summary>
        public string TagsList { get; set; }

        /// <summary>
        /// 會員登錄的別名
        /// 當賬戶被鎖，允許用戶用別名登錄
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// 员工权限，服务端返回最大权限
        /// </summary>
        public string AppStaffPermission { get; set; }

        /// <summary>
        /// 服务端核对查看前台窗口与session Token是否一致
        /// </summary>
        public bool CheckWindowsFront { get; set; }

        /// <summary>
        /// Email接收列表
        /// </summary>
        public string EmailList { get; set; }

        /// <summary>
        /// 员工功能清单
        /// </summary>
        public string FunctionList { get; set; }

        /// <summary>
        /// 日结时间
        /// </summary>
        public DateTime CutoffTime { get; set; }

        /// <summary>
        /// FTP的服务器地址
        /// </summary>
        public string FTPHostname { get; set; }

        /// <summary>
        /// FTP用户名
        /// </summary>
        public string FTPUsername { get; set; }

        /// <summary>
        /// FTP密码
        /// </summary>
        public string FTPPassword { get; set; }

        /// <summary>
        /// FTP端口号
        /// </summary>
        public string FTPPort { get; set; }

        /// <summary>
        /// 设置是否为私有模式
        /// </summary>
        public bool FTPEnableSsl { get; set; }

        /// <summary>
        /// Estate拥有者类型
        /// -1其它方式登录平台
        /// 1员工账户登录
        /// 2自主招募
        /// </summary>
        public long Type { get; set; }

        /// <summary>
        /// 接口提交地址及端口
        /// </summary>
        public string InterfaceUrl { get; set; }

        /// <summary>
        /// 在打印前需要在打印数据上面加的字符串
        /// </summary>
        public string InterfaceStartHeader { get; set; }

        /// <summary>
        /// 八達通充值單print入口URL
        /// </summary>
        public string OctopusChargePrintUrl { get; set; }

        /// <summary>
        /// 設備LOGO
        /// </summary>
        public string DeviceLogo { get; set; }

        /// <summary>
        /// 广告一
        /// </summary>
        public string DeviceScnImage1 { get; set; }

        /// <summary>
        /// 广告二
        /// </summary>
        public string DeviceScnImage2 { get; set; }

        /// <summary>
        /// 广告三
        /// </summary>
        public string DeviceScnImage3 { get; set; }

        /// <summary>
        /// 商戶ID
        /// </summary>
        public string AppMerchantId { get; set; }

        /// <summary>
        /// 閘機ID
        /// </summary>
        public string AppEstateId { get; set; }

        /// <summary>
        /// 閘機名稱，场馆/商场名
        /// </summary>
        public string AppEstateName { get; set; }

        /// <summary>
        /// 內線服務
        /// </summary>
        public string IntercomAccount { get; set; }

        /// <summary>
        /// 內線服務
        /// </summary>
        public string IntercomPassword { get; set; }

        /// <summary>
        /// 內線服務開始時間
        /// </summary>
        public DateTime IntercomServiceStartTime { get; set; }

        /// <summary>
        /// 內線服務結束時間
        /// </summary>
        public DateTime IntercomServiceEndTime { get; set; }

        /// <summary>
        /// 員工指定的非內線服務時提示的語句
        /// </summary>
        public string OutIntercomServiceMsg { get; set; }

        /// <summary>
        /// 剩餘提醒手帶數量
        /// </summary>
        public long HandStrapSurplusQty { get; set; }

        /// <summary>
        /// 低於此值提醒員工打印手帶
        /// </summary>
        public long HandStrapAttentionQty { get; set; }

        /// <summary>
        /// 电子门闸上的八达通接入读卡器COM端口
        /// </summary>
        public double OctopusAccessReaderPort { get; set; }

        /// <summary>
        /// 窗口上的八达通充值读卡器COM端口
        /// </summary>
        public double OctopusChargesReaderPort { get; set; }

        /// <summary>
        /// 用于设备是否打印顾客的账单
        /// </summary>
        public bool AutoPrint { get; set; }

        /// <summary>
        /// 默认打印账单份数
        /// </summary>
        public int PrintInvoiceQuantity { get; set; }

        /// <summary>
        /// 服务器返回的时间
        /// </summary>
        public DateTime CurrentServerTime { get; set; }

        /// <summary>
        /// 八达通充值服务最后结算时间，以便在下一个八达通充值记录显示
        /// </summary>
        public DateTime OctopusSettlementLastAddTime { get; set; }

        /// <summary>
        /// WebBrowser控件执行JS函数名称
        /// </summary>
        public string WBJSFunctionName { get; set; }

        /// <summary>
        /// 传入JS的参数
        /// </summary>
        public object[] objArray { get; set; }

        /// <summary>
        /// 缓存 八达通讀卡機製造商系統的交易流水號碼
        /// </summary>
        public string txtOctopusReceiptNo { get; set; }

        /// <summary>
        /// 缓存 对应单据的ID
        /// </summary>
        public string txtInvoiceId { get; set; }

        /// <summary>
        /// 缓存 上传充值的订单
        /// </summary>
        public string OctopusRechargeId { get; set; }

        /// <summary>
        /// 缓存 八达通充值类型
        /// </summary>
        public long OctopusDoType { get; set; }

        /// <summary>
        /// 完成支付返回信息
        /// </summary>
        public bool IsPayment { get; set; }

        /// <summary>
        /// 完成支付返回信息
        /// </summary>
        public List<BookPay> BookPayList { get; set; }

        /// <summary>
        /// 缓存要提交的八达通充值操作数据
        /// </summary>
        public OctopusParam OctopusParameters { get; set; }

        /// <summary>
        /// 价值锁设备
        /// </summary>
        public bool OctopusManualSettlement { get; set; }

        /// <summary>
        /// 是否在提交
        /// </summary>
        public bool IsManualSettlement { get; set; }

        /// <summary>
        /// 打印Url
        /// </summary>
        public string PrintWebUrl { get; set; }

        /// <summary>
        /// 八達通充值机禁止写到指定Log文件内
        /// </summary>
        public bool ProhibitWritingToLogOctopus { get; set; }

        /// <summary>
        /// Lazily creates one shared StaffInfo on the first read and returns that same instance on
        /// every later read, so every caller sees the same session state. Nothing
        /// replaces or clears it, so a new login has to overwrite the fields on this object rather
        /// than swap the object. The null check and the assignment are not synchronised, so two
        /// threads reading it for the first time at once could each create their own instance.
        /// </summary>
        public static StaffInfo CurrentUser
        {
            get
            {
                if (_CurrentUser == null)
                    _CurrentUser = new StaffInfo();

                return _CurrentUser;
            }
        }


        /// <summary>
        /// 设备管理ID
        /// </summary>
        public long DeviceManagementId { get; set; }

        /// <summary>
        /// 打印二维码左边距
        /// </summary>
        public int? QrCodeLeftMargin { get; set; }

        /// <summary>
        /// A8支付的端口
        /// </summary>
        public string A8Port { get; set; }
        /// <summary>
        /// 支付链接
        /// </summary>
        public string A8Token { get; set; }

        /// <summary>
        /// 是否启用八达通
        /// </summary>
        public bool EnableOctopus { get; set; }

        /// <summary>
        /// 是否启用八达通3.0
        /// </summary>
        public bool EnableOctopusV3 { get; set; }

        /// <summary>
        /// 是否为API接口进行结算
        /// </summary>
        public bool IsAPISettlement { get; set; }

        /// <summary>
        /// 是否开启ASpay
        /// </summary>
        public bool IsUseA8Pay { get; set; }

        /// <summary>
        /// 退出设备密码
        /// </summary>
        public string DeviceExitPassword { get; set; }


        /// <summary>
        /// 最后更新时间
        /// </summary>
        public string LastCutoffTime { get; set; }

        /// <summary>
        /// 最后提交时间
        /// </summary>
        public string LastUploadTime { get; set; }


        //是否有手帶打印機
        public bool CanPrintWristband { get; set; }


        /// <summary>
        /// 经纬度信息（格式如：22.51568;106.824512）
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// 价值锁
        /// </summary>
        public string ActionDescription { get; set; }

        /// <summary>
        /// MQTTHost
        /// </summary>
        public string MQTTHost { get; set; }

        /// <summary>
        /// MQTTPort
        /// </summary>
        public int MQTTPort { get; set; }

        /// <summary>
        /// MQTTKPayId
        /// </summary>
        public string MQTTKPayId { get; set; }

        /// <summary>
        /// 商戶中文名
        /// </summary>
        public string KPayMerchantChiName { get; set; }

        /// <summary>
        /// 商戶英文名
        /// </summary>
        public string KPayMerchantEnName { get; set; }

        /// <summary>
        /// 是否初始化端口
        /// </summary>
        public bool IsInitComm { get; set; }


        /// <summary>
        /// 結算後是否下載結算文件
        /// </summary>
        public bool IsDownloadSettlementFile { get; set; }

    }

    /// <summary>
    /// Staff login result.
    /// </summary>
    public class StaffInfoResult
    {
        /// <summary>
        /// Status entries for the staff login. Read these before using ResultData.
        /// </summary>
        public List<State> StateList = new List<State>();

        /// <summary>
        /// Starts as a fresh StaffInfo. This is a separate instance from StaffInfo.CurrentUser
        /// unless a caller copies it across.
        /// </summary>
        public StaffInfo ResultData = new StaffInfo();
    }

    /// <summary>
    /// One status entry. StateCode holds a value from Code.
    /// </summary>
    public class State
    {
        /// <summary>
        /// 轻提醒1002&1003 弹框消息
        /// </summary>
        public string StateMsg { get; set; }

        /// <summary>
        /// 错误码
        /// </summary>
        public int StateCode { get; set; }

        /// <summary>
        /// These numeric codes travel on the wire in State.StateCode. Renumbering a member changes
        /// what both ends mean, so new codes must take unused numbers. The Description text is the
        /// message shown to the user, and it can differ from the summary above it (for example,
        /// EmptyDetailError displays "not found").
        /// </summary>
        public enum Code
        {
            /// <summary>
            /// 用于直接提交顾客 or 给dialog输出失败信息
            /// </summary>
            [Description("失败")]
            ErrorMessageToShowForClient = 1000,

            /// <summary>
            /// 成功
            /// </summary>
            [Description("成功")]
            Success = 1001,

            /// <summary>
            /// 系统异常
            /// </summary>
            [Description("系统异常")]
            SystemError = 1002,

            /// <summary>
            /// 参数错误
            /// </summary>
            [Description("参数错误")]
            ParametersError = 1003,

            /// <summary>
            /// 账号已在其它设备登入
            /// </summary>
            [Description("账号已在其它设备登入")]
            OtherDeviceLogin = 1004,

            /// <summary>
            /// 没有该功能的权限
            /// </summary>
            [Description("没有该功能的权限")]
            NoPermission = 1005,

            /// <summary>
            /// 用户不存在或已失效，应跳转到登入界面
            /// </summary>
            [Description("用户已失效")]
            UserNotExistOrInvalid = 1006,

            /// <summary>
            /// 数据库操作错误
            /// </summary>
            [Description("数据库错误")]
            DataBaseError = 1007,

            /// <summary>
            /// 正在审核
            /// </summary>
            [Description("正在审核")]
            UnderReview = 1008,

            /// <summary>
            /// 未认证
            /// </summary>
            [Description("未认证")]
            NullAuthent = 1009,

            /// <summary>
            /// 数据异常
            /// </summary>
            [Description("数据异常")]
            DataError = 2001,

            /// <summary>
            /// ID或参数为空
            /// </summary>
            [Description("未找到")]
            EmptyDetailError = 2002,

            /// <summary>
            /// SQL执行查询后结果为空
            /// </summary>
            [Description("列表为空")]
            EmptyListError = 2003,

            /// <summary>
            /// 参数已存在
            /// </summary>
            [Description("参数已存在")]
            ParameterExist = 2004,

            /// <summary>
            /// 信息不完整
            /// </summary>
            [Description("信息不完整")]
            ImperfectInfo = 2005,

            /// <summary>
            /// 因操作是因某个条件而受到限制
            /// 专用与用户发立即发来操作间隔限制时提示
            /// </summary>
            [Description("数据限制")]
            DataLimit = 2006,

            /// <summary>
            /// 重复操作
            /// </summary>
            [Description("数据重复操作")]
            RepeatOperation = 2007,

            /// <summary>
            /// 操作失敗
            /// </summary>
            [Description("操作失败")]
            Failure = 2008,

            /// <summary>
            /// Has no summary of its own; its meaning rests only on the Description text.
            /// </summary>
            [Description("数值改变")]
            ValueChange = 2009,

            /// <summary>
            /// 添加訂單的时间超出可预订时间范围
            /// </summary>
            [Description("超出可预订时间范围")]
            BookOutOfRange = 30001,

            /// <summary>
            /// 设定了开放时间并早于此设定时间
            /// </summary>
            [Description("设定了开放时间并早于此设定时间")]
            BookPremature = 30002,

            /// <summary>
            /// Login failures use the 4000x range here. LoginResult documents 2002 for the same two
            /// cases, so a caller that maps login codes should check which scheme the server
            /// actually sends.
            /// </summary>
            [Description("密碼錯誤")]
            ErrorPassword = 40001,

            [Description("賬戶不存在")]
            UserNotExist = 40002,

            /// <summary>
            /// 登录名或密码错误
            /// </summary>
            [Description("登入名或密码错误")]
            LoginIdOrPwdError = 5001,

            /// <summary>
            /// 当前注册号码已存在
            /// </summary>
            [Description("当前注册号码已存在")]
            RegistrationPhoneExist = 5002,

            /// <summary>
            /// 短信验证码错误
            /// </summary>
            [Description("短信验证码错误")]
            MessageCodeError = 5003,

            /// <summary>
            /// 您在当前选择房间进行了认证，请勿重复认证
            /// </summary>
            [Description("您在当前选择房间进行了认证，请勿重复认证")]
            VerifyRepError = 5004,

            /// <summary>
            /// 更新设备码异常
            /// </summary>
            [Description("更新设备码异常")]
            RegistrationIDUpdateError = 5005,

            /// <summary>
            /// 支付密碼錯誤
            /// </summary>
            [Description("支付密码错误")]
            PayPwdError = 5006,

            /// <summary>
            /// 暫無更新
            /// </summary>
            [Description("暂无更新")]
            NoUpdate = 5007,

            /// <summary>
            /// 选择的省市县不存在
            /// </summary>
            [Description("选择的省市县不存在")]
            ChooseAreaNotExist = 5008,

            /// <summary>
            /// 地址不存在或已失效
            /// </summary>
            [Description("地址不存在或已失效")]
            AddressNotExistOrInValid = 5009,


            /// <summary>
            /// 发送邮件失败
            /// </summary>
            [Description("发送邮件失败")]
            SendEmailFailed = 5010,

            /// <summary>
            /// 今日已签到
            /// </summary>
            [Description("今日已签到")]
            IsSigned = 5011,

            /// <summary>
            /// Json格式解析错误
            /// </summary>
            [Description("Json格式解析错误")]
            JsonDeserializeError = 20007,

            /// <summary>
            /// 交易已完成，無法關閉
            /// </summary>
            [Description("交易已完成，無法關閉")]
            KPay20010 = 20010,

            /// <summary>
            /// 交易處理中，請等待或主動查詢交易結果
            /// </summary>
            [Description("交易處理中，請等待或主動查詢交易結果")]
            KPay20011 = 20011,

            // Other names the kiosk uses for the codes above (no new numbers).
            [Description("失败")] _1000 = 1000,
            [Description("成功")] _1001 = 1001,
            [Description("成功")] OK = 1001,
            [Description("成功")] Ok = 1001,
            [Description("正常")] NORMAL = 1001,
            [Description("成功")] StatusCode = 1001,
            [Description("成功")] HttpOK = 1001,
            [Description("成功")] CatchSuccess = 1001,
            [Description("成功")] 返回成功 = 1001,
            [Description("支付成功")] 支付成功 = 1001,
            [Description("交易成功")] A8EFTCharge_PollStatusSuccess = 1001,
            [Description("取消成功")] A8EFTCharge_CancelSuccess = 1001,
            [Description("失败")] 失败 = 1000,
            [Description("失败")] Fail = 1000,
            [Description("失败")] ERROR = 1000,
            [Description("失败")] Error = 1000,
            [Description("失败")] DefaultFail = 1000,
            [Description("失败")] HttpFail = 1000,
            [Description("返回失敗")] 返回失敗 = 1000,
            [Description("系统异常")] CatchError = 1000,
            [Description("请求异常")] RequestException = 1000,
            [Description("处理失败")] HandleFailure = 1000,
            [Description("八达通机异常")] Error_OctopusReader = 1000,
            [Description("交易失败")] A8EFTCharge_PollStatusFail = 1000,
            [Description("取消失败")] A8EFTCharge_CancelFail = 1000,
            [Description("交易已完成，無法關閉")] HttpTradeFinished = 20010,
            [Description("交易處理中，請等待或主動查詢交易結果")] HttpPaying = 20011,
            [Description("用户取消交易")] NormalTermination = 1000,
            [Description("成功")] ExResult = 1001,
            [Description("线下支付终端未登录")] 未登录终端 = 1000,

        }

        /// <summary>
        /// 成功
        /// </summary>
        public const string SuccessMsg = "成功";

        /// <summary>
        /// 成功
        /// </summary>
        public const int Success = 1001;

        /// <summary>
        /// 系统异常
        /// </summary>
        public const string SystemErrorMsg = "系统异常";

        /// <summary>
        /// 系统异常
        /// </summary>
        public const int SystemError = 1002;

        /// <summary>
        /// 参数错误
        /// </summary>
        public const string ParametersErrorMsg = "参数错误";

        /// <summary>
        /// 参数错误
        /// </summary>
        public const int ParametersError = 1003;

        /// <summary>
        /// ID或参数为空
        /// </summary>
        public const string EmptyDetailErrorMsg = "未找到";

        /// <summary>
        /// ID或参数为空
        /// </summary>
        public const int EmptyDetailError = 2002;

        /// <summary>
        /// SQL执行查询后结果为空
        /// </summary>
        public const string EmptyListErrorMsg = "列表为空";

        /// <summary>
        /// SQL执行查询后结果为空
        /// </summary>
        public const int EmptyListError = 2003;
    }
}
