/*
 * Moves every selected DesignerItem on its DesignerCanvas by the drag delta of this thumb. It
 * clamps the shared move so that no selected item's Canvas.Left or Canvas.Top goes below zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;

namespace TeltaTro.MelsaNex.Controls
{
    public class DragThumb : Thumb
    {
        public DragThumb()
        {
            DragDelta += new DragDeltaEventHandler(DragThumb_DragDelta);
        }

        void DragThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The thumb's DataContext must be a DesignerItem on a DesignerCanvas, and that item
            // must be selected; otherwise the drag is ignored and not marked handled.
            DesignerItem designerItem = this.DataContext as DesignerItem;

            if (designerItem != null)
            {
                DesignerCanvas designer = VisualTreeHelper.GetParent(designerItem) as DesignerCanvas;

                if (designer != null && designerItem.IsSelected)
                {
                    double minLeft = double.MaxValue;
                    double minTop = double.MaxValue;

                    // Only DesignerItem entries are kept, because the loops below cast each entry
                    // to DesignerItem.
                    IEnumerable<ISelectable> selectedDesignerItems = designer.SelectedItems.Where(item => item is DesignerItem).ToList();

                    foreach (DesignerItem item in selectedDesignerItems)
                    {
                        double left = Canvas.GetLeft(item);
                        double top = Canvas.GetTop(item);

                        // An unset (NaN) position counts as 0 and replaces the running minimum
                        // with 0.
                        minLeft = double.IsNaN(left) ? 0 : Math.Min(left, minLeft);
                        minTop = double.IsNaN(top) ? 0 : Math.Min(top, minTop);
                    }

                    // The delta can go no further left than the smallest Left allows; with minLeft
                    // 30 and a change of -50, every item moves by -30 and the leftmost lands at 0.
                    double deltaHorizontal = Math.Max(-minLeft, e.HorizontalChange);
                    double deltaVertical = Math.Max(-minTop, e.VerticalChange);

                    foreach (DesignerItem item in selectedDesignerItems)
                    {
                        double left = Canvas.GetLeft(item);
                        double top = Canvas.GetTop(item);

                        if (double.IsNaN(left)) left = 0;
                        if (double.IsNaN(top)) top = 0;

                        Canvas.SetLeft(item, left + deltaHorizontal);
                        Canvas.SetTop(item, top + deltaVertical);
                    }

                    designer.InvalidateMeasure();

                    // set handled just when the event has ocurred on the designer item and not in a control into it
                    e.Handled = true;
                }
            }
        }
    }
}
