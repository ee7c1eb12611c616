/*
 * A test form whose button prints one sample wristband with a fixed payload and fixed bilingual
 * text. It uses the same open, setup, clear, send, print and close sequence as the print routines.
 */
using System;
using System.Windows.Forms;

namespace SoldaTro
{
    public partial class TSCTDP225 : Form
    {
        public TSCTDP225()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            string codeStr;

            // Fixed sample payload; both QR codes carry it unchanged.
            codeStr = "PY5nNWe2c5UwoVxKB4Y6LIPawPfHKY2yVUhapRTNdc+LwV/Cf+3ccw==";
            TSCLIB_DLL.openport("TSC TDP-225");
            TSCLIB_DLL.setup("26", "279", "4", "8", "1", "2", "0");
            TSCLIB_DLL.clearbuffer();
            TSCLIB_DLL.sendcommand("SET TEAR ON\n");

            // Cell width 4 here, one less than the fixed layout in the print routines.
            string QRCode1 = "QRCODE " + "35" + "," + "944" + ",Q,4,A,0,M2,S7,\"" + codeStr + "\"";
            TSCLIB_DLL.sendcommand(QRCode1);
            string QRCode2 = "QRCODE " + "35" + "," + "1751" + ",Q,4,A,0,M2,S7,\"" + codeStr + "\"";
            TSCLIB_DLL.sendcommand(QRCode2);
            //vertical description
            TSCLIB_DLL.windowsfont(37,
                      1724, 16, 90, 2, 0, "Arial", "游泳池節票 Per Session Pass");

            TSCLIB_DLL.windowsfont(160,
                       1724, 16, 90, 2, 0, "Arial", "有效期：2018/11/20 12:00-13:00（僅當節有效） Valid for 2018-11-20 12:00-13:00 ONLY");
            // When checked, the image is first downloaded to the printer under the same name, then
            // placed with PUTPCX 26,1188. Unchecked labels carry no image.
            if (cbImg.Checked)
            {
                TSCLIB_DLL.downloadpcx("Children.PCX", "Children.PCX");
                string picWidth = "26";
                string picHeight = "1188";
                TSCLIB_DLL.sendcommand(String.Format("PUTPCX {1},{0},\"Children.PCX\"", picHeight, picWidth));
            }

            TSCLIB_DLL.printlabel("1", "1");
            TSCLIB_DLL.closeport();
        }
    }
}
