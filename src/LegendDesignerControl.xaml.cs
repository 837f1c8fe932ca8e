/*
 * Hosts a WPF designer canvas that holds legend frames and title (text) frames, each wrapped in a
 * DesignerItem. It exposes the operations a controller uses to add, remove, position, size, select
 * and auto-arrange those frames, and it handles zoom, grid, guidelines and toolbar state.
 * Coordinates and sizes come in from callers scaled by WpfHelper.GetWpfDeviceIndPixel and go back
 * out scaled by WpfHelper.DeviceIndependentPixelValue. Canvas events, selection changes and
 * finished scrolls are forwarded to the Controller property, which several handlers use without a
 * null check. Auto-arrange waits until every legend frame's items panel has raised Loaded, using a
 * counter that AddLegend's subscription raises and RemoveLegend lowers. Commands are RelayCommands
 * built on first use, and Dispose detaches the handlers the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TeltaTro.MelsaNex.Base;
using TeltaTro.MelsaNex.ServiceDefinitions;
using WindowsApplication = System.Windows.Application;
using System.Windows.Markup;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Interaction logic for LegendDesignerControl.xaml
    /// </summary>
    public partial class LegendDesignerControl : UserControl, ILegendDesignerView, IFrameMovement, ILegendTextView, ILegendDesignerGuiSettings, ILegendCommand, INotifyPropertyChanged, IDisposable, IComponentConnector
    {
        /// <summary>
        /// Set when the scroll viewer reports a non-zero offset change and cleared by
        /// HandleScrollDoneChanging. A whole drag, wheel spin or key-repeat therefore produces one
        /// content-changed notification, sent on the following mouse-up, key-up or wheel event.
        /// </summary>
        private bool _didScroll = false;
        /// <summary>
        /// Counts ToolbarSizechanged calls that found an overflow button. ToolbarTraySizeChanged
        /// resets it to 0. Only the first two calls after a reset may collapse a toolbar header
        /// while its overflow button is disabled.
        /// </summary>
        private int _iToolBarSizeChangedCount = 0;

        /// <summary>
        /// Grid spacings selectable through GridSizeIndex, so valid indexes run from 0 to 8. For
        /// example, index 2 gives 20 pixels and index 4 gives 30.
        /// </summary>
        private static readonly double[] _gridSizesPixels = new double[] { 10, 15, 20, 25, 30, 35, 40, 45, 50 };
        /// <summary>
        /// Backing fields for the command properties below. Each is built on the first read of its
        /// property and reused afterwards, so all bindings share one instance and its CanExecute
        /// delegate.
        /// </summary>
        private RelayCommand _frameProperties = null;
        private RelayCommand _modifyThematicCommand = null;
        private RelayCommand _quickRefreshCommand = null;
        /// <summary>
        /// Border brush the last focused check box had before focus arrived. It is restored when
        /// focus leaves.
        /// </summary>
        private Brush _checkBoxBrush = null;
        private RelayCommand _toggleGridLinesCommand = null;
        private RelayCommand _snapToGridCommand = null;
        /// <summary>
        /// Position in _gridSizesPixels. It changes only through GridSizeIndex and only while the
        /// canvas exists.
        /// </summary>
        private int _gridSizeIndex = 0;
        private RelayCommand _addHorizGuidelineCommand = null;
        private RelayCommand _addVertGuidelineCommand = null;
        private RelayCommand _snapToTopGuidelineCommand = null;
        private RelayCommand _snapToBottomGuidelineCommand = null;
        private RelayCommand _snapToLeftGuidelineCommand = null;
        private RelayCommand _snapToRightGuidelineCommand = null;
        /// <summary>
        /// Makes repeated Dispose calls do nothing after the first.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// The loading counter and deferred-arrange flag are reset before InitializeComponent
        /// builds the named XAML elements. Handlers are attached only afterwards, because
        /// _designerCanvas, _grid and the toolbars exist only once it has run.
        /// </summary>
        public LegendDesignerControl()
        {
            NumChildrenFinishedLoading = 0;
            NeedToAutoArrange = false;
            InitializeComponent();

            // Exactly one chrome area stays visible: the NewUx layout collapses the toolbar
            // border, and the classic layout collapses the status bar border.
            if (mibase.RunTimeConditionalCodeInfo.NewUx)
            {
                if (_toolBarBorder != null)
                {
                    _toolBarBorder.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                if (StatusBarBorder != null)
                {
                    StatusBarBorder.Visibility = Visibility.Collapsed;
                }
            }

            // Goes through the GridSizeIndex setter, so the canvas gets a 20-pixel grid and is
            // invalidated. PropertyChanged is raised before any listener is likely attached.
            GridSizeIndex = 2;
            if (_designerCanvas != null)
            {
                _designerCanvas.DesignerCanvasChanged += new DesignerCanvasRoutedEventHandler(OnDesignerCanvasChanged);
                _designerCanvas.PreviewMouseRightButtonUp += LegendDesignerPreviewMouseRightButtonUp;
                _designerCanvas.SelectedItems.CollectionChanged += SelectedItemsCollectionChanged;
            }
            // If no ScrollViewer is found under _grid, _didScroll never becomes true, and
            // scrolling never triggers NotifyWinContentsChanged.
            ScrollViewer sv = MiVisualTreeHelper.FindChild<ScrollViewer>(_grid);
            if (sv != null)
            {
                sv.ScrollChanged += new ScrollChangedEventHandler(OnScrollChanged);
            }

            if (_designerCanvas != null)
            {
                _designerCanvas.GuidelineColor = Colors.DarkBlue;
            }
            // Toolbar headers are labelled only in the classic layout, where the toolbar border
            // stays visible.
            if(!mibase.RunTimeConditionalCodeInfo.NewUx)
            {
                ToolBarHelper.InitToolBarHeader(miui.Properties.Resources.LG_GUIDELINES, ToolBar_Guidelines);
                ToolBarHelper.InitToolBarHeader(miui.Properties.Resources.LG_GRID, ToolBar_Grid);
            }
            // The snap buttons receive their commands on Loaded rather than here.
            Loaded += LegendDesignerControl_Loaded;
        }

        /// <summary>
        /// Binds the four snap-to-guideline buttons to their commands. Reading each property
        /// creates the RelayCommand if it does not exist yet.
        /// </summary>
        void LegendDesignerControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _buttonSnapBottomGuideline.Command = SnapToBottomGuidelineCommand;
            _buttonSnapLeftGuideline.Command = SnapToLeftGuidelineCommand;
            _buttonSnapRightGuideline.Command = SnapToRightGuidelineCommand;
            _buttonSnapTopGuideline.Command = SnapToTopGuidelineCommand;
        }

        /// <summary>
        /// Every kind of change to the canvas selection (add, remove, reset) results in one
        /// controller callback. No null check is made on Controller.
        /// </summary>
        private void SelectedItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Controller.OnFrameSelectionChanged();
        }

        public void NotifyLegendContentChanged()
        {
        }

        public void GetDpiScaleFactors(out double dpiDx, out double dpiDy)
        {
            WpfHelper.GetDpiScaleFactors(this, out dpiDx, out dpiDy);
        }

        /// <summary>
        /// Writes the slider value straight to the canvas grid size. _gridSizeIndex and its
        /// PropertyChanged notification are not touched.
        /// </summary>
        private void GridSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_designerCanvas != null)
            {
                _designerCanvas.GridSize = e.NewValue;
            }
        }

        /// <summary>
        /// Combo items are ZoomValue objects whose ZoomLevel is a percentage, while the canvas
        /// Scale is a fraction, so choosing 150 sets Scale to 1.5. If AddedItems is empty, indexing
        /// throws ArgumentOutOfRangeException, a SystemException, and the zoom falls back to 100.
        /// If the item is not a ZoomValue, the current zoom is reapplied. The finally block writes
        /// Scale on every path.
        /// </summary>
        private void ComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_designerCanvas != null)
            {
                double frameZoom = _designerCanvas.Scale * 100;
                try
                {
                    ZoomValue selectedValue = e.AddedItems[0] as ZoomValue;
                    if (selectedValue != null)
                    {
                        frameZoom = selectedValue.ZoomLevel;
                    }
                }
                catch (SystemException)
                {
                    frameZoom = 100;
                }
                finally
                {
                    _designerCanvas.Scale = frameZoom / 100.0;
                }
            }
        }

        /// <summary>
        /// Applies zoom text typed into the combo when Return is released. "150%" has its percent
        /// sign stripped and is parsed with the current culture to 150, giving Scale 1.5. Text that
        /// fails to parse (FormatException) or lies outside MinZoom..MaxZoom sets bUpdateText. In
        /// that case the box is rewritten with the current zoom and Scale keeps its value.
        /// </summary>
        private void ComboBoxKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                if (_designerCanvas != null)
                {
                    double frameZoom = _designerCanvas.Scale * 100;
                    double updatedZoom = frameZoom;
                    bool bUpdateText = false;
                    try
                    {
                        updatedZoom = Double.Parse(_zoomComboBox.Text.Replace("%", ""));
                        if (updatedZoom <= _zoomComboBox.MaxZoom && updatedZoom >= _zoomComboBox.MinZoom)
                        {
                            _zoomComboBox.Text = _zoomComboBox.Text;
                        }
                        else
                        {
                            bUpdateText = true;
                        }
                    }
                    catch (SystemException)
                    {
                        bUpdateText = true;
                    }
                    finally
                    {
                        if (bUpdateText)
                        {
                            ZoomValue zoomVal = new ZoomValue() { ZoomLevel = frameZoom };
                            _zoomComboBox.Text = zoomVal.ZoomLevelText; // Remove any invalid text the user has typed
                            updatedZoom = frameZoom;
                        }
                        // Runs in finally, so Scale is set and focus returns to the combo on the
                        // accepted path and the rejected path alike.
                        _designerCanvas.Scale = updatedZoom / 100.0;
                        _zoomComboBox.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// When focus leaves for anything other than one of the combo's own items, unapplied typed
        /// text is replaced by the current zoom. For example, typing "abc" and tabbing away shows
        /// the current percentage again without changing Scale.
        /// </summary>
        private void ComboBoxLostKeyBoardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OriginalSource.GetType() != typeof(ComboBoxItem) && _designerCanvas != null)
            {
                double frameZoom = _designerCanvas.Scale * 100;
                ZoomValue zoomVal = new ZoomValue() { ZoomLevel = frameZoom };
                _zoomComboBox.Text = zoomVal.ZoomLevelText; // Remove any invalid text the user has typed
            }
        }

        /// <summary>
        /// An indeterminate (null) toggle state does nothing. Both branches pass the current snap
        /// check box state to ShowGrid, so toggling the grid keeps snapping as it was.
        /// </summary>
        private void ShowGridButtonClicked(object sender, RoutedEventArgs e)
        {
            if(_designerCanvas == null)
            {
                return;
            }

            bool? grid = _showGridButton.IsChecked;
            if (!grid.HasValue)
            {
                return;
            }

            if (grid == true)
            {
                // Read before ShowGrid so it can be written back afterwards, keeping the spacing
                // chosen earlier when the grid is switched on.
                double currentGridSize = _designerCanvas.GridSize;

                _designerCanvas.ShowGrid(true, _snapToGridCheckBox.IsChecked);

                // RESTORE the grid size
                _designerCanvas.GridSize = currentGridSize;
            }
            else
            {
                _designerCanvas.ShowGrid(false, _snapToGridCheckBox.IsChecked);
            }

            // Gives keyboard focus to the clicked toggle button.
            OnToolbarControlClicked(sender, e);
        }

        #region ILegendDesignerView Members
        /// <summary>
        /// x and y are in caller units and are multiplied by GetWpfDeviceIndPixel before placement.
        /// The snap check box is cleared while the item is added, and its earlier value, including
        /// null, is put back afterwards. The method returns false when the canvas or legend is null
        /// or when any exception is thrown.
        /// </summary>
        public bool AddLegend(LegendControl legendControl, double x, double y)
        {
            bool bResult = false;
            try
            {
                bool? oldSnapGridSetting = _snapToGridCheckBox.IsChecked;
                _snapToGridCheckBox.IsChecked = false;

                if (_designerCanvas != null && legendControl != null)
                {
                    Point pt = new Point(x * WpfHelper.GetWpfDeviceIndPixel, y * WpfHelper.GetWpfDeviceIndPixel);

                    DesignerItem embeddedControl = new DesignerItem { Content = legendControl };
                    embeddedControl.MouseDoubleClick += this.OnMouseDoubleClick;
                    // This subscription is what feeds NumChildrenFinishedLoading. Title frames are
                    // never subscribed, which is why AllChildrenFinishedLoading leaves them out of
                    // its count.
                    legendControl._itemsPanel.Loaded += LegendControlFinishedLoading;
                    // Only positive requested sizes are applied. With zero or less, the container
                    // keeps its content-driven size.
                    if (legendControl.ContainerHeightRequested > 0)
                    {
                        embeddedControl.SetContainerHeight(legendControl.ContainerHeightRequested);
                    }
                    if (legendControl.ContainerWidthRequested > 0)
                    {
                        embeddedControl.SetContainerWidth(legendControl.ContainerWidthRequested);
                    }
                    _designerCanvas.AddDesignerItem(embeddedControl, pt);
                    bResult = true;
                }
                _snapToGridCheckBox.IsChecked = oldSnapGridSetting;
            }
            catch (Exception)
            {
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Works like AddLegend, except that no Loaded subscription is made, so title frames never
        /// affect the loading counter or hold back a deferred auto-arrange.
        /// </summary>
        public bool AddTitleFrame(LegendTextFrame titleFrame, double x, double y)
        {
            bool bResult = false;
            try
            {
                bool? oldSnapGridSetting = _snapToGridCheckBox.IsChecked;
                _snapToGridCheckBox.IsChecked = false;

                if (_designerCanvas != null && titleFrame != null)
                {
                    Point pt = new Point(x * WpfHelper.GetWpfDeviceIndPixel, y * WpfHelper.GetWpfDeviceIndPixel);
                    DesignerItem embeddedControl = new DesignerItem { Content = titleFrame };
                    _designerCanvas.AddDesignerItem(embeddedControl, pt);
                    bResult = true;
                    embeddedControl.MouseDoubleClick += this.OnMouseDoubleClick;
                }
                _snapToGridCheckBox.IsChecked = oldSnapGridSetting;
            }
            catch (Exception)
            {
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Number of legend items panels that have raised Loaded. It is capped by
        /// LegendControlFinishedLoading and lowered by RemoveLegend.
        /// </summary>
        private int NumChildrenFinishedLoading { get; set; }
        /// <summary>
        /// True when the loaded count equals the number of canvas children whose content is not
        /// exactly a LegendTextFrame. For example, with three children of which one is a title
        /// frame, it turns true once two panels have loaded. An empty canvas gives 0 == 0, which is
        /// true. The foreach casts every child to DesignerItem, so each child must be one.
        /// </summary>
        public bool AllChildrenFinishedLoading
        {
            get
            {
                bool bResult = false;
                int nTitleFrameCount = 0;
                if (_designerCanvas != null)
                {
                    foreach (DesignerItem item in _designerCanvas.Children)
                    {
                        if (item != null && item.Content.GetType() == typeof(LegendTextFrame))
                        {
                            nTitleFrameCount++;
                        }
                    }

                    bResult = (NumChildrenFinishedLoading == (_designerCanvas.Children.Count - nTitleFrameCount));
                }
                return bResult;
            }
        }

        /// <summary>
        /// Increments only while loading is still incomplete, so a panel that raises Loaded again
        /// cannot push the count past the number of legends. Once the last panel loads, a pending
        /// AutoArrange request runs with the arguments stored when it was deferred.
        /// </summary>
        private void LegendControlFinishedLoading(object sender, EventArgs e)
        {
            if(!AllChildrenFinishedLoading)
            {
                NumChildrenFinishedLoading++;
            }
            if(NeedToAutoArrange && AllChildrenFinishedLoading)
            {
                // Cleared before arranging, so a Loaded event raised during the arrange cannot
                // start it a second time.
                NeedToAutoArrange = false;
                // The stored start index is a canvas child index, as on the direct path of
                // AutoArrange, so title frames before the first legend are arranged too.
                DoAutoArrange(AutoArrangeVerticalLayout, AutoArrangeStartIndex);
            }
            // Keeps every item of the refresh toolbar out of the overflow menu. This is reapplied
            // each time any legend panel loads.
            foreach (var btn in ToolBar_Refresh.Items)
            {
                if(btn != null)
                {
                    ToolBar.SetOverflowMode((DependencyObject)btn, OverflowMode.Never);
                }
            }

            // The tooltip text is fetched from the controller by resource id. This runs on every
            // legend load, so Controller must be set by then.
            _modifyThemeButton.ToolTip = Controller.GetStringResource(3750);
        }
        /// <summary>
        /// Places the legend at the canvas origin.
        /// </summary>
        public bool AddLegend(LegendControl legend)
        {
            return (AddLegend(legend, 0.0, 0.0));
        }

        /// <summary>
        /// Forces a synchronous layout pass so ActualWidth and ActualHeight are current. It then
        /// re-measures each visible legend from startIndex onward through UpdateControl, without
        /// refreshing its rows. Hidden and non-legend children are skipped.
        /// </summary>
        private void UpdateDesignerCanvas(int startIndex)
        {
            //update the layout of designer canvas and frame size.
            if (_designerCanvas == null)
            {
                return;
            }
            _designerCanvas.UpdateLayout();

            //update all the legends frame size
            for (int i = startIndex; i < _designerCanvas.Children.Count; i++)
            {
                DesignerItem ditem = _designerCanvas.Children[i] as DesignerItem;
                if (ditem == null || ditem.Visibility != Visibility.Visible)
                {
                    continue;
                }

                LegendControl lc = ditem.Content as LegendControl;
                if (lc != null)
                {
                    UpdateControl(lc, false);
                }
            }
        }

        /// <summary>
        /// Stacks frames starting at (0,0) in two passes over children from startIndex: visible
        /// title frames first, then visible legends. Each item advances the cursor by its
        /// ActualHeight (vertical) or ActualWidth (horizontal). For example, in a vertical layout
        /// with a 30-high title and legends 100 and 80 high, the tops are 0, 30 and 130. Title
        /// frames end up first whatever their order among the children. The snap check box is
        /// cleared during the moves and restored afterwards.
        /// </summary>
        private void DoAutoArrange(bool bVerticalLayout,int startIndex)
        {
            if (_designerCanvas == null)
            {
                return;
            }
            UpdateDesignerCanvas(startIndex);

            bool? oldSnapGridSetting = _snapToGridCheckBox.IsChecked;
            _snapToGridCheckBox.IsChecked = false;

            // One cursor is shared by both passes, so the legends continue from where the last
            // title frame ended.
            Point pt = new Point(0.0, 0.0);

            //auto arrange title frames
            for (int i = startIndex; i < _designerCanvas.Children.Count; i++)
            {
                DesignerItem embeddedControl = _designerCanvas.Children[i] as DesignerItem;
                if (embeddedControl == null)
                {
                    continue;
                }
                if (embeddedControl.Visibility != Visibility.Visible)
                {
                    continue;
                }

                // The exact type is compared, so content of a derived type is not placed by either
                // pass.
                if (embeddedControl.Content.GetType() == typeof(LegendTextFrame))
                {
                    LegendTextFrame legendTextFrame = embeddedControl.Content as LegendTextFrame;
                    if (legendTextFrame != null)
                    {
                        UpdateTextControl(legendTextFrame);
                    }
                    // UpdateTextControl resizes the frame and calls UpdateLayout, so the
                    // ActualHeight or ActualWidth used for the advance below already reflects the
                    // new text size.
                    _designerCanvas.SetInitialPosition(embeddedControl, pt);
                    if (bVerticalLayout)
                    {
                        pt.Y += embeddedControl.ActualHeight;
                    }
                    else
                    {
                        pt.X += embeddedControl.ActualWidth;
                    }
                }
            }

            //auto arrange legend frames
            for (int i = startIndex; i < _designerCanvas.Children.Count; i++)
            {
                // Hidden or non-DesignerItem children are skipped and do not move the cursor, so
                // hidden legends leave no gap.
                DesignerItem embeddedControl = _designerCanvas.Children[i] as DesignerItem;
                if (embeddedControl == null)
                {
                    continue;
                }
                if (embeddedControl.Visibility != Visibility.Visible)
                {
                    continue;
                }

                if (embeddedControl.Content.GetType() == typeof(LegendControl))
                {
                    _designerCanvas.SetInitialPosition(embeddedControl, pt);
                    if (bVerticalLayout)
                    {
                        pt.Y += embeddedControl.ActualHeight;
                    }
                    else
                    {
                        pt.X += embeddedControl.ActualWidth;
                    }
                }
            }

            // Makes the canvas re-measure its extent after the items have moved.
            _designerCanvas.InvalidateMeasure();
            _snapToGridCheckBox.IsChecked = oldSnapGridSetting;
        }

        /// <summary>
        /// State for an arrange requested before all legend panels loaded. A later request
        /// overwrites an earlier pending one, and only the last request runs.
        /// </summary>
        private bool NeedToAutoArrange { get; set; }
        private bool AutoArrangeVerticalLayout { get; set; }
        private int AutoArrangeStartIndex { get; set; }
        /// <summary>
        /// Runs the arrange at once when every legend panel has loaded. Otherwise it stores the
        /// arguments for LegendControlFinishedLoading to use. Either way only one arrange happens
        /// per request.
        /// </summary>
        public void AutoArrange(bool bVerticalLayout, int startIndex)
        {
            if (AllChildrenFinishedLoading)
            {
                // Cancels any pending deferred arrange, since this call supersedes it.
                NeedToAutoArrange = false;
                // startIndex is a canvas child index, here and on the deferred path.
                DoAutoArrange(bVerticalLayout, startIndex);
            }
            else
            {
                AutoArrangeVerticalLayout = bVerticalLayout;
                AutoArrangeStartIndex = startIndex;
                NeedToAutoArrange = true;
            }
        }

        /// <summary>
        /// Arranges from canvas child 0, like the single-argument overload.
        /// </summary>
        public void AutoArrange(bool bVerticalLayout, double x, double y)
        {
            AutoArrange(bVerticalLayout);
        }

        public void AutoArrange(bool bVerticalLayout)
        {
            AutoArrange(bVerticalLayout, 0);
        }

        /// <summary>
        /// Receives selection, keyboard, context-menu and canvas-change callbacks. Several callers
        /// use it without a null check, so it must be set before the control is shown.
        /// </summary>
        public Controllers.ILegendDesignerController Controller { get; set; }

        /// <summary>
        /// The only null-safe route to the controller's content-changed notification. Removals,
        /// visibility changes, finished scrolls and most canvas events all go through it.
        /// </summary>
        private void NotifyWinContentsChanged()
        {
            if (Controller != null)
                Controller.NotifyWinContentsChanged();
        }

        /// <summary>
        /// Each event type is tested on its own. User-driven changes mark the layout as custom. A
        /// resized container re-flows that legend's columns, and a changed column count is pushed
        /// to the controller. A changed item count refreshes menu state, and grid setting changes
        /// are ignored; both of these suppress the general notification. Every other event type
        /// ends with NotifyWinContentsChanged.
        /// </summary>
        private void OnDesignerCanvasChanged(object sender, DesignerCanvasEventArgs e)
        {
            bool bNotify = true;
            // respond to events
            if (e.EventType == DesignerCanvasEventType.ModifiedThruUserInteraction)
            {
                // No null check on Controller here, unlike the branches below.
                Controller.SetCustomLayout();
            }

            // if they are changing the size of a rule legend frame - do an auto arrange
            // of the columns with the new size available
            if (e.EventType == DesignerCanvasEventType.ContainerSizeChanged)
            {
                // The original source must be a DesignerItem holding a LegendControl. Anything
                // else makes the null-conditional chain skip the call.
                var designerItem = e.OriginalSource as DesignerItem;
                var legendControl = designerItem?.Content as LegendControl;
                legendControl?.AutoArrangeColumns();
            }

            if (e.EventType == DesignerCanvasEventType.ColumnsNumberChanged)
            {
                var designerItem = e.OriginalSource as DesignerItem;
                var legendControl = designerItem?.Content as LegendControl;
                if (legendControl != null)
                {
                    Controller?.UpdateThemeColumnsNumber(legendControl);
                }
            }

            if (e.EventType == DesignerCanvasEventType.NumberOfItemsChanged)
            {
                Controller?.UpdateMenuItemState();
                bNotify = false;
            }

            if (e.EventType == DesignerCanvasEventType.GridSettingsChanged)
            {
                bNotify = false;
            }
            if (bNotify == true)
                NotifyWinContentsChanged();
        }

        /// <summary>
        /// PixelsEqual compares each change against zero with tolerance, so floating-point jitter
        /// from layout does not count as a scroll.
        /// </summary>
        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (!WpfHelper.PixelsEqual(0, e.HorizontalChange) || !WpfHelper.PixelsEqual(0, e.VerticalChange))
            {
                _didScroll = true;
            }
        }

        /// <summary>
        /// Preview events tunnel, so this runs even when a child later handles the mouse-up. That
        /// includes releasing the mouse after dragging a scroll bar.
        /// </summary>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            HandleScrollDoneChanging();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            HandleScrollDoneChanging();
        }

        /// <summary>
        /// The controller sees every key press before any child of this control does. Controller
        /// must be non-null here.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            Controller.NotifyKeyDown(e);
            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);
            HandleScrollDoneChanging();
        }

        /// <summary>
        /// Sends at most one notification per scroll episode and then clears the flag for the next
        /// one.
        /// </summary>
        private void HandleScrollDoneChanging()
        {
            //Ensure scrolling has stopped and contents are modified.Notify the Controller to provide action.
            if (_didScroll == true)
            {
                NotifyWinContentsChanged();
                _didScroll = false;
            }
        }

        /// <summary>
        /// Removes the first container whose content is this exact legend instance. It unhooks the
        /// Loaded and double-click handlers that AddLegend attached, lowers the loading counter to
        /// match the smaller legend total, and disposes the legend. An ApplicationException is
        /// swallowed, and other exceptions propagate.
        /// </summary>
        public void RemoveLegend(LegendControl legendControl)
        {
            try
            {
                if (_designerCanvas != null)
                {
                    foreach (DesignerItem item in _designerCanvas.Children)
                    {
                        if (item != null && item.Content == legendControl)
                        {
                            legendControl._itemsPanel.Loaded -= LegendControlFinishedLoading;
                            item.MouseDoubleClick -= this.OnMouseDoubleClick;
                            _designerCanvas.RemoveDesignerItem(item);
                            NumChildrenFinishedLoading--;
                            legendControl.Dispose();
                            NotifyWinContentsChanged();
                            break;
                        }
                    }
                }
            }
            catch (ApplicationException )
            { }
        }

       /// <summary>
       /// Title frames were never counted as loading children, so unlike RemoveLegend the counter
       /// is left alone and nothing is disposed.
       /// </summary>
       public void RemoveTitleFrame(LegendTextFrame legendTextFrame)
        {
            try
            {
                if (_designerCanvas != null)
                {
                    foreach (DesignerItem item in _designerCanvas.Children)
                    {
                        if (item != null && item.Content == legendTextFrame)
                        {
                            item.MouseDoubleClick -= this.OnMouseDoubleClick;
                            _designerCanvas.RemoveDesignerItem(item);
                            NotifyWinContentsChanged();
                            break;
                        }
                    }
                }
            }
            catch (ApplicationException ) { }
        }

        /// <summary>
        /// Takes effect only while the canvas exists. The constructor sets dark blue as the
        /// starting color.
        /// </summary>
        public void SetGuidelineSettings(Color color)
        {
            if (_designerCanvas != null)
            {
                _designerCanvas.GuidelineColor = color;
            }
        }

        /// <summary>
        /// ShowGrid is called first with snapping off. The toggle button and GridLinesVisible are
        /// then set; that setter calls ShowGrid again with the canvas's current snap state and
        /// restores the spacing. Snapping is applied last through the check box and SnapToGrid, so
        /// both setters raise PropertyChanged.
        /// </summary>
        public void SetGridSettings(Color color, bool showGrid, bool snapToGrid)
        {
            if (_designerCanvas != null)
            {
                _designerCanvas.ShowGrid(showGrid, false);
                _showGridButton.IsChecked = showGrid;
                GridLinesVisible = showGrid;

                _snapToGridCheckBox.IsChecked = snapToGrid;
                SnapToGrid = snapToGrid;
                _designerCanvas.GridlineColor = color;
            }
        }

        /// <summary>
        /// Matches by reference. Each selection entry is cast to DesignerItem, so a foreign entry
        /// would throw InvalidCastException.
        /// </summary>
        public bool IsLegendFrameSelected(LegendControl legendControl)
        {
            if (_designerCanvas != null)
            {
                foreach (var selected in _designerCanvas.SelectedItems)
                {
                    DesignerItem item = (DesignerItem)selected;
                    if (item != null && item.Content == legendControl)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool IsTitleFrameSelected(LegendTextFrame titleLegend)
        {
            if (_designerCanvas != null)
            {
                foreach (var selected in _designerCanvas.SelectedItems)
                {
                    DesignerItem item = (DesignerItem)selected;
                    if (item != null && item.Content == titleLegend)
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Leaves the canvas selection unchanged. It only sets the frame's SelectForRemove flag,
        /// and returns false when the frame is not on the canvas.
        /// </summary>
        public bool SelectTitleFrame(LegendTextFrame titleLegend)
        {
            if (_designerCanvas != null)
            {
                // find designer item
                foreach (DesignerItem item in _designerCanvas.Children)
                {
                    if (item != null && item.Content == titleLegend)
                    {
                        titleLegend.SelectForRemove = true;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Hiding uses Visibility.Hidden, so the container keeps its layout space while
        /// auto-arrange skips it. A hidden frame is also taken out of the selection. The controller
        /// is notified only when the visibility actually changes.
        /// </summary>
        public void SetLegendVisibility(LegendControl legendControl, bool bVisible)
        {
            if (_designerCanvas != null)
            {
                foreach (DesignerItem item in _designerCanvas.Children)
                {
                    if (item != null && item.Content == legendControl)
                    {
                        Visibility newVisibility = (bVisible == true) ? Visibility.Visible : Visibility.Hidden;
                        if (newVisibility != item.Visibility)
                        {
                            item.Visibility = newVisibility;
                            if(bVisible == false)
                            {
                                _designerCanvas.RemoveDesignerItemFromSelection(item);
                            }
                            NotifyWinContentsChanged();
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Raised when designer canvas is right-clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LegendDesignerPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The parent of the clicked visual decides the outcome. When it is a Thumb or a
            // RepeatButton, the parts of a scroll bar, no menu is requested. Otherwise the
            // controller is asked for its context menu and the event is left unhandled. If another
            // handler has already marked it handled, the controller is asked to report errors.
            var visual = e.OriginalSource as Visual;
            if (visual != null)
            {
                visual = MiVisualTreeHelper.FindParent<Visual>(visual);
                if (visual != null && visual.GetType() != typeof(Thumb) && visual.GetType() != typeof(RepeatButton))
                {
                    Controller.OnContextMenuRequested();
                    e.Handled = false;
                }
            }
            if (e.Handled)
            {
                Controller.ReportErrors(true);
            }
        }


        /// <summary>
        /// The controller hears about the change only when the canvas command could execute.
        /// </summary>
        public void ShowHideGuidelines(bool show)
        {
            if (_designerCanvas == null)
            {
                return;
            }
            if (_designerCanvas.ShowOrHideGuideLinesCommand.CanExecute(null))
            {
                _designerCanvas.ShowOrHideGuideLinesCommand.Execute(show);
                Controller?.OnGuidelinesChanged();
            }
        }

        public void RemoveAllGuidelines()
        {
            if (_designerCanvas == null)
            {
                return;
            }
            if (_designerCanvas.RemoveAllGuideLinesCommand.CanExecute(null))
            {
                _designerCanvas.RemoveAllGuideLinesCommand.Execute(null);
            }
        }

        /// <summary>
        /// Passes Controller as the command parameter. FrameProperties(object) needs it as an
        /// ILegendDesignerController, so with no controller nothing opens. The command is enabled
        /// only with exactly one selected item.
        /// </summary>
        public void FrameProperties()
        {
            if(_designerCanvas == null)
            {
                return;
            }
            if(FramePropertiesCommand.CanExecute(null))
            {
                FramePropertiesCommand.Execute(Controller);
            }
        }

        /// <summary>
        /// Double-clicking any frame opens its properties dialog, provided it is the only selected
        /// item.
        /// </summary>
        protected void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FrameProperties();
        }

        /// <summary>
        /// Converts to canvas units and clamps negative results to 0. For example, x = -5 places
        /// the item at the left edge. It returns false when the legend has no container on the
        /// canvas.
        /// </summary>
        public bool SetLegendPosition(LegendControl legend, double x, double y)
        {
            if (_designerCanvas != null)
            {
                Point pt = new Point(x * WpfHelper.GetWpfDeviceIndPixel, y * WpfHelper.GetWpfDeviceIndPixel);
                DesignerItem designerControl = GetDesignerItemForLegendControl(legend);
                if (designerControl != null)
                {
                    _designerCanvas.SetItemPosition(designerControl, Math.Max(0, pt.X), Math.Max(0, pt.Y));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The canvas position is scaled back to caller units with DeviceIndependentPixelValue.
        /// When the method returns false, x and y keep the values the caller passed in.
        /// </summary>
        public bool GetLegendPosition(LegendControl legend, ref double x, ref double y)
        {
            if (_designerCanvas != null)
            {
                DesignerItem designerControl = GetDesignerItemForLegendControl(legend);
                if (designerControl != null)
                {
                    _designerCanvas.GetItemPosition(designerControl, out x, out y);
                    x *= (WpfHelper.DeviceIndependentPixelValue);
                    y *= (WpfHelper.DeviceIndependentPixelValue);
                    return true;
                }
            }
            return false;
        }

        public bool GetTextFramePosition(LegendTextFrame textFrame, ref double x, ref double y)
        {
            if (_designerCanvas != null)
            {
                DesignerItem designerControl = GetDesignerItemForTitleFrame(textFrame);
                if (designerControl != null)
                {
                    _designerCanvas.GetItemPosition(designerControl, out x, out y);
                    x *= (WpfHelper.DeviceIndependentPixelValue);
                    y *= (WpfHelper.DeviceIndependentPixelValue);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An unset Height reads as NaN, so the rendered ActualHeight is used instead. The result
        /// is in caller units, and 0.0 means the legend is not on the canvas.
        /// </summary>
        public double GetLegendHeight(LegendControl legend)
        {
            DesignerItem item = GetDesignerItemForLegendControl(legend);
            if (item != null)
            {
                double hght = item.Height;
                if (double.IsNaN(hght))
                {
                    hght = item.ActualHeight;
                }
                return hght * WpfHelper.DeviceIndependentPixelValue;
            }
            return 0.0;
        }

        public int GetLegendZPriority(LegendControl legend)
        {
            return -1;
        }

        public int GetLegendItemNum(LegendControl legend)
        {
            return -1;
        }
        public string GetLegendFrameName(LegendControl legend)
        {
            return "";
        }
        public WpfBrush GetLegendBackgroundBrush(LegendControl legend)
        {
            return null;
        }
        public WpfPen GetLegendBorderPen(LegendControl legend)
        {
            return null;
        }

        /// <summary>
        /// Same fallback as GetLegendHeight, applied to the width.
        /// </summary>
        public double GetLegendWidth(LegendControl legend)
        {
            DesignerItem item = GetDesignerItemForLegendControl(legend);
            if (item != null)
            {
                double wdth = item.Width;
                if (double.IsNaN(wdth))
                {
                    wdth = item.ActualWidth;
                }
                return wdth * WpfHelper.DeviceIndependentPixelValue;
            }
            return 0.0;
        }

        /// <summary>
        /// Same NaN-to-actual fallback as for legends, but the container is found by title frame.
        /// </summary>
        public double GetTextFrameWidth(LegendTextFrame textFrame)
        {
            DesignerItem item = GetDesignerItemForTitleFrame(textFrame);
            if (item != null)
            {
                double wdth = item.Width;
                if (double.IsNaN(wdth))
                {
                    wdth = item.ActualWidth;
                }
                return wdth * WpfHelper.DeviceIndependentPixelValue;
            }
            return 0.0;
        }

        public double GetTextFrameHeight(LegendTextFrame textFrame)
        {
            DesignerItem item = GetDesignerItemForTitleFrame(textFrame);
            if (item != null)
            {
                double hght = item.Height;
                if (double.IsNaN(hght))
                {
                    hght = item.ActualHeight;
                }
                return hght * WpfHelper.DeviceIndependentPixelValue;
            }
            return 0.0;
        }

        /// <summary>
        /// Returns false when no canvas exists. Otherwise it returns the canvas's own result for
        /// moving the current selection.
        /// </summary>
        public bool MoveSelectedFrames()
        {
            bool bResult = false;
            if (_designerCanvas != null)
            {
                bResult = _designerCanvas.MoveSelectedDesignerItems();
            }
            return bResult;
        }

        /// <summary>
        /// Compares content by reference and returns the first match. Its title-frame counterpart
        /// below works the same way.
        /// </summary>
        private DesignerItem GetDesignerItemForLegendControl(LegendControl legend)
        {
            if (_designerCanvas != null)
            {
                foreach (DesignerItem item in _designerCanvas.Children)
                {
                    if (item != null && item.Content == legend)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        public bool CanRemoveAllGuideLines
        {

            get
            {
                return (_designerCanvas != null) && (_designerCanvas.RemoveAllGuideLinesCommand.CanExecute(null));
            }
        }

        /// <summary>
        /// True with at least one selected frame, whatever its kind.
        /// </summary>
        public bool CanRemoveFrames
        {
            get
            {
                return (_designerCanvas != null) && (_designerCanvas.SelectedItems.Count > 0);
            }
        }

        public bool CanEditProperties
        {
            get
            {
                return (_designerCanvas != null) && FramePropertiesCommand.CanExecute(null);
            }
        }

        /// <summary>
        /// The getter reads only the tray, while the setter shows or collapses both the tray and
        /// its border together.
        /// </summary>
        public bool IsToolBarVisible
        {
            get
            {
                return _toolBarTray.Visibility == Visibility.Visible;
            }
            set
            {
                if (IsToolBarVisible != value)
                {
                    _toolBarTray.Visibility = _toolBarBorder.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Runs for each toolbar resize and looks up the template's overflow button by name. An
        /// enabled button, meaning items overflowed, is shown fully opaque with the header visible.
        /// A disabled one is dimmed to 0.3, and its header is collapsed only during the first two
        /// such calls since the last tray resize.
        /// </summary>
        private void ToolbarSizechanged(object sender, SizeChangedEventArgs e)
        {
            var toolBar = sender as ToolBar;
            var button = toolBar?.Template.FindName("OverflowButton", toolBar) as ToggleButton;
            if (button != null)
            {
                //ToolBar will call ToolbarSizechanged multiple times, do nothing when it is hidden.
                if (button.IsEnabled)
                {
                    button.Opacity = 1;
                    var firstLabel = toolBar.Header as UIElement;
                    if (firstLabel != null)
                    {
                        firstLabel.Visibility = Visibility.Visible;//compensates for WPFToolkit bug
                    }
                }
                else
                {
                    button.Opacity = 0.3;
                    if (_iToolBarSizeChangedCount < 2)
                    {
                        var firstLabel = toolBar.Header as UIElement;
                        if (firstLabel != null)
                        {
                            firstLabel.Visibility = Visibility.Collapsed;//compensates for WPFToolkit bug
                        }
                    }
                }
                ++_iToolBarSizeChangedCount; // starts as 0, gets incremented when not visible
            }
        }

        #region Methods

        /// <summary>
        /// Stores the converted height on the legend as ContainerHeightRequested, so AddLegend
        /// reapplies it if the legend is added again. The container is resized as well when the
        /// legend is already on the canvas.
        /// </summary>
        public bool SetLegendHeight(LegendControl legend, double height)
        {
            if (legend != null)
            {
                double deviceScaled = height * WpfHelper.GetWpfDeviceIndPixel;
                legend.ContainerHeightRequested = deviceScaled;
                DesignerItem designerControl = GetDesignerItemForLegendControl(legend);
                designerControl?.SetContainerHeight(deviceScaled);
            }
            return false;
        }

        /// <summary>
        /// Width counterpart of SetLegendHeight, stored in ContainerWidthRequested.
        /// </summary>
        public bool SetLegendWidth(LegendControl legend, double width)
        {
            if (legend != null)
            {
                double deviceScaled = width * WpfHelper.GetWpfDeviceIndPixel;
                legend.ContainerWidthRequested = deviceScaled;
                DesignerItem designerControl = GetDesignerItemForLegendControl(legend);
                designerControl?.SetContainerWidth(deviceScaled);
            }
            return false;
        }


        /// <summary>
        /// Nothing is stored on the frame, so the width applies only to a container that already
        /// exists.
        /// </summary>
        public bool SetTextFrameWidth(LegendTextFrame textFrame, double width)
        {
            if (textFrame != null)
            {
                double deviceScaled = width * WpfHelper.GetWpfDeviceIndPixel;

                DesignerItem designerControl = GetDesignerItemForTitleFrame(textFrame);
                if (designerControl != null)
                {
                    designerControl.SetContainerWidth(deviceScaled);
                }
            }
            return false;
        }



        /// <summary>
        /// Column counts of zero or less, and counts equal to the current ColumnsNumber, change
        /// nothing. Otherwise the requested count is set and the legend's desired size is measured.
        /// The container gets explicit Width and Height, so GetLegendWidth and GetLegendHeight
        /// return those values instead of the actual size from then on.
        /// </summary>
        public void SetLegendColumns(LegendControl legend, int numColumns)
        {
            if (legend != null && numColumns > 0)
            {
                //check to see if new column setting changes nothing
                if (numColumns == legend.ColumnsNumber)
                {
                    return;
                }
                //changed the desired number of columns.
                legend.ColumnsRequested = numColumns;

                Size legendSize = legend.MeasureDesiredSize();

                DesignerItem designerControl = GetDesignerItemForLegendControl(legend);
                if (designerControl != null)
                {
                    designerControl.Height = legendSize.Height;
                    designerControl.Width = legendSize.Width;
                }
            }
        }

        /// <summary>
        /// A null legend, or an ApplicationException from setting LabelOrder, yields false.
        /// </summary>
        public bool SetLegendOrder(LegendControl legend, Order orderType)
        {
            bool bResult;
            if (legend != null)
            {
                try
                {
                    legend.LabelOrder = orderType;
                    bResult = true;
                }
                catch (ApplicationException )
                {
                    bResult = false;
                }
            }
            else
            {
                return false;
            }
            return bResult;
        }

        public bool SetLegendRowDisplayIndex(LegendControl legend, int rowIndexToChange, int newDisplayIndex)
        {
            if (legend != null)
            {
                if (legend.SetRowDisplayIndex(rowIndexToChange, newDisplayIndex) == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rows are refreshed only on request. Height is re-measured only when columns were
        /// requested or a reference sample is set, and the container's width is left alone.
        /// </summary>
        public void UpdateControl(LegendControl legend, bool bUpdateRowDisplay)
        {
            if (legend != null)
            {
                if (bUpdateRowDisplay)
                {
                    legend.RefreshView();
                }
                if (legend.ColumnsRequested > 0 || legend.ReferenceSample != null)
                {
                    Size legendSize = legend.MeasureDesiredSize();
                    DesignerItem item = GetDesignerItemForLegendControl(legend);
                    item?.SetContainerHeight(legendSize.Height);
                }
            }
        }

        /// <summary>
        /// Sizes the container to the text's desired size and lays it out at once. DoAutoArrange
        /// relies on this to read current ActualWidth and ActualHeight right after the call.
        /// </summary>
        public void UpdateTextControl(LegendTextFrame textFrame)
        {
            if (textFrame != null)
            {
                DesignerItem item = GetDesignerItemForTitleFrame(textFrame);
                if (item != null)
                {
                    Size textFrameSize = textFrame.MeasureDesiredSize();
                    item.Height = textFrameSize.Height;
                    item.Width = textFrameSize.Width;
                    item.UpdateLayout();
                }
            }
        }

        /// <summary>
        /// Gives keyboard focus to the control itself rather than to a child.
        /// </summary>
        public void SetFocusToContent()
        {
            Keyboard.Focus(this);
        }

        #endregion Methods
        #endregion

        #region ILegendTextView Members
        private void ToolbarTraySizeChanged(object sender, SizeChangedEventArgs e)
        {
            _iToolBarSizeChangedCount = 0; // must restart with all toolbars visible
        }

        #endregion

        #region ILegendDesignerGuiSettings Members

        /// <summary>
        /// Goes to the controller directly, without the QuickRefreshCommand check. Focus then moves
        /// to the clicked button.
        /// </summary>
        private void RefreshButtonClicked(object sender, RoutedEventArgs e)
        {
            Controller?.QuickRefresh();
            OnToolbarControlClicked(sender, e);
        }

        /// <summary>
        /// Works only when the canvas's visual parent is a ScrollContentPresenter. The viewport
        /// size is returned in WPF units with no caller-unit scaling. When the method returns
        /// false, width and height are left as passed in.
        /// </summary>
        public bool GetVisibleSize(ref double width, ref double height)
        {
            bool bResult = false;
            if (_designerCanvas != null)
            {
                ScrollContentPresenter scp = VisualTreeHelper.GetParent(_designerCanvas) as ScrollContentPresenter;
                if (scp != null)
                {
                    width = scp.ScrollOwner.ViewportWidth;
                    height = scp.ScrollOwner.ViewportHeight;
                    bResult = true;
                }
            }
            return bResult;
        }
        /// <summary>
        /// To control the view state,should not allow user interaction
        /// when there is a modal dialog associated with the control.
        /// 
        /// </summary>
        public void DisableLegendDesignerWindow()
        {
            // Disables only the canvas and the toolbar tray.
            if (_designerCanvas != null)
                _designerCanvas.IsEnabled = false;

            if (_toolBarTray != null)
                _toolBarTray.IsEnabled = false;
        }

        #endregion

        #region ILegendCommand Members

        /// <summary>
        /// Enabled when exactly one item is selected.
        /// </summary>
        public ICommand FramePropertiesCommand => _frameProperties ?? (_frameProperties = new RelayCommand(FrameProperties, CanFrameProperties));

        private bool CanFrameProperties(object o)
        {
            // With no canvas the lifted comparison null == 1 is false, so the command is disabled.
            return _designerCanvas?.SelectedItems.Count == 1;
        }

        /// <summary>
        /// Converts the selected container's canvas index into its position among frames of the
        /// same kind, because the controller's dialogs count legends and title frames separately.
        /// For example, with children [title, legend, title, legend], selecting child 3 opens
        /// legend dialog 1, and selecting child 2 opens title dialog 1.
        /// </summary>
        public void FrameProperties(object o)
        {
            if(_designerCanvas == null)
            {
                return;
            }
            Controllers.ILegendDesignerController utilityController = o as Controllers.ILegendDesignerController;
            if (utilityController == null)
            {
                return;
            }

            if (_designerCanvas.SelectedItems.Count == 1)
            {
                UIElement element = _designerCanvas.SelectedItems[0] as UIElement;
                int iElemntIndex = _designerCanvas.Children.IndexOf(element);
                var designerItem = element as DesignerItem;
                if (designerItem != null)
                {
                    if (designerItem.Content.GetType() == typeof(LegendTextFrame))
                    {
                        iElemntIndex = GetCorrectIndex(iElemntIndex, true);
                        if (iElemntIndex >= 0)
                        {
                            utilityController.OnTitleFramePropertiesDialog(iElemntIndex);
                        }
                    }
                    else if (designerItem.Content.GetType() == typeof(LegendControl))
                    {
                        iElemntIndex = GetCorrectIndex(iElemntIndex, false);
                        if (iElemntIndex >= 0)
                        {
                            utilityController.OnFramePropertiesDialog(iElemntIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each canvas index whose content is exactly the requested kind to that item's
        /// ordinal among its kind. For children [legend, title, legend] and legends, the map is 0→0
        /// and 2→1. Indexes of the other kind, or any index when the canvas is missing, give -1.
        /// </summary>
        private int GetCorrectIndex(int uiElemntIndex, bool checkForTitleFrame)
        {
            if (_designerCanvas != null)
            {
                Dictionary<int, int> dicCorrectIndex = new Dictionary<int, int>();
                int correctIndex = 0;
                int designerIndex = 0;
                foreach (DesignerItem designerItem in _designerCanvas.Children)
                {
                    if ((designerItem.Content.GetType() == typeof(LegendControl)) && checkForTitleFrame == false)
                    {
                        dicCorrectIndex.Add(designerIndex, correctIndex);
                        ++correctIndex;
                    }
                    if ((designerItem.Content.GetType() == typeof(LegendTextFrame)) && checkForTitleFrame == true)
                    {
                        dicCorrectIndex.Add(designerIndex, correctIndex);
                        ++correctIndex;
                    }
                    ++designerIndex;
                }
                if (dicCorrectIndex.ContainsKey(uiElemntIndex))
                {
                    return dicCorrectIndex[uiElemntIndex];
                }
            }
            return -1;
        }

        /// <summary>
        /// Inverse of GetCorrectIndex for legends, mapping a legend's ordinal to its canvas index.
        /// For children [title, legend, legend], ordinal 1 gives 2. Unknown ordinals give -1.
        /// </summary>
        private int GetCorrectLegendUIIndex(int designerItemIndex)
        {
            if (_designerCanvas != null)
            {
                Dictionary<int, int> dicCorrectIndex = new Dictionary<int, int>();
                int correctIndex = 0;
                int designerIndex = 0;
                foreach (DesignerItem designerItem in _designerCanvas.Children)
                {
                    if ((designerItem.Content.GetType() == typeof(LegendControl)))
                    {
                        dicCorrectIndex.Add(correctIndex, designerIndex);
                        ++correctIndex;
                    }
                    ++designerIndex;
                }
                if (dicCorrectIndex.ContainsKey(designerItemIndex))
                {
                    return dicCorrectIndex[designerItemIndex];
                }
            }
            return -1;
        }

        public ICommand ModifyThematicCommand => _modifyThematicCommand ?? (_modifyThematicCommand = new RelayCommand(ModifyThematic, CanModifyThematic));

        /// <summary>
        /// Requires a canvas, a controller, exactly one selected item, and the controller's
        /// confirmation that the item is a theme frame. The raw canvas child index is passed, not a
        /// per-kind ordinal.
        /// </summary>
        private bool CanModifyThematic(object o)
        {
            if(_designerCanvas == null)
            {
                return false;
            }
            if(Controller == null)
            {
                return false;
            }

            if (_designerCanvas.SelectedItems.Count != 1)
            {
                return false;
            }

            var isFeatureLayerFrame = false;
            var element = _designerCanvas.SelectedItems[0] as UIElement;
            var elemntIndex = _designerCanvas.Children.IndexOf(element);
            if (elemntIndex >= 0)
            {
                isFeatureLayerFrame = Controller.IsThemeFrame(elemntIndex);
            }
            return isFeatureLayerFrame;
        }

        /// <summary>
        /// Repeats the CanModifyThematic check because ModifyTheme calls this directly, bypassing
        /// the command's enablement.
        /// </summary>
        public void ModifyThematic(object o)
        {
            if (_designerCanvas == null)
            {
                return;
            }
            if (Controller == null)
            {
                return;
            }

            if(!CanModifyThematic(o))
            {
                return;
            }

            var element = _designerCanvas.SelectedItems[0] as UIElement;
            var elemntIndex = _designerCanvas.Children.IndexOf(element);
            if(elemntIndex >= 0)
            {
                Controller.OnModifyThematics(elemntIndex);
            }
        }

        public void ModifyTheme()
        {
            ModifyThematic(null);
        }

        public ICommand QuickRefreshCommand => _quickRefreshCommand ?? (_quickRefreshCommand = new RelayCommand(OnQuickRefresh, CanQuickRefresh));

        /// <summary>
        /// Depends only on the canvas and Controller being present, not on the selection.
        /// </summary>
        private bool CanQuickRefresh(object o)
        {
            if (_designerCanvas == null)
            {
                return false;
            }
            if (Controller == null)
            {
                return false;
            }
            return true;
        }

        public void OnQuickRefresh(object o)
        {
            if(!CanQuickRefresh(o))
            {
                return;
            }
            Controller.QuickRefresh();
        }

        public void QuickRefresh()
        {
            OnQuickRefresh(null);
        }

        /// <summary>
        /// The toggle and guideline wrappers below run the same code as their commands, without
        /// consulting any CanExecute.
        /// </summary>
        public void ToggleGrid()
        {
            this.ExecuteToggleGridLines(null);
        }

        public void ToggleSnapToGrid()
        {
            this.ExecuteSnapToGrid(null);
        }

        public void AddHorizontalGuideline()
        {
            this.ExecuteAddHorizontalGuideline(null);
        }

        public void AddVerticalGuideline()
        {
            this.ExecuteAddVerticalGuideline(null);
        }

        public bool GetGuidelineVisibility()
        {
            return (_designerCanvas != null) && _designerCanvas.GuidelinesAreVisible;
        }

        /// <summary>
        /// The horizontal check governs top and bottom snapping, and the vertical check governs
        /// left and right, matching the snap commands below.
        /// </summary>
        public bool CanSnapToGuideline(bool bHorizontal)
        {
            if (_designerCanvas != null)
            {
                if (bHorizontal)
                {
                    return _designerCanvas.CanSnapToHorizGuideline(null);
                }
                return _designerCanvas.CanSnapToVertGuideline(null);
            }
            return false;
        }

        public void SnapToLeftGuideline()
        {
            _designerCanvas?.SnapToLeftGuideline();
        }

        public void SnapToRightGuideline()
        {
            _designerCanvas?.SnapToRightGuideline();
        }

        public void SnapToTopGuideline()
        {
            _designerCanvas?.SnapToTopGuideline();
        }

        public void SnapToBottomGuideline()
        {
            _designerCanvas?.SnapToBottomGuideline();
        }

        /// <summary>
        /// Swaps the check box border to the system highlight brush while it has keyboard focus.
        /// The previous brush is kept in one shared field, so it holds the brush of the most
        /// recently focused box.
        /// </summary>
        private void CheckBoxKeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            var cBox = sender as CheckBox;
            if (cBox == null)
            {
                return;
            }

            if (e.NewFocus == cBox)
            {
                _checkBoxBrush = cBox.BorderBrush;
                cBox.BorderBrush = SystemColors.HighlightBrush;
            }
            else
            {
                if (_checkBoxBrush != null)
                {
                    cBox.BorderBrush = _checkBoxBrush;
                }
            }
        }

        /// <summary>
        /// Moves keyboard focus to the clicked button. Senders that are not ButtonBase are ignored.
        /// </summary>
        private void OnToolbarControlClicked(object sender, RoutedEventArgs e)
        {
            (sender as ButtonBase)?.Focus();
        }

        /// <summary>
        /// Same conversion and clamping to non-negative coordinates as SetLegendPosition, applied
        /// to a title frame's container.
        /// </summary>
        public bool SetTitleFramePosition(LegendTextFrame legend, double x, double y)
        {
            if (_designerCanvas != null)
            {
                Point pt = new Point(x * WpfHelper.GetWpfDeviceIndPixel, y * WpfHelper.GetWpfDeviceIndPixel);
                DesignerItem designerControl = GetDesignerItemForTitleFrame(legend);
                if (designerControl != null)
                {
                    _designerCanvas.SetItemPosition(designerControl, Math.Max(0, pt.X), Math.Max(0, pt.Y));
                    return true;
                }
            }
            return false;
        }

        private DesignerItem GetDesignerItemForTitleFrame(LegendTextFrame legend)
        {
            if (_designerCanvas != null)
            {
                foreach (DesignerItem item in _designerCanvas.Children)
                {
                    if (item != null && item.Content == legend)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// These aliases return the same command instances as the properties they name, so both
        /// names share one object and its CanExecute state.
        /// </summary>
        public ICommand ModifyThemeCommand => ModifyThematicCommand;

        public ICommand ToggleGridLinesCommand => ToggleGridCommand;

        public ICommand SnapToGridCommand => ToggleSnapToGridCommand;

        public ICommand LegendQuickRefreshCommand => QuickRefreshCommand;

        /// <summary>
        /// The setter keeps the canvas's current snap state. It restores the grid spacing only when
        /// the grid is turned on, and raises PropertyChanged even when the value did not change.
        /// </summary>
        public bool GridLinesVisible
        {
            get
            {
                if (_designerCanvas == null)
                {
                    return false;
                }
                return _designerCanvas.GridDisplay;
            }
            set
            {
                if (_designerCanvas == null)
                {
                    return;
                }

                double gridSize = _designerCanvas.GridSize;
                _designerCanvas.ShowGrid(value, _designerCanvas.SnapToGridEnabled);

                // RESTORE the grid size
                if(value)
                {
                    _designerCanvas.GridSize = gridSize;
                }

                OnPropertyChanged("GridLinesVisible");
            }
        }

        /// <summary>
        /// Built with no CanExecute delegate.
        /// </summary>
        public ICommand ToggleGridCommand => _toggleGridLinesCommand ?? (_toggleGridLinesCommand = new RelayCommand(ExecuteToggleGridLines));

        /// <summary>
        /// Flips the canvas's current display state through GridLinesVisible, so spacing is
        /// restored and listeners are notified.
        /// </summary>
        private void ExecuteToggleGridLines(object o)
        {
            if (_designerCanvas == null)
            {
                return;
            }
            GridLinesVisible = !_designerCanvas.GridDisplay;
        }

        /// <summary>
        /// Reads and writes the canvas's own flag. It does not change _snapToGridCheckBox, which
        /// SetGridSettings sets separately.
        /// </summary>
        public bool SnapToGrid
        {
            get
            {
                if (_designerCanvas == null)
                {
                    return false;
                }
                return _designerCanvas.SnapToGridEnabled;
            }
            set
            {
                if (_designerCanvas == null)
                {
                    return;
                }
                _designerCanvas.SnapToGridEnabled = value;
                OnPropertyChanged("SnapToGrid");
            }
        }


        public ICommand ToggleSnapToGridCommand => _snapToGridCommand ?? (_snapToGridCommand = new RelayCommand(ExecuteSnapToGrid));

        /// <summary>
        /// Toggles through SnapToGrid so PropertyChanged fires.
        /// </summary>
        private void ExecuteSnapToGrid(object o)
        {
            if (_designerCanvas == null)
            {
                return;
            }
            SnapToGrid = !_designerCanvas.SnapToGridEnabled;
        }

        /// <summary>
        /// Static access to the spacing table that GridSizeIndex indexes into.
        /// </summary>
        public static double[] GridSizePixels => _gridSizesPixels;

        /// <summary>
        /// Ignored before the canvas exists or for negative values. Otherwise it applies the
        /// spacing, forces re-measure and redraw, and notifies. For example, setting 4 gives a
        /// 30-pixel grid.
        /// </summary>
        public int GridSizeIndex
        {
            get
            {
                return _gridSizeIndex;
            }
            set
            {
                if (_designerCanvas != null && value >= 0)
                {
                    _gridSizeIndex = value;
                    _designerCanvas.GridSize = _gridSizesPixels[_gridSizeIndex];
                    Invalidate();
                    OnPropertyChanged("GridSizeIndex");
                }
            }
        }

        /// <summary>
        /// Both add-guideline commands are enabled only while guidelines are shown on the canvas.
        /// </summary>
        public ICommand AddHorizontalGuidelineCommand => _addHorizGuidelineCommand ?? (_addHorizGuidelineCommand = new RelayCommand(ExecuteAddHorizontalGuideline, CanExecuteAddHorizontalGuideline));

        private void ExecuteAddHorizontalGuideline(object o)
        {
            _designerCanvas?.AddHorizontalGuideLineCommand.Execute(o);
        }

        private bool CanExecuteAddHorizontalGuideline(object o)
        {
            return _designerCanvas?.GuidelinesAreVisible ?? false;
        }

        public ICommand AddVerticalGuidelineCommand => _addVertGuidelineCommand ?? (_addVertGuidelineCommand = new RelayCommand(ExecuteAddVerticalGuideline, CanExecuteAddVerticalGuideline));

        private void ExecuteAddVerticalGuideline(object o)
        {
            _designerCanvas?.AddVerticalGuideLineCommand.Execute(o);
        }

        private bool CanExecuteAddVerticalGuideline(object o)
        {
            return _designerCanvas?.GuidelinesAreVisible ?? false;
        }

        /// <summary>
        /// Top and bottom snapping are enabled by the canvas's horizontal-guideline check, and left
        /// and right snapping by its vertical one. The Loaded handler assigns these four commands
        /// to the toolbar buttons.
        /// </summary>
        public ICommand SnapToTopGuidelineCommand => _snapToTopGuidelineCommand ?? (_snapToTopGuidelineCommand = new RelayCommand(ExecuteSnapToTopGuideline, CanExecuteSnapToTopGuideline));

        private void ExecuteSnapToTopGuideline(object o)
        {
            _designerCanvas?.SnapToTopGuideline();
        }

        private bool CanExecuteSnapToTopGuideline(object o)
        {
            return _designerCanvas?.CanSnapToHorizGuideline(o) ?? false;
        }

        public ICommand SnapToBottomGuidelineCommand => _snapToBottomGuidelineCommand ?? (_snapToBottomGuidelineCommand = new RelayCommand(ExecuteSnapToBottomGuideline, CanExecuteSnapToBottomGuideline));

        private void ExecuteSnapToBottomGuideline(object o)
        {
            _designerCanvas?.SnapToBottomGuideline();
        }

        private bool CanExecuteSnapToBottomGuideline(object o)
        {
            return _designerCanvas?.CanSnapToHorizGuideline(o) ?? false;
        }

        public ICommand SnapToLeftGuidelineCommand => _snapToLeftGuidelineCommand ?? (_snapToLeftGuidelineCommand = new RelayCommand(ExecuteSnapToLeftGuideline, CanExecuteSnapToLeftGuideline));

        private void ExecuteSnapToLeftGuideline(object o)
        {
            _designerCanvas?.SnapToLeftGuideline();
        }

        private bool CanExecuteSnapToLeftGuideline(object o)
        {
            return _designerCanvas?.CanSnapToVertGuideline(o) ?? false;
        }

        public ICommand SnapToRightGuidelineCommand => _snapToRightGuidelineCommand ?? (_snapToRightGuidelineCommand = new RelayCommand(ExecuteSnapToRightGuideline, CanExecuteSnapToRightGuideline));

        private void ExecuteSnapToRightGuideline(object o)
        {
            _designerCanvas?.SnapToRightGuideline();
        }

        private bool CanExecuteSnapToRightGuideline(object o)
        {
            return _designerCanvas?.CanSnapToVertGuideline(o) ?? false;
        }
        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised for GridLinesVisible, SnapToGrid and GridSizeIndex.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        /// <summary>
        /// Invalidates both the measure pass and rendering, so a spacing change both resizes and
        /// redraws the canvas.
        /// </summary>
        public void Invalidate()
        {
            if (_designerCanvas != null)
            {
                _designerCanvas.InvalidateMeasure();
                _designerCanvas.InvalidateVisual();
            }
        }

        #region IDisposable

        /// <summary>
        /// Release the resources this object uses.
        /// </summary>
        /// <param name="disposing">true if called from the public <see cref="LegendDesignerControl"/>
        /// <see>System.IDisposable.Dispose()</see> method.
        /// false if called by the framework during Finalize.</param>
        protected virtual void Dispose(bool disposing)
        {
            // On the finalizer path (disposing false) only the flag is set, and no other objects
            // are touched.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Release any managed objects.
                    ScrollViewer sv = MiVisualTreeHelper.FindChild<ScrollViewer>(_grid);
                    // The viewer is found again by searching the visual tree, because the
                    // constructor did not keep a reference to it.
                    if (sv != null)
                    {
                        sv.ScrollChanged -= OnScrollChanged;
                    }

                    if (_designerCanvas != null)
                    {
                        _designerCanvas.DesignerCanvasChanged -= OnDesignerCanvasChanged;
                        _designerCanvas.PreviewMouseRightButtonUp -= LegendDesignerPreviewMouseRightButtonUp;
                        _designerCanvas.SelectedItems.CollectionChanged -= SelectedItemsCollectionChanged;
                        // The canvas is disposed after its handlers are detached, so none of this
                        // control's handlers remain attached to it.
                        _designerCanvas.Dispose();
                    }
                    this.Loaded -= LegendDesignerControl_Loaded;
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Release the resources this object uses.
        /// </summary>
        public void Dispose()
        {
            // Cleanup is already done, so the finalizer is suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="LegendDesignerControl"/> class.
        /// </summary>
        ~LegendDesignerControl()
        {
            Dispose(false);
        }

        #endregion

        
    }
}
