// Namespaces that files of the connector name in a `using` directive but take no type from.
namespace TORLENIX.RevitConnector.DataManagers { internal static class NamespaceMarker { } }
namespace TORLENIX.RevitConnector.ProfileSchema { internal static class NamespaceMarker { } }
namespace TORLENIX.RevitConnector.Exceptions { internal static class NamespaceMarker { } }
namespace TORLENIX.RevitConnector.Properties { internal static class NamespaceMarker { } }
namespace TORLENIX.RevitConnector.DataContexts { internal static class NamespaceMarker { } }
namespace TORLENIX.RevitConnector.Models.Other.RoomHeight { internal static class NamespaceMarker { } }
namespace TORLENIX.QuariLia.Common.Interfaces { internal static class NamespaceMarker { } }
namespace BelviLix.Common3.UI.Utils { internal static class NamespaceMarker { } }
