// Stands in for the small CefSharp types the callers touch: frames, script results, PDF settings, binding options.
using System;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IBrowser
    {
        bool IsLoading { get; }
    }

    public interface IFrame
    {
        /// <summary>True for the page's own frame, false for an iframe in it.</summary>
        bool IsMain { get; }

        Task<JavascriptResponse> EvaluateScriptAsync(string script);
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; internal set; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; internal set; }
        public string Message { get; internal set; }
        public object Result { get; internal set; }
    }

    public enum CefPdfPrintMarginType { Default, None }

    public class PdfPrintSettings
    {
        /// <summary>Inches.</summary>
        public double PaperWidth { get; set; }
        /// <summary>Inches.</summary>
        public double PaperHeight { get; set; }
        public CefPdfPrintMarginType MarginType { get; set; }
    }

    public class BindingOptions
    {
    }
}
