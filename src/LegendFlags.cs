using System;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// What a legend supports; LegendControl reads each flag through a property of the same name.
    /// </summary>
    [Flags]
    public enum LegendFlags
    {
        None = 0,
        HasAllOthers = 1,
        SupportsRecordCount = 2,
        SupportsCustomOrder = 4,
        SupportsDefaultOrder = 8,
        SupportsLabelSorting = 16
    }
}
