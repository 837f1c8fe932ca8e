namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// A frame of the legend designer.
    /// </summary>
    public interface IFrame
    {
    }
}
