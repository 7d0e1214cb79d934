// Stand-in for the Infragistics tab control (XamTabControl, TabItemEx) on WPF's TabControl.
using System.Windows.Controls;

namespace Infragistics.Windows.Controls
{
    public class XamTabControl : TabControl { }

    public class TabItemEx : TabItem { }
}
