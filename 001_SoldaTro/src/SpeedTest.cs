/*
 * A small dialog that measures download speed from the current user's interface URL. As soon as
 * the form loads, one download runs on a worker thread. Its timing, or an error message, then
 * replaces the "testing" text in the label.
 */
using Helper;
using Model;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldaTro
{
    /// <summary>
    /// 網速測試：從後台接口下載一次，顯示耗時和速率
    /// </summary>
    public class SpeedTest : Form
    {
        private readonly Label labResult = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "測試中..." };

        public SpeedTest()
        {
            Text = "網速測試";
            ClientSize = new Size(360, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Button btnClose = new Button { Text = "關閉", Dock = DockStyle.Bottom, Height = 36 };
            btnClose.Click += (s, e) => Close();
            Controls.Add(labResult);
            Controls.Add(btnClose);
            // Measure runs through Task.Run so the form stays responsive. The await resumes on the
            // UI thread, where the label may be set.
            Load += async (s, e) => labResult.Text = await Task.Run(() => Measure(StaffInfo.CurrentUser.InterfaceUrl));
        }

        private static string Measure(string url)
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                byte[] data;
                using (WebClient client = new WebClient())
                {
                    data = client.DownloadData(url);
                }
                sw.Stop();
                // Example: 204800 bytes in 2 s reports 200 KB / 2 s = 100.0 KB/s. The 0.001 s
                // floor keeps an instant reply from dividing by zero.
                return string.Format("下載 {0} 字節，耗時 {1} 毫秒，速率 {2:F1} KB/s", data.Length, sw.ElapsedMilliseconds,
                    data.Length / 1024.0 / Math.Max(sw.Elapsed.TotalSeconds, 0.001));
            }
            catch (Exception ex)
            {
                // A failure is logged and shown as text instead of being thrown, so the Load
                // handler always receives a string.
                Log.Instance.SaveLog(ex);
                return "測試失敗：" + ex.Message;
            }
        }
    }
}
