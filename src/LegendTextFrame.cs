using System.Windows;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// The title frame. Its content, the title's text element, is set by the caller.
    /// </summary>
    public class LegendTextFrame : BasicFrameControl
    {
        public bool SelectForRemove { get; set; }

        /// <summary>
        /// Measures the frame with unbounded space and returns its desired size.
        /// </summary>
        public Size MeasureDesiredSize()
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return DesiredSize;
        }
    }
}
