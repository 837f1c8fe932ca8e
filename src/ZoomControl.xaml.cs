using System.Windows;
using System.Windows.Controls;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Zoom-out and zoom-in buttons for the status bar; they execute the canvas's zoom commands.
    /// </summary>
    public partial class ZoomControl : UserControl
    {
        public static readonly DependencyProperty DesignerCanvasProperty = DependencyProperty.Register(
            "DesignerCanvas", typeof(DesignerCanvas), typeof(ZoomControl));

        public ZoomControl()
        {
            InitializeComponent();
        }

        public DesignerCanvas DesignerCanvas
        {
            get => (DesignerCanvas)GetValue(DesignerCanvasProperty);
            set => SetValue(DesignerCanvasProperty, value);
        }
    }
}
