using System;
using System.ComponentModel;
using System.Windows;
using TeltaTro.MelsaNex.Base;

namespace TeltaTro.MelsaNex.Controls
{
	/// <summary>
	/// Row object for WPF etching;
	/// Contains a legend row's style swatch, label, and state information
	/// </summary>
	public class LabelRow : INotifyPropertyChanged
	{
		private int _displayIndex; 
		private string _label;
		private int? _count;
		private System.Drawing.Bitmap _styleSwatch;
		private double _swatchWidth;
		private double _swatchHeight;
		private bool _isVisible;

		private ISwatchDrawing _swatchDrawing;

		#region constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="originalIndex">Zero-based index of the row in the legend, for backreference.</param>
		/// <param name="swatch">Style swatch image for the row.</param>
		/// <param name="swatchWidth">Style swatch width</param>
		/// <param name="swatchHeight">Style swatch height</param>
		/// <param name="label">Legend row's label</param>
		/// <param name="count">Row's feature count value</param>
		/// <param name="isVisible">Row visiblity flag</param>
		public LabelRow(int originalIndex, 
						System.Drawing.Bitmap swatch,
						double swatchWidth,
						double swatchHeight,
						string label,
						int? count,
						bool isVisible)
		{
			// Display order starts out the same as the legend order and can be changed later
			// through DisplayIndex.
			OriginalIndex = originalIndex;
			DisplayIndex = originalIndex;
			// The StyleSwatch setter derives the swatch size from the image, but the two
			// assignments below then overwrite it with the width and height passed in.
			StyleSwatch = swatch;
			SwatchWidth = swatchWidth;
			SwatchHeight = swatchHeight;
			Label = label;
			// Label and IsVisible set their edited flags in their setters, so each flag is cleared
			// right after its first assignment. A new row therefore reads as unedited.
			LabelEdited = false;
			Count = count;
			IsVisible = isVisible;
			VisibilityEdited = false;
		}

        /// <summary>
		/// Convenience constructor; automatically determines row swatch height and width from the style image.
		/// </summary>
		/// <param name="originalIndex">Zero-based index of the row in the legend, for backreference.</param>
		/// <param name="swatch">Style swatch image for the row.</param>
		/// <param name="label">Legend row's label</param>
		/// <param name="count">Row's feature count value</param>
		/// <param name="isVisible">Row visiblity flag</param>
        public LabelRow(int originalIndex,
            System.Drawing.Bitmap swatch,
            string label,
            int? count,
            bool isVisible)
            : this(originalIndex, swatch, 0, 0, label, count, isVisible)
        {
            // Determine swatch height and width in device independent units from the image having width and height in pixels
            if (swatch != null)
            {
                // Needed because the chained constructor has just overwritten the image-derived
                // size with the 0, 0 it passed.
                SwatchWidth = WidthToDiu(swatch.Width);
                SwatchHeight = HeightToDiu(swatch.Height);
            }
            else
            {
                SwatchWidth = 0;
                SwatchHeight = 0;
            }
        }

		#endregion constructors

		#region Public properties

		/// <summary>
		/// Row's "display order" attribute. Displayed values are
		/// arranged in ascending order by DisplayIndex, to allow custom display order.
		/// </summary>
		public int DisplayIndex
		{
			get => _displayIndex;
			set
			{
				_displayIndex = value;
				NotifyPropertyChanged("DisplayIndex");
			}
		}

		/// <summary>
		/// 0-based index of the row in the legend, for data backreference
		/// </summary>
		public int OriginalIndex { get; private set; }

		/// <summary>
		/// Boolean flag indicating whether value has been edited
		/// </summary>
		public bool LabelEdited { get; protected set; }

		/// <summary>
		/// Label text
		/// </summary>
		public string Label
		{
			get => _label;
			set
			{
				// Only an actual change raises the event and marks the label as edited. Assigning
				// the same text again changes nothing.
				if (_label != value)
				{
					_label = value;
					NotifyPropertyChanged("Label");
					LabelEdited = true;
				}
			}
		}

        /// <summary>
        /// Row's feature count value
        /// </summary>
        public int? Count
        {
            get => _count;
            set
            {
                // A negative count is stored as null, meaning no count; for example, -1 becomes
                // null. Null stays null, because comparing null with 0 is false.
                _count = (value < 0) ? null : value;
                NotifyPropertyChanged("Count");
            }
        }

