/*
 * Draws a dashed selection rectangle over a DesignerCanvas during a left-button drag and reselects
 * the canvas's children as the rectangle grows. Each move with the button down captures the mouse,
 * moves the end point, rebuilds the selection and redraws. Mouse up removes the adorner from the
 * adorner layer. With Shift or Ctrl held, the items that were selected when the modifier was first
 * seen stay selected alongside those inside the band.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TeltaTro.MelsaNex.Dialogs;
using TeltaTro.MelsaNex.Interop;

namespace TeltaTro.MelsaNex.Controls
{
    public class RubberbandAdorner : Adorner
    {
        private readonly DesignerCanvas _designerCanvas;
        private readonly Pen _rubberbandPen;
        private Point? _endPoint;
        private Point? _startPoint;
        /// <summary>
        /// Snapshot of the selection, taken once per drag on the first move with Shift or Ctrl
        /// held. It stays null when no modifier has been seen.
        /// </summary>
        private List<ISelectable> _previouslySelectedItems;

        public RubberbandAdorner(DesignerCanvas designerCanvas, Point? dragStartPoint)
            : base(designerCanvas)
        {
            _designerCanvas = designerCanvas;
            _startPoint = dragStartPoint;
            _rubberbandPen = new Pen(Brushes.LightSlateGray, 1) { DashStyle = new DashStyle(new double[] { 2 }, 1) };
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (InputUtility.IsShiftPressed || InputUtility.IsCtrlPressed)
            {
                if (_previouslySelectedItems == null)
                {
                    _previouslySelectedItems = new List<ISelectable>();
                    foreach (ISelectable o in _designerCanvas.SelectedItems)
                        _previouslySelectedItems.Add(o);
                }
            }
            // Capturing keeps move events arriving when the pointer leaves the adorner, so the
            // band can still be dragged.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!IsMouseCaptured)
                    CaptureMouse();

                _endPoint = e.GetPosition(this);
                UpdateSelection();
                InvalidateVisual();
            }
            else
            {
                // A move without the button pressed only releases capture; the band and the
                // selection stay as they were.
                if (IsMouseCaptured) ReleaseMouseCapture();
            }
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (IsMouseCaptured) ReleaseMouseCapture();

            // remove this adorner from the adorner layer
            var adornerLayer = AdornerLayer.GetAdornerLayer(_designerCanvas);
            if (adornerLayer != null)
                adornerLayer.Remove(this);

            // Dropping the snapshot ends additive mode for this adorner.
            _previouslySelectedItems = null;
            e.Handled = true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);


            // without a background the OnMouseMove event would not be fired
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

            // A Rect built from two points covers them in either order, so dragging up or left
            // also draws a valid rectangle.
            if (_startPoint.HasValue && _endPoint.HasValue)
                dc.DrawRectangle(Brushes.Transparent, _rubberbandPen, new Rect(_startPoint.Value, _endPoint.Value));
        }

        private static Point Center(Rect rect)
        {
            return new Point(rect.Left + (rect.Width / 2), rect.Top + (rect.Height / 2));
        }

        /// <summary>
        /// Rebuilds the selection from scratch on every move. All selected items are cleared, then
        /// each visible child whose bounds' center lies in the band is selected, then the snapshot
        /// items are added back. Example: a band from (0,0) to (100,50) and child bounds at (80,40)
        /// sized 30x20 give a center of (95,50), which is on the edge of the band, and
        /// Rect.Contains counts that as inside.
        /// </summary>
        private void UpdateSelection()
        {
            foreach (ISelectable selectable in _designerCanvas.SelectedItems)
                selectable.IsSelected = false;
            _designerCanvas.SelectedItems.Clear();

            if (_startPoint.HasValue && _endPoint.HasValue)
            {
                var rubberBand = new Rect(_startPoint.Value, _endPoint.Value);

                // Every child must be a Control, because foreach casts each one. Children that do
                // not implement ISelectable are skipped.
                foreach (Control child in _designerCanvas.Children)
                {
                    if (child.IsVisible)
                    {
                        var itemRect = VisualTreeHelper.GetDescendantBounds(child);
                        // The bounds of the child's visual content, mapped into canvas coordinates
                        // so they can be compared with the band.
                        Rect itemBounds = child.TransformToAncestor(_designerCanvas).TransformBounds(itemRect);

                        if (rubberBand.Contains(Center(itemBounds)))
                        {
                            var selectedItem = child as ISelectable;
                            if (selectedItem != null)
                            {
                                selectedItem.IsSelected = true;
                                _designerCanvas.SelectedItems.Add(selectedItem);
                            }
                        }
                    }
                }
            }
            if (_previouslySelectedItems != null)
            {
                foreach (ISelectable selectable in _previouslySelectedItems)
                {
                    if (!_designerCanvas.SelectedItems.Contains(selectable))
                    {
                        selectable.IsSelected = true;
                        _designerCanvas.SelectedItems.Add(selectable);
                    }
                }
            }
        }
    }
}
