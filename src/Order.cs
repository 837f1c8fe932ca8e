/*
 * Sort orders: default, count or label ascending or descending, or customer-defined.
 */
namespace TeltaTro.MelsaNex.Controls
{
    public enum Order
    {
        DefaultOrder,
        CountAscending,
        CountDescending,
        LabelAscending,
        LabelDescending,
        CustomerDefined
    }
}
