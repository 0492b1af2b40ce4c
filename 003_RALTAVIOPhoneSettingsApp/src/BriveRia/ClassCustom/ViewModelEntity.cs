using System;
using System.ComponentModel;

namespace BriveRia.ClassCustom
{
    /// <summary>
    /// Base class that raises property change notifications for bound views.
    /// </summary>
    public class ViewModelEntity : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged(String propertyName)
        {
            // PropertyChanged is null until a handler subscribes, so invoking it unchecked would
            // throw NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
