namespace SoldaTro
{
    partial class Kiosk
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.titlelabel = new System.Windows.Forms.Label();
            this.btnSpeedTest = new System.Windows.Forms.Button();
            this.labRunCount = new System.Windows.Forms.Label();
            this.labEndTime = new System.Windows.Forms.Label();
            this.WBPrint = new System.Windows.Forms.WebBrowser();
            this.txtUploadResult = new System.Windows.Forms.TextBox();
            this.txtDownload = new System.Windows.Forms.TextBox();
            this.txtXFileTime = new System.Windows.Forms.TextBox();
            this.txtRunCount = new System.Windows.Forms.TextBox();
            this.txtEndTime = new System.Windows.Forms.TextBox();
            this.txtMaintenance = new System.Windows.Forms.TextBox();
            this.txtWebBrowserErrorCode = new System.Windows.Forms.TextBox();
            this.time = new System.Timers.Timer();
            this.A8time = new System.Timers.Timer(60000);
            this.ORtime = new System.Timers.Timer(60000);
            this.Interfacetime = new System.Timers.Timer(60000);
            this.panelTop = new System.Windows.Forms.Panel();
            this.panelTop.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.Size = new System.Drawing.Size(1024, 30);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Controls.Add(this.btnSpeedTest);
            this.panelTop.Controls.Add(this.labRunCount);
            this.panelTop.Controls.Add(this.labEndTime);
            this.panelTop.Controls.Add(this.titlelabel);
            // 
            // titlelabel
            // 
            this.titlelabel.Location = new System.Drawing.Point(0, 5);
            this.titlelabel.Size = new System.Drawing.Size(824, 20);
            this.titlelabel.Text = "TelriRix Admin POS";
            // 
            // labRunCount
            // 
            this.labRunCount.AutoSize = true;
            this.labRunCount.Location = new System.Drawing.Point(500, 5);
            // 
            // labEndTime
            // 
            this.labEndTime.AutoSize = true;
            this.labEndTime.Location = new System.Drawing.Point(560, 5);
            // 
            // btnSpeedTest
            // 
            this.btnSpeedTest.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnSpeedTest.Location = new System.Drawing.Point(920, 2);
            this.btnSpeedTest.Size = new System.Drawing.Size(100, 26);
            this.btnSpeedTest.Text = "網速測試";
            this.btnSpeedTest.Click += new System.EventHandler(this.btnSpeedTest_Click);
            // 
            // WBPrint and the hidden state boxes
            // 
            this.WBPrint.Visible = false;
            this.txtUploadResult.Visible = false;
            this.txtDownload.Visible = false;
            this.txtXFileTime.Visible = false;
            this.txtRunCount.Visible = false;
            this.txtEndTime.Visible = false;
            this.txtMaintenance.Visible = false;
            this.txtWebBrowserErrorCode.Visible = false;
            // 
            // Kiosk
            // 
            this.ClientSize = new System.Drawing.Size(1024, 768);
            this.Controls.Add(this.panelTop);
            this.Controls.Add(this.WBPrint);
            this.Controls.Add(this.txtUploadResult);
            this.Controls.Add(this.txtDownload);
            this.Controls.Add(this.txtXFileTime);
            this.Controls.Add(this.txtRunCount);
            this.Controls.Add(this.txtEndTime);
            this.Controls.Add(this.txtMaintenance);
            this.Controls.Add(this.txtWebBrowserErrorCode);
            this.Name = "Kiosk";
            this.Text = "TelriRix Admin POS";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Kiosk_FormClosing);
            this.SizeChanged += new System.EventHandler(this.Kiosk_SizeChanged);
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.Label titlelabel;
        private System.Windows.Forms.Button btnSpeedTest;
        private System.Windows.Forms.Label labRunCount;
        private System.Windows.Forms.Label labEndTime;
        private System.Windows.Forms.WebBrowser WBPrint;
        private System.Windows.Forms.TextBox txtUploadResult;
        private System.Windows.Forms.TextBox txtDownload;
        private System.Windows.Forms.TextBox txtXFileTime;
        private System.Windows.Forms.TextBox txtRunCount;
        private System.Windows.Forms.TextBox txtEndTime;
        private System.Windows.Forms.TextBox txtMaintenance;
        private System.Windows.Forms.TextBox txtWebBrowserErrorCode;
        private System.Timers.Timer time;
        private System.Timers.Timer A8time;
        private System.Timers.Timer ORtime;
        private System.Timers.Timer Interfacetime;
    }
}
