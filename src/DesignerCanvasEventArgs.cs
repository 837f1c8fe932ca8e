/*
 * Carries the details of a change on a designer canvas through a routed event: the kind of change,
 * the item affected, and optional before and after values for the item's location, the item's size
 * and the canvas height.
 */
using System;
using System.Windows;

namespace TeltaTro.MelsaNex.Controls
{
    public enum DesignerCanvasEventType
    {
        Any,
        DesignerItemMoved,
        DesignerItemResized,
        DesignerItemHeightChanging,
        ModifiedThruUserInteraction,
        ContainerSizeChanged,
        ColumnsNumberChanged,
        NumberOfItemsChanged,
        GridSettingsChanged
    }

    public delegate void DesignerCanvasRoutedEventHandler(object sender, DesignerCanvasEventArgs e);

    public partial class DesignerCanvasEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Each before/after pair is nullable and stored exactly as given. Nothing here checks that
        /// the pairs that are set match EventType. All values are fixed once constructed, because
        /// the setters are private.
        /// </summary>
        public DesignerCanvasEventArgs(DesignerCanvasEventType type, FrameworkElement designerItem, 
            Point? oldDesignerLocation, Point? newDesignerLocation, 
            Size? oldDesignerSize, Size? newDesignerSize, 
            double? oldCanvasHeight, double? newCanvasHeight)
        {
            EventType = type;
            DesignerItem = designerItem;
            OldDesignerLocation = oldDesignerLocation;
            NewDesignerLocation = newDesignerLocation;
            OldDesignerSize = oldDesignerSize;
            NewDesignerSize = newDesignerSize;
            OldCanvasHeight = oldCanvasHeight;
            NewCanvasHeight = newCanvasHeight;
        }

        public DesignerCanvasEventType EventType { get; private set; }
        public FrameworkElement DesignerItem { get; private set; }

        public Point? OldDesignerLocation { get; private set; }
        public Point? NewDesignerLocation { get; private set; }
        public Size? OldDesignerSize { get; private set; }
        public Size? NewDesignerSize { get; private set; }
        public double? OldCanvasHeight { get; private set; }
        public double? NewCanvasHeight { get; private set; }
    }
}
