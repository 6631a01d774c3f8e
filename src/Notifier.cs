/*
 * Base class that raises PropertyChanged for a given name; with no subscribers the
 * null-conditional call does nothing.
 */
using System.ComponentModel;

namespace DeviceConfiguration.Utils
{
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
