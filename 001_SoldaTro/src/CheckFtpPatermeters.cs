/*
 * Packs a domain name, FTP user name and password into the Parameters list, in that order, as the
 * values exposed through ITimeOutPara.
 */
using System.Collections.Generic;

namespace SoldaTro
{
    public class CheckFtpPatermeters : ITimeOutPara
    {
        public List<object> Parameters { get; set; }
        public CheckFtpPatermeters(string DomainName, string FtpUserName, string FtpUserPwd)
        {
            Parameters = new List<object>();
            Parameters.Add(DomainName);
            Parameters.Add(FtpUserName);
            Parameters.Add(FtpUserPwd);
        }
    }
}
