using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Orders the rows of a legend view by their DisplayIndex.
    /// </summary>
    public static class LegendSorter
    {
        /// <summary>
        /// With setDisplayIndexes, numbers every row of the source, hidden ones too, in the
        /// order's sequence (ties by OriginalIndex); the all-others row, the one with the highest
        /// OriginalIndex, always comes last. CustomerDefined keeps the indexes already set. The
        /// view is then sorted by DisplayIndex.
        /// </summary>
        public static void SortLegendRows(CollectionViewSource rows, Order order, bool hasAllOthers, bool setDisplayIndexes)
        {
            if (setDisplayIndexes && order != Order.CustomerDefined)
            {
                List<LabelRow> all = ((IEnumerable)rows.Source).OfType<LabelRow>().ToList();
                StringComparer labelComparer = StringComparer.Create(rows.Culture ?? CultureInfo.CurrentCulture, false);
                IOrderedEnumerable<LabelRow> sorted;
                switch (order)
                {
                    case Order.LabelAscending:
                        sorted = all.OrderBy(row => row.Label, labelComparer);
                        break;
                    case Order.LabelDescending:
                        sorted = all.OrderByDescending(row => row.Label, labelComparer);
                        break;
                    case Order.CountAscending:
                        sorted = all.OrderBy(row => row.Count);
                        break;
                    case Order.CountDescending:
                        sorted = all.OrderByDescending(row => row.Count);
                        break;
                    default:
                        sorted = all.OrderBy(row => row.OriginalIndex);
                        break;
                }

                LabelRow allOthers = hasAllOthers ? all.OrderBy(row => row.OriginalIndex).LastOrDefault() : null;
                int displayIndex = 0;
                foreach (LabelRow row in sorted.ThenBy(row => row.OriginalIndex).Where(row => row != allOthers))
                {
                    row.DisplayIndex = displayIndex++;
                }
                if (allOthers != null)
                {
                    allOthers.DisplayIndex = displayIndex;
                }
            }

            rows.SortDescriptions.Clear();
            rows.SortDescriptions.Add(new SortDescription(nameof(LabelRow.DisplayIndex), ListSortDirection.Ascending));
        }
    }
}
