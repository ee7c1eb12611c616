/*
 * P/Invoke declarations for the TSC label printer library TSCLIB.dll. Each C# method maps to the
 * DLL export named in its EntryPoint. Setup values and print counts are passed as strings. Each
 * function returns the DLL's int result unchanged.
 */
using System.Runtime.InteropServices;

namespace SoldaTro
{
    /// <summary>
    /// TSC 標籤打印機驅動 TSCLIB.dll 的調用
    /// </summary>
    public class TSCLIB_DLL
    {
        [DllImport("TSCLIB.dll", EntryPoint = "openport")]
        public static extern int openport(string printername);

        [DllImport("TSCLIB.dll", EntryPoint = "setup")]
        public static extern int setup(string width, string height, string speed, string density, string sensor, string vertical, string offset);

        [DllImport("TSCLIB.dll", EntryPoint = "clearbuffer")]
        public static extern int clearbuffer();

        [DllImport("TSCLIB.dll", EntryPoint = "sendcommand")]
        public static extern int sendcommand(string printercommand);

        /// <summary>
        /// The two windowsfont overloads share a C# name. The string-content one binds to
        /// "windowsfont", and the byte[] overload binds to "windowsfontUnicode", so the argument
        /// type chooses the export.
        /// </summary>
        [DllImport("TSCLIB.dll", EntryPoint = "windowsfont")]
        public static extern int windowsfont(int x, int y, int fontheight, int rotation, int fontstyle, int fontunderline, string szFaceName, string content);

        /// <summary>
        /// content is UTF-16LE text (Encoding.Unicode).
        /// </summary>
        [DllImport("TSCLIB.dll", EntryPoint = "windowsfontUnicode")]
        public static extern int windowsfont(int x, int y, int fontheight, int rotation, int fontstyle, int fontunderline, string szFaceName, byte[] content);

        /// <summary>
        /// The label set and copy counts are passed as text, not as numbers.
        /// </summary>
        [DllImport("TSCLIB.dll", EntryPoint = "printlabel")]
        public static extern int printlabel(string set, string copy);

        [DllImport("TSCLIB.dll", EntryPoint = "closeport")]
        public static extern int closeport();

        [DllImport("TSCLIB.dll", EntryPoint = "downloadpcx")]
        public static extern int downloadpcx(string filename, string image_name);
    }
}
