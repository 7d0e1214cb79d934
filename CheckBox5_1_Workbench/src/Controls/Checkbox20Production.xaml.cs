/*
 * Code-behind for a WPF window that builds its controls from the paired XAML markup when
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaktionslogik für Checkbox20Production.xaml
    /// </summary>
    public partial class Checkbox20Production : Window
    {
        public Checkbox20Production()
        {
            // Must run before any named XAML element is used, since it creates those elements.
            InitializeComponent();
        }

        public void StartproductionTest()
        {
        }
    }
}
