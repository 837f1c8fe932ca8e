// Stand-in for the host program's TeltaTro.MelsaNex.ServiceDefinitions.ILegendDesignerView, which
// LegendDesignerControl implements; nothing in the library calls through it.
namespace TeltaTro.MelsaNex.ServiceDefinitions
{
    public interface ILegendDesignerView
    {
    }
}
