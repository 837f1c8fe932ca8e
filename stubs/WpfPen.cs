// Stand-in for the host program's TeltaTro.MelsaNex.ServiceDefinitions.WpfPen, the type that
// LegendDesignerControl.GetLegendBorderPen returns.
namespace TeltaTro.MelsaNex.ServiceDefinitions
{
    public class WpfPen
    {
    }
}
