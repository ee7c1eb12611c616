/*
 * Asks the Octopus server at Kinetics_URL to push a transaction message to a terminal, sending the
 * body as hand-built JSON and ignoring the reply.
 */
using System.Configuration;

namespace Helper
{
    /// <summary>
    /// 設備推送
    /// </summary>
    public class Constant
    {
        /// <summary>
        /// 請八達通伺服器（appSettings 的 Kinetics_URL）向終端推送交易訊息：TransID 為八達通機交易號，Type 1 為繳費
        /// </summary>
        public void PushTerminalMessage(string TransID, int Type, string InvoiceIdList)
        {
            // The doubled braces are literal braces, and Type is written unquoted as a number. For
            // example, ("A1", 1, "5,6") gives {"TransID":"A1","Type":1,"InvoiceIdList":"5,6"}.
            string json = string.Format("{{\"TransID\":\"{0}\",\"Type\":{1},\"InvoiceIdList\":\"{2}\"}}", TransID, Type, InvoiceIdList);
            HttpWebRequestHelper.HttpPostJson(ConfigurationManager.AppSettings.Get("Kinetics_URL") + "PushTerminalMessage", json, 1);
        }
    }
}
