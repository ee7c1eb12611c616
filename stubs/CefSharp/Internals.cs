// Stands in for the CefSharp.Internals and CefSharp.WinForms.Internals namespaces, which the callers only name in usings.
namespace CefSharp.Internals
{
    public static class TaskExtensions
    {
    }
}

namespace CefSharp.WinForms.Internals
{
    internal static class Placeholder
    {
    }
}
