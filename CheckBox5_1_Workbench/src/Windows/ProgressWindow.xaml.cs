using System.Windows;

namespace CheckBox5_1_Workbench.Windows
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml. Shown and updated by Util.Progress only.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// These members read and write the window's controls, so they must be called on the
        /// window's UI thread.
        /// </summary>
        public string Message
        {
            get { return messageTextBlock.Text; }
            set { messageTextBlock.Text = value; }
        }

        public string Info
        {
            get { return infoTextBlock.Text; }
            set { infoTextBlock.Text = value; }
        }

        /// <summary>
        /// The getter truncates the bar's double value. WPF clamps Value to Maximum, so set
        /// ProgressMaxValue before ProgressValue.
        /// </summary>
        public int ProgressValue
        {
            get { return (int)progressBar.Value; }
            set { progressBar.Value = value; }
        }

        public int ProgressMaxValue
        {
            get { return (int)progressBar.Maximum; }
            set { progressBar.Maximum = value; }
        }

        public bool IsProgressIndeterminate
        {
            get { return progressBar.IsIndeterminate; }
            set { progressBar.IsIndeterminate = value; }
        }
    }
}