		/// <summary>
		/// Style swatch image for displaying the row's style format
		/// </summary>
		public System.Drawing.Bitmap StyleSwatch
		{
			get => _styleSwatch;
			set
			{
				_styleSwatch = value;
				NotifyPropertyChanged("StyleSwatch");
				// The field is assigned first because WidthToDiu and HeightToDiu read the
				// resolution from StyleSwatch.
				if (_styleSwatch != null)
				{
					SwatchWidth = WidthToDiu(StyleSwatch.Width);
					SwatchHeight = HeightToDiu(StyleSwatch.Height);
				}
				else
				{
					SwatchWidth = 0;
					SwatchHeight = 0;
				}
			}
		}

		/// <summary>
		/// Row's style swatch width, in device independent units (DIU)
		/// </summary>
		public double SwatchWidth 
		{ 
			get => _swatchWidth;
			set
			{
				_swatchWidth = value;
				NotifyPropertyChanged("SwatchWidth");
			}
		}

		/// <summary>
		/// Row's style swatch height, in device independent units (DIU)
		/// </summary>
		public double SwatchHeight 
		{ 
			get => _swatchHeight;
			set
			{
				_swatchHeight = value;
				NotifyPropertyChanged("SwatchHeight");
			}
		}

		/// <summary>
		/// Boolean flag indicating whether value has been edited
		/// </summary>
		public bool VisibilityEdited { get; protected set; }

		/// <summary>
		/// Row's visibility state flag
		/// </summary>
		public bool IsVisible
		{
			get => _isVisible;
			set
			{
				// Unlike Label, every assignment sets VisibilityEdited, even one that keeps the
				// same value.
				_isVisible = value;
				NotifyPropertyChanged("IsVisible");
				VisibilityEdited = true;
			}
		}

		#endregion Public Properties

        #region Public methods
        public override string ToString()
        {
            return Label;
        }
        #endregion

        #region utility
        /// <summary>
        /// Convenience method to convert Width in pixels to Width in device independent units (DIU)
        /// </summary>
        /// <param name="widthPx">Width in pixels</param>
        protected double WidthToDiu(double widthPx)
        {
            var width = widthPx;
            // Zero or negative sizes are returned unchanged without reading StyleSwatch. For a
            // positive size, StyleSwatch must be non-null, since its resolution is used.
            if (widthPx > 0)
            {
                // The helper scales a width and height pair, so a height of 1 is passed and only
                // the scaled width is kept.
                double height = 1;
                WpfHelper.ResizeToWpfPixels(ref width, ref height, StyleSwatch.HorizontalResolution, StyleSwatch.VerticalResolution);
            }
            return width;
        }

        /// <summary>
        /// Convenience method to convert Height in pixels to Height in device independent units (DIU)
        /// </summary>
        /// <param name="heightPx">Width in pixels</param>
        protected double HeightToDiu(double heightPx)
        {
            var height = heightPx;
            if (heightPx > 0)
            {
                // A width of 1 is passed to fill the pair; only the scaled height is kept.
                double width = 1;
                WpfHelper.ResizeToWpfPixels(ref width, ref height, StyleSwatch.HorizontalResolution, StyleSwatch.VerticalResolution);
            }
            return height;
        }

        /// <summary>
        /// True whenever a drawing is set, whatever StyleSwatch holds.
        /// </summary>
        public bool DisplayAsDrawing => SwatchDrawing != null;

        public ISwatchDrawing SwatchDrawing
        {
            get => _swatchDrawing;
		    set
		    {
		        var v = value;
		        if (v != null)
		        {
		            // The drawing is frozen before it is stored and announced, so subscribers
		            // always get it in its final state.
		            v.Freeze();
		        }

		        _swatchDrawing = v;
		        NotifyPropertyChanged("SwatchDrawing");
		        NotifyPropertyChanged("DisplayAsDrawing");
		    }
        }

        /// <summary>
		/// Event that fires when any of the LabelRow's public properties changes,
		/// notifying subscribers with the associated property changed event
		/// (PropertyChanedEventArgs).
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Convenience method to notify subscribers of changes to any exposed
		/// property.
		/// </summary>
		/// <param name="propName">Name of the property that changed.</param>
		protected void NotifyPropertyChanged(string propName)
		{
			// With no subscribers, nothing is raised.
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

        #endregion
    }
}
