// Stand-in of the VAIO Care toolkit's Observable: raises PropertyChanged for data-bound views.
using System.ComponentModel;

namespace VAIOCareToolkit.App
{
    /// <summary>
    /// Base class of objects whose property changes are observed.
    /// </summary>
    public abstract class Observable : INotifyPropertyChanged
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
