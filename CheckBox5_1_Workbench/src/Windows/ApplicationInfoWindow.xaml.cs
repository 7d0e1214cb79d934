/*
 * Fills the about window's read-only fields when it is built: the app version and folder, the
 * database path, the communication library version, the OS name and bitness, and the reporting
 * library's native and managed versions. The close button handler just closes the window.
 */
using System.Windows;
using evrilix.Reporting;
using Poelz.CBComm;
using System.Windows.Forms;

namespace CheckBox5_1_Workbench.Windows
{
    public partial class ApplicationInfoWindow : Window
    {
        public ApplicationInfoWindow()
        {
            InitializeComponent();
            System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            appVersionTextBox.Text = executingAssembly.GetName().Version.ToString();
            // Removing the executable name from the assembly path leaves its folder with the
            // trailing separator.
            string appPath = executingAssembly.Location.Replace("CheckBox-Workbench.exe", string.Empty);
            appPathTextBox.Text = appPath;
            dbPathTextBox.Text = Context.RuntimeContext.DatabaseFilePath;

            // Reads the communication library's version from the file of the already-loaded
            // assembly by loading that file in reflection-only mode.
            System.Reflection.Assembly cbCommAssembly = System.Reflection.Assembly.ReflectionOnlyLoadFrom(System.Reflection.Assembly.GetAssembly(typeof(CBComm)).Location);
            cbCommVersionTextBox.Text = cbCommAssembly.GetName().Version.ToString();

            // Shows the OS version string, with "64Bit: True" or "64Bit: False" on a second line.
            systemInfoTextBox.Text = string.Format("{0}\r\n64Bit: {1}", System.Environment.OSVersion, System.Environment.Is64BitOperatingSystem);

            int majorVersion = LlCore.LlGetVersion(LlVersion.Major);
            int minorVersion = LlCore.LlGetVersion(LlVersion.Minor);

            // The reporting core's major and minor numbers, such as "25.1", come first, followed
            // by the managed wrapper assembly's full version.
            llVersionTextBox.Text = string.Format("{0}.{1}  -  {2}", majorVersion, minorVersion, typeof(LlCore).Assembly.GetName().Version.ToString());
        }

        private void CloseClick_Event(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
