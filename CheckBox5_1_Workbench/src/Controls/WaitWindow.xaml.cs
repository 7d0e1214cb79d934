using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Controls;

/// <summary>
/// Interaction logic for WaitWindow.xaml
/// </summary>
public partial class WaitWindow : UserControl
{
    /// <summary>
    /// Only hosts the circular progress animation; no behaviour beyond loading XAML.
    /// </summary>
    public WaitWindow()
    {
        InitializeComponent();
    }
}
