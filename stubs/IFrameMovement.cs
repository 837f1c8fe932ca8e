// Stand-in for the host program's TeltaTro.MelsaNex.ServiceDefinitions.IFrameMovement, which
// LegendDesignerControl implements; nothing in the library calls through it.
namespace TeltaTro.MelsaNex.ServiceDefinitions
{
    public interface IFrameMovement
    {
    }
}
