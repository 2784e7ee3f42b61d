using System.ComponentModel;

namespace Ixrodor
{
    /// <summary>
    /// Base for classes that report changes of their properties.
    /// </summary>
    public abstract class NotifyPropertyChangedImpl : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
