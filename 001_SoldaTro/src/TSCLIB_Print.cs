/*
 * Prints wristband labels through the TSCLIB_DLL wrapper and then reports each print. Both methods
 * run the same sequence. They build a QR payload, then open the port, set up the label, clear the
 * buffer and send two QR codes, rotated text and a badge image. Then they print one label and
 * close the port. After that they post a device-operation record over HTTP and write a local log
 * line. The V3 method takes its layout from Settings and the current user's margin, and chooses
 * its payload by estate ID or by an explicit QR value. Every exception is caught and logged, so
 * callers never see a failure.
 */
using Helper;
using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace SoldaTro
{
    /// <summary>
    /// 手帶打印
    /// </summary>
    public class TSCLIB_Print
    {
        /// <summary>
        /// Fixed-coordinate layout: Title and Remarks are drawn rotated 90 with a Windows font.
        /// Type "0" selects the adult image, and any other value, null included, selects the child
        /// image.
        /// </summary>
        public static void PrintWristbandByAccessCredentials(string Type, string AccessCredentialsIdList,string Title, string Remarks)
        {
            try
            {
                string key = "<encryption-key>";
                // Payload is the "M003||" prefix plus the credential list, encrypted with the key;
                // the same string is logged as barCode.
                string codeStr = CryptoUtils.Encrypt("M003||" + AccessCredentialsIdList, key);

                // 局部打印
                TSCLIB_DLL.openport("TSC TDP-225");
                TSCLIB_DLL.setup("26", "279", "4", "8", "1", "2", "0");
                TSCLIB_DLL.clearbuffer();
                TSCLIB_DLL.sendcommand("SET TEAR ON\n");

                // Two identical codes, at 944 and 1751 on the second coordinate, put the same
                // payload in two places on the band.
                var QRCode = "QRCODE 35,944,Q,5,A,0,M2,S7,\"" + codeStr + "\"";
                TSCLIB_DLL.sendcommand(QRCode);
                var QRCode2 = "QRCODE 35,1751,Q,5,A,0,M2,S7,\"" + codeStr + "\"";
                TSCLIB_DLL.sendcommand(QRCode2);

                TSCLIB_DLL.windowsfont(37, 1724, 16, 90, 2, 0, "Arial", Title);
                TSCLIB_DLL.windowsfont(160, 1724, 16, 90, 2, 0, "Arial", Remarks);

                var pczWidth = "26";
                var pczHeight = "1188";
                if (Type == "0")
                {
                    // The format swaps its arguments so width comes first, giving PUTPCX
                    // 26,1188,"Adult.PCX".
                    TSCLIB_DLL.sendcommand(String.Format("PUTPCX {1},{0},\"Adult.PCX\"", pczHeight, pczWidth));
                }
                else
                {
                    TSCLIB_DLL.sendcommand(String.Format("PUTPCX {1},{0},\"Child.PCX\"", pczHeight, pczWidth));
                }
                TSCLIB_DLL.printlabel("1", "1");
                TSCLIB_DLL.closeport();

                // The record is serialized to JSON under the JsonData key and posted as
                // DeviceOperation with 60000 as the final argument. The local MAC fills both
                // Location and MacAdd.
                OctopusParam oplog = new OctopusParam();
                oplog.MasterSecret = "<master-secret>";
                oplog.Version = "1.0.0";

                oplog.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                oplog.Language = 1;
                oplog.ClientType = 5;
                oplog.Location = PublishFunction.GetMacAddr_Local();
                oplog.MacAdd = PublishFunction.GetMacAddr_Local();
                oplog.DoType = 6;
                string logRes = "";
                Dictionary<object, object> lorequestData = new Dictionary<object, object>();
                lorequestData.Add("JsonData", JsonConvert.SerializeObject(oplog));
                logRes = HttpWebRequestHelper.CreateHttpResponse(Settings.IoTInterfaceUrl, Settings.IoTInterfaceStartHeader, lorequestData, "DeviceOperation", 60000);

                Log.Instance.SaveLog("手带打印完毕：type=" + Type + ", credentials=" + AccessCredentialsIdList + ", title=" + Title + ", remarks=" + Remarks + ", barCode=" + codeStr);

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }

        /// <summary>
        /// Payload choice runs in order: encrypted list, raw list for one estate ID, then the
        /// explicit QR value if given, which wins over both. Type maps "0" Adult, "1" Child, "2"
        /// Visitor, "3" Older, anything else Adult.
        /// </summary>
        public static void PrintWristbandByAccessCredentialsV3(string AppEstateId,string Type, string AccessCredentialsIdList, string Title, string Remarks, KeyValuePair<long, string>? accessCredentialsIdQRCode = null,string LockerGroupName="")
        {
            // Set only between openport and closeport, so the catch closes the port only when a
            // failure left it open.
            bool portOpen = false;
            try
            {
                int WBWidth = Settings.isUsePrintWristBandWidth;
                int qrcodeWidth = Settings.PrintWristBandWidth;
                int qrcodeY = Settings.PrintWristBandQrcodeY;
                int QrCodeLeftMargin = 0;
                // A null margin leaves 0, so QR and image positions stay at their Settings values.
                if (StaffInfo.CurrentUser.QrCodeLeftMargin != null)
                {
                    QrCodeLeftMargin = (int)StaffInfo.CurrentUser.QrCodeLeftMargin;
                }

                string key = "<encryption-key>";
                string codeStr = "";
                // For this estate the credential list is printed unencrypted.
                if (AppEstateId == "F6FFD7FCBD9AA981")
                {
                    codeStr = AccessCredentialsIdList;
                }
                else
                {

                   codeStr  = CryptoUtils.Encrypt("M003||" + AccessCredentialsIdList, key);
                }
                if (accessCredentialsIdQRCode != null)
                {
                    qrcodeWidth = Settings.PrintWristBandWidth;
                    qrcodeY = Settings.PrintWristBandQrcodeY;

                    codeStr = accessCredentialsIdQRCode.Value.Value;
                }
                int WristBandFontY= Settings.PrintWristBandFontY;
                int WristBandFontX= Settings.PrintWristBandFontX;

                // Appends the current time twice, in two label forms, to Remarks, so the log line
                // below shows the extended text.
                if(AppEstateId == "3B9C79155D5ED722")
                {
                    qrcodeWidth = Settings.PrintWristBandWidth;
                    qrcodeY = Settings.PrintWristBandQrcodeY;
                    var strPrintDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    var strRe = string.Format("{0} {1} {2} {3}", " 打印於", strPrintDate, "Printed on", strPrintDate);
                    Remarks += strRe;
                }

                // Whatever was set above, this decides the final QR size. For example, a
                // 40-character payload with WBWidth 0 gets cell width 3 and first coordinate 58. A
                // 32-character payload, or WBWidth 1, keeps the Settings values.
                if (codeStr.Length <= 32 || WBWidth == 1)
                {
                    qrcodeWidth = Settings.PrintWristBandWidth;
                    qrcodeY = Settings.PrintWristBandQrcodeY;
                }
                else
                {
                    qrcodeWidth = 3;
                    qrcodeY = 58;
                }
                // 局部打印
                TSCLIB_DLL.openport("TSC TDP-225");
                portOpen = true;
                TSCLIB_DLL.setup("26", "279", "4", "8", "1", "2", "0");
                TSCLIB_DLL.clearbuffer();
                TSCLIB_DLL.sendcommand("SET TEAR ON\n");

                // qrcodeY fills the first coordinate and qrcodeWidth the cell-width slot. The
                // second coordinate is the Settings X less the margin, so a margin of 20 moves
                // both codes by 20.
                var QRCode = String.Format("QRCODE {0}," + (Settings.PrintWristBandQrcodeX1-QrCodeLeftMargin).ToString() +",Q,{1},A,0,M2,S7,\"" + codeStr + "\"", qrcodeY, qrcodeWidth);
                TSCLIB_DLL.sendcommand(QRCode);
                var QRCode2 = String.Format("QRCODE {0}," + (Settings.PrintWristBandQrcodeX2-QrCodeLeftMargin).ToString() +",Q,{1},A,0,M2,S7,\"" + codeStr + "\"", qrcodeY, qrcodeWidth);
                TSCLIB_DLL.sendcommand(QRCode2);
                //non_latin_fonts

                byte[] TitleBytes = Encoding.Unicode.GetBytes(Title);
                // Text is passed as UTF-16 bytes so the byte overload can render non-Latin
                // characters.
                TSCLIB_DLL.windowsfont(WristBandFontX, WristBandFontY, 16, 90, 2, 0, "黑體", TitleBytes);

                // Locker group text is drawn only when non-blank, 16 past the title and in the
                // larger 24 size.
                if (!string.IsNullOrWhiteSpace(LockerGroupName))
                {
                    byte[] LockerGroupTitleBytes = Encoding.Unicode.GetBytes(LockerGroupName);

                    TSCLIB_DLL.windowsfont((WristBandFontX + 16), WristBandFontY, 24, 90, 2, 0, "黑體", LockerGroupTitleBytes);
                }

                byte[] RemarksBytes = Encoding.Unicode.GetBytes(Remarks);
                // Remarks sit 173 past the title's X at the same Y.
                TSCLIB_DLL.windowsfont((WristBandFontX+173), WristBandFontY, 16, 90, 2, 0, "黑體", RemarksBytes);

                var pczWidth = "42";
                // The margin also shifts the badge image, e.g. margin 20 gives PUTPCX 42,1143.
                var pczHeight = (1163-QrCodeLeftMargin).ToString();
                if (Type == "0")
                {
                    TSCLIB_DLL.sendcommand(String.Format("PUTPCX {1},{0},\"Adult.PCX\"", pczHeight, pczWidth));
                }
                else if (Type == "1")
                {
                    TSCLIB_DLL.sendcommand(String.Format("PUTPCX {1},{0},\"Child.PCX\"", pczHeight, pczWidth));
                }
                else if (Type == "2")
                {
                    TSCLIB_DLL.sendcommand(String.Format("PUTPCX {1},{0},\"Visitor.PCX\"", pczHeight, pczWidth));
                }
                else if (Type == "3")
                {
                    TSCLIB_DLL.sendcommand(String.Format("PUTPCX {1},{0},\"Older.PCX\"", pczHeight, pczWidth));
                }
                else
                {
                    TSCLIB_DLL.sendcommand(String.Format("PUTPCX {1},{0},\"Adult.PCX\"", pczHeight, pczWidth));
                }
                // EInfo.PCX shares the badge's first coordinate 42 and uses the configured second
                // coordinate.
                var pczRight = Settings.EInfoPCXRight.ToString();
                TSCLIB_DLL.sendcommand(String.Format("PUTPCX {1},{0},\"EInfo.PCX\"", pczRight, pczWidth));

                TSCLIB_DLL.printlabel("1", "1");
                TSCLIB_DLL.closeport();
                portOpen = false;

                OctopusParam oplog = new OctopusParam();
                oplog.MasterSecret = "<master-secret>";
                oplog.Version = "1.0.0";

                oplog.DeviceInfo = "TelriRix Admin|" + PublishFunction.GetIpAddress() + "|" + Settings.CurrentVersion;
                oplog.Language = 1;
                oplog.ClientType = 5;
                oplog.Location = PublishFunction.GetMacAddr_Local();
                oplog.MacAdd = PublishFunction.GetMacAddr_Local();
                oplog.DoType = 6;
                string logRes = "";
                Dictionary<object, object> lorequestData = new Dictionary<object, object>();
                lorequestData.Add("JsonData", JsonConvert.SerializeObject(oplog));
                logRes = HttpWebRequestHelper.CreateHttpResponse(Settings.IoTInterfaceUrl, Settings.IoTInterfaceStartHeader, lorequestData, "DeviceOperation", 60000);

                Log.Instance.SaveLog(string.Format("手带打印完毕：appEstateId={0}, type={1}, credentials={2}, title={3}, remarks={4}, barCode={5},leftMargin={6}", AppEstateId,Type, AccessCredentialsIdList, Title, Remarks, codeStr, QrCodeLeftMargin));

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
                // Avoids closing a port that never opened or was already closed.
                if (portOpen) TSCLIB_DLL.closeport();
            }
        }
    }
}
