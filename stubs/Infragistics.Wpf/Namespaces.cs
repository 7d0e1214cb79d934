// Stand-in for the Infragistics WPF controls: namespaces the Workbench imports with `using` but
// takes no type from. Each holds one empty marker type so that the namespace exists.
namespace Infragistics.Windows.Selection { public static class SelectionNamespace { } }
namespace Infragistics.Windows.Input { public static class InputNamespace { } }
namespace Infragistics.Windows.Util { public static class UtilNamespace { } }
