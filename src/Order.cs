namespace TeltaTro.MelsaNex.Controls
{
    public enum Order
    {
        Default,
        Ascending,
        Descending,
        LabelAscending,
        LabelDescending,
        Custom
    }
}
