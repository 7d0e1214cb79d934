/*
 * Shows the stored attributes as tiles and lets the user edit, add, remove or send them to the
 * device. UpdateTiles rebuilds the tile panel from the database. Each change first writes to the
 * database and then calls UpdateTiles, so the panel is always read back from stored data rather
 * than patched in place. Sending starts an asynchronous data-comm request behind a progress
 * display, and the completion callback closes that display. The initializer and data-update
 * interface methods do nothing here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox5_1_Workbench.CbLanguage;
using CheckBox5_1_Workbench.Data;
using CheckBox5_1_Workbench.Util;
using CheckBox5_1_Workbench.ViewModels;
using CheckBox5_1_Workbench.Windows;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for AttributeManagerControl.xaml
    /// </summary>
    public partial class AttributeManagerControl : UserControl, IAsyncInitializer, IDataUpdatedReceiver
    {
        /// <summary>
        /// The tiles are built in the Loaded handler, once the control is in the tree, rather than
        /// in the constructor.
        /// </summary>
        public AttributeManagerControl()
        {
            InitializeComponent();
            AddDefaultAttributeButton.Click += AddDefaultAttributeButton_Click;
            this.Loaded += AttributeManagerControl_Loaded;
        }

        /// <summary>
        /// The panel is cleared first, so repeated calls do not stack tiles. Only numeric, list and
        /// transponder attributes get a tile. The last tile holds a null attribute and acts as the
        /// add tile, and it gets only the click handler because it has no attribute to remove.
        /// </summary>
        private void UpdateTiles()
        {
            var attributes = Data.DbInterface.GetCbx20Attributes();
            AttributsPanel.Children.Clear();
            AttributTile tile;
            foreach (var attribut in attributes)
            {
                if ((attribut.Type == AttributType.Numeric) ||
                    (attribut.Type == AttributType.List) ||
                    (attribut.Type == AttributType.Transponder))
                {
                    tile = new AttributTile(attribut);
                    AttributsPanel.Children.Add(tile);
                    tile.MouseLeftButtonUp += AttributTile_MouseLeftButtonUp;
                    tile.AttributeRemoved += AttributTile_AttributeRemoved;
                }
            }
            // Render the Add-Tile
            tile = new AttributTile(null);
            AttributsPanel.Children.Add(tile);
            tile.MouseLeftButtonUp += AttributTile_MouseLeftButtonUp;
        }

        private void AttributeManagerControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateTiles();
        }

        /// <summary>
        /// Serves both the attribute tiles and the add tile, whose Attribute is null; that value
        /// goes unchanged into the view model and the dialog. On OK the edited attribute is added
        /// or updated in the database, and both outcomes rebuild the tiles.
        /// </summary>
        private void AttributTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var selectedTile = sender as AttributTile;
            var attributeVM = new Cbx20AttributeViewModel(selectedTile.Attribute);
            var dialog = new AttributePopertiesWindow(attributeVM)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                Data.DbInterface.AddOrUpdateAttribute(attributeVM.Attribute);
                UpdateTiles();
            }
            else
            {
                // The dialog edits the tile's attribute in place; the tiles are read again so a
                // cancelled edit is not kept.
                UpdateTiles();
            }
        }

        /// <summary>
        /// These initializer and data-update hooks are empty; the tiles come only from the Loaded
        /// handler and the user actions below.
        /// </summary>
        public void BeginInitialize()
        {
        }

        public void EndInitialize()
        {
        }

        public void Initialize()
        {
        }

        public void Update(Type[] updatedData, object args)
        {
        }

        /// <summary>
        /// Asks the database layer to add its standard attribute set, then redraws the tiles so the
        /// new entries appear.
        /// </summary>
        private void AddDefaultAttributeButton_Click(object sender, RoutedEventArgs e)
        {
            Data.DbInterface.AddStandardCbx20Attributes();
            UpdateTiles();
        }

        /// <summary>
        /// Uses a Windows Forms message box to ask for confirmation; the attribute is removed and
        /// the tiles redrawn only on Yes, so No leaves everything as it was.
        /// </summary>
        private void AttributTile_AttributeRemoved(object sender, AttributeRemoveEventArgs e)
        {
            var result = System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("Cbx20AttrManagerRemoveWarning"), string.Empty, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                Data.DbInterface.RemoveAttribute(e.Attribute);
                UpdateTiles();
            }
        }

        /// <summary>
        /// Progress.Instance may be null, and the null-conditional calls then skip the progress
        /// display without failing. The request carries no data, and WriteAttributesCompleted is
        /// the completion callback.
        /// </summary>
        private void SendToCheckboxButton_Click(object sender, RoutedEventArgs e)
        {
            Util.Progress.Instance?.SetMaxProgressStep(0);
            Util.Progress.Instance?.Show(CbLanguage.CbLanguage.GetText("Cbx20AttrTransfer"), "", 0, false);
            Comm.CommInterface.ProcessDataCommAsync(Comm.DC_REQ.WRITE_ATTRIBUTE, null, WriteAttributesCompleted);
        }

        /// <summary>
        /// Reports success only when the transfer has no error; a failure has been shown by the comm
        /// side. This may run off the UI thread.
        /// </summary>
        private void WriteAttributesCompleted(IAsyncResult ar)
        {
            Util.Progress.Instance?.Close();
            // The comm call's result is read through the remoting reply message. If the reply is
            // missing, the return value is not ProcessDataComm_EventArgs, or HasError is true, the
            // comparison with false is true and no message box is shown. Only HasError equal to
            // false shows the success box.
            var reply = ((System.Runtime.Remoting.Messaging.AsyncResult)ar).GetReplyMessage() as System.Runtime.Remoting.Messaging.IMethodReturnMessage;
            if ((reply?.ReturnValue as Comm.ProcessDataComm_EventArgs)?.HasError != false)
            {
                return;
            }
            System.Windows.Forms.MessageBox.Show(CbLanguage.CbLanguage.GetText("Cbx20AttrTransferSuccess"), string.Empty, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
