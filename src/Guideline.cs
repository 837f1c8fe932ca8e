using System.Windows;
using System.Windows.Shapes;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Line geometry for a guide through Start. A vertical guide uses only Start.X and a horizontal
    /// guide only Start.Y.
    /// </summary>
    public class Guideline
    {
        private Point _pointStart = new Point(0, 0);
        private readonly GuidelineOrientation _orientation = GuidelineOrientation.Vertical;
        private readonly Line _geometry = new Line();
        // Far past any canvas, yet still finite once rendering converts it to single precision
        // and a zoom scales it.
        private const double LineExtent = 100000.0;

        public Guideline(Point start, GuidelineOrientation orientation)
        {
            _pointStart = start;
            _orientation = orientation;
            // The constructor and the Start setter both call Reset, so Line always follows Start.
            // The orientation is readonly and fixed.
            this.Reset();
        }
        public Point Start
        {
            get { return _pointStart; }
            set
            {
                _pointStart = value;
                this.Reset();
            }
        }
        public GuidelineOrientation Orientation
        {
            get { return _orientation; }
        }

        private void Reset()
        {
            if (Orientation == GuidelineOrientation.Vertical)
            {
                _geometry.X1 = _pointStart.X;
                _geometry.Y1 = 0;
                _geometry.X2 = _pointStart.X;
                // The line runs to LineExtent instead of a canvas size, so it covers any canvas
                // without tracking resizes.
                _geometry.Y2 = LineExtent;
            }
            else
            {
                _geometry.X1 = 0;
                _geometry.Y1 = _pointStart.Y;
                _geometry.X2 = LineExtent;
                _geometry.Y2 = _pointStart.Y;
            }
        }

        public Line Line
        {
            get
            {
                return _geometry;
            }
        }
    }
}
