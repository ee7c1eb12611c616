// Stands in for CefSharp's global setup: Cef, CefSettings and CefSharpSettings only keep their state.
namespace CefSharp
{
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings) => IsInitialized = true;

        public static void Shutdown() => IsInitialized = false;
    }

    public class CefSettings
    {
        public string Locale { get; set; }
    }

    public static class CefSharpSettings
    {
        public static bool WcfEnabled { get; set; }
    }
}
