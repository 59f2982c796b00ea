// Stand-in for the platform SDK's namespaces that the scripts only import: one empty marker type each,
// since a namespace from another assembly is visible only through a type in it.
namespace Solvira.Geometry { public static class GeometryNamespace { } }
namespace Solvira.Device.Haptics { public static class HapticsNamespace { } }
namespace Solvira.Interactions { public static class InteractionsNamespace { } }
namespace Solvira.Package { public static class PackageNamespace { } }
namespace Solvira.Utility.File { public static class FileNamespace { } }
namespace Solvira.Utility.IO { public static class IONamespace { } }
namespace Solvira.Context { public static class ContextNamespace { } }
namespace Solvira.UI { public static class UINamespace { } }
namespace Solvira.SolviraInteractiveObject { public static class InteractiveObjectNamespace { } }
