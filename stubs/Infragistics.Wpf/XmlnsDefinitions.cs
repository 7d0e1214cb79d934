// Stand-in for the Infragistics WPF controls: the XAML namespace URIs the Workbench's XAML uses.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://infragistics.com/DataPresenter", "Infragistics.Windows.DataPresenter")]
[assembly: XmlnsDefinition("http://infragistics.com/Windows", "Infragistics.Windows.Controls")]
[assembly: XmlnsDefinition("http://infragistics.com/Editors", "Infragistics.Windows.Editors")]
[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Windows.Editors")]
[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Windows.DataPresenter")]
