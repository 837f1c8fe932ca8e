using System;
using System.Windows.Media;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Simple implementation of the IFontProperties interface. Stores font
    /// properties as simple properties of a FontProperties object. Assigning
    /// any property after construction sets the IsEdited flag.
    /// </summary>
    public class FontProperties : IFontProperties
    {
        private string _fontFamily;
        private double _size;
        private bool _italic;
        private bool _bold;
        private Color _color;

        /// <summary>
        /// String naming the font family, for example "Arial"
        /// </summary>
        public string FontFamily
        {
            get => _fontFamily;
            set
            {
                _fontFamily = value;
                IsEdited = true;
            }
        }

        /// <summary>
        /// Font size
        /// </summary>
        public double Size
        {
            get => _size;
            set
            {
                _size = value;
                IsEdited = true;
            }
        }
        
        /// <summary>
        /// Boolean indicating italic text
        /// </summary>
        public bool Italic
        {
            get => _italic;
            set
            {
                _italic = value;
                IsEdited = true;
            }
        }

        /// <summary>
        /// Boolean indicating bold text
        /// </summary>
        public bool Bold
        {
            get => _bold;
            set
            {
                _bold = value;
                IsEdited = true;
            }
        }

        /// <summary>
        /// Font color
        /// </summary>
        public Color Color
        {
            get => _color;
            set
            {
                _color = value;
                IsEdited = true;
            }
        }

        /// <summary>
        /// Every property setter sets this flag, including the assignments inside the constructors,
        /// which is why both constructors reset it to false at the end.
        /// </summary>
        public bool IsEdited { get; set; }

        /// <summary>
        /// Constructor with explicit property values
        /// </summary>
        /// <param name="fontFamily"></param>
        /// <param name="size"></param>
        /// <param name="italic"></param>
        /// <param name="bold"></param>
        /// <param name="color"></param>
        public FontProperties(string fontFamily,
                              double size,
                              bool italic,
                              bool bold,
                              Color color)
        {
            FontFamily = fontFamily;
            Size = size;
            Italic = italic;
            Bold = bold;
            Color = color;
            // Must stay after the property assignments above, because each of them sets IsEdited;
            // moving it earlier would leave a new object marked as edited.
            IsEdited = false;
        }

        /// <summary>
        /// Constructor with explicit IFontProperties object.
        /// Copies the given object's values to its own.
        /// </summary>
        /// <param name="fontProperties"></param>
        public FontProperties(IFontProperties fontProperties)
        {
            // A null fontProperties throws a NullReferenceException here, before anything is
            // copied.
            FontFamily = fontProperties.FontFamily;
            Size = fontProperties.Size;
            Italic = fontProperties.Italic;
            Bold = fontProperties.Bold;
            Color = fontProperties.Color;
            // Same ordering rule as the other constructor: copying the values through the setters
            // marks the object as edited, so the flag is cleared last.
            IsEdited = false;
        }

        /// <summary>
        /// Returns format string suitable for legend's "Frame.Font" property
        /// </summary>
        /// <returns>
        /// For example: "Font(\"Abadi MT Condensed Light\", 2, 12, 16777215)"
        /// </returns>
        public string GetFontClause()
        {
            // Style is a bit sum: bold adds 1 and italic adds 2, so bold italic gives 3 and plain
            // text gives 0.
            var fontStyle = 0;
            if (Bold) { fontStyle += 1; }
            if (Italic) { fontStyle += 2; }
            // The cast truncates toward zero, so a size of 12.9 is written as 12.
            var fontSize = (int)Size;
            // Packs the color as R*65536 + G*256 + B. White (255,255,255) gives 16777215, and pure
            // red gives 16711680. Alpha is ignored.
            var factor = ConvertRgbToNumber(Color.R, Color.G, Color.B);
            var fontClause = string.Format("Font(\"{0}\", {1}, {2}, {3})", FontFamily, fontStyle, fontSize, factor);
            return fontClause;
        }

        /// <summary>
        /// Each component is expected to be in 0..255; a larger value spills into the neighbouring
        /// component's range.
        /// </summary>
        internal static uint ConvertRgbToNumber(int r, int g, int b)
        {
            return (uint) (65536 * r) + (uint) (256 * g) + (uint) b;
        }
        
    }
}
