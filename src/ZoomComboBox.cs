namespace TeltaTro.MelsaNex.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Combo box for choosing the legend zoom level, with configurable minimum and maximum zoom values
    /// </summary>
    internal class ZoomComboBox : ComboBox
    {
        /// <summary>
        /// Gets or sets the Min zoom value
        /// </summary>
        public double MinZoom
        {
            get
            {
                // The cast holds because the property is registered as a double, with a default of
                // 25.
                return (double)this.GetValue(MinZoomProperty);
            }

            set
            {
                // Nothing here clamps the value or keeps MinZoom at or below MaxZoom.
                this.SetValue(MinZoomProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the Max zoom value
        /// </summary>
        public double MaxZoom
        {
            get
            {
                // Defaults to 800. Both properties are registered with AffectsRender, so a change
                // triggers a new render.
                return (double)this.GetValue(MaxZoomProperty);
            }

            set
            {
                this.SetValue(MaxZoomProperty, value);
            }
        }

        /// <summary>
        /// The min zoom value dependency property
        /// </summary>
        public static readonly DependencyProperty MinZoomProperty = DependencyProperty.Register("MinZoom", typeof(double), typeof(ZoomComboBox), new FrameworkPropertyMetadata(25d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The max zoom value dependency property
        /// </summary>
        public static readonly DependencyProperty MaxZoomProperty = DependencyProperty.Register("MaxZoom", typeof(double), typeof(ZoomComboBox), new FrameworkPropertyMetadata(800d, FrameworkPropertyMetadataOptions.AffectsRender));
    }
}
