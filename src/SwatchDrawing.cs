using System.Windows;
using System.Windows.Media;
using System;
using System.Threading;
using TeltaTro.MelsaNex.Base;
using Bitmap = System.Drawing.Bitmap;
using Point = System.Windows.Point;

namespace TeltaTro.MelsaNex.Controls
{
	/// <summary>
	/// Wrapper for WPF DrawingGroup, simplifies the creation of geometric text drawings to simulate
	/// TeltaTro symbol fonts.
	/// </summary>
	public class SwatchDrawing : ISwatchDrawing
	{
		// To make the shadow offset look right at all different sizes, we have to adjust it as we increase the size of the font
		// that we're shadowing, system created shadows do this automatically, but our font creation doesn't
		private const double ShadowAdjustment = .05;

		// To make the halo offset look right at all different sizes, we have to adjust it as we increase the size of the font
		// that we're shadowing, system created halos do this automatically, but our font creation doesn't
		private const double HaloAdjustment = .06;

		/// <summary>
		/// Set by the first item added to an empty group. Every later item is centered horizontally
		/// on this point, which is never moved afterward.
		/// </summary>
		private Point _center;
		private readonly DrawingGroup _drawingGroup = new DrawingGroup();

		public SwatchDrawing(bool bDefaultSmoothing)
		{
			if (!bDefaultSmoothing)
			{
				// With smoothing off, bitmaps in the group scale by nearest neighbor, which keeps
				// pixel edges hard.
				RenderOptions.SetBitmapScalingMode(_drawingGroup, BitmapScalingMode.NearestNeighbor);
			}
		}

		public Drawing InternalDrawing => _drawingGroup;

	    public bool IsEmpty => _drawingGroup.Bounds.IsEmpty;

	    public void Freeze()
		{
			// Skipped when the group cannot be frozen. After freezing, further AddSymbol or
			// AddBitmap calls cannot append to the group.
			if (_drawingGroup.CanFreeze)
			{
				_drawingGroup.Freeze();
			}
		}

		public double Width => _drawingGroup.Bounds.Width;

	    public double Height => _drawingGroup.Bounds.Height;

	    private double HorizontalOffset(double width)
		{
			// For example, a center X of 10 and a width of 8 give an offset of 6.
			return _center.X - (width / 2d);
		}

		private double VerticalOffset(VerticalAlignment verticalAlignment, double height)
		{
			double offset;

			switch (verticalAlignment)
			{
                case VerticalAlignment.Bottom:
					// Uses the current bounds' height rather than _center. With a height of 20,
					// the new item's top is placed at y = 23.
					offset = _drawingGroup.Bounds.IsEmpty ? 0 : _drawingGroup.Bounds.Height + 3;  // this is a fudge.  vertical bottom wants to offset this object so its bottom is at least as high as the lowest symbols
					break;
			    case VerticalAlignment.Center:
			        offset = _center.Y - (height/2d);
			        break;
			    default:
			        // Top and Stretch alignments throw, and this happens inside the open drawing
			        // context.
			        throw new NotImplementedException("Only center and bottom vertical alignment is implemented.");
			}

			return offset;
		}

