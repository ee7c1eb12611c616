// Stands in for CefSharp.WinForms.ChromiumWebBrowser: fetches the address over HTTP and shows it as text; no JavaScript engine.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IBrowser, IFrame
    {
        /// <summary>Height of one text line in pixels (12 pt in the PDF).</summary>
        const int LineHeight = 16;
        string page = "";
        bool loading = true;

        public ChromiumWebBrowser(string url)
        {
            Text = url;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public IBrowser GetBrowser() => this;

        bool IBrowser.IsLoading => loading;

        bool IFrame.IsMain => true;

        /// <summary>As in Chromium, loading starts once the control has a window.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            var url = Text;
            Task.Run(() =>
            {
                try
                {
                    using (var web = new WebClient { Encoding = Encoding.UTF8 }) page = web.DownloadString(url);
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // as Chromium, an HTTP error response is shown as the page it sent
                    using (var body = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) page = body.ReadToEnd();
                    Console.WriteLine("page load failed: " + url + ": " + ex.Message);
                }
                catch (Exception ex)
                {
                    page = ex.Message;
                    Console.WriteLine("page load failed: " + url + ": " + ex.Message);
                    return;
                }
                finally
                {
                    loading = false;
                    if (IsHandleCreated) BeginInvoke(new Action(Invalidate));
                }
                // as in Chromium, each iframe ends its load before the page that holds it (its own page is not fetched here)
                foreach (Match frame in Regex.Matches(page, @"<iframe\b[^>]*\bsrc\s*=", RegexOptions.IgnoreCase))
                    FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Frame = new SubFrame() });
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Frame = this });
            });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(Text + "\n\n" + string.Join("\n", Lines()), Font, Brushes.Black, ClientRectangle);
        }

        /// <summary>No script runs: any script is answered with the height of the page body, its text lines times the line height.</summary>
        Task<JavascriptResponse> IFrame.EvaluateScriptAsync(string script)
            => Task.FromResult(new JavascriptResponse { Success = true, Result = Lines().Length * LineHeight });

        /// <summary>Writes a one-page PDF 1.4 with the page's text in Helvetica.</summary>
        public Task<bool> PrintToPdfAsync(string path, PdfPrintSettings settings) => Task.Run(() =>
        {
            double margin = settings.MarginType == CefPdfPrintMarginType.None ? 0 : 28, height = settings.PaperHeight * 72;
            var text = string.Concat(Lines().Select(l => "(" + Regex.Replace(l, @"[^\x20-\x7e]", "?").Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)") + ") '\n"));
            var content = FormattableString.Invariant($"BT /F1 10 Tf 12 TL {margin + 2:0.##} {height - margin:0.##} Td\n{text}ET");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {settings.PaperWidth * 72:0.##} {height:0.##}] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>"),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = objects.Select((o, i) => { int at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return at; }).ToList();
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10") + " 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            try
            {
                File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        });

        /// <summary>An iframe of the page: its page is not fetched, so its body is empty.</summary>
        class SubFrame : IFrame
        {
            public bool IsMain => false;

            public Task<JavascriptResponse> EvaluateScriptAsync(string script) => Task.FromResult(new JavascriptResponse { Success = true, Result = 0 });
        }

        /// <summary>The page's text: head, scripts and styles dropped, line-breaking tags as new lines, other tags stripped, entities decoded.</summary>
        string[] Lines()
        {
            var text = Regex.Replace(page, @"<(head|script|style)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\b[^>]*>|</(p|div|tr|li|h\d)>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            return text.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
        }
    }
}
