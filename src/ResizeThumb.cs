/*
 * Resizes every selected DesignerItem by the same amount as this thumb is dragged. The thumb's
 * VerticalAlignment and HorizontalAlignment choose which edges move: Top and Left move the item's
 * Canvas position and change its size by the opposite amount, so the far edge stays put; Bottom
 * and Right change only the size. CalculateDragLimits runs once per drag step over the whole
 * selection, so the shared delta keeps all items at or above 0 and no smaller than their MinWidth
 * and MinHeight.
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
    public class ResizeThumb : Thumb
    {
        public ResizeThumb()
        {
            DragDelta += new DragDeltaEventHandler(ResizeThumb_DragDelta);
        }

        void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            DesignerItem designerItem = this.DataContext as DesignerItem;

            if (designerItem != null)
            {
                DesignerCanvas designer = VisualTreeHelper.GetParent(designerItem) as DesignerCanvas;

                if (designer != null && designerItem.IsSelected)
                {
                    double minLeft, minTop, minDeltaHorizontal, minDeltaVertical;

                    IEnumerable<ISelectable> selectedDesignerItems = designer.SelectedItems.Where(item => item is DesignerItem).ToList();

                    // The limits are taken before any item changes, so each item in this step gets
                    // the same capped delta.
                    CalculateDragLimits(selectedDesignerItems, out minLeft, out minTop, out minDeltaHorizontal, out minDeltaVertical);

                    foreach (DesignerItem item in selectedDesignerItems)
                    {
                        if (item != null)
                        {
                            double left = Canvas.GetLeft(item);
                            double top = Canvas.GetTop(item);
                            double deltaVertical, deltaHorizontal;

                            switch (VerticalAlignment)
                            {
                                case System.Windows.VerticalAlignment.Bottom:
                                    // A positive delta shrinks the item. With a slack of 30,
                                    // dragging up by 50 gives min(50, 30) = 30, so the height
                                    // drops by 30; dragging down by 20 gives -20 and adds 20 to
                                    // the height.
                                    deltaVertical = Math.Min(-e.VerticalChange, minDeltaVertical);
                                    item.Height = item.ActualHeight - deltaVertical;
                                    break;
                                case System.Windows.VerticalAlignment.Top:
                                    // Growing upward is capped by the topmost item; with minTop 10
                                    // and a change of -25, max(-10, -25) = -10, so Top moves up 10
                                    // and the height grows by 10.
                                    deltaVertical = Math.Min(Math.Max(-minTop, e.VerticalChange), minDeltaVertical);
                                    Canvas.SetTop(item, top + deltaVertical);
                                    item.Height = item.ActualHeight - deltaVertical;
                                    break;
                            }

                            // Center or Stretch alignments match no case, so that axis stays
                            // unchanged.
                            switch (HorizontalAlignment)
                            {
                                case System.Windows.HorizontalAlignment.Left:
                                    deltaHorizontal = Math.Min(Math.Max(-minLeft, e.HorizontalChange), minDeltaHorizontal);
                                    Canvas.SetLeft(item, left + deltaHorizontal);
                                    item.Width = item.ActualWidth - deltaHorizontal;
                                    break;
                                case System.Windows.HorizontalAlignment.Right:
                                    deltaHorizontal = Math.Min(-e.HorizontalChange, minDeltaHorizontal);
                                    item.Width = item.ActualWidth - deltaHorizontal;
                                    break;
                            }
                        }
                    }

                    // set handled just when the event has ocurred on the designer item and not in a control into it
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Computes the smallest Left and Top in the selection and the smallest shrink slack on
        /// each axis. All four outputs stay at double.MaxValue if the selection is empty.
        /// </summary>
        static void CalculateDragLimits(IEnumerable<ISelectable> selectedDesignerItems, out double minLeft, out double minTop, out double minDeltaHorizontal, out double minDeltaVertical)
        {
            minLeft = double.MaxValue;
            minTop = double.MaxValue;
            minDeltaHorizontal = double.MaxValue;
            minDeltaVertical = double.MaxValue;

            foreach (DesignerItem item in selectedDesignerItems)
            {
                double left = Canvas.GetLeft(item);
                double top = Canvas.GetTop(item);

                minLeft = double.IsNaN(left) ? 0 : Math.Min(left, minLeft);
                minTop = double.IsNaN(top) ? 0 : Math.Min(top, minTop);

                // The slack is how far the item can shrink before reaching its minimum; the least
                // slack in the group caps the shrink for all.
                minDeltaVertical = Math.Min(minDeltaVertical, item.ActualHeight - item.MinHeight);
                minDeltaHorizontal = Math.Min(minDeltaHorizontal, item.ActualWidth - item.MinWidth);
            }
        }
    }
}
