/*
 * Shows a receipt web page in an embedded Chromium browser and prints it silently as a narrow PDF.
 * The constructor picks the page from the current user's print URL or from the invoice or recharge
 * ids. Once the main frame has loaded, a script measures the page height and a PDF 2.84 inches
 * wide is written to the receipt folder. PrintReceipt then prints it once or twice on the UI
 * thread before closing the form. Failures are logged, and a fault in the measuring chain also
 * closes the form.
 */
using CefSharp;
using CefSharp.WinForms;
using Helper;
using Model;
using Spire.Pdf;
using System;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoldaTro
{
    public class ReceiptPrint : Form
    {
        public ChromiumWebBrowser chromeBrowser;
        private System.ComponentModel.IContainer components;
        private Button btnPrint;
        string pdfFile = "";

        public ReceiptPrint()
        {
            try
            {
                InitializeComponent();

                // Loads only when at least one of the invoice id, recharge id or print URL is set;
                // otherwise the form is closed straight from the constructor.
                if ((!string.IsNullOrEmpty(StaffInfo.CurrentUser.txtInvoiceId) || !string.IsNullOrEmpty(StaffInfo.CurrentUser.OctopusRechargeId)) || !string.IsNullOrEmpty(StaffInfo.CurrentUser.PrintWebUrl))
                {
                    InitializeChromium();
                }
                else
                {
                    this.Close();
                }
            }
            catch (Exception e)
            {
                Log.Instance.SaveLog(e);
            }
        }

        public void InitializeChromium()
        {
            String url = "";

            // A direct print URL takes priority over the Octopus ids; type 1 builds an invoice
            // print link and type 2 a recharge detail link, each with its id DES-encoded into the
            // query string, and url stays empty when the matching id is missing.
            if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.PrintWebUrl))
            {
                url = StaffInfo.CurrentUser.PrintWebUrl;
            }
            else if (StaffInfo.CurrentUser.OctopusDoType == 1)
            {
                if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.txtInvoiceId))
                {
                    String PrintType = "";

                    // One specific estate id switches the invoice layout to CarPark; every other
                    // estate sends an empty PrintType.
                    if (StaffInfo.CurrentUser.AppEstateId == "28B10B05F5BCD447")
                    {
                        PrintType = "CarPark";
                    }

                    url = StaffInfo.CurrentUser.OctopusChargePrintUrl + "?id=" + CryptoUtils.DESEncode(StaffInfo.CurrentUser.txtInvoiceId) + "&Language=2&ClientType=5&PrintType=" + PrintType;
                }
            }
            else if (StaffInfo.CurrentUser.OctopusDoType == 2)
            {
                if (!string.IsNullOrEmpty(StaffInfo.CurrentUser.OctopusRechargeId))
                {
                    // Reuses the invoice print address with its path segment swapped, so
                    // OctopusChargePrintUrl must contain /Invoice/PrintInvoice/ for the link to
                    // change.
                    url = StaffInfo.CurrentUser.OctopusChargePrintUrl.Replace("/Invoice/PrintInvoice/", "/OctopusManage/PrintDetails/") + "?id=" + CryptoUtils.DESEncode(StaffInfo.CurrentUser.OctopusRechargeId) + "&Language=2&ClientType=5";
                }
            }
            else
            {
                url = StaffInfo.CurrentUser.PrintWebUrl;
            }

            // CefSharp allows Cef.Initialize only once per process, so later forms reuse the
            // existing setup and its zh-tw locale.
            if (!Cef.IsInitialized)
            {
                CefSettings settings = new CefSettings();
                settings.Locale = "zh-tw";
                Cef.Initialize(settings);
            }

            chromeBrowser = new ChromiumWebBrowser(url);
            chromeBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;

            //  Enable WCF if you plan using
            //  For details see https://github.com/cefsharp/CefSharp/wiki/WCF-Integration
            CefSharpSettings.WcfEnabled = true;

            var bindingOptions = new BindingOptions();

            //By default CefSharp will convert names from .Net to Javascript convention (camelCase). With the following settings this is disabled.
            chromeBrowser.JavascriptObjectRepository.NameConverter = null;
            // Because NameConverter was cleared above, the page sees TelriRixJSObj's members under
            // their .NET names, bound synchronously through legacy binding.
            chromeBrowser.JavascriptObjectRepository.Register("TelriRixJSObj", new TelriRixJSEvent(), isAsync: false, options: bindingOptions);

            this.Controls.Add(chromeBrowser);
            chromeBrowser.Dock = DockStyle.Fill;

            chromeBrowser.FrameLoadEnd += ChromeBrowser_FrameLoadEnd;
        }

        private void ReceiptPrint_FormClosing(object sender, FormClosingEventArgs e)
        {
            Cef.Shutdown();
        }

        /// <summary>
        /// Tasks to Boolean
        /// </summary>
        /// <param name="browser"></param>
        /// <returns></returns>
        public static async Task<bool> IsLoading(ChromiumWebBrowser browser)
        {
            // Polls every 500 ms and completes with true once loading stops; it never returns
            // false.
            while (browser.GetBrowser().IsLoading)
            {
                await Task.Delay(500);
            }

            return true;
        }

        /// <summary>
        /// FrameLoadEnd fires for every frame; only the main frame's load starts the PDF print.
        /// </summary>
        private void ChromeBrowser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            try
            {
                if (!e.Frame.IsMain) return;
                // clientHeight is in CSS pixels and drives the PDF paper height below.
                var script = "(function() { var body = document.body; return  body.clientHeight; })();";
                var jsTask = e.Frame.EvaluateScriptAsync(script);

                int height = -1;
                // The async continuation is unwrapped so that exceptions inside it, such as the
                // height parse, fault the task that the OnlyOnFaulted continuation watches; a
                // faulted script task skips the body without closing the form.
                jsTask.ContinueWith(async t =>
                {
                    if (!t.IsFaulted)
                    {
                        // Waits one more second on a pool thread before writing the PDF.
                        await Task.Delay(1000);
                        var response = t.Result;
                        object msg;
                        if (!response.Success) msg = response.Message; else msg = response.Result ?? "null";

                        // A failed script puts its error message here, so the parse throws; the
                        // fault is logged below and the form closes.
                        height = int.Parse(msg.ToString());

                        var path = Settings.ReceiptFolderPath;

                        if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                        // The folder and the GUID are joined with no separator, so
                        // ReceiptFolderPath needs a trailing backslash for the file to land inside
                        // the folder.
                        pdfFile = string.Format("{0}{1}.pdf", path, Guid.NewGuid().ToString());
                        PdfPrintSettings st = new PdfPrintSettings();
                        st.PaperWidth = 2.84;// 72mm= 2.83464567inches
                        // Integer division at 96 CSS pixels per inch, then 0.9 inch is added: a
                        // 960 px body gives 10 + 0.9 = 10.9 inches.
                        st.PaperHeight = (height / 96) + .9;
                        st.MarginType = CefPdfPrintMarginType.None;//無邊界
                        var aw = chromeBrowser.PrintToPdfAsync(pdfFile, st).GetAwaiter();
                        // The completion runs off the UI thread, so Invoke moves PrintReceipt onto
                        // it; a false result from PrintToPdfAsync leaves the form open without
                        // printing.
                        aw.OnCompleted(() => { this.Invoke(new Action(() => { if (aw.GetResult()) { PrintReceipt(); } })); });

                    }
                }).Unwrap().ContinueWith(t =>
                {
                    Log.Instance.SaveLog(t.Exception);
                    this.Invoke(new Action(this.Close));
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }

        private void PrintReceipt()
        {
            try
            {
                // Blocks the UI thread for half a second before the file is read.
                Thread.Sleep(500);

                PdfDocument doc = new PdfDocument();
                doc.LoadFromFile(pdfFile);
                doc.PrintSettings.PrintController = new StandardPrintController();  //静默打印，不弹出打印机选项窗口
                bool printerStatus = true;
                if (printerStatus)
                {
                    doc.Print();

                    // A PrintInvoiceQuantity of 2 sends the same document a second time; any other
                    // value prints once.
                    if (StaffInfo.CurrentUser.PrintInvoiceQuantity == 2)
                    {
                        doc.Print();
                    }
                }

                // Reached only when loading and printing succeed; an exception is logged and
                // leaves the form open.
                this.Close();

            }
            catch (Exception e)
            {
                Log.Instance.SaveLog(e);
            }
        }

        private void btnPrint_Click(object sender, EventArgs e)
        {
            try
            {
                // The designer hides this button; it loads a fixed file path and prints it with
                // the default print controller.
                pdfFile = @"C:\RWL\Receipt\data\receipts\e6679edd-1e2a-459e-8b5a-1d28283c0627.pdf";
                PdfDocument doc = new PdfDocument();
                doc.LoadFromFile(pdfFile);

                doc.Print();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Disposes the designer components; the browser control, as a child in Controls, is
        /// disposed through base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnPrint = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnPrint
            // 
            this.btnPrint.Location = new System.Drawing.Point(484, 376);
            this.btnPrint.Name = "btnPrint";
            this.btnPrint.Size = new System.Drawing.Size(75, 23);
            this.btnPrint.TabIndex = 0;
            this.btnPrint.Text = "button1";
            this.btnPrint.UseVisualStyleBackColor = true;
            this.btnPrint.Visible = false;
            this.btnPrint.Click += new System.EventHandler(this.btnPrint_Click);
            // 
            // ReceiptPrint
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.btnPrint);
            this.Name = "ReceiptPrint";
            this.Text = "ReceiptPrint";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
