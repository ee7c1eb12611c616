/*
 * Reads appSettings from App.config afresh on each property access. None of these calls throws for
 * a missing or malformed key. Text settings fall back to "", flags to false and numbers to 0.
 */
using System.Configuration;

namespace SoldaTro
{
    /// <summary>
    /// 程式設定，讀自 App.config 的 appSettings（同名鍵）
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// A missing key becomes "" rather than null, so callers can use the value without a null
        /// check.
        /// </summary>
        private static string Get(string key) { return ConfigurationManager.AppSettings.Get(key) ?? ""; }
        /// <summary>
        /// Only "1" or "true" in any case counts as true. "yes", "0" or a missing key all give
        /// false.
        /// </summary>
        private static bool GetBool(string key) { string v = Get(key); return v == "1" || v.ToLower() == "true"; }
        /// <summary>
        /// TryParse sets v to 0 when it fails. For example, "abc" or "" returns 0, and so does a
        /// value outside the int range.
        /// </summary>
        private static int GetInt(string key) { int.TryParse(Get(key), out int v); return v; }

        public static string MasterSecretCode => Get("MasterSecretCode");
        public static string MasterSecretEnCode => Get("MasterSecretEnCode");
        public static string CurrentVersion => Get("CurrentVersion");
        public static string IoTInterfaceUrl => Get("IoTInterfaceUrl");
        public static string IoTInterfaceStartHeader => Get("IoTInterfaceStartHeader");
        public static string MInterfaceUrl => Get("MInterfaceUrl");
        public static string MerchantCallKey => Get("MerchantCallKey");
        /// <summary>
        /// GetSettlementFile writes the downloaded settlement files into this folder.
        /// </summary>
        public static string UploadPath => Get("UploadPath");
        public static string Old_UploadPath => Get("Old_UploadPath");
        public static string DownloadPath => Get("DownloadPath");
        public static string Old_DownloadPath => Get("Old_DownloadPath");
        public static string LogFolderPath => Get("LogFolderPath");
        public static string Old_LogFolderPath => Get("Old_LogFolderPath");
        public static string A8LogFolderPath => Get("A8LogFolderPath");
        public static string ReceiptFolderPath => Get("ReceiptFolderPath");
        public static string Life_URL => Get("Life_URL");
        public static string Swisn_URL => Get("Swisn_URL");
        /// <summary>
        /// This is the base that OctopusRequest falls back to when OctopusInfoData is empty, and
        /// that Constant posts to. Method names are appended with no separator, so any trailing '/'
        /// must be part of the value.
        /// </summary>
        public static string Kinetics_URL => Get("Kinetics_URL");
        public static string ApiVersion => Get("ApiVersion");
        public static string ApiKey => Get("ApiKey");
        public static string DisplayImgId => Get("DisplayImgId");
        public static string DefaultMacAddrWhenUnknown => Get("DefaultMacAddrWhenUnknown");
        public static string StartPageUrl => Get("StartPageUrl");
        public static bool EnableDEBUG => GetBool("EnableDEBUG");
        public static bool IsSynchronization => GetBool("IsSynchronization");
        public static bool EnableOctopusReminder => GetBool("EnableOctopusReminder");
        public static bool EnableKPay => GetBool("EnableKPay");
        public static bool IsDoTxnAmt => GetBool("IsDoTxnAmt");
        public static int EnvironmentalType => GetInt("EnvironmentalType");
        public static int KPayReceiptType => GetInt("KPayReceiptType");
        public static int PrintWristBandWidth => GetInt("PrintWristBandWidth");
        public static int PrintWristBandQrcodeY => GetInt("PrintWristBandQrcodeY");
        public static int PrintWristBandQrcodeX1 => GetInt("PrintWristBandQrcodeX1");
        public static int PrintWristBandQrcodeX2 => GetInt("PrintWristBandQrcodeX2");
        public static int PrintWristBandFontX => GetInt("PrintWristBandFontX");
        public static int PrintWristBandFontY => GetInt("PrintWristBandFontY");
        public static int isUsePrintWristBandWidth => GetInt("isUsePrintWristBandWidth");
        public static int EInfoPCXRight => GetInt("EInfoPCXRight");
    }
}
