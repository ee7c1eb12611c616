/*
 * Posts SOAP or JSON requests over HTTP(S) and returns the reply as text. CreateHttpResponse picks
 * the envelope by URL scheme. An https URL gets a SOAP 1.2 envelope with WS-Addressing headers,
 * and anything else gets a SOAP 1.1 envelope with a SOAPAction header. It then posts the UTF-8
 * bytes, parses the reply as XML and returns one node's text. HttpPostJson posts a JSON string by
 * one of two paths chosen by MethodType. Both methods change process-wide ServicePointManager
 * settings, so each call also shapes later requests in the process.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Helper
{
    /// <summary>
    /// http webRequest助手类
    /// </summary>
    public class HttpWebRequestHelper
    {
        /// <summary>
        /// 调用接口并返回信息
        /// </summary>
        /// <param name="InterfaceUrl">接口地址</param>
        /// <param name="InterfaceStartHeader">接口头</param>
        /// <param name="parameters">参数</param>
        /// <param name="InterfaceName">接口名称</param>
        /// <param name="TimeoutMillisecond">超时毫秒数</param>
        /// <returns></returns>
        public static string CreateHttpResponse(string InterfaceUrl, string InterfaceStartHeader, Dictionary<object, object> parameters, string InterfaceName, int TimeoutMillisecond = 60000)
        {
            // Collects each key and value, joined by a full-width colon with nothing between
            // pairs, so that a failure can be logged with the inputs that produced it.
            string interParameters = "";
            string method = "CreateHttpResponse";
            string pars = "InterfaceUrl:" + InterfaceUrl + "--InterfaceStartHeader:" + InterfaceStartHeader + "--InterfaceName:" + InterfaceName;
            try
            {
                string content = "";
                // The scheme test ignores case, so an upper-case HTTPS URL also takes the SOAP 1.2
                // branch. The same test further down must stay in step with this one, because the
                // envelope version and the content type have to match.
                if (InterfaceUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    string innerText = "";
                    // Each key is cast to string, and a key of another type throws
                    // InvalidCastException, which the last catch turns into an empty result.
                    // Values are wrapped in CDATA so characters such as < and & need no escaping,
                    // but keys become element names unchanged.
                    foreach (string item in parameters.Keys)
                    {
                        interParameters = interParameters + item + "：" + parameters[item];
                        innerText = innerText + "<tem:" + item + "><![CDATA[" + parameters[item] + "]]></tem:" + item + ">";
                    }
                    // SOAP 1.2 form: the action and the target URL travel inside the envelope as
                    // WS-Addressing headers built from InterfaceStartHeader and InterfaceName. For
                    // example, header Svc and name GetData give an action ending in /Svc/GetData.
                    content = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tem=\"http://tempuri.org/\"><soap:Header xmlns:wsa=\"http://www.w3.org/2005/08/addressing\">";
                    content = content + "<wsa:Action>http://tempuri.org/" + InterfaceStartHeader + "/" + InterfaceName + "</wsa:Action>";
                    content = content + "<wsa:To>" + InterfaceUrl + "</wsa:To>";
                    content += "</soap:Header>";
                    content = content + "<soap:Body><tem:" + InterfaceName + ">" + innerText;
                    content = content + "</tem:" + InterfaceName + "></soap:Body>";
                    content += "</soap:Envelope>";
                }
                else
                {
                    string para = "";
                    foreach (string item in parameters.Keys)
                    {
                        interParameters = interParameters + item + "：" + parameters[item];
                        para = para + "<" + item + "><![CDATA[" + parameters[item] + "]]></" + item + ">";
                    }
                    // SOAP 1.1 form: the operation element declares the default namespace, and
                    // each parameter element inherits it. The action goes in the HTTP SOAPAction
                    // header instead, which is added below.
                    content = @"<?xml version=""1.0"" encoding=""utf-8""?>";
                    content += @"<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">";
                    content += "<soap:Body>";
                    content = content + "<" + InterfaceName + @" xmlns=""http://tempuri.org/"">"; ;
                    content += para;
                    content = content + "</" + InterfaceName + ">";
                    content += "</soap:Body>";
                    content += "</soap:Envelope>";
                }
                // Parameters join the log text only here, so an exception thrown while the
                // envelope is built, such as a non-string key, is logged without them.
                pars = pars + "--parameters:" + interParameters;

                //发送请求
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Accepts a server certificate only when the platform reports no policy errors.
                // Because the callback is global, it replaces any callback set earlier, including
                // the one HttpPostJson installs.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });
                ServicePointManager.CheckCertificateRevocationList = false;
                // This 512 overrides the 200 set by HttpPostJson's first mode, so the limit in
                // force depends on which method ran last.
                ServicePointManager.DefaultConnectionLimit = 512;
                // With the Expect: 100-continue handshake off, the body is sent immediately
                // instead of after waiting for the server's interim reply.
                ServicePointManager.Expect100Continue = false;

                HttpWebRequest req = null;
                byte[] buf = Encoding.UTF8.GetBytes(content);
                if (InterfaceUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    //调 api 
                    req = (System.Net.HttpWebRequest)WebRequest.Create(InterfaceUrl);
                    // SOAP 1.2 carries the action inside the envelope, so no SOAPAction header is
                    // added on this path.
                    req.ContentType = "application/soap+xml; charset=utf-8";
                }
                else
                {
                    req = (System.Net.HttpWebRequest)WebRequest.Create(InterfaceUrl);
                    req.ContentType = "text/xml; charset=utf-8";
                    req.Headers.Add("SOAPAction", "http://tempuri.org/" + InterfaceStartHeader + "/" + InterfaceName);
                }
                // ContentLength must equal the UTF-8 byte count, not the string length; for
                // example, "é" is one char but two bytes.
                req.ContentLength = buf.Length;
                req.Method = "POST";
                // The timeout covers GetRequestStream and GetResponse; the default of 60000 gives
                // one minute.
                req.Timeout = TimeoutMillisecond;
                req.GetRequestStream().Write(buf, 0, buf.Length);
                // GetResponse throws WebException for error statuses and timeouts, which the
                // WebException catch below handles.
                HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();
                //读取响应数据  
                StreamReader stream = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8);
                // The whole body is read into a string before the stream and response are closed,
                // so parsing runs after the connection has been released.
                string xmlstr = stream.ReadToEnd();
                stream.Close();
                rsp.Close();
                req.Abort();
                XmlDocument resultxmldoc = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the reply are not
                // fetched during parsing.
                resultxmldoc.XmlResolver = null;
                // LoadXml throws XmlException when the body is not well-formed XML, which ends in
                // the general catch and an empty result.
                resultxmldoc.LoadXml(xmlstr);
                // Returns the concatenated text of the last child of the document's first node.
                // For a reply that starts directly with the Envelope element, that child is the
                // Body, so all text inside the operation's response comes back as one string.
                return resultxmldoc.ChildNodes[0].LastChild.InnerText;
            }
            catch (ThreadAbortException ex)
            {
                // The runtime raises a ThreadAbortException again at the end of this block unless
                // the abort is reset, so the thread still ends; the log entry is written first.
                Log.Instance.SaveLog(method + "---Time" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---Parameters:" + pars + "---" + ex.ToString());
                return "";
            }
            catch (WebException ex)
            {
                // Timeouts, name-resolution failures and error HTTP statuses land here. The log
                // line holds the URL, header, operation and, if already built, the parameter list.
                Log.Instance.SaveLog(method + "---Time" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---Parameters:" + pars + "---" + ex.ToString());
                return "";
            }
            catch (Exception ex)
            {
                // Any other failure, such as a bad cast, an XML parse error or a missing node,
                // gives the same log line and an empty result. Callers therefore cannot tell an
                // error from an empty reply by the return value alone.
                Log.Instance.SaveLog(method + "---Time" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---Parameters:" + pars + "---" + ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Accepts a certificate only when there are no SSL policy errors; HttpPostJson's first
        /// mode installs it globally for https URLs.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// HttpPostJson
        /// </summary>
        /// <param name="strPostUrl"></param>
        /// <param name="strPostJson"></param>
        /// <param name="MethodType">1为webrequest2为httpwebrequest</param>
        /// <returns></returns>
        public static string HttpPostJson(string strPostUrl, string strPostJson, int MethodType)
        {
            // Stays empty unless a response body is read, so the first mode returns "" on any
            // failure and on non-200 statuses.
            string result = "";
            // Only 1 selects the guarded path; every other value, not just 2, takes the unguarded
            // path below.
            if (MethodType == 1)
            {
                ServicePointManager.DefaultConnectionLimit = 200;
                if (strPostUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    // Installed only for https URLs; for http, whatever global callback was
                    // installed before stays in place.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                }

                try
                {
                    UTF8Encoding encoding = new UTF8Encoding();
                    byte[] postBytes = encoding.GetBytes(strPostJson);
                    // No Timeout is set in this mode, so the HttpWebRequest default of 100 seconds
                    // applies.
                    HttpWebRequest web = (HttpWebRequest)WebRequest.Create(strPostUrl);
                    web.Method = "POST";
                    web.ContentType = "application/json";
                    web.ContentLength = postBytes.Length;
                    // Disposing the request stream completes the body before GetResponse is
                    // called.
                    using (Stream requestStream = web.GetRequestStream())
                    {
                        requestStream.Write(postBytes, 0, postBytes.Length);
                    }

                    using (HttpWebResponse hwr = (HttpWebResponse)web.GetResponse())
                    {
                        // Only 200 yields a body. A success status such as 201 or 204 returns "",
                        // while error statuses throw from GetResponse and are logged below.
                        if (hwr.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            using (StreamReader readstream = new StreamReader(hwr.GetResponseStream(), Encoding.UTF8))
                            {
                                result = readstream.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged to the GrossError file in the configured folder; the method still
                    // returns the empty result.
                    Log.Instance.SaveLog(ex);
                }
            }
            else
            {
                // This mode has no try/catch, so WebException, timeouts and every other failure
                // reach the caller instead of being logged.
                HttpWebRequest webRequest = null;
                byte[] buf = Encoding.UTF8.GetBytes(strPostJson);
                webRequest = (System.Net.HttpWebRequest)WebRequest.Create(strPostUrl);
                webRequest.ContentType = "application/json; charset=utf-8";

                webRequest.ContentLength = buf.Length;
                webRequest.Method = "POST";
                // A ten-second timeout, shorter than CreateHttpResponse's default.
                webRequest.Timeout = 10000;
                webRequest.GetRequestStream().Write(buf, 0, buf.Length);

                // These are the same process-wide settings that CreateHttpResponse applies, set
                // again on each call in this mode.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });
                ServicePointManager.CheckCertificateRevocationList = false;
                ServicePointManager.DefaultConnectionLimit = 512;
                ServicePointManager.Expect100Continue = false;

                HttpWebResponse rsp = (HttpWebResponse)webRequest.GetResponse();
                StreamReader stream = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8);
                // The body is read whatever the status code, because error statuses have already
                // thrown from GetResponse before this point.
                result = stream.ReadToEnd();
                stream.Close();
                rsp.Close();
                webRequest.Abort();
            }
            return result;
        }
    }
}
