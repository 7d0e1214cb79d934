using System;
using System.Windows;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;


namespace CheckBox5_1_Workbench.Windows
{
    public partial class TORVEDEXServiceTools : Window
    {
        public TORVEDEXServiceTools()
        {
            InitializeComponent();
        }
        private void GenerateCode_Event(object sender, RoutedEventArgs e)
        {
            // Each click replaces the shown result with the code generated from the box's current
            // text.
            validatedCodeTextBlock.Text = Utils.GenerateTORVEDEXCode(codeTextBox.Text);
        }

        private void CloseWindow_Event(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CreateLicFile_ClickEvent(object sender, RoutedEventArgs e)
        {
            // The editor's Value is an object, so a date must be picked before clicking; unboxing
            // a null Value to DateTime throws.
            LicManager.CreateNewLicFile((DateTime)expiryDate.Value);
        }
    }
}
