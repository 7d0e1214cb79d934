/*
 * Lets the user pick, add and remove text entries in a combo box whose list comes from
 * Data.DbInterface, under a key taken from the control's Tag. The list is fetched when the control
 * loads. After each add or remove it is fetched again and the combo is rebuilt from scratch, so
 * the shown items follow what the store returns. Each item carries its own context menu, whose
 * remove entry remembers that item's text. Each handler reports exceptions, including a missing
 * Tag, through ErrorHandler.ShowException.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using EvteNex;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for AddComboTextControl.xaml
    /// </summary>
    public partial class AddComboTextControl : UserControl
    {
        public AddComboTextControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The combo's text (what the host reads and sets), also shown as the tooltip of the add
        /// button; empty when unset.
        /// </summary>
        public string CbText
        {
            get { return (string)this.GetValue(CbTextProperty); }
            set { SetValue(CbTextProperty, value); }
        }

        public static readonly DependencyProperty CbTextProperty =
        DependencyProperty.Register(
        "CbText", typeof(string), typeof(AddComboTextControl),
        new FrameworkPropertyMetadata(string.Empty));

        /// <summary>
        /// Registered with a default of 50.0 when the host sets nothing.
        /// </summary>
        public double CbMinWidth
        {
            get { return (double)this.GetValue(CbMinWidthProperty); }
            set { SetValue(CbMinWidthProperty, value); }
        }

        public static readonly DependencyProperty CbMinWidthProperty =
        DependencyProperty.Register(
        "CbMinWidth", typeof(double), typeof(AddComboTextControl),
        new PropertyMetadata(50.0));

        /// <summary>
        /// Holds a Visibility rather than a bool despite its name, and defaults to Visible.
        /// </summary>
        public Visibility IsAddButtonVisible
        {
            get { return (Visibility)this.GetValue(IsAddButtonVisibleProperty); }
            set { SetValue(IsAddButtonVisibleProperty, value); }
        }

        public static readonly DependencyProperty IsAddButtonVisibleProperty =
        DependencyProperty.Register(
        "IsAddButtonVisible", typeof(Visibility), typeof(AddComboTextControl),
        new PropertyMetadata(Visibility.Visible));

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loaded can fire again when the control re-enters the visual tree, and the item
                // check skips reloading then. Tag must be set: Tag.ToString() on null throws, and
                // that exception is reported instead of a list being loaded.
                if (ContentComboBox.Items.Count == 0)
                    AddComboBoxItems(Data.DbInterface.GetComboText(this.Tag.ToString()));
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowException(ex);
            }
        }

        private void AddComboBoxItems(List<string> itemsList)
        {
            // Clearing first makes every call a full rebuild, so refreshing after an add or remove
            // never leaves earlier items behind or duplicated.
            ContentComboBox.Items.Clear();

            foreach (string s in itemsList)
            {
                ComboBoxItem Comboboxitem = new ComboBoxItem();
                Comboboxitem.Content = s;
                ContextMenu cm = new ContextMenu();
                MenuItem Removeitem = new MenuItem();
                Removeitem.Header = CbLanguage.CbLanguage.GetText("CommonRemove");
                Removeitem.Click += new RoutedEventHandler(item_Click);
                // The entry's text rides on the menu item's Tag, so item_Click knows which text to
                // remove without finding the owning ComboBoxItem.
                Removeitem.Tag = s;
                cm.Items.Add(Removeitem);
                Comboboxitem.ContextMenu = cm;
                ContentComboBox.Items.Add(Comboboxitem);
            }
        }

        private void item_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu item's Tag holds the entry's text, while the control's own Tag is the
                // store key.
                string tag = ((MenuItem)sender).Tag.ToString();
                Data.DbInterface.RemoveComboText(this.Tag.ToString(), tag);
                AddComboBoxItems(Data.DbInterface.GetComboText(this.Tag.ToString()));
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowException(ex);
            }
        }

        private void AddText_Event(object sender, RoutedEventArgs e)
        {
            try
            {
                // Null or empty text makes the add button do nothing, but whitespace-only text
                // still passes and is added.
                if (ContentComboBox.Text == null || ContentComboBox.Text.Length == 0)
                    return;
                Data.DbInterface.AddComboText(this.Tag.ToString(), ContentComboBox.Text);
                AddComboBoxItems(Data.DbInterface.GetComboText(this.Tag.ToString()));
            }
            catch (Exception ex)
            {
                ErrorHandler.ShowException(ex);
            }
        }
    }
}
