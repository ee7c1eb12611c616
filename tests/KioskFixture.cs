using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stand-ins (the backend in this process, the MQTT broker and the KPay terminal) and one Kiosk run as Program
    /// runs it, on a window thread whose Load starts its jobs. The page's side of the bridge reads <see cref="Page"/>
    /// and writes to <see cref="Output"/>, as the browser stand-in does on the console.
    /// </summary>
    public class KioskFixture : IDisposable
    {
        public static readonly string Requests = Path.GetFullPath("requests.jsonl");
        public readonly StringWriter Output = new ConsoleCapture();
        public SoldaTro.Kiosk Kiosk;
        public Process Broker;
        /// <summary>The Kiosk's timers that its Load started; they are stopped then, so that each test ticks them itself.</summary>
        public string[] TimersStarted;

        public KioskFixture()
        {
            File.Delete(Requests);
            // the installed kiosk's data folders (App.config) and the printer stand-in's spool
            foreach (string dir in new[] { "log", "old_log", "upload", "old_upload", "download", "old_download", "spool" }) Directory.CreateDirectory("data/" + dir);
            new Thread(() => Backend.Program.Main(new[] { "http://127.0.0.1:18080/", "data.json", Requests })) { IsBackground = true }.Start();
            Until(() => Listens(18080));
            // KPay: the broker and the terminal (the customer pays 1.5 s after a sale; the payment takes 2.5 s)
            File.WriteAllText("mosquitto.conf", "listener 1883 127.0.0.1\nallow_anonymous true\nlog_dest none\n");
            File.Delete("kpay_receipts.txt");
            StartBroker();
            new Thread(() => KPayTerminal.Program.Main(new[] { "127.0.0.1", "1883", "1.5", "2.5", "kpay_receipts.txt" })) { IsBackground = true }.Start();
            Console.SetOut(TextWriter.Synchronized(Output));
            Console.SetIn(new StringReader("TelriRixJSObj.GetEnableOctopusV3()\n"));
            var loaded = new ManualResetEvent(false);
            new Thread(() =>
            {
                var kiosk = new SoldaTro.Kiosk();
                kiosk.Load += (s, e) =>
                {
                    var timers = new[] { "time", "A8time", "ORtime", "Interfacetime" }.ToDictionary(n => n, n => (System.Timers.Timer)typeof(SoldaTro.Kiosk).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kiosk));
                    TimersStarted = timers.Where(t => t.Value.Enabled).Select(t => t.Key).ToArray();
                    foreach (var t in timers.Values) t.Enabled = false;
                    loaded.Set();
                };
                Kiosk = kiosk;
                System.Windows.Forms.Application.Run(kiosk);
            }) { IsBackground = true }.Start();
            loaded.WaitOne();
        }

        public void StartBroker()
        {
            Broker = Process.Start(new ProcessStartInfo("/usr/sbin/mosquitto", "-c mosquitto.conf") { UseShellExecute = false });
            Until(() => Listens(1883));
        }

        static bool Listens(int port)
        {
            try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; }
        }

        public static bool Until(Func<bool> done, int ms = 10000)
        {
            for (int i = 0; i < ms / 100 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        /// <summary>Waits up to the given time for a console line that contains the text.</summary>
        public bool Saw(string text, int ms = 5000) => Until(() => Output.ToString().Contains(text), ms);

        /// <summary>The PDFs the printer stand-in has spooled.</summary>
        public static string[] Pdfs() => Directory.GetFiles("data/spool", "*.pdf");

        /// <summary>The backend's recorded requests named so.</summary>
        public string[] Recorded(string name) =>
            File.Exists(Requests) ? File.ReadAllLines(Requests).Where(l => l.Contains("\"Name\":\"" + name + "\"")).ToArray() : new string[0];

        public object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

        public void Dispose()
        {
            Broker.Kill();
            Kiosk.Dispose();
        }
    }

    /// <summary>The console as text, readable while other threads write to it.</summary>
    public class ConsoleCapture : StringWriter
    {
        public override void Write(char value) { lock (this) base.Write(value); }
        public override void Write(string value) { lock (this) base.Write(value); }
        public override void Write(char[] buffer, int index, int count) { lock (this) base.Write(buffer, index, count); }
        public override string ToString() { lock (this) return base.ToString(); }
    }

    [CollectionDefinition("Kiosk")]
    public class KioskCollection : ICollectionFixture<KioskFixture> { }
}