		public bool AddSymbol(string charString, string fontFamily, double size, Color color, double angle, 
					bool halo, Color haloColor, bool italic, bool bold, bool shadow, Color shadowColor, VerticalAlignment verticalAlignment)
		{
			// Success is judged by whether appending added a child to the group.
			int previousChildCount = _drawingGroup.Children.Count;

			if ((charString == null) || (fontFamily == null))
			{
				return false;
			}

			// Empty text and a zero or negative size are rejected before anything is appended.
			if ((charString.Length <= 0) || (size <= 0))
			{
				return false;
			}

			using (DrawingContext dc = _drawingGroup.Append())
			{
				var ft = new FormattedText(charString, Thread.CurrentThread.CurrentUICulture, FlowDirection.LeftToRight,
												 new Typeface(fontFamily), size, Brushes.Black);

				if (italic)
				{
					ft.SetFontStyle(FontStyles.Italic);
				}

				if (bold)
				{
					ft.SetFontWeight(FontWeights.Bold);
				}

				var location = new Point(0, 0);
				// The first item stays at the origin and defines the center for everything added
				// later.
				if (_drawingGroup.Bounds.IsEmpty)
				{
					// If this is the first symbol added to the drawing group, set the drawing's 
					// center point so subsequently added symbols can horizonntally align with it.
					_center.X = ft.Width/2d;
					_center.Y = ft.Height/2d;
				}
				else
				{
					// If the drawing includes more than one symbol, horizontally align each symbol so its
					// visible center is at the drawing's center.
					location.X = HorizontalOffset(ft.Width);
					location.Y = VerticalOffset(verticalAlignment, ft.Height);
				}

				var geo = ft.BuildGeometry(location);
				if (geo == null)
				{
					dc.Close();
					return false;
				}

				// A zero angle skips the rotation transform entirely.
				bool drawAngle = !WpfHelper.DoublesEqual(angle, 0.0);
					// if we don't do this "if", WPF renders angle==0.0 symbols to bitmaps poorly

				if (shadow)
				{
					var group = new TransformGroup();

					if (drawAngle)
					{
						// Add rotation if necessary
						group.Children.Add(new RotateTransform(angle));
					}

					// Perform the shadow offset
					var shadowAdjust = size*ShadowAdjustment;
					// Inside the group, rotation is applied before the translation, so the shadow
					// offset stays down and to the right on screen. With size 20, the offset is 1
					// unit on each axis.
					group.Children.Add(new TranslateTransform(shadowAdjust, shadowAdjust));
					dc.PushTransform(group);

					// Now render the shadow
					var shadowBrush = new SolidColorBrush(shadowColor);
					dc.DrawGeometry(shadowBrush, null, geo);

					// Popped so the rotation and offset used for the shadow do not apply to the
					// halo and symbol drawn next.
					dc.Pop(); // Remove shadow offset and/or rotation 
				}

				if (drawAngle)
				{
					// Not popped; it stays in effect for the halo and the symbol until the context
					// closes.
					dc.PushTransform(new RotateTransform(angle));
				}

				if (halo)
				{
					// User selected a halo, create a pen to outline the symbol with the requested halo color
					var haloBrush = new SolidColorBrush(haloColor);
					// The pen width scales with size, so size 20 gives 1.2. Round joins stop
					// spikes at sharp corners of the glyph outline.
					var haloPen = new Pen(haloBrush, size*HaloAdjustment) {LineJoin = PenLineJoin.Round};

					// Render the halo under the symbol
					dc.DrawGeometry(null, haloPen, geo);
				}

				// Now draw the symbol
				var brush = new SolidColorBrush(color);
				// The fill is drawn after the halo stroke and covers the inner half of it, so only
				// the outer half of the halo stays visible.
				dc.DrawGeometry(brush, null, geo);
			}

			return (_drawingGroup.Children.Count > previousChildCount);
		}

		public bool AddBitmap(Bitmap bmp)
		{
            return AddBitmap(bmp, VerticalAlignment.Center);
		}

        public bool AddBitmap(Bitmap bmp, VerticalAlignment verticalAlignment)
        {
            if (bmp == null)
            {
                return false;
            }

            int previousChildCount = _drawingGroup.Children.Count;

            using (DrawingContext dc = _drawingGroup.Append())
            {
                // If conversion yields null, nothing is drawn, and the result below depends only
                // on whether the group gained a child.
                var bitmap = SwatchHelper.ToBitmapImage(bmp);
                if (bitmap != null)
                {
                    var location = new Point(0, 0);
                    if (_drawingGroup.Bounds.IsEmpty)
                    {
                        // If this is the first symbol added to the drawing group, set the drawing's 
                        // center point so subsequently added symbols can horizonntally align with it.
                        _center.X = bitmap.Width / 2d;
                        _center.Y = bitmap.Height / 2d;
                    }
                    else
                    {
                        // If the drawing includes more than one symbol, horizontally align each symbol so its
                        // visible center is at the drawing's center.
                        location.X = HorizontalOffset(bitmap.Width);
                        location.Y = VerticalOffset(verticalAlignment, bitmap.Height);
                    }

                   // Drawn at the converted image's own Width and Height, not at the source
                   // bitmap's pixel size.
                   dc.DrawImage(bitmap, new Rect(location.X, location.Y, bitmap.Width, bitmap.Height));
                }
            }

            return (_drawingGroup.Children.Count > previousChildCount);
        }

	}
}
