/*
 * Lets the user edit up to six top-level attribute slots and send the whole attribute list to the
 * device. The constructor filters the incoming models and collects the serial numbers already
 * chosen for the log keeper. Loading fills the six slots from the top-level models and stores each
 * model in its row's StackPanel Tag, which the add/remove, edit and rename handlers read back.
 * Editing a slot sets _actAttribut, which the type, min/max and text-item handlers change in
 * place. Saving sends the list asynchronously, and the completion event re-enables the save
 * button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Comm;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = System.Windows.Forms.MessageBox;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for AttributWindow.xaml
    /// </summary>
    public partial class AttributWindow : Window
    {
        /// <summary>
        /// Limit for the combined length of a text attribute's selectable values, counted by
        /// GetAttributSelectTextLength plus the new entry and its separator.
        /// </summary>
        private const int AttributeSelectTextMaxLength = 256;
        /// <summary>
        /// Serial numbers currently ticked in the log keeper panel. It is seeded in the
        /// constructor, pruned in LoadLogKeeperList, kept in sync by the checkbox handlers, and
        /// turned into child models on save.
        /// </summary>
        private List<string> _logKeeperTallyList = new List<string>();
        /// <summary>
        /// Working list holding both top-level attributes and their child entries. A child is
        /// recognised by a non-empty ParentId.
        /// </summary>
        private List<DbAttributModel> _checkBoxAttributList;
        /// <summary>
        /// Attribute open in the configuration panel, set by EditAttribut_OnClick. The type,
        /// min/max and text-item handlers read it without a null check, so they depend on a slot
        /// having been opened first.
        /// </summary>
        private DbAttributModel _actAttribut;

        public AttributWindow(List<DbAttributModel> attributList)
        {
            if (attributList == null) return;
            _checkBoxAttributList = new List<DbAttributModel>();

            foreach (var f in attributList)
            {
                // Keeps every child entry and only the top-level entries numbered 0 to 6. For
                // example, a top-level entry with Nr 7 is dropped, while any entry with a parent
                // is kept regardless of its Nr.
                if(f.ParentId != Guid.Empty || (f.Nr <= 6 && f.Nr >= 0))
                    _checkBoxAttributList.Add(f);
            }

            // Gathers the non-empty Value of each child of a Type 2 attribute, so the log keeper
            // checkboxes start with those serials ticked.
            foreach (var logKeeperAttribut in attributList.Where(f=> f.Type == 2))
            {
                foreach (var logKeeper in attributList.Where(f=>f.ParentId == logKeeperAttribut.Id))
                {
                    if(!string.IsNullOrEmpty(logKeeper.Value))
                        _logKeeperTallyList.Add(logKeeper.Value);
                }
            }

            InitializeComponent();
        }

        /// <summary>
        /// Reloads only when the update is tagged with this window's type. Args is then taken as
        /// the replacement attribute list.
        /// </summary>
        public void Update(Type[] updatedData, object args)
        {
            var found = false;
            foreach (var type in updatedData)
            {
                if (type == typeof(AttributWindow))
                {
                    found = true;
                }
            }

            if (found)
            {
                _checkBoxAttributList = args as List<DbAttributModel>;
                LoadAttributList(_checkBoxAttributList);
            }
        }

        /// <summary>
        /// The event arrives through the shared CommInterface, so it is filtered to
        /// WRITE_ATTRIBUTE. The UI work is marshalled to the dispatcher because it touches
        /// controls.
        /// </summary>
        private void CommInterface_ProcessDataComm_CompletedEvent(object sender, ProcessDataComm_EventArgs eventArgs)
        {
            if (eventArgs.RequestId == DC_REQ.WRITE_ATTRIBUTE)
            {
                this.Dispatcher.BeginInvoke(new Action(() => 
                {
                    // Re-enables the button that SaveToCheckBox_OnClick disabled while the write
                    // was pending.
                    SaveButton.IsEnabled = true;

                    if (!eventArgs.HasError)
                    {
                        MessageBox.Show(CbLanguage.CbLanguage.GetText("AttributSaved"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(CbLanguage.CbLanguage.GetText("AttributSaveError"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error);   
                    }
                }), new object[]{});
            
            }
        }

        /// <summary>
        /// Rebuilds the log keeper panel with one checkbox per user who has HasAbility2 and a tally
        /// serial number. Before that, it drops selected serials that no longer belong to such a
        /// user.
        /// </summary>
        private void LoadLogKeeperList(List<DbAttributModel> attributList,Guid parentId)
        {
            var tallyList = DbInterface.GetUserList().Where(f=> f.HasAbility2);
            LogKeeper_Stackpanel.Children.Clear();

            var missingTallies = string.Empty;
            // Iterates over a snapshot copy because entries are removed from _logKeeperTallyList
            // inside the loop, which would break a foreach over the list itself.
            foreach (var tallyNr in _logKeeperTallyList.ToArray())
            {
                if (tallyList.FirstOrDefault(f => f.Tally != null && f.Tally.SerialNr == tallyNr) == null)
                {
                    missingTallies +=  $"{tallyNr}\n";
                    _logKeeperTallyList.Remove(tallyNr);
                }
            }

            if (missingTallies.Length > 0)
            {
                // All vanished serials are reported in one message, one per line, rather than one
                // box per serial.
                MessageBox.Show(string.Format(CbLanguage.CbLanguage.GetText("AttributInvalidTally"), missingTallies));
            }

            foreach (var user in tallyList)
            {
                if (user.Tally != null && !string.IsNullOrEmpty(user.Tally.SerialNr))
                {
                    var newItemStackPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(5)};
                    // The Tag carries the serial number so the Checked and Unchecked handlers know
                    // which entry to add or remove.
                    var tallyCheckBox = new System.Windows.Controls.CheckBox {Tag = user.Tally.SerialNr};

                    // The initial state is set before the event handlers are attached, so
                    // pre-ticking does not run checkBox_Checked.
                    if (_logKeeperTallyList.Contains(user.Tally.SerialNr))
                        tallyCheckBox.IsChecked = true;

                    tallyCheckBox.Checked += new System.Windows.RoutedEventHandler(checkBox_Checked);
                    tallyCheckBox.Unchecked +=new RoutedEventHandler(checkBox_Unchecked);

                    tallyCheckBox.VerticalAlignment = VerticalAlignment.Center;
                    tallyCheckBox.Margin = new Thickness(5);
                    var t = new TextBlock {Text = user.GetFullUserName(), VerticalAlignment = VerticalAlignment.Center};
                    newItemStackPanel.Children.Add(tallyCheckBox);
                    newItemStackPanel.Children.Add(t);

                    LogKeeper_Stackpanel.Children.Add(newItemStackPanel);
                }
            }
        }

        private void checkBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // The Contains guard makes unchecking idempotent. A serial that is not in the list is
            // ignored.
            var tallyNr = (sender as System.Windows.Controls.CheckBox).Tag.ToString();
            if (_logKeeperTallyList.Contains(tallyNr))
            {
                _logKeeperTallyList.Remove(tallyNr);
            }
        }

        private void checkBox_Checked(object sender, RoutedEventArgs e)
        {
            var tallyNr = (sender as System.Windows.Controls.CheckBox).Tag.ToString();
            // Checking adds the serial only once, so the list never holds duplicates.
            if (!_logKeeperTallyList.Contains(tallyNr))
            {
                _logKeeperTallyList.Add(tallyNr);
            }
        }

        private void LoadAttributTextList(List<DbAttributModel> attributList, Guid parentId)
        {
            // Clearing ItemsSource first forces the list view to rebind even when the new query is
            // built from the same underlying list.
            AttributTextListView.ItemsSource = null;
            // Shows the children of the given attribute ordered by Nr, with each row displaying
            // its Value.
            var list = GetAttributTextList(attributList, parentId).OrderBy(f => f.Nr);
            AttributTextListView.ItemsSource = list;
            this.AttributTextListView.DisplayMemberPath = "Value";
        }

        /// <summary>
        /// Returns all six slots to the empty state: blank names and "+" buttons.
        /// </summary>
        private void ClearAttributList()
        {
            Attribut1TextBox.Text = string.Empty;
            Attribut2TextBox.Text = string.Empty;
            Attribut3TextBox.Text = string.Empty;
            Attribut4TextBox.Text = string.Empty;
            Attribut5TextBox.Text = string.Empty;
            Attribut6TextBox.Text = string.Empty;
            Attribut1Button.Content = "+";
            Attribut2Button.Content = "+";
            Attribut3Button.Content = "+";
            Attribut4Button.Content = "+";
            Attribut5Button.Content = "+";
            Attribut6Button.Content = "+";
        }

        /// <summary>
        /// Applied through the dispatcher, so it can be called from non-UI threads such as Update.
        /// Every slot is first reset to empty and disabled, then each top-level model numbered 1 to
        /// 6 fills its slot.
        /// </summary>
        private void LoadAttributList(List<DbAttributModel> attributList)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Attribut1TextBox.IsEnabled = false;
                Attribut2TextBox.IsEnabled = false;
                Attribut3TextBox.IsEnabled = false;
                Attribut4TextBox.IsEnabled = false;
                Attribut5TextBox.IsEnabled = false;
                Attribut6TextBox.IsEnabled = false;

                KonfigAttribut1Button.Visibility = Visibility.Hidden;
                KonfigAttribut2Button.Visibility = Visibility.Hidden;
                KonfigAttribut3Button.Visibility = Visibility.Hidden;
                KonfigAttribut4Button.Visibility = Visibility.Hidden;
                KonfigAttribut5Button.Visibility = Visibility.Hidden;
                KonfigAttribut6Button.Visibility = Visibility.Hidden;

                Attribut1Button.Content = "+";
                Attribut2Button.Content = "+";
                Attribut3Button.Content = "+";
                Attribut4Button.Content = "+";
                Attribut5Button.Content = "+";
                Attribut6Button.Content = "+";

                // Only top-level entries occupy slots. Children are text values or log keeper
                // serials and are handled by the configuration panel.
                foreach (var attribute in attributList.Where(f=>f.ParentId == Guid.Empty))
                {
                    switch (attribute.Nr)
                    {
                        case 1:
                            Attribut1TextBox.Text = attribute.Name;
                            Attribut1TextBox.IsEnabled = true;
                            KonfigAttribut1Button.Visibility = Visibility.Visible;
                            Attribut1Button.Content = "-";
                            ((StackPanel) Attribut1TextBox.Parent).Tag = attribute;
                            break;
                        case 2:
                            Attribut2TextBox.Text = attribute.Name;
                            Attribut2TextBox.IsEnabled = true;
                            KonfigAttribut2Button.Visibility = Visibility.Visible;
                            Attribut2Button.Content = "-";
                            ((StackPanel) Attribut2TextBox.Parent).Tag = attribute;
                            break;
                        case 3:
                            Attribut3TextBox.Text = attribute.Name;
                            Attribut3TextBox.IsEnabled = true;
                            KonfigAttribut3Button.Visibility = Visibility.Visible;
                            Attribut3Button.Content = "-";
                            ((StackPanel) Attribut3TextBox.Parent).Tag = attribute;
                            break;
                        case 4:
                            Attribut4TextBox.Text = attribute.Name;
                            Attribut4TextBox.IsEnabled = true;
                            KonfigAttribut4Button.Visibility = Visibility.Visible;
                            Attribut4Button.Content = "-";
                            ((StackPanel) Attribut4TextBox.Parent).Tag = attribute;
                            break;
                        case 5:
                            Attribut5TextBox.Text = attribute.Name;
                            Attribut5TextBox.IsEnabled = true;
                            KonfigAttribut5Button.Visibility = Visibility.Visible;
                            Attribut5Button.Content = "-";
                            ((StackPanel) Attribut5TextBox.Parent).Tag = attribute;
                            break;
                        case 6:
                            Attribut6TextBox.Text = attribute.Name;
                            Attribut6TextBox.IsEnabled = true;
                            KonfigAttribut6Button.Visibility = Visibility.Visible;
                            Attribut6Button.Content = "-";
                            ((StackPanel) Attribut6TextBox.Parent).Tag = attribute;
                            break;
                        // Numbers outside 1 to 6, including 0 (which the constructor lets
                        // through), get no slot.
                        default:
                            break;
                    }
                }
            }),new object[] { });
        }

        /// <summary>
        /// The subscription here is paired with the unsubscription in Closed_OnClosedEvent.
        /// </summary>
        private void AttributWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadAttributList(_checkBoxAttributList);
            CommInterface.ProcessDataComm_CompletedEvent += CommInterface_ProcessDataComm_CompletedEvent;
        }

        private List<DbAttributModel> GetAttributTextList(List<DbAttributModel> attributList, Guid attributId)
        {
            return attributList.Where(f => f.ParentId == attributId).ToList();
        }

        /// <summary>
        /// Sums each child Value's length plus one separator, skipping null values. For example,
        /// children "ab" and "cde" give 3 + 4 = 7. Adding "xy" then checks 7 + 2 + 1 = 10 against
        /// the limit.
        /// </summary>
        private int GetAttributSelectTextLength(List<DbAttributModel> attributList, Guid attributId)
        {
            int textCount = 0;
            foreach (var x in attributList.Where(f => f.ParentId == attributId).ToList())
            {
                if (x.Value != null)
                    textCount += x.Value.Length + 1;
            }

            return textCount;
        }

        private void AttributListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A pure deselection clears the edit box instead of reading an item.
            if (e.AddedItems.Count == 0){
                AttributTextBox.Clear();
                return;
            }
            // Copies the selected entry's Value into the edit box. Only the first newly selected
            // item is used.
            var attribute = e.AddedItems[0] as DbAttributModel;
            this.AttributTextBox.Text = attribute.Value;
        }

        private void AttributTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = this.AttributTypeComboBox.SelectedItem;
            // Returns while either grid field is still null, which can happen if the event fires
            // before the XAML elements are connected.
            if (NummericGrid == null || TextGrid == null) return;
            DbAttributModel actAttribut = _actAttribut;

            // Selecting a type rewrites the open attribute's Type immediately: 0 is numeric
            // min/max, 1 is a text list, 2 is the log keeper. Setting SelectedIndex in
            // EditAttribut_OnClick also routes through here.
            switch (AttributTypeComboBox.SelectedIndex)
            {
                case 0:
                    actAttribut.Type = 0;
                    this.NummericGrid.Visibility = Visibility.Visible;
                    this.TextGrid.Visibility = Visibility.Hidden;
                    this.LogKeeperSelectionGrid.Visibility = Visibility.Hidden;
                    break;
                case 1:
                    actAttribut.Type = 1;
                    this.NummericGrid.Visibility = Visibility.Hidden;
                    this.TextGrid.Visibility = Visibility.Visible;
                    this.LogKeeperSelectionGrid.Visibility = Visibility.Hidden;
                    LoadAttributTextList(_checkBoxAttributList, actAttribut.Id);
                    break;
                case 2:
                    actAttribut.Type = 2;
                    this.NummericGrid.Visibility = Visibility.Hidden;
                    this.TextGrid.Visibility = Visibility.Hidden;
                    this.LogKeeperSelectionGrid.Visibility = Visibility.Visible;
                    LoadLogKeeperList(_checkBoxAttributList, actAttribut.Id);
                    break;
                default:
                    break;
            }
        }

        private void AddTextItemClickEvent(object sender, RoutedEventArgs e)
        {
            var actAttribut = _actAttribut;

            // Throws when the new text would push the combined length past
            // AttributeSelectTextMaxLength. Nothing is added in that case.
            if (GetAttributSelectTextLength(_checkBoxAttributList, actAttribut.Id) + AttributTextBox.Text.Length + 1 >
                AttributeSelectTextMaxLength)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Validates the whole text before adding it. A failure shows a warning and leaves the
            // text box content in place.
            var x = new SpecialCharacterValidationRule();
            var validateResult = x.Validate(AttributTextBox.Text, CultureInfo.InvariantCulture);
            if (validateResult != ValidationResult.ValidResult)
            {
                MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoTextContainsInvalidCharacters"), "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            var item = new DbAttributModel();
            item.Id = Guid.NewGuid();
            item.ParentId = actAttribut.Id;
            item.Value = AttributTextBox.Text;
            item.Type = 1;
            item.MinValue = 0;
            item.MaxValue = 0;
            // The new item's Nr is the count of existing children, so the first entry gets 0, the
            // next 1, and so on.
            item.Nr = GetAttributTextList(_checkBoxAttributList, actAttribut.Id).Count;

            _checkBoxAttributList.Add(item);
            AttributTextBox.Clear();
            LoadAttributTextList(_checkBoxAttributList, actAttribut.Id);
        }

        private void RemoveTextItemClickEvent(object sender, RoutedEventArgs e)
        {
            var actAttribut = _actAttribut;

            // Without a selected entry, nothing is removed. The item is deleted from the master
            // list and the view is rebuilt from it.
            var item = AttributTextListView.SelectedItem as DbAttributModel;
            if (item == null) return;
            _checkBoxAttributList.Remove(item);
            AttributTextBox.Clear();
            LoadAttributTextList(_checkBoxAttributList, actAttribut.Id);
        }

        private void MinValueTextBox_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var actAttribut = _actAttribut;
            int number;
            // Text that is not a valid integer leaves the previous MinValue unchanged.
            if (int.TryParse(this.MinValueTextBox.Text, out number))
            {
                actAttribut.MinValue = number;
            }
        }

        private void MaxValueTextBox_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var actAttribut = _actAttribut;
            int number;
            // Same rule as the minimum: only a parsed integer replaces MaxValue.
            if (int.TryParse(this.MaxValueTextBox.Text, out number))
            {
                actAttribut.MaxValue = number;
            }
        }

        /// <summary>
        /// The button label serves as the slot's state: "+" means empty and "-" means occupied. A
        /// click toggles the label and the model, then reloads all slots.
        /// </summary>
        private void AddRemoveAttribut_OnClick(object sender, RoutedEventArgs eventArgs)
        {
            var btn = sender as Button;

            var p = (((Button) sender).Parent as StackPanel);

            switch (btn.Content.ToString())
            {
                case "+":
                    btn.Content = "-";
                    // The slot number is read from the panel name after its first 11 characters.
                    // For example, "StackPanel_3" minus "StackPanel_" leaves "3", so the new
                    // attribute gets Nr 3.
                    int nr = int.Parse(p.Name.Remove(0, 11));
                    // A new attribute starts as numeric with a 0 to 0 range. Its ParentId stays at
                    // the default Guid.Empty, which makes it top-level and lets LoadAttributList
                    // place it.
                    var newAttribut = new DbAttributModel();
                    newAttribut.Id = Guid.NewGuid();
                    newAttribut.Type = 0;
                    newAttribut.MaxValue = 0;
                    newAttribut.MinValue = 0;
                    newAttribut.Nr = nr;
                    p.Tag = newAttribut;
                    _checkBoxAttributList.Add(newAttribut);
                    break;
                case "-":
                    btn.Content = "+";
                    // Removes the model stored in the Tag and empties the name box, which is the
                    // panel's second child.
                    _checkBoxAttributList.Remove(p.Tag as DbAttributModel);
                    (p.Children[1] as System.Windows.Controls.TextBox).Clear();
                    break;
                default:
                    break;
            }

            LoadAttributList(_checkBoxAttributList);
        }

        private void EditAttribut_OnClick(object sender, RoutedEventArgs e)
        {
            var b = ((Button) sender);
            StackPanel p = (StackPanel) b.Parent;
            var actAttribut = p.Tag as DbAttributModel;

            // Makes this slot the target of the configuration handlers until another slot is
            // edited.
            _actAttribut = actAttribut;

            // The log keeper type can be chosen only for the sixth slot.
            if (p.Name == "StackPanel_6")
                LogKeeperComboBoxItem.Visibility = Visibility.Visible;
            else
                LogKeeperComboBoxItem.Visibility = Visibility.Hidden;

            AttributKonfiGrid.Visibility = Visibility.Visible;
            AttributListView.Visibility = Visibility.Hidden;
            // Shows the grid that matches the stored type. The lists are loaded here as well
            // because setting SelectedIndex to its current value raises no SelectionChanged.
            switch (actAttribut.Type)
            {
                case 0:
                    AttributTypeComboBox.SelectedIndex = 0;
                    this.TextGrid.Visibility = Visibility.Hidden;
                    this.NummericGrid.Visibility = Visibility.Visible;
                    this.LogKeeperSelectionGrid.Visibility = Visibility.Hidden;
                    // Fills the min and max boxes from the model. This may raise their
                    // ValueChanged handlers, which write the same values back.
                    this.MinValueTextBox.Text = actAttribut.MinValue.ToString();
                    this.MaxValueTextBox.Text = actAttribut.MaxValue.ToString();

                    break;
                case 1:
                    AttributTypeComboBox.SelectedIndex = 1;
                    this.TextGrid.Visibility = Visibility.Visible;
                    this.NummericGrid.Visibility = Visibility.Hidden;
                    this.LogKeeperSelectionGrid.Visibility = Visibility.Hidden;
                    LoadAttributTextList(_checkBoxAttributList, actAttribut.Id);
                    break;
                case 2:
                    AttributTypeComboBox.SelectedIndex = 2;
                    this.TextGrid.Visibility = Visibility.Hidden;
                    this.NummericGrid.Visibility = Visibility.Hidden;
                    this.LogKeeperSelectionGrid.Visibility = Visibility.Visible;
                    LoadLogKeeperList(_checkBoxAttributList, actAttribut.Id);
                    break;
            }
        }

        private void AttributTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The model comes from the sender's parent panel Tag. An empty slot has no model, so
            // typing there changes nothing.
            var actAttribut = (((TextBox)sender).Parent as StackPanel).Tag as DbAttributModel;

            if (actAttribut == null)
            {
                return;
            }

            actAttribut.Name = ((TextBox) sender).Text;
        }

        /// <summary>
        /// Checks each typed input chunk before it reaches the box. Setting Handled to true
        /// discards the rejected characters.
        /// </summary>
        private void AttributTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var x = new SpecialCharacterValidationRule();
            var validateResult = x.Validate(e.Text, CultureInfo.InvariantCulture);
            if (validateResult != ValidationResult.ValidResult)
            {
                e.Handled = true;
                MessageBox.Show(CbLanguage.CbLanguage.GetText("InfoTextContainsInvalidCharacters"), "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Returns from the configuration panel to the slot list. Changes made there already live
        /// in the models, so nothing is applied here.
        /// </summary>
        private void CloseKonfig_OnClick(object sender, RoutedEventArgs e)
        {
            AttributKonfiGrid.Visibility = Visibility.Hidden;
            AttributListView.Visibility = Visibility.Visible;
        }

        private void SaveToCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // Only the first top-level Type 2 attribute receives the checked serial numbers as
            // its children; its earlier children are replaced, so each serial is sent once.
            var list = _checkBoxAttributList.FirstOrDefault(f => f.Type == 2 && f.ParentId == Guid.Empty);
            // With no top-level Type 2 attribute, the selected serials are not written, and the
            // rest of the list is still sent.
            if (list != null)
            {
                _checkBoxAttributList.RemoveAll(f => f.ParentId == list.Id);
                foreach (var t in _logKeeperTallyList)
                {
                    var item = new DbAttributModel();
                    item.Id = Guid.NewGuid();
                    item.ParentId = list.Id;
                    item.Value = t;
                    // The regenerated children keep the default Nr and a 0 to 0 range. Only Value
                    // and ParentId identify them.
                    item.Type = 2;
                    item.MinValue = 0;
                    item.MaxValue = 0;

                    _checkBoxAttributList.Add(item);
                }
            }

            // The button stays disabled until the WRITE_ATTRIBUTE completion arrives, which
            // prevents overlapping writes. The whole list, including children, is passed as the
            // single request argument.
            SaveButton.IsEnabled = false;
            CommInterface.ProcessDataCommAsync(DC_REQ.WRITE_ATTRIBUTE, new object[] {_checkBoxAttributList});
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Closed_OnClosedEvent(object sender, EventArgs e)
        {
            // Detaches from the shared completion event so a closed window no longer receives
            // write results.
            CommInterface.ProcessDataComm_CompletedEvent -= CommInterface_ProcessDataComm_CompletedEvent;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }
    }
}
