using System.ComponentModel;
using System.Windows.Controls;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Base of the frames a DesignerItem holds. Its property changes reach the frame's XAML
    /// bindings through NotifyPropertyChanged.
    /// </summary>
    public class BasicFrameControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Notification that the frame has been removed.
        /// </summary>
        public virtual void NotifyContentRemoved()
        {
        }
    }
}
