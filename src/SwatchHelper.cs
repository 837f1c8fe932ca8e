/*
 * Bridges GDI+ bitmaps and WPF. One method converts a Bitmap into a BitmapImage through an
 * in-memory PNG, and the other stacks up to three bitmaps into one new image.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows;
using System.Drawing;
using System.IO;
using System.Windows.Media;
using System.Drawing.Imaging;

namespace TeltaTro.MelsaNex.Controls
{
    public static class SwatchHelper
    {
        public static BitmapImage ToBitmapImage(Bitmap source)
        {
            if (source == null) return null;

            var bi = new BitmapImage();

            using (var ms = new MemoryStream())
            {
                // PNG keeps the alpha channel, so transparency set on the bitmap survives the
                // round trip.
                source.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;

                bi.BeginInit();
                bi.SourceRect = new Int32Rect(0, 0, source.Width, source.Height);
                // OnLoad decodes the whole stream during EndInit, which lets the MemoryStream be
                // disposed as soon as the using block ends.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
            }
            return bi;
        }

        /// <summary>
        /// Stacks the given bitmaps from top to bottom, each centered horizontally.
        /// </summary>
        public static Bitmap CreateCollectionStyleSwatch(Bitmap bmp1, Bitmap bmp2, Bitmap bmp3)
        {
            // Null bitmaps are skipped and leave no gap. The result is as wide as the widest
            // bitmap and as tall as all heights added together, or null when every bitmap is null
            // or those totals are zero.
            if (bmp1 == null && bmp2 == null && bmp3 == null) return null;
            int maxWidth = 0;
            int totalHeight = 0;
            if (bmp1 != null)
            {
                maxWidth = Math.Max(maxWidth, bmp1.Width);
                totalHeight += bmp1.Height;
            }
            if (bmp2 != null)
            {
                maxWidth = Math.Max(maxWidth, bmp2.Width);
                totalHeight += bmp2.Height;
            }
            if (bmp3 != null)
            {
                maxWidth = Math.Max(maxWidth, bmp3.Width);
                totalHeight += bmp3.Height;
            }
            if (maxWidth <= 0 || totalHeight <= 0) return null;

            Bitmap combinedBmp = new Bitmap(maxWidth, totalHeight);
            // Centering rounds both halves up. With maxWidth 9, centerX is 5; a bitmap of width 4
            // is drawn at 5 - 2 = 3, and one of width 9 at 5 - 5 = 0.
            int centerX = (maxWidth + 1) / 2;
            using (Graphics g = Graphics.FromImage(combinedBmp))
            {
                int xPos;
                int yPos = 0;
                if (bmp1 != null)
                {
                    xPos = centerX - ((bmp1.Width + 1) / 2);
                    g.DrawImage(bmp1, xPos, yPos);
                    yPos += bmp1.Height;
                }
                if (bmp2 != null)
                {
                    xPos = centerX - ((bmp2.Width + 1) / 2);
                    g.DrawImage(bmp2, xPos, yPos);
                    yPos += bmp2.Height;

                }
                if (bmp3 != null)
                {
                    xPos = centerX - ((bmp3.Width + 1) / 2);
                    g.DrawImage(bmp3, xPos, yPos);
                }
            }
            // The returned Bitmap is newly made; the inputs are only drawn from, not disposed.
            return combinedBmp;
        }
    }
}
