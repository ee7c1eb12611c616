// Stands in for Spire.Pdf namespaces the callers only name in usings.
namespace Spire.Pdf.Texts
{
    internal static class Placeholder
    {
    }
}

namespace Spire.Pdf.Graphics
{
    internal static class Placeholder
    {
    }
}

namespace Spire.Pdf.General
{
    internal static class Placeholder
    {
    }
}

namespace Spire.Pdf.Widget
{
    internal static class Placeholder
    {
    }
}

namespace Spire.Pdf.Annotations.Appearance
{
    internal static class Placeholder
    {
    }
}
