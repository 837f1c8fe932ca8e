using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using TeltaTro.MelsaNex.Dialogs;
using TeltaTro.MelsaNex.Interop;
using TeltaTro.MelsaNex.Controls.EvdeVo.Properties;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Encapsulates a Cartesian grid that can be used for snapping or determining grid
    /// placement during a drag-move operation.
    /// </summary>
    public class LogicalGrid
    {
        /// <summary>
        /// Minimum distance in pixels between horizontal and vertical
        /// gridlines.
        /// </summary>
        public static readonly int MinIncrement = 5;

        /// <summary>
        /// Maximum distance in pixels between horizontal and vertical
        /// gridlines.
        /// </summary>
        public static readonly int MaxIncrement = 32767;

        /// <summary>
        /// Goes through the Increment setter, so an out-of-range size becomes MinIncrement.
        /// Snapping starts disabled.
        /// </summary>
        public LogicalGrid(int size)
        {
            SnapEnabled = false;
            Increment = size;
        }

        /// <summary>
        /// Point representing the grid's left and upper edges. In window
        /// coordinates.
        /// </summary>
        public Point Origin
        {
            get { return _origin; }
            set { _origin = value; }
        }

        private Point _origin = new Point(0.0, 0.0);

        /// <summary>
        /// Gets or sets if the component being dragged is snapped to a gridpoint.
        /// </summary>
        public bool SnapEnabled { get; set; }

        /// <summary>
        /// Returns status of grid displaying.
        /// </summary>
        public bool Display
        {
            get { return _display; }
            set { _display = value; }
        }

        private bool _display = true;


        /// <summary>
        /// Distance in pixel between horizontal and vertical gridlines.
        /// </summary>
        public int Increment
        {
            get { return _increment; }
            set
            {
                // Values outside MinIncrement..MaxIncrement are replaced by MinIncrement, not
                // clamped. Both 3 and 40000 become 5.
                _increment = value >= MinIncrement && value <= MaxIncrement
                    ? value : MinIncrement;
            }
        }

        private Int32 _increment;

        /// <summary>
        /// Gets or sets the grid's color.
        /// </summary>
        public Brush GridLinesBrush
        {
            get { return _gridLinesBrush; }
            set
            {
                // Rejecting null guarantees the brush is never null. Its default is
                // SystemColors.WindowBrush.
                if (value == null)
                {
                    throw new ArgumentNullException("value", "LogicalGrid.GridLinesBrush");
                }
                _gridLinesBrush = value;
            }
        }

        private Brush _gridLinesBrush = SystemColors.WindowBrush;

        // Return x, clamped so that it is not left of the grid's origin.
        protected double ClipX(double x)
        {
            return x < _origin.X ? _origin.X : x;
        }

        // Return y, clamped so that it is not above the grid's origin.
        protected double ClipY(double y)
        {
            return y < _origin.Y ? _origin.Y : y;
        }

        // The following group of methods assume the caller has already taken
        // the origin into account.

        // Return a tile index of an x-coordinate in client coordinate system.
        public double TileX(double x)
        {
            // Values left of the origin are first moved to Origin.X. For example, with increment
            // 10, x=37 gives tile 3.
            return Math.Floor(ClipX(x) / _increment);
        }

        // Return a tile index of a y-coordinate in client coordinate system.
        public double TileY(double y)
        {
            return Math.Floor(ClipY(y) / _increment);
        }

        // Return the client x-coordinate of the left edge of tile x.
        public double TileXToClient(double x)
        {
            // The scaled edge is clipped against Origin.X, like the coordinates TileX takes. With
            // increment 10, tile 3 gives 30.
            return ClipX(x * _increment);
        }

        // Return the client y-coordinate of the top edge of tile y.
        public double TileYToClient(double y)
        {
            return ClipY(y * _increment);
        }

        // Adjust a client x,y coordinate to be aligned with the origin of the
        // grid tile in which it falls.
        public void SnapToGrid(ref double x, ref double y)
        {
            // Always rounds down to the tile's left/top edge, never to the nearest line. With
            // increment 10 and origin (0,0), the point (37, 52) becomes (30, 50).
            x = TileX(x) * _increment;
            y = TileY(y) * _increment;
        }
    }
}
