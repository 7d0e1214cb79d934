using System.Windows;
using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Carries the addresses in the device form, separated by "::".
    /// </summary>
    public class EmailAddressChangedEventArgs : RoutedEventArgs
    {
        public string EmailAddress { get; private set; }

        public EmailAddressChangedEventArgs(RoutedEvent routedEvent, string emailAddress) : base(routedEvent)
        {
            EmailAddress = emailAddress;
        }
    }

    /// <summary>
    /// Interaction logic for CbCheckbox20SetEmailControl.xaml: edits the notification e-mail
    /// addresses of a CheckBox 2.0; Save raises EmailAddressChanged.
    /// </summary>
    public partial class CbCheckbox20SetEmailControl : UserControl
    {
        /// <summary>
        /// The event bubbles like the hotspot password event, so an ancestor handles it without a
        /// reference to this control.
        /// </summary>
        public static readonly RoutedEvent EmailAddressChangedEvent = EventManager.RegisterRoutedEvent(
            "EmailAddressChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CbCheckbox20SetEmailControl));

        public event RoutedEventHandler EmailAddressChanged
        {
            add { AddHandler(EmailAddressChangedEvent, value); }
            remove { RemoveHandler(EmailAddressChangedEvent, value); }
        }

        public CbCheckbox20SetEmailControl()
        {
            InitializeComponent();
            // This control creates and owns the view model; Save reads it back by casting
            // DataContext, so DataContext must not be replaced.
            DataContext = new CbCheckbox20SetEmailViewModel();
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = (CbCheckbox20SetEmailViewModel)DataContext;
            // Raised on every Save with no check, unlike the hotspot password; a null or empty
            // address string is passed on as it is.
            RaiseEvent(new EmailAddressChangedEventArgs(EmailAddressChangedEvent, vm.DeviceEmailAddresses));
        }
    }
}
