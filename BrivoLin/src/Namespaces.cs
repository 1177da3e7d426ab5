// Namespaces that the add-in (TORLENIX.RevitConnector) imports but takes no type from; a namespace exists only
// while it holds a type.
namespace BrivoLin.Framework.Revit
{
    internal static class NamespaceMarker { }
}

namespace BrivoLin.Lang
{
    internal static class NamespaceMarker { }
}

namespace BrivoLin.Views.SharedControls.WPF
{
    internal static class NamespaceMarker { }
}
