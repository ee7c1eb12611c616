// Stands in for Spire.Pdf's PdfDocument: loads a PDF file and prints it by handing it to the printer's spool folder.
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Spire.Pdf.Print;

namespace Spire.Pdf
{
    public class PdfDocument
    {
        static int jobs;
        string name;
        byte[] data;

        public PdfPrintSettings PrintSettings { get; } = new PdfPrintSettings();

        public void LoadFromFile(string filename)
        {
            data = File.ReadAllBytes(filename);
            name = Path.GetFileName(filename);
        }

        /// <summary>The printer is a device that takes files in the folder named by appSettings "PrintSpoolFolder" (default: "spool" beside the program).</summary>
        public void Print()
        {
            var folder = ConfigurationManager.AppSettings["PrintSpoolFolder"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spool");
            Directory.CreateDirectory(folder);
            var job = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Interlocked.Increment(ref jobs) + "-" + name);
            File.WriteAllBytes(job, data);
            Console.WriteLine("printer <- " + job);
        }
    }
}
