/*
 * A list entry for one Bluetooth device that tracks a connection state and, while the entry has
 * focus, shows only the action buttons that fit that state. A button click moves the state to an
 * in-progress value and starts the indeterminate progress bar. The Confirm methods, called from
 * outside with a result string, stop the bar and settle the state on the outcome or on Error. Each
 * ConnectionState assignment refreshes the buttons and raises PropertyChanged for the status text,
 * which the XAML bindings can follow once Loaded makes the control its own DataContext.
 */
using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for CbCheckbox20BluetoothEntry.xaml
    /// </summary>
    public partial class CbCheckbox20BluetoothEntry : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Set in the constructor and raises no change notification, so bindings see only its first
        /// value.
        /// </summary>
        public string Mac { get; set; }
        /// <summary>
        /// Computed from ConnectionState on each read and announced by that setter; Idle and any
        /// unlisted value give an empty string, so an idle entry shows no status.
        /// </summary>
        public string ConnectionStatusText
        {
            get
            {
                switch (ConnectionState)
                {
                    case BluetoothConnectionState.Pairing:
                        return "Pairing...";
                    case BluetoothConnectionState.Paired:
                        return "Paired";
                    case BluetoothConnectionState.Connected:
                        return "Connected";
                    case BluetoothConnectionState.Connecting:
                        return "Connecting...";
                    case BluetoothConnectionState.Disconnecting:
                        return "Disconnecting...";
                    case BluetoothConnectionState.Removing:
                        return "Removing...";
                    case BluetoothConnectionState.Error:
                        return "Error";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// The constructor writes this field directly because the named buttons are null until
        /// InitializeComponent runs, and the public setter would touch them.
        /// </summary>
        private BluetoothConnectionState connectionState;

        public BluetoothConnectionState ConnectionState
        {
            get { return connectionState; }
            set
            {
                // There is no equality check, so assigning the current value still refreshes the
                // buttons and raises the notification.
                connectionState = value;
                UpdateButtonsVisibility();
                OnPropertyChanged(nameof(ConnectionStatusText));

            }
        }

        public string BtName { get; set; } = string.Empty;

        /// <summary>
        /// isConnected overrides isPaired: (true, true) gives Connected, (true, false) gives Paired
        /// and (false, false) gives Idle.
        /// </summary>
        public CbCheckbox20BluetoothEntry(string mac, string name, bool isPaired, bool isConnected)
        {
            Mac = mac;
            BtName = name;
            connectionState = BluetoothConnectionState.Idle;
            if (isPaired)
            {
                connectionState = BluetoothConnectionState.Paired;
            }
            if (isConnected)
            {
                connectionState = BluetoothConnectionState.Connected;
            }
            // Button visibility stays as the XAML declares it until the first state change or
            // Focus call.
            InitializeComponent();
        }

        /// <summary>
        /// Set only by Focus and UnFocus; it is not WPF keyboard focus.
        /// </summary>
        private bool hasFocus = false;
        /// <summary>
        /// Every button is collapsed first, so an unfocused entry, or one in Error, which has no
        /// case here, shows none.
        /// </summary>
        private void UpdateButtonsVisibility()
        {
            pairButton.Visibility = System.Windows.Visibility.Collapsed;
            connectButton.Visibility = System.Windows.Visibility.Collapsed;
            removeButton.Visibility = System.Windows.Visibility.Collapsed;
            disconnectButton.Visibility = System.Windows.Visibility.Collapsed;
            cancelButton.Visibility = System.Windows.Visibility.Collapsed;
            if (hasFocus)
            {
                switch (ConnectionState)
                {
                    case BluetoothConnectionState.Idle:
                        pairButton.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case BluetoothConnectionState.Paired:
                        connectButton.Visibility = System.Windows.Visibility.Visible;
                        removeButton.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case BluetoothConnectionState.Connected:
                        disconnectButton.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case BluetoothConnectionState.Pairing:
                    case BluetoothConnectionState.Connecting:
                    case BluetoothConnectionState.Disconnecting:
                    case BluetoothConnectionState.Removing:
                        cancelButton.Visibility = System.Windows.Visibility.Visible;
                        break;

                }
            }
        }

        /// <summary>
        /// In-progress states ignore the flags, so their outcome comes from a Confirm call or
        /// cancel. The flags only raise the state: from Connected, (true, false) gives Paired, but
        /// (false, false) leaves it Connected rather than Idle.
        /// </summary>
        public void Update(bool isPaired, bool isConnected)
        {
            if (ConnectionState != BluetoothConnectionState.Connecting && ConnectionState != BluetoothConnectionState.Disconnecting && ConnectionState != BluetoothConnectionState.Pairing && ConnectionState != BluetoothConnectionState.Removing)
            {
                if (isPaired)
                {
                    ConnectionState = BluetoothConnectionState.Paired;
                }
                if (isConnected)
                {
                    ConnectionState = BluetoothConnectionState.Connected;
                }
            }

        }

        /// <summary>
        /// Only the exact, case-sensitive string "Success" counts; any other text, including null,
        /// gives Error. The current state is not checked, so a late result still overwrites it.
        /// </summary>
        public void
            ConfirmConnect(string result)
        {
            progressBar.IsIndeterminate = false;
            if (result == "Success")
            {
                ConnectionState = BluetoothConnectionState.Connected;
            }
            else
            {
                ConnectionState = BluetoothConnectionState.Error;
            }
        }

        /// <summary>
        /// A successful disconnect falls back to Paired, not to Idle.
        /// </summary>
        public void ConfirmDisconnect(string result)
        {
            progressBar.IsIndeterminate = false;
            if (result == "Success")
            {
                ConnectionState = BluetoothConnectionState.Paired;
            }
            else
            {
                ConnectionState = BluetoothConnectionState.Error;
            }
        }

        /// <summary>
        /// A successful removal returns the entry to Idle, where the pair button appears again.
        /// </summary>
        public void ConfirmRemoved(string result)
        {
            progressBar.IsIndeterminate = false;
            if (result == "Success")
            {
                ConnectionState = BluetoothConnectionState.Idle;
            }
            else
            {
                ConnectionState = BluetoothConnectionState.Error;
            }
        }

        /// <summary>
        /// Clearing Error to Idle on focus gives the user the pair button again; the final call
        /// covers states the setter did not touch.
        /// </summary>
        public void Focus()
        {
            hasFocus = true;
            if (ConnectionState == BluetoothConnectionState.Error)
            {
                ConnectionState = BluetoothConnectionState.Idle;
            }
            UpdateButtonsVisibility();
        }
        /// <summary>
        /// Hides every button and leaves the state as it is.
        /// </summary>
        public void UnFocus()
        {
            hasFocus = false;
            UpdateButtonsVisibility();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /* Events */
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Set on Loaded rather than in the constructor; the XAML bindings then resolve against
            // this control's own properties.
            DataContext = this;
        }

        /// <summary>
        /// Each action handler only switches the state; Update ignores in-progress states, so the
        /// entry stays there until a Confirm method or cancel replaces it.
        /// </summary>
        private void pairButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            progressBar.IsIndeterminate = true;
            ConnectionState = BluetoothConnectionState.Pairing;
        }

        private void connectButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            progressBar.IsIndeterminate = true;
            ConnectionState = BluetoothConnectionState.Connecting;
        }
        private void disconnectButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            progressBar.IsIndeterminate = true;
            ConnectionState = BluetoothConnectionState.Disconnecting;
        }

        private void removeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            progressBar.IsIndeterminate = true;
            ConnectionState = BluetoothConnectionState.Removing;
        }

        /// <summary>
        /// Cancel goes to Idle whatever came before, so a cancelled connect from Paired ends up
        /// showing the pair button.
        /// </summary>
        private void cancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            progressBar.IsIndeterminate = false;
            ConnectionState = BluetoothConnectionState.Idle;
        }

        /// <summary>
        /// Any mouse press inside the entry focuses it.
        /// </summary>
        private void UserControl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Focus();
        }
    }
}
