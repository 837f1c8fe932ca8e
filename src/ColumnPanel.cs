using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TeltaTro.MelsaNex.Base;

namespace TeltaTro.MelsaNex.Controls
{
    public enum ColumnArrangement
    {
        BestFit,
        FixedColumns
    }

    /// <summary>
    /// The legend's items panel. Its children, the visible rows in display order, fill columns
    /// from the top, and the columns stand side by side.
    /// </summary>
    public class ColumnPanel : Panel
    {
        public static readonly DependencyProperty LabelMaxWidthProperty = DependencyProperty.Register(
            "LabelMaxWidth", typeof(double), typeof(ColumnPanel),
            new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.AffectsMeasure));

        private ColumnArrangement _arrangement = ColumnArrangement.BestFit;
        private int _columns;
        private int _rowCount;
        private Size _desiredSize = new Size(double.NaN, double.NaN);
        // The index of each column's first child and each column's width, from the last measure.
        private readonly List<int> _columnStarts = new List<int>();
        private readonly List<double> _columnWidths = new List<double>();
        // The panel's offset in its frame that the last best-fit measure used.
        private double _offsetInFrame;

        public ColumnPanel()
        {
            // The offset reads 0 until the frame is first arranged, so measure again once the
            // offset is known or has changed.
            LayoutUpdated += (sender, e) =>
            {
                if (_arrangement != ColumnArrangement.BestFit)
                    return;
                var designerItem = MiVisualTreeHelper.FindParent<DesignerItem>(this);
                if (designerItem != null && TranslatePoint(new Point(), designerItem).Y != _offsetInFrame)
                    InvalidateMeasure();
            };
        }

        public double LabelMaxWidth
        {
            get => (double)GetValue(LabelMaxWidthProperty);
            set => SetValue(LabelMaxWidthProperty, value);
        }

        public bool LabelMaxWidthIsSet()
        {
            return !double.IsInfinity(LabelMaxWidth) && !double.IsNaN(LabelMaxWidth);
        }

        /// <summary>
        /// The number of columns of the last measure.
        /// </summary>
        public int ColumnCount => _columnWidths.Count;

        /// <summary>
        /// FixedColumns puts ceiling(rowCount / columns) rows in each column. BestFit fills each
        /// column until the next row would pass the height left for the rows in the legend's frame.
        /// </summary>
        public void SetColumnArrangement(ColumnArrangement arrangement, int columns, int rowCount)
        {
            _arrangement = arrangement;
            _columns = columns;
            _rowCount = rowCount;
            InvalidateMeasure();
        }

        /// <summary>
        /// The size of the last measured arrangement; NaN by NaN before the first measure.
        /// </summary>
        public Size MeasureDesiredSize()
        {
            return _desiredSize;
        }

        /// <summary>
        /// The height of the enclosing DesignerItem less this panel's offset from its top;
        /// infinite (one column) with no such item or no set Height.
        /// </summary>
        private double HeightForRows()
        {
            var designerItem = MiVisualTreeHelper.FindParent<DesignerItem>(this);
            if (designerItem == null)
                return double.PositiveInfinity;
            _offsetInFrame = TranslatePoint(new Point(), designerItem).Y;
            return double.IsNaN(designerItem.Height) ? double.PositiveInfinity : designerItem.Height - _offsetInFrame;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            int rowsPerColumn = _arrangement == ColumnArrangement.FixedColumns
                ? (int)Math.Ceiling(_rowCount / (double)Math.Max(1, _columns))
                : int.MaxValue;
            double heightForRows = _arrangement == ColumnArrangement.BestFit ? HeightForRows() : double.PositiveInfinity;

            _columnStarts.Clear();
            _columnWidths.Clear();
            double columnHeight = 0.0;
            double maxColumnHeight = 0.0;
            int rowsInColumn = 0;
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                UIElement child = InternalChildren[i];
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size rowSize = child.DesiredSize;
                // A column always takes at least one row.
                if (_columnStarts.Count == 0 ||
                    (rowsInColumn > 0 && (rowsInColumn >= rowsPerColumn || columnHeight + rowSize.Height > heightForRows)))
                {
                    _columnStarts.Add(i);
                    _columnWidths.Add(0.0);
                    columnHeight = 0.0;
                    rowsInColumn = 0;
                }
                int column = _columnWidths.Count - 1;
                _columnWidths[column] = Math.Max(_columnWidths[column], rowSize.Width);
                columnHeight += rowSize.Height;
                maxColumnHeight = Math.Max(maxColumnHeight, columnHeight);
                rowsInColumn++;
            }

            double width = 0.0;
            foreach (double columnWidth in _columnWidths)
                width += columnWidth;
            _desiredSize = new Size(width, maxColumnHeight);
            return _desiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double x = 0.0;
            for (int column = 0; column < _columnStarts.Count; column++)
            {
                int end = column + 1 < _columnStarts.Count ? _columnStarts[column + 1] : InternalChildren.Count;
                double y = 0.0;
                for (int i = _columnStarts[column]; i < end; i++)
                {
                    UIElement child = InternalChildren[i];
                    child.Arrange(new Rect(x, y, _columnWidths[column], child.DesiredSize.Height));
                    y += child.DesiredSize.Height;
                }
                x += _columnWidths[column];
            }
            return finalSize;
        }
    }
}
