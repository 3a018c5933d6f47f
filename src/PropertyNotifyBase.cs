using System.ComponentModel;

namespace Cyteza.Ets5.Setup
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the bindings of the view.
    /// </summary>
    public abstract class PropertyNotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
