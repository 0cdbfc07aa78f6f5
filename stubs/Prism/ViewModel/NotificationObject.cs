// Stand-in for Prism 4's Microsoft.Practices.Prism.ViewModel.NotificationObject.
using System.ComponentModel;

namespace Microsoft.Practices.Prism.ViewModel
{
    /// <summary>
    /// Base class for view models that raise PropertyChanged by property name.
    /// </summary>
    public abstract class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
