using System;
using System.ComponentModel;

namespace CheckBox5_1_Workbench.Data
{
    /// <summary>
    /// Marked serializable so derived view models can be saved and restored; the PropertyChanged
    /// event's backing field is not serialized, so bound handlers do not travel with it.
    /// </summary>
    [Serializable]
    public class ViewModelBase : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        /// <summary>
        /// The Event for Raising a PropertyChangedEvent
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// raises the PropertyChangedEvent
        /// </summary>
        /// <param name="propertyName"></param>
        public virtual void RaisePropertyChangedEvent(string propertyName)
        {
            // With no handler attached the event is null, so raising is skipped.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
