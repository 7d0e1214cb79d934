/*
 * Keeps e-mail addresses as one string joined by "::" and exposes them as line-per-address text
 * for editing. EmailAddresses converts in both directions, and DeviceEmailAddresses reads and
 * writes the stored form directly. Both raise the notification under the EmailAddresses name only.
 */
namespace CheckBox5_1_Workbench.Controls
{
    internal class CbCheckbox20SetEmailViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        string deviceEmailAddresses = string.Empty;
        public string EmailAddresses
        {
            // For example, "a@x::b@y" reads as "a@x\r\nb@y".
            get { return deviceEmailAddresses.Replace("::", "\r\n"); }
            set
            {
                // A null value throws in Replace, and this setter notifies even when the value is
                // unchanged.
                deviceEmailAddresses = value.Replace("\r\n", "::");
                // Make sure to notify INPC when value changes
                OnPropertyChanged(nameof(EmailAddresses));
            }
        }

        public string DeviceEmailAddresses
        {
            get { return deviceEmailAddresses; }
            set
            {
                if (deviceEmailAddresses != value)
                {
                    deviceEmailAddresses = value;
                    // Notifies EmailAddresses, the name bound for display, rather than this
                    // property's own name.
                    OnPropertyChanged(nameof(EmailAddresses));
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
