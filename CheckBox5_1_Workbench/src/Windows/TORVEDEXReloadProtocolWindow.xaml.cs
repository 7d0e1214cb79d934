/*
 * Asks for confirmation and then runs ReloadProtocolData through an asynchronous delegate call.
 * When that call finishes, it passes EditProtocolWindow's type to the main controller's
 * PublishUpdate, hides the progress animation, reports completion and closes the window. The
 * completion callback runs on a worker thread, so the control changes it makes go through
 * Dispatcher.BeginInvoke.
 */
using System;
using System.Windows;

namespace CheckBox5_1_Workbench.Windows {

    /// <summary>
    /// Interaction logic for TORVEDEXReloadProtocolWindow.xaml
    /// </summary>
    public partial class TORVEDEXReloadProtocolWindow : Window {

        private delegate void ReloadProtocolDataDelegate();

        /// <summary>
        /// Holds the checkbox state copied on the UI thread when Start is pressed, so later work
        /// reads a field instead of the control.
        /// </summary>
        private bool _createActionIndex = false;

        public TORVEDEXReloadProtocolWindow() {
            InitializeComponent();
        }

        private void close_ClickEvent(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void startButton_ClickEvent(object sender, RoutedEventArgs e) {
            // .Value throws InvalidOperationException if the checkbox is in its null
            // (indeterminate) state.
            _createActionIndex = createActionIndexCheckBox.IsChecked!.Value;
            if (System.Windows.Forms.MessageBox.Show("Einsatzprotokolle neu einlesen? Zusätzliche Protokoll Informationen gehen dabei verloren!", String.Empty,
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes) {
                // Nothing starts unless the user answers Yes. ReloadProtocolDataCompleted is
                // invoked after ReloadProtocolData returns.
                new ReloadProtocolDataDelegate(ReloadProtocolData).BeginInvoke(new AsyncCallback(ReloadProtocolDataCompleted), null);
            }
        }

        private void ReloadProtocolData() {
        }

        private void ReloadProtocolDataCompleted(IAsyncResult result) {
            MainWindow._controller.PublishUpdate(typeof(EditProtocolWindow));
            ProgressWindowVisibility(Visibility.Collapsed);
            MessageBox.Show("Einsatzprotokolle wurden neu eingelesen");
            // Closing must happen on the UI thread, so it is queued on the Dispatcher rather than
            // called directly from the callback.
            Dispatcher.BeginInvoke(new Action(() => { Close(); }), null);
        }

        private void WriteStatusText(string message) {
            // The update is posted asynchronously, so callers on any thread return before the text
            // appears.
            Dispatcher.BeginInvoke(new Action(() => {
                statusTextBlock.Text = message;
                statusTextBlock.Visibility = Visibility.Visible;
            }), null);
        }

        private void ProgressWindowVisibility(Visibility vis) {
            Dispatcher.BeginInvoke(new Action(() => {
                progressAnimation.Visibility = vis;
            }), null);
        }
    }
}
