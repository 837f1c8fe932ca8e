using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Routed event arguments that say which kind of designer change happened. The parameterless
    /// and source-only constructors set EventType to Any.
    /// </summary>
    public partial class DesignerCanvasEventArgs : RoutedEventArgs
    {
        public DesignerCanvasEventArgs()
        {
            EventType = DesignerCanvasEventType.Any;
        }

        public DesignerCanvasEventArgs(RoutedEvent routedEvent, object source, DesignerCanvasEventType eventType) : base(routedEvent, source)
        {
            EventType = eventType;
        }

        public DesignerCanvasEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
            EventType = DesignerCanvasEventType.Any;
        }        
    }

    /// <summary>
    /// Helper class for raising an event indicating a change to the DesignerItem height.
    /// </summary>
    internal class HeightChangeTracker
    {
        double _startHeight;
        // set on Start(), cleared on both RaiseEvent() and CancelTracking().
        bool _raiseEvent;
       
        /// <summary>
        /// Sets the initial heigth.
        /// </summary>
        /// <param name="height"></param>
        public void Start(double height)
        {
            this._startHeight = height;
            this._raiseEvent = true;
        }

        /// <summary>
        /// Return true if we are tracking and the new height is different from the initial height.
        /// </summary>
        /// <param name="currentHeight"></param>
        /// <returns></returns>
        public bool RaiseEvent(double currentHeight)
        {
            // Tracking stops before true is returned, so one Start yields at most one true; later
            // moves return false until the next Start. Heights are compared with
            // WpfHelper.PixelsEqual, not ==.
            if (_raiseEvent && !TeltaTro.MelsaNex.Base.WpfHelper.PixelsEqual(_startHeight, currentHeight))
            {
                CancelTracking();
                return true;
            }
            return false;
        }

        public bool Tracking()
        {
            return _raiseEvent;
        }

        /// <summary>
        /// Call this function to cancel height change tracking (e.g. if you don't want to raise an event).
        /// </summary>
        public void CancelTracking()
        {
            this._raiseEvent = false;
        }
    }

    [TemplatePart(Name = "PART_DragThumb", Type = typeof(DragThumb))]
    [TemplatePart(Name = "PART_ContentPresenter", Type = typeof(ContentPresenter))]
    [TemplatePart(Name = "PART_ResizeDecorator", Type = typeof(Control))]
    public class DesignerItem : ContentControl, ISelectable
    {
        /// <summary>
        /// ISelectable.IsSelected dependency property.
        /// Take a look at the ISelectable interface for more details on this property.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected", typeof(bool), typeof(DesignerItem),
            new FrameworkPropertyMetadata((Boolean)false));

        public static readonly DependencyProperty DragThumbTemplateProperty = DependencyProperty.RegisterAttached(
            "DragThumbTemplate", typeof(ControlTemplate), typeof(DesignerItem));

        /// <summary>
        /// One tracker per item, so DesignerItemHeightChanging is raised at most once per press on
        /// a border or resize thumb.
        /// </summary>
        readonly HeightChangeTracker _heightChangeTracker = new HeightChangeTracker();

        /// <summary>
        /// Set by SizeChanged after load and cleared on mouse up, so many size changes during one
        /// drag give a single DesignerItemResized.
        /// </summary>
        bool _didResize;

        /// <summary>
        /// A legend's column count at the last press, compared with the count after the re-flow on
        /// mouse up.
        /// </summary>
        int _columnsNumberAtPress;

        public DesignerItem()
        {
            this.Loaded += this.DesignerItemLoaded;
            this.SizeChanged += this.OnRenderSizeChanged;
            this.Focusable = false;
        }

        static DesignerItem()
        {
            // The default style supplies the template; the PART_ names in the TemplatePart
            // attributes are looked up by name in DesignerItemLoaded.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(DesignerItem), new FrameworkPropertyMetadata(typeof(DesignerItem)));
        }

        public bool IsSelected
        {
            get => (Boolean)this.GetValue(IsSelectedProperty);
            set => this.SetValue(IsSelectedProperty, value);
        }

        public static ControlTemplate GetDragThumbTemplate(UIElement element)
        {
            return (ControlTemplate)element.GetValue(DragThumbTemplateProperty);
        }

        public static void SetDragThumbTemplate(UIElement element, ControlTemplate value)
        {
            element.SetValue(DragThumbTemplateProperty, value);
        }

        public void SetContainerHeight(double height)
        {
            this.Height = height;
        }

        public void SetContainerWidth(double width)
        {
            this.Width = width;
        }

        /// <summary>
        /// Free up memory where feasible.
        /// </summary>
        public void FreeMemory()
        {
            if(Content != null)
            {
                var legend = Content as LegendControl;
                if (legend != null)
                    legend.FreeMemory();
            }
        }
        
        /// <summary>
        /// Shift or Ctrl toggles this item in the selection. A plain click on an unselected item
        /// makes it the only selection. A plain click on a selected item keeps the whole selection,
        /// so a following drag moves the group.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            // The selection is updated only when the direct visual parent is a DesignerCanvas.
            var designer = VisualTreeHelper.GetParent(this) as DesignerCanvas;

            // update selection
            if (designer != null)
            {
                if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != ModifierKeys.None)
                {
                    if (this.IsSelected)
                    {
                        this.IsSelected = false;
                        designer.SelectedItems.Remove(this);
                    }
                    else
                    {
                        this.IsSelected = true;
                        designer.SelectedItems.Add(this);
                    }
                }
                else if (!this.IsSelected)
                {
                    // Each item's IsSelected flag is cleared before the collection is emptied, so
                    // no item still shows as selected after leaving it.
                    foreach (ISelectable item in designer.SelectedItems)
                    {
                        item.IsSelected = false;
                    }
                    designer.SelectedItems.Clear();
                    this.IsSelected = true;
                    designer.SelectedItems.Add(this);
                }
            }

            // the column count before any resize this press begins
            _columnsNumberAtPress = (Content as LegendControl)?.ColumnsNumber ?? 0;

            // start height change tracking
            if (e.LeftButton == MouseButtonState.Pressed &&
                this.IsSelected)
            {
                // only border and resize thumb presses
                if (e.OriginalSource is Border || e.OriginalSource is ResizeThumb)
                {
                    _heightChangeTracker.Start(this.Height);
                }
            }
            
            // The press is left unhandled so it still reaches the drag and resize thumbs in the
            // template.
            e.Handled = false;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);

            if (_heightChangeTracker.Tracking() &&
                e.LeftButton == MouseButtonState.Pressed &&
                this.IsSelected)
            {
                // only border and resize thumb presses
                if (e.OriginalSource is Border || e.OriginalSource is ResizeThumb)
                {
                    // This is true only on the first move whose height differs from the start
                    // height, which also ends tracking.
                    if (_heightChangeTracker.RaiseEvent(this.Height))
                    {
                        this.RaiseDesignerItemChangedEvent(DesignerCanvasEventType.DesignerItemHeightChanging);
                    }
                }
            }
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);

            // DesignerItem resized event
            if (!_didResize)
                return;

            // The flag is cleared before raising. If a handler changes the size, the change is
            // reported on the next mouse up.
            _didResize = false;
            this.RaiseDesignerItemChangedEvent(DesignerCanvasEventType.DesignerItemResized);

            // The handler re-flows a legend's columns for the new size; a column count changed
            // since the press is reported once that re-flow has been laid out.
            var legend = Content as LegendControl;
            this.RaiseDesignerItemChangedEvent(DesignerCanvasEventType.ContainerSizeChanged);
            if (legend != null)
            {
                legend.UpdateLayout();
                if (legend.ColumnsNumber != _columnsNumberAtPress)
                    this.RaiseDesignerItemChangedEvent(DesignerCanvasEventType.ColumnsNumberChanged);
            }
        }

        /// <summary>
        /// Gives PART_DragThumb the DragThumbTemplate attached to the content's first visual child.
        /// Without that value the thumb keeps its own template.
        /// </summary>
        protected void DesignerItemLoaded(object sender, RoutedEventArgs e)
        {
            if (this.Template != null)
            {
                ContentPresenter contentPresenter = Template.FindName("PART_ContentPresenter", this) as ContentPresenter;

                if (contentPresenter != null)
                {
                    UIElement contentVisual = VisualTreeHelper.GetChild(contentPresenter, 0) as UIElement;

                    if (contentVisual != null)
                    {
                        DragThumb thumb = this.Template.FindName("PART_DragThumb", this) as DragThumb;

                        if (thumb != null)
                        {
                            ControlTemplate template = GetDragThumbTemplate(contentVisual);

                            if (template != null)
                            {
                                thumb.Template = template;
                            }

                            // DesignerItemMoved events come only through this handler, so they
                            // need a PART_DragThumb in the template. Loaded fires again after a
                            // re-add, so the handler is detached before it is attached.
                            thumb.DragCompleted -= this.OnDragThumbCompleted;
                            thumb.DragCompleted += this.OnDragThumbCompleted;
                        }
                    }
                }

            }
        }

        #region DesignerItemChanged Event
        /// <summary>
        /// The event bubbles, so one handler on an ancestor receives changes from every item.
        /// </summary>
        public static readonly RoutedEvent DesignerItemChangedEvent = EventManager.RegisterRoutedEvent("DesignerItemChanged", RoutingStrategy.Bubble, typeof(DesignerCanvasRoutedEventHandler), typeof(DesignerItem));

        public event DesignerCanvasRoutedEventHandler DesignerItemChanged
        {
            add { AddHandler(DesignerItemChangedEvent, value); }
            remove { RemoveHandler(DesignerItemChangedEvent, value); }
        }

        protected virtual void RaiseDesignerItemChangedEvent(DesignerCanvasEventType eventType)
        {
            var newEventArgs = new DesignerCanvasEventArgs(DesignerItemChangedEvent, this, eventType);
            RaiseEvent(newEventArgs);
        }

        #endregion

        protected void OnRenderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizing during the first layout, before load, is ignored so that it is not reported
            // as a user resize.
            if (!this.IsLoaded)
                return;

            _didResize = true;
        }

        protected void OnDragThumbCompleted(object sender, DragCompletedEventArgs e)
        {
            // A click with no movement has zero change on both axes and raises no Moved event.
            if (!TeltaTro.MelsaNex.Base.WpfHelper.PixelsEqual(e.HorizontalChange, 0) || !TeltaTro.MelsaNex.Base.WpfHelper.PixelsEqual(e.VerticalChange, 0))
            {
                this.RaiseDesignerItemChangedEvent(DesignerCanvasEventType.DesignerItemMoved);
            }
        }
    }
}
