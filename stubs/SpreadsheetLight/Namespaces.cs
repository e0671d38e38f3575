// Stands in for SpreadsheetLight's Charts and Drawing namespaces: callers only import them, so each holds a placeholder.
namespace SpreadsheetLight.Charts
{
    internal static class NamespacePlaceholder { }
}

namespace SpreadsheetLight.Drawing
{
    internal static class NamespacePlaceholder { }
}
