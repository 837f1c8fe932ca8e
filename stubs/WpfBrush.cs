// Stand-in for the host program's TeltaTro.MelsaNex.ServiceDefinitions.WpfBrush, the type that
// LegendDesignerControl.GetLegendBackgroundBrush returns.
namespace TeltaTro.MelsaNex.ServiceDefinitions
{
    public class WpfBrush
    {
    }
}
