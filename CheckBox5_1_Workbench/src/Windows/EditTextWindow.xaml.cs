/*
 * A modal dialog for editing one string: the constructor sets owner, title and the starting Text,
 * then makes the window its own DataContext so bindings in its markup resolve against Text; OK and
 * Cancel set DialogResult before closing.
 */
using System.Windows;
using System.Windows.Input;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for EditTextWindow.xaml
    /// </summary>
    public partial class EditTextWindow : Window
    {
        public string Text { get; set; }

        public EditTextWindow(string title, string text, Window owner)
        {
            InitializeComponent();
            Owner = owner;
            Title = title;
            Text = text;
            this.DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FocusManager.SetFocusedElement(this, editTextBox);
        }

        private void Button_Cancel_Event(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        private void Button_OK_Event(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        /// <summary>
        /// Whenever keyboard focus lands on anything in the window other than editTextBox, it is
        /// sent back there and the whole text is selected again; the null check skips calls made
        /// before the field is assigned.
        /// </summary>
        private void Window_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // select all text in text editor form during loading
            if (editTextBox != null && Keyboard.FocusedElement != editTextBox)
            {
                Keyboard.Focus(editTextBox);
                editTextBox.SelectAll();
            }
        }
    }
}
