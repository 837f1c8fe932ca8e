/*
 * Shared types for selection and guideline code: a selectable flag, guideline orientation, snap
 * direction and guideline tool mode.
 */
namespace TeltaTro.MelsaNex.Controls
{
    public interface ISelectable
    {
        bool IsSelected { get; set; }
    }

    public enum GuidelineOrientation
    {
        Horizontal,
        Vertical
    }

    public enum GuidelineSnapDirection
    {
        Left,
        Right,
        Top,
        Bottom
    }

    public enum GuidelineToolMode
    {
        None,
        VerticalTool,
        HorizontalTool
    }
}
