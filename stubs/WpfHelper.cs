// Stand-in for the host program's TeltaTro.MelsaNex.Base.WpfHelper: the unit and DPI helpers
// the legend designer calls.
using System;
using System.Windows;
using System.Windows.Media;

namespace TeltaTro.MelsaNex.Base
{
    public static class WpfHelper
    {
        private const double Tolerance = 1e-9;
        private const double PixelTolerance = 0.5;
        private const double WpfUnitsPerInch = 96.0;
        private const double PointsPerInch = 72.0;

        public static bool DoublesEqual(double a, double b)
        {
            return DoublesEqual(a, b, Tolerance);
        }

        public static bool DoublesEqual(double a, double b, double epsilon)
        {
            return a == b || Math.Abs(a - b) <= epsilon;
        }

        /// <summary>
        /// True when the two values are less than half a pixel apart.
        /// </summary>
        public static bool PixelsEqual(double a, double b)
        {
            return DoublesEqual(a, b, PixelTolerance);
        }

        /// <summary>
        /// Turns a size in pixels at the given resolution into WPF units of 1/96 inch.
        /// </summary>
        public static void ResizeToWpfPixels(ref double width, ref double height, float horizontalDpi, float verticalDpi)
        {
            width = width * WpfUnitsPerInch / horizontalDpi;
            height = height * WpfUnitsPerInch / verticalDpi;
        }

        public static double PointsToWpfPixels(double points)
        {
            return points * WpfUnitsPerInch / PointsPerInch;
        }

        public static double WpfPixelsToPoints(double pixels)
        {
            return pixels * PointsPerInch / WpfUnitsPerInch;
        }

        /// <summary>
        /// Inches per WPF unit.
        /// </summary>
        public static double DeviceIndependentPixelValue => 1.0 / WpfUnitsPerInch;

        /// <summary>
        /// WPF units per inch.
        /// </summary>
        public static double GetWpfDeviceIndPixel => WpfUnitsPerInch;

        // The system DPI does not change while the process runs, so it is read once.
        private static readonly Lazy<double> _pixelsPerDip = new Lazy<double>(() =>
        {
            using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                return graphics.DpiX / WpfUnitsPerInch;
            }
        });

        /// <summary>
        /// The system's pixels per WPF unit.
        /// </summary>
        public static double PixelsPerDensityIndependentPixel => _pixelsPerDip.Value;

        public static void GetDpiScaleFactors(Visual visual, out double dpiDx, out double dpiDy)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(visual);
            dpiDx = dpi.DpiScaleX;
            dpiDy = dpi.DpiScaleY;
        }
    }
}
