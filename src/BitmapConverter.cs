/*
 * Turns a multi-binding's values into a WPF brush that shows a swatch. The first value picks the
 * kind of brush: a GDI+ bitmap becomes an ImageBrush, and an ISwatchDrawing becomes a
 * DrawingBrush. An optional second double value sets the brush opacity. Conversion runs one way
 * only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TeltaTro.MelsaNex.Interop;
using TeltaTro.MelsaNex.Controls;
using System.Windows;

namespace TeltaTro.MelsaNex.Controls
{
    internal class BitmapConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        /// <summary>
        /// Any other first value, or an empty values array, gives null, so the binding target gets
        /// no brush.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length > 0 && values[0] is System.Drawing.Bitmap)
                return BitmapToBrush(values);
            else if (values.Length > 0 && values[0] is ISwatchDrawing)
                return DrawingToBrush(values);
            return null;
        }



        private static object DrawingToBrush(object[] values)
        {
            var isd = (values[0] as ISwatchDrawing);
            if (isd == null) return null;
            // Stretch.None draws the swatch at its own size instead of scaling it to the target.
            DrawingBrush db = new DrawingBrush(isd.InternalDrawing) { Stretch = Stretch.None };
            double opacity = 1.0;
            // Opacity stays 1.0 unless the second value is a boxed double; an int or a string
            // there is ignored.
            if (values.Length > 1 && values[1] is double)
                opacity = (double)values[1];
            db.Opacity = opacity;
            return db;
        }

        private static Brush BitmapToBrush(object[] values)
        {
            System.Drawing.Bitmap bmp = null;
            if (values.Length > 0 && values[0] is System.Drawing.Bitmap)
                bmp = (System.Drawing.Bitmap)values[0];
            if (bmp == null)
                return null;
            double opacity = 1.0;
            if (values.Length > 1 && values[1] is double)
                opacity = (double)values[1];
            // MakeTransparent changes the bound bitmap itself, so pixels in the system Window
            // color become transparent for this use and for every later use of that bitmap.
            bmp.MakeTransparent(System.Drawing.SystemColors.Window);
            BitmapImage image = SwatchHelper.ToBitmapImage(bmp);
            if (image == null)
                return null;
            ImageBrush ib = new ImageBrush(image) { Stretch = Stretch.None, Opacity = opacity };
            return ib;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
