/*
 * A bindable holder for a hotspot password whose setter raises PropertyChanged only when the
 * string really changes, so assigning the same value again updates nothing.
 */
namespace CheckBox5_1_Workbench.Controls
{
    internal class CbCheckbox20HotSpotPasswordViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string hotspotPassword;

        public string HotspotPassword
        {
            get { return hotspotPassword; }
            set
            {
                if (hotspotPassword != value)
                {
                    hotspotPassword = value;
                    OnPropertyChanged(nameof(HotspotPassword));
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
