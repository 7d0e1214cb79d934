using System.Windows;
using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Carries the new password to PasswordChanged handlers. It is set once, in the constructor.
    /// </summary>
    public class PasswordChangedEventArgs : RoutedEventArgs
    {
        public string Password { get; private set; }

        public PasswordChangedEventArgs(RoutedEvent routedEvent, string password) : base(routedEvent)
        {
            Password = password;
        }
    }

    /// <summary>
    /// Interaction logic for CbCheckbox20HotSpotPasswordControl.xaml: sets the password of the
    /// CheckBox 2.0 hotspot; Save raises PasswordChanged.
    /// </summary>
    public partial class CbCheckbox20HotSpotPasswordControl : UserControl
    {
        /// <summary>
        /// The event bubbles, so any ancestor can handle it without holding a reference to this
        /// control.
        /// </summary>
        public static readonly RoutedEvent PasswordChangedEvent = EventManager.RegisterRoutedEvent(
            "PasswordChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CbCheckbox20HotSpotPasswordControl));

        public event RoutedEventHandler PasswordChanged
        {
            add { AddHandler(PasswordChangedEvent, value); }
            remove { RemoveHandler(PasswordChangedEvent, value); }
        }

        public CbCheckbox20HotSpotPasswordControl()
        {
            InitializeComponent();
            DataContext = new CbCheckbox20HotSpotPasswordViewModel();
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = (CbCheckbox20HotSpotPasswordViewModel)DataContext;
            // A null or empty password never raises the event, so Save then does nothing.
            if (string.IsNullOrEmpty(vm.HotspotPassword)) return;
            RaiseEvent(new PasswordChangedEventArgs(PasswordChangedEvent, vm.HotspotPassword));
        }
    }
}
