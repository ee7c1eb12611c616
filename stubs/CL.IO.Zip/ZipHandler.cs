// Stands in for CL.IO.Zip's ZipHandler (a zip library not served on NuGet): unpacks with System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace CL.IO.Zip
{
    public class ZipHandler
    {
        public delegate void ProcessChange(double percent);

        public static ZipHandler GetInstance() => new ZipHandler();

        public void UnpackAll(string zipFilePath, string unzipPath, ProcessChange changedDG)
        {
            using (var zip = ZipFile.OpenRead(zipFilePath))
            {
                int done = 0;
                foreach (var entry in zip.Entries)
                {
                    var path = Path.Combine(unzipPath, entry.FullName);
                    Directory.CreateDirectory(entry.Name == "" ? path : Path.GetDirectoryName(path));
                    if (entry.Name != "") entry.ExtractToFile(path, true);
                    changedDG?.Invoke(++done * 100.0 / zip.Entries.Count);
                }
            }
        }
    }
}
