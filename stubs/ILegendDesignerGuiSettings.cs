// Stand-in for the host program's TeltaTro.MelsaNex.ServiceDefinitions.ILegendDesignerGuiSettings, which
// LegendDesignerControl implements; nothing in the library calls through it.
namespace TeltaTro.MelsaNex.ServiceDefinitions
{
    public interface ILegendDesignerGuiSettings
    {
    }
}
