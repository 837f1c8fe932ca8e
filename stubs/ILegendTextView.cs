// Stand-in for the host program's TeltaTro.MelsaNex.ServiceDefinitions.ILegendTextView, which
// LegendDesignerControl implements; nothing in the library calls through it.
namespace TeltaTro.MelsaNex.ServiceDefinitions
{
    public interface ILegendTextView
    {
    }
}
