// Stands in for Spire.Pdf.Print.PdfPrintSettings: only the print controller, which a spool-folder printer never shows.
using System.Drawing.Printing;

namespace Spire.Pdf.Print
{
    public class PdfPrintSettings
    {
        public PrintController PrintController { get; set; }
    }
}
