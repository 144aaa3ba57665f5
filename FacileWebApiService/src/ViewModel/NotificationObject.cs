/*
 * Base class whose RaisePropertyChanged lets derived objects tell subscribers which property
 * changed by raising PropertyChanged with its name.
 */
using System.ComponentModel;

namespace FacileWebApiService.ViewModel
{
    public class NotificationObject : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members  

        public void RaisePropertyChanged(string prop_name)
        {
            // Skips raising when nothing has subscribed, because invoking a null delegate throws.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop_name));
        }
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
