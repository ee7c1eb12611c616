using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The backend stand-in (in this process) and one Kiosk built as Program builds it. The page's side of the
    /// bridge reads <see cref="Page"/> and writes to <see cref="Output"/>, as the browser stand-in does on the console.
    /// </summary>
    public class KioskFixture : IDisposable
    {
        public static readonly string Requests = Path.GetFullPath("requests.jsonl");
        public readonly StringWriter Output = new ConsoleCapture();
        public readonly SoldaTro.Kiosk Kiosk;

        public KioskFixture()
        {
            File.Delete(Requests);
            new Thread(() => Backend.Program.Main(new[] { "http://127.0.0.1:18080/", "data.json", Requests })) { IsBackground = true }.Start();
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                try { new System.Net.Sockets.TcpClient("127.0.0.1", 18080).Close(); break; } catch (System.Net.Sockets.SocketException) { }
            Console.SetOut(TextWriter.Synchronized(Output));
            Console.SetIn(new StringReader("TelriRixJSObj.GetEnableOctopusV3()\n"));
            Kiosk = new SoldaTro.Kiosk();
            // the Kiosk's window on a thread with a message loop, as Application.Run gives it, so its Invoke calls run
            var ready = new ManualResetEvent(false);
            new Thread(() => { Kiosk.Handle.ToString(); ready.Set(); System.Windows.Forms.Application.Run(); }) { IsBackground = true }.Start();
            ready.WaitOne();
        }

        /// <summary>Waits up to the given time for a console line that contains the text.</summary>
        public bool Saw(string text, int ms = 5000)
        {
            for (int i = 0; i < ms / 100 && !Output.ToString().Contains(text); i++) Thread.Sleep(100);
            return Output.ToString().Contains(text);
        }

        /// <summary>The backend's recorded requests named so.</summary>
        public string[] Recorded(string name) =>
            File.Exists(Requests) ? File.ReadAllLines(Requests).Where(l => l.Contains("\"Name\":\"" + name + "\"")).ToArray() : new string[0];

        public object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

        public void Dispose() => Kiosk.Dispose();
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
