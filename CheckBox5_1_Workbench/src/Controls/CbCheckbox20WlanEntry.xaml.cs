using System.Windows;
using System.Windows.Controls;

namespace CheckBox5_1_Workbench.Controls
{
    /// <summary>
    /// Interaction logic for CbCheckbox20WlanEntry.xaml: one WLAN network in the CheckBox 2.0 list.
    /// The buttons only move ConnectionState; the scan thread of CbCheckbox20 sends the requests
    /// and reports back through the Confirm methods.
    /// </summary>
    public partial class CbCheckbox20WlanEntry : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public string SSIDName { get; set; }

        /// <summary>
        /// Sent with the connect request; empty for a known network.
        /// </summary>
        public string Passphrase { get; set; } = string.Empty;

        /// <summary>
        /// The constructor writes this field directly, so the first value raises no
        /// PropertyChanged.
        /// </summary>
        private int signal;
        public int Signal
        {
            get { return signal; }
            set
            {
                signal = value;
                OnPropertyChanged(nameof(Signal));
            }
        }

        /// <summary>
        /// Cleared by the scan before each refresh; entries still false afterwards are removed.
        /// </summary>
        public bool IsUpToDate { get; set; }

        /// <summary>
        /// Kept apart from ConnectionState because a network can be known while busy or in error.
        /// It decides whether Connect asks for a password and whether Forget is offered.
        /// </summary>
        private bool isKnown;

        /// <summary>
        /// Notified by the ConnectionState setter, since this property has no setter. Unknown and
        /// any unlisted state show no text.
        /// </summary>
        public string ConnectionStatusText
        {
            get
            {
                switch (ConnectionState)
                {
                    case WifiConnectionState.PrepareForConnecting:
                    case WifiConnectionState.Connecting:
                        return "Connecting...";
                    case WifiConnectionState.Connected:
                        return "Connected";
                    case WifiConnectionState.Disconnecting:
                        return "Disconnecting...";
                    case WifiConnectionState.Known:
                        return "Known";
                    case WifiConnectionState.Forgetting:
                        return "Forgetting...";
                    case WifiConnectionState.ConnectingError:
                    case WifiConnectionState.Error:
                        return "Error";
                    case WifiConnectionState.WrongPsk:
                        return "Wrong password";
                    default:
                        return string.Empty;
                }
            }
        }

        private WifiConnectionState connectionState;

        /// <summary>
        /// Every change refreshes the buttons, so this may be set only after InitializeComponent.
        /// Only ConnectionStatusText is notified, not ConnectionState itself.
        /// </summary>
        public WifiConnectionState ConnectionState
        {
            get { return connectionState; }
            set
            {
                connectionState = value;
                UpdateButtonsVisibility();
                OnPropertyChanged(nameof(ConnectionStatusText));
            }
        }

        public CbCheckbox20WlanEntry(string ssid, int signal, bool isConnected, bool isKnown)
        {
            SSIDName = ssid;
            this.signal = signal;
            this.isKnown = isKnown;
            // Starts true so that an entry created during a scan is not removed at the end of that
            // scan.
            IsUpToDate = true;
            // The field is written because the setter touches the buttons, which are null until
            // InitializeComponent has run.
            connectionState = GetDeviceState(isConnected, isKnown);
            InitializeComponent();
        }

        /// <summary>
        /// Connected wins over known; a network that is neither is Unknown.
        /// </summary>
        private static WifiConnectionState GetDeviceState(bool isConnected, bool isKnown)
        {
            if (isConnected) return WifiConnectionState.Connected;
            if (isKnown) return WifiConnectionState.Known;
            return WifiConnectionState.Unknown;
        }

        /// <summary>
        /// The states with a step running or a password being entered. Scans leave them alone, and
        /// Cancel is the only button shown.
        /// </summary>
        private bool IsBusy
        {
            get
            {
                return ConnectionState == WifiConnectionState.PrepareForConnecting || ConnectionState == WifiConnectionState.Connecting ||
                       ConnectionState == WifiConnectionState.Disconnecting || ConnectionState == WifiConnectionState.Forgetting;
            }
        }

        /// <summary>
        /// Starts false, so a new entry shows no buttons until it is clicked.
        /// </summary>
        private bool hasFocus = false;

