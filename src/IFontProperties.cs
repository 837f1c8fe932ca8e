/*
 * Describes editable font settings (family, size, style and color), with an edited flag and a
 * method returning a font clause string.
 */
using System.Windows.Media;

namespace TeltaTro.MelsaNex.Controls
{
    public interface IFontProperties
    {
        string FontFamily { get;  set; }
        double Size { get; set; }
        bool Italic { get; set; }
        bool Bold { get; set; }
        Color Color { get; set; }

        string GetFontClause();

        bool IsEdited { get; set; }
    }
}
