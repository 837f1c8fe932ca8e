/*
 * A Drawing-backed swatch exposing size, emptiness and freezing; BitmapConverter paints its
 * InternalDrawing.
 */
using System.Windows.Media;

namespace TeltaTro.MelsaNex.Controls
{
    public interface ISwatchDrawing
    {
        Drawing InternalDrawing { get; }
        bool IsEmpty { get; }
        void Freeze();
        double Width { get; }
        double Height { get; }
    }
}
