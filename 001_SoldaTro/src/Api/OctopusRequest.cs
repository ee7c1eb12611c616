/*
 * Sends Octopus server requests and downloads settlement files. Each public request method passes
 * its JSON body and a method name to Post. Post chooses the server from the OctopusInfoData field
 * inside that same JSON and appends the raw reply to the caller's ResponseData. GetSettlementFile
 * always uses Kinetics_URL and writes every returned file into UploadPath. Problems there are
 * logged rather than thrown.
 */
using System;
using System.IO;
using Helper;
using Model;
using Newtonsoft.Json;

namespace SoldaTro.Api
{
    /// <summary>
    /// 八達通伺服器 API：把請求（OctopusParam 的 JSON）POST 到 OctopusInfoData 指定的伺服器（"Life_URL=…"、"Swisn_URL=…"，空則 Kinetics_URL）的 方法名 地址，返回回覆的 JSON
    /// </summary>
    public class OctopusRequest
    {
        /// <summary>
        /// 發送請求；回覆原文附加到 ResponseData，失敗返回 ""
        /// </summary>
        private static string Post(string json, string name, ref string ResponseData)
        {
            // The request JSON is parsed here only to read OctopusInfoData, so the body must
            // deserialize as an OctopusParam.
            string info = JsonConvert.DeserializeObject<OctopusParam>(json).OctopusInfoData;
            // The URL is the text after the first '='. For example, "Life_URL=abc/" gives "abc/".
            // With no '=', IndexOf returns -1, so the whole string is used.
            string url = string.IsNullOrEmpty(info) ? Settings.Kinetics_URL : info.Substring(info.IndexOf('=') + 1);
            string result = HttpWebRequestHelper.HttpPostJson(url + name, json, 1);
            // The reply is appended, not assigned, so a caller that reuses one ResponseData across
            // several calls collects every reply in order.
            ResponseData += result;
            return result;
        }

        public string HandheldSameTransaction(string json, ref string ResponseData) { return Post(json, "HandheldSameTransaction", ref ResponseData); }

        /// <summary>
        /// TransType goes into the query string escaped, so spaces or '&amp;' in it cannot split
        /// the parameter.
        /// </summary>
        public string PerformStatus(string json, ref string ResponseData, string TransType) { return Post(json, "PerformStatus?TransType=" + Uri.EscapeDataString(TransType), ref ResponseData); }

        public string CancelPerform(string json, ref string ResponseData) { return Post(json, "CancelPerform", ref ResponseData); }

        public string EnquireOctopus(string json, ref string ResponseData) { return Post(json, "EnquireOctopus", ref ResponseData); }

        public string AddValue(string json, ref string ResponseData) { return Post(json, "AddValue", ref ResponseData); }

        public string Settlement(string json, ref string ResponseData) { return Post(json, "Settlement", ref ResponseData); }

        /// <summary>
        /// 下載結算文件（XFile）到 UploadPath，與八達通機產生的 XFile 放在一起
        /// </summary>
        public static void GetSettlementFile(string XFileName)
        {
            try
            {
                string ApiData = HttpWebRequestHelper.HttpPostJson(Settings.Kinetics_URL + "GetSettlementFile", JsonConvert.SerializeObject(new { XFileName }), 1);
                DataResult<TelriRixFileInfo> result = JsonConvert.DeserializeObject<DataResult<TelriRixFileInfo>>(ApiData);
                // An empty StateList throws here, and the catch below logs that. Any other state
                // code logs the raw reply and writes nothing.
                if (result.StateList[0].StateCode != State.Success)
                {
                    Log.Instance.SaveLogAt(LogType.Custom, "[GetSettlementFile]" + ApiData);
                    return;
                }
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(Settings.UploadPath);
                // Path.GetFileName drops any folder part of the server's name, so each file lands
                // directly in UploadPath. A file with the same name is overwritten.
                foreach (TelriRixFileInfo file in result.ResultData)
                    File.WriteAllBytes(Path.Combine(Settings.UploadPath, Path.GetFileName(file.Name)), file.FileContent);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLogAt(LogType.Custom, "[GetSettlementFile] " + ex.Message);
            }
        }
    }
}
