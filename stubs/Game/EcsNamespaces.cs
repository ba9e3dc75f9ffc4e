// Stand-in for game and engine AI namespaces that the code imports but takes no type from; each holds one internal marker so the import resolves.
namespace Landfall.AI { internal static class NamespaceMarker { } }
namespace TABS.AI { internal static class NamespaceMarker { } }
namespace TABS.AI.UnitController { internal static class NamespaceMarker { } }
namespace Landfall.TABS.AI.Events { internal static class NamespaceMarker { } }
namespace Landfall.TABS.UnitEntities { internal static class NamespaceMarker { } }
namespace Unity.Entities.Hybrid { internal static class NamespaceMarker { } }
