// Stands in for CefSharp's WebBrowserExtensions.ExecuteScriptAsync: the call the page would run is printed on the console.
using System;
using System.Linq;
using CefSharp.WinForms;
using Newtonsoft.Json;

namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this ChromiumWebBrowser browser, string methodName, params object[] args)
        {
            if (browser.IsDisposed) throw new ObjectDisposedException("browser");
            Console.WriteLine("page <- " + methodName + "(" + string.Join(", ", (args ?? new object[0]).Select(a => JsonConvert.SerializeObject(a))) + ")");
        }
    }
}