        /// <summary>
        /// Shows the buttons for the current state, only while the entry has focus.
        /// </summary>
        private void UpdateButtonsVisibility()
        {
            // Everything is collapsed first, so the switch only has to turn on what the state
            // needs.
            connectButton.Visibility = Visibility.Collapsed;
            forgetButton.Visibility = Visibility.Collapsed;
            disconnectButton.Visibility = Visibility.Collapsed;
            cancelButton.Visibility = Visibility.Collapsed;
            // The passphrase panel depends on the state alone, not on focus, so it stays open
            // after the entry loses focus.
            passphrasePanel.Visibility = ConnectionState == WifiConnectionState.PrepareForConnecting ? Visibility.Visible : Visibility.Collapsed;
            if (hasFocus)
            {
                switch (ConnectionState)
                {
                    case WifiConnectionState.Unknown:
                    case WifiConnectionState.ConnectingError:
                    case WifiConnectionState.Error:
                    case WifiConnectionState.WrongPsk:
                        connectButton.Visibility = Visibility.Visible;
                        // After a failed attempt the network may still be stored; Forget is
                        // offered only then.
                        if (isKnown) forgetButton.Visibility = Visibility.Visible;
                        break;
                    case WifiConnectionState.Known:
                        connectButton.Visibility = Visibility.Visible;
                        forgetButton.Visibility = Visibility.Visible;
                        break;
                    case WifiConnectionState.Connected:
                        disconnectButton.Visibility = Visibility.Visible;
                        forgetButton.Visibility = Visibility.Visible;
                        break;
                    case WifiConnectionState.PrepareForConnecting:
                    case WifiConnectionState.Connecting:
                    case WifiConnectionState.Disconnecting:
                    case WifiConnectionState.Forgetting:
                        cancelButton.Visibility = Visibility.Visible;
                        break;
                }
            }
        }

        /// <summary>
        /// Refreshes signal and device state from a scan; a running step is not overwritten.
        /// </summary>
        public void Update(int signal, bool isConnected, bool isKnown)
        {
            // Set even while busy, so a running step is not removed by the scan.
            IsUpToDate = true;
            Signal = signal;
            // Updated even while busy, so a Cancel falls back to the latest scan's known flag.
            this.isKnown = isKnown;
            if (!IsBusy)
            {
                ConnectionState = GetDeviceState(isConnected, isKnown);
            }
        }

        /// <summary>
        /// Only the exact string "Success" counts; anything else is an error.
        /// </summary>
        public void ConfirmConnect(string result)
        {
            progressBar.IsIndeterminate = false;
            // Cleared on success and failure alike, so a later connect from this entry starts
            // without the old password.
            Passphrase = string.Empty;
            if (result == "Success")
            {
                // A successful connect makes the network known, so the next Connect uses the
                // stored password and Forget is offered.
                isKnown = true;
                ConnectionState = WifiConnectionState.Connected;
            }
            else
            {
                ConnectionState = WifiConnectionState.ConnectingError;
            }
        }

        public void ConfirmDisconnect(string result)
        {
            progressBar.IsIndeterminate = false;
            // After a disconnect the network stays known.
            ConnectionState = result == "Success" ? WifiConnectionState.Known : WifiConnectionState.Error;
        }

        public void ConfirmForget(string result)
        {
            progressBar.IsIndeterminate = false;
            if (result == "Success")
            {
                // Once forgotten, Connect asks for a password again and Forget is hidden.
                isKnown = false;
                ConnectionState = WifiConnectionState.Unknown;
            }
            else
            {
                ConnectionState = WifiConnectionState.Error;
            }
        }

        /// <summary>
        /// This hides UIElement.Focus when called through this type. It only changes which buttons
        /// show; keyboard focus does not move.
        /// </summary>
        public void Focus()
        {
            hasFocus = true;
            UpdateButtonsVisibility();
        }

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
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The entry binds to itself, so Signal and ConnectionStatusText resolve against this
            // control.
            DataContext = this;
        }

        /// <summary>
        /// A known network connects with its stored password; any other asks for one first.
        /// </summary>
        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            if (isKnown)
            {
                progressBar.IsIndeterminate = true;
                ConnectionState = WifiConnectionState.Connecting;
            }
            else
            {
                // Emptied so that a password typed earlier is not shown again.
                passphraseBox.Password = string.Empty;
                // This opens the passphrase panel; no connect is requested until OK.
                ConnectionState = WifiConnectionState.PrepareForConnecting;
                // Called on the PasswordBox, so this moves keyboard focus and is not this entry's
                // own Focus.
                passphraseBox.Focus();
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Kept for the scan thread to send with the connect request. The box is emptied at
            // once so the text does not stay in the control.
            Passphrase = passphraseBox.Password;
            passphraseBox.Password = string.Empty;
            progressBar.IsIndeterminate = true;
            // Moving to Connecting is the whole request; the scan thread sends it.
            ConnectionState = WifiConnectionState.Connecting;
        }

        private void disconnectButton_Click(object sender, RoutedEventArgs e)
        {
            progressBar.IsIndeterminate = true;
            ConnectionState = WifiConnectionState.Disconnecting;
        }

        private void forgetButton_Click(object sender, RoutedEventArgs e)
        {
            progressBar.IsIndeterminate = true;
            ConnectionState = WifiConnectionState.Forgetting;
        }

        /// <summary>
        /// Drops the running step; the next scan sets the device's state again.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            progressBar.IsIndeterminate = false;
            Passphrase = string.Empty;
            // isConnected is passed as false, so a cancelled disconnect shows Known until the next
            // scan.
            ConnectionState = GetDeviceState(false, isKnown);
        }

        private void UserControl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This calls the class's own Focus, not UIElement.Focus.
            Focus();
        }
    }
}
