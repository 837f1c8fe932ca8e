/*
 * Hosts a legend as a WPF frame control that shows its rows either as items laid out by a
 * ColumnPanel or as a single color bar with min and max end labels, plus an optional title,
 * subtitle and reference sample. All rows live in one ObservableCollection that is seen through
 * two CollectionViewSources: a filtered view that hides rows whose IsVisible is false and serves
 * as the DataContext, and an unfiltered view that the index-based accessors use to find rows by
 * sorted position. Setting LabelOrder re-sorts both views through LegendSorter, and row edits
 * notify the color bar end labels. The ColumnPanel is looked up in the visual tree on demand, so
 * column arrangement and the label width cap only reach it once Loaded has found it. When
 * UseSharedSizeColumns is on, every layout pass measures each row's text parts and gives matching
 * parts one common width so the columns line up.
 */
using TeltaTro.MelsaNex.Base;
using TeltaTro.MelsaNex.Controllers;
using TeltaTro.MelsaNex.Interop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Interaction logic for LegendControl.xaml.
    /// </summary>
    public partial class LegendControl : BasicFrameControl, IDisposable, IFrame
    {
        /// <summary>
        /// Creates a legend from its flags only; title and subtitle stay null until they are set.
        /// </summary>
        public LegendControl(LegendFlags legendFlags)
        {
            // The flags are stored before Initialize because their setter only raises change
            // notifications and touches none of the named XAML elements.
            LegendFlags = legendFlags;
            Initialize();
        }

        /// <summary>
        /// Empty strings for title or subtitle are stored as null by their setters, the same as
        /// passing null.
        /// </summary>
        public LegendControl(LegendFlags legendFlags, string title, string subtitle)
        {
            LegendFlags = legendFlags;
            Title = title;
            Subtitle = subtitle;
            Initialize();
        }

        /// <summary>
        /// Becomes true in LegendControlLoaded once a ColumnPanel has been found; until then the
        /// label-width helpers return the cached field instead of querying the panel.
        /// </summary>
        private bool _columnPanelInitted;

        /// <summary>
        /// Shared by both constructors: wires the Loaded and LayoutUpdated handlers, builds the row
        /// collection and its two views, then loads the XAML. InitializeComponent runs last, so the
        /// named parts such as _gridColorBar and _itemsPanel are not available to anything earlier
        /// in this method, and properties that touch them must not be set before it.
        /// </summary>
        private void Initialize()
        {
            Loaded += LegendControlLoaded;
            LayoutUpdated += LegendControlLayoutUpdated;
            LegendRows = new ObservableCollection<LegendRowVm>();
            // The filtered view drives what is displayed; both views take the current UI culture
            // so culture-aware sorting and comparison follow the user's language.
            LegendRowsView = new CollectionViewSource
            {
                Source = LegendRows,
                Culture = System.Threading.Thread.CurrentThread.CurrentUICulture
            };
            LegendRowsView.Filter += LegendRowsViewFilter;
            // Exposing the filtered view rather than the raw collection means bound item lists
            // show only visible rows, in the sorted order.
            base.DataContext = LegendRowsView.View;
            _columnPanelInitted = false;

            // A second view over the same rows with no filter; GetRow uses it so that positional
            // lookups still count hidden rows while following the sort order.
            LegendRowsUnfilteredView = new CollectionViewSource
            {
                Source = LegendRows,
                Culture = System.Threading.Thread.CurrentThread.CurrentUICulture
            };

            InitializeComponent();
        }

        /// <summary>
        /// Filter for the displayed view. Items that are not LegendRowVm keep the default
        /// acceptance, and a row is hidden only when its IsVisible is false. The filter is applied
        /// when the view evaluates it, for example on a refresh through RefreshView.
        /// </summary>
        static void LegendRowsViewFilter(object sender, FilterEventArgs e)
        {
            if (!(e.Item is LegendRowVm legendRowVm)) return;

            e.Accepted = ((LabelRow)legendRowVm).IsVisible;
        }

        #region Properties

        /// <summary>
        /// Size in points used when a caller passes a font size of zero or less.
        /// </summary>
        private const double FallbackFontSize = 8.0;

        private string _title = null;

        /// <summary>
        /// Null and the empty string are treated as the same value, so assigning either to a null
        /// title raises no notification.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set
            {
                string tVal = string.IsNullOrEmpty(value) ? null : value;
                if (_title == tVal) return;
                _title = tVal;
                NotifyPropertyChanged(nameof(Title));
            }
        }

        private bool _displayAsColorBar = false;

        /// <summary>
        /// Switches between color bar mode and the item list. There is no equality check, so every
        /// assignment raises a notification and reapplies visibility. The named grids must already
        /// exist, so this cannot be set before InitializeComponent has run.
        /// </summary>
        public bool DisplayAsColorBar
        {
            get { return _displayAsColorBar; }
            set
            {
                _displayAsColorBar = value;
                NotifyPropertyChanged(nameof(DisplayAsColorBar));

                if (_displayAsColorBar)
                {
                    _gridColorBar.Visibility = Visibility.Visible;
                    _itemsPanel.Visibility = Visibility.Collapsed;

                    // handling for grouped column arrangement
                    var columnPanel = MiVisualTreeHelper.FindChild<ColumnPanel>(this);
                    // FindChild returns null when no ColumnPanel is in the visual tree yet; then
                    // only the two named elements are toggled.
                    if (columnPanel != null)
                        columnPanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _gridColorBar.Visibility = Visibility.Collapsed;
                    _itemsPanel.Visibility = Visibility.Visible;

                    // handling for grouped column arrangement
                    var columnPanel = MiVisualTreeHelper.FindChild<ColumnPanel>(this);
                    if (columnPanel != null)
                        columnPanel.Visibility = Visibility.Visible;
                }
            }
        }
      
        private Orientation _colorBarOrientation = Orientation.Vertical;

        /// <summary>
        /// Exactly one of the vertical and horizontal label grids is visible at a time. Both swatch
        /// sizes are re-notified because their formulas swap with the orientation.
        /// </summary>
        public Orientation ColorBarOrientation
        {
            get { return _colorBarOrientation; }
            set
            {
                if (_colorBarOrientation == value)
                    return;

                _colorBarOrientation = value;

                if (_colorBarOrientation == Orientation.Vertical)
                {
                    _gridVerticalLabels.Visibility = Visibility.Visible;
                    _gridHorizontalLabels.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _gridVerticalLabels.Visibility = Visibility.Collapsed;
                    _gridHorizontalLabels.Visibility = Visibility.Visible;
                }

                NotifyPropertyChanged(nameof(ColorBarOrientation));
                NotifyPropertyChanged(nameof(ColorBarSwatchWidth));
                NotifyPropertyChanged(nameof(ColorBarSwatchHeight));
            }
        }

        /// <summary>
        /// Label of the first row in the displayed, filtered and sorted view, or an empty string
        /// when not in color bar mode or when the view has no rows. Reading it moves the view's
        /// current item to the first row as a side effect.
        /// </summary>
        public string ColorBarMinLabel
        {
            get
            {
                if (DisplayAsColorBar)
                {
                    if (LegendRowsView.View.MoveCurrentToFirst())
                    {
                        var legendRowVm = LegendRowsView.View.CurrentItem as LegendRowVm;
                        if (legendRowVm != null)
                            return legendRowVm.Label;
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Mirror of ColorBarMinLabel using the last displayed row; reading it leaves the view's
        /// current item on the last row.
        /// </summary>
        public string ColorBarMaxLabel
        {
            get
            {
                if (DisplayAsColorBar)
                {
                    if (LegendRowsView.View.MoveCurrentToLast())
                    {
                        var legendRowVm = LegendRowsView.View.CurrentItem as LegendRowVm;
                        if (legendRowVm != null)
                            return legendRowVm.Label;
                    }
                }
                return "";
            }
        }

        private string _subtitle = null;

        public string Subtitle
        {
            get { return _subtitle; }
            set
            {
                string tVal = string.IsNullOrEmpty(value) ? null : value;
                if (_subtitle == tVal) return;
                _subtitle = tVal;
                NotifyPropertyChanged(nameof(Subtitle));
            }
        }

        private ISwatchDrawing _referenceSample;

        /// <summary>
        /// The assigned drawing is frozen before it is stored. Its Width and Height are copied into
        /// ReferenceSampleWidth and ReferenceSampleHeight, which raise their own notifications;
        /// assigning null keeps the previous sizes.
        /// </summary>
        public ISwatchDrawing ReferenceSample
        {
            get { return _referenceSample; }
            set
            {
                if (ReferenceEquals(_referenceSample, value)) return;
                value?.Freeze();
                _referenceSample = value;
                NotifyPropertyChanged(nameof(ReferenceSample));
                if (_referenceSample != null)
                {
                    ReferenceSampleWidth = _referenceSample.Width;
                    ReferenceSampleHeight = _referenceSample.Height;
                }
            }
        }

        private int _regionSampleWidth;

        /// <summary>
        /// CompareTo returning 0 means the value is unchanged, in which case no notification is
        /// raised; the other integer and double size setters below follow the same rule.
        /// </summary>
        public int RegionSampleWidth
        {
            get { return _regionSampleWidth; }
            set
            {
                if (_regionSampleWidth.CompareTo(value) == 0) return;
                _regionSampleWidth = value;
                NotifyPropertyChanged(nameof(RegionSampleWidth));
            }
        }

        private int _regionSampleHeight;

        public int RegionSampleHeight
        {
            get { return _regionSampleHeight; }
            set
            {
                if (_regionSampleHeight.CompareTo(value) == 0) return;
                _regionSampleHeight = value;
                NotifyPropertyChanged(nameof(RegionSampleHeight));
            }
        }

        private int _lineSampleWidth;

        public int LineSampleWidth
        {
            get { return _lineSampleWidth; }
            set
            {
                if (_lineSampleWidth.CompareTo(value) == 0) return;
                _lineSampleWidth = value;
                NotifyPropertyChanged(nameof(LineSampleWidth));
            }
        }

        /// <summary>
        /// Backing field for ColorBarWidth; both swatch size properties are computed partly from
        /// it.
        /// </summary>
        private double _colorbarWidth;

        /// <summary>
        /// Raises a notification for the swatch dimension computed from this width rather than for
        /// ColorBarWidth itself: in horizontal mode the width becomes the swatch height, in
        /// vertical mode the swatch width.
        /// </summary>
        public double ColorBarWidth
        {
            get { return _colorbarWidth; }
            set
            {
                if (_colorbarWidth.CompareTo(value) == 0) return;
                _colorbarWidth = value;
                NotifyPropertyChanged(IsHorizontal ? nameof(ColorBarSwatchHeight) : nameof(ColorBarSwatchWidth));
            }
        }

        private double _colorbarHeight;

        /// <summary>
        /// Like ColorBarWidth, notifies only the swatch dimension that this height is divided into,
        /// which depends on the orientation.
        /// </summary>
        public double ColorBarHeight
        {
            get { return _colorbarHeight; }
            set
            {
                if (_colorbarHeight.CompareTo(value) == 0) return;
                _colorbarHeight = value;
                NotifyPropertyChanged(IsHorizontal ? nameof(ColorBarSwatchWidth) : nameof(ColorBarSwatchHeight));
            }
        }

        /// <summary>
        /// Horizontal mode divides ColorBarHeight by the number of rows; vertical mode uses
        /// ColorBarWidth as is. The count is LegendRows.Count, so hidden rows are included, and
        /// with zero rows the result is 0.0 instead of a division by zero.
        /// </summary>
        public double ColorBarSwatchWidth => IsHorizontal ? LegendRows.Count > 0 ? ColorBarHeight / LegendRows.Count : 0.0 : ColorBarWidth;

        /// <summary>
        /// Vertical mode splits ColorBarHeight among the rows: a height of 200 with 4 rows gives
        /// swatches 50 high. Horizontal mode uses ColorBarWidth as every swatch's height.
        /// </summary>
        public double ColorBarSwatchHeight => IsHorizontal ? ColorBarWidth : LegendRows.Count > 0 ? ColorBarHeight / LegendRows.Count : 0.0;

        public bool IsHorizontal => ColorBarOrientation == Orientation.Horizontal;

        private double _referenceSampleWidth;

        /// <summary>
        /// Equality goes through WpfHelper.DoublesEqual with Double.Epsilon as the tolerance, so
        /// only effectively identical values are skipped.
        /// </summary>
        public double ReferenceSampleWidth
        {
            get { return _referenceSampleWidth; }
            set
            {
                if (WpfHelper.DoublesEqual(_referenceSampleWidth, value, Double.Epsilon)) return;
                _referenceSampleWidth = value;
                NotifyPropertyChanged(nameof(ReferenceSampleWidth));
            }
        }

        private double _referenceSampleHeight;

        public double ReferenceSampleHeight
        {
            get { return _referenceSampleHeight; }
            set
            {
                if (WpfHelper.DoublesEqual(_referenceSampleHeight, value, Double.Epsilon)) return;
                _referenceSampleHeight = value;
                NotifyPropertyChanged(nameof(ReferenceSampleHeight));
            }
        }

        /// <summary>
        /// Starts fully opaque.
        /// </summary>
        private double _bitmapOpacity = 1.0;

        public double BitmapOpacity
        {
            get { return _bitmapOpacity; }
            set
            {
                if (WpfHelper.DoublesEqual(_bitmapOpacity, value, Double.Epsilon)) return;
                _bitmapOpacity = value;
                NotifyPropertyChanged(nameof(BitmapOpacity));
            }
        }

        private Order _labelOrder;

        /// <summary>
        /// Orders that ValidateLabelOrder rejects for the current flags are ignored without any
        /// notice. An accepted order re-sorts both the displayed and the unfiltered view so that
        /// display order and index lookups through GetRow agree, then refreshes the color bar end
        /// labels because the first and last rows may have changed.
        /// </summary>
        public Order LabelOrder
        {
            get { return _labelOrder; }
            set
            {
                if (!ValidateLabelOrder(value, SupportsCustomOrder, SupportsDefaultOrder, SupportsLabelSorting)) return;
                _labelOrder = value;
                NotifyPropertyChanged(nameof(LabelOrder));

                LegendSorter.SortLegendRows(LegendRowsView, LabelOrder, HasAllOthers, true);
                LegendSorter.SortLegendRows(LegendRowsUnfilteredView, LabelOrder, HasAllOthers, false);
                UpdateColorBarMinMaxLabels();
            }
        }

        /// <summary>
        /// Notifies the end labels only in color bar mode; otherwise their getters return empty
        /// strings anyway.
        /// </summary>
        private void UpdateColorBarMinMaxLabels()
        {
            if (!DisplayAsColorBar) return;
            NotifyPropertyChanged(nameof(ColorBarMinLabel));
            NotifyPropertyChanged(nameof(ColorBarMaxLabel));
        }

        /// <summary>
        /// Cached maximum label width; positive infinity until set, and overwritten with the
        /// panel's value once the panel reports one.
        /// </summary>
        private double _labelMaxWidth = double.PositiveInfinity;

        /// <summary>
        /// Reading this can update the cache from the ColumnPanel. Writing stores the value and
        /// pushes it to the panel if one is in the tree; before that the value stays cached and
        /// LegendControlLoaded applies it through SetLabelMaxWidth.
        /// </summary>
        public double LabelMaxWidth
        {
            get
            {
                return RefreshLabelMaxWidth();
            }
            set
            {
                _labelMaxWidth = value;
                SetLabelMaxWidth();
            }
        }

        /// <summary>
        /// Returns the cached width before Loaded; afterwards looks up the panel and defers to the
        /// overload.
        /// </summary>
        private double RefreshLabelMaxWidth()
        {
            if (!_columnPanelInitted) return _labelMaxWidth;

            var cp = MiVisualTreeHelper.FindChild<ColumnPanel>(this);
            return RefreshLabelMaxWidth(cp);
        }

        /// <summary>
        /// Takes the panel's value only when the panel reports that its own width is set; otherwise
        /// the cached value is returned unchanged. LegendControlLayoutUpdated passes in the panel
        /// it already found, which saves a second tree search.
        /// </summary>
        private double RefreshLabelMaxWidth(ColumnPanel columnPanel)
        {
            if (!_columnPanelInitted) return _labelMaxWidth;

            if (columnPanel != null && columnPanel.LabelMaxWidthIsSet())
                _labelMaxWidth = columnPanel.LabelMaxWidth;

            return _labelMaxWidth;
        }

        /// <summary>
        /// False before Loaded or when no panel is in the tree.
        /// </summary>
        public bool LabelMaxWidthIsSet()
        {
            if (!_columnPanelInitted) return false;

            var cp = MiVisualTreeHelper.FindChild<ColumnPanel>(this);
            return cp != null && cp.LabelMaxWidthIsSet();
        }

        /// <summary>
        /// Zero and negative widths are not pushed to the panel. After writing, the value is read
        /// back from the panel so the cache matches whatever the panel now reports.
        /// </summary>
        private void SetLabelMaxWidth()
        {
            var columnPanel = MiVisualTreeHelper.FindChild<ColumnPanel>(this);
            if (columnPanel == null) return;
            
            if (_labelMaxWidth > 0)
            {
                columnPanel.LabelMaxWidth = _labelMaxWidth;
                _labelMaxWidth = columnPanel.LabelMaxWidth;
            }
        }

        //Checks that the label order is valid for the ordering and sorting the legend supports
        public static bool ValidateLabelOrder(Order value, bool supportsCustomOrder, bool supportsDefaultOrder, bool supportsLabelSorting)
        {
            // Orders not named in the switch are accepted. Custom and default orders need their
            // support flags, label orders need SupportsLabelSorting, and count orders are accepted
            // only when SupportsLabelSorting is off. Example: CountDescending with label sorting
            // supported returns false, so LabelOrder keeps its old value.
            bool retVal = true;

            switch (value)
            {
                case Order.CustomerDefined:
                    if (supportsCustomOrder == false)
                    {
                        retVal = false;
                    }
                    break;

                case Order.LabelAscending:
                case Order.LabelDescending:
                    if (supportsLabelSorting == false)
                    {
                        retVal = false;
                    }
                    break;

                case Order.CountAscending:
                case Order.CountDescending:
                    if (supportsLabelSorting == true)
                    {
                        retVal = false;
                    }
                    break;

                case Order.DefaultOrder:
                    if (supportsDefaultOrder == false)
                    {
                        retVal = false;
                    }
                    break;
            }
            return retVal;
        }

        private LegendFlags _legendFlags;

        /// <summary>
        /// These flags mainly control whether or not certain context menu items
        /// will be shown to the user, for the types of legends that may or may not
        /// implement these features.
        /// </summary>
        public LegendFlags LegendFlags
        {
            // Notifications are raised once for every flag set in the old value and once for every
            // flag set in the new value, so flags being turned off and flags being turned on both
            // refresh their Supports and Has properties; a flag present in both values is notified
            // twice.
            set
            {
                if (_legendFlags == value) return;
                LegendFlags oldLegendFlags = _legendFlags;
                _legendFlags = value;

                FireLegendFlagsEvents(oldLegendFlags);
                FireLegendFlagsEvents(_legendFlags);
            }

            get { return _legendFlags; }
        }

        /// <summary>
        /// Raises one property change per listed flag present in the argument; flags not listed
        /// here raise nothing.
        /// </summary>
        void FireLegendFlagsEvents(LegendFlags legendFlags)
        {
            if (legendFlags.HasFlag(LegendFlags.HasAllOthers))
                NotifyPropertyChanged(nameof(HasAllOthers));
            if (legendFlags.HasFlag(LegendFlags.SupportsRecordCount))
                NotifyPropertyChanged(nameof(SupportsRecordCount));
            if (legendFlags.HasFlag(LegendFlags.SupportsCustomOrder))
                NotifyPropertyChanged(nameof(SupportsCustomOrder));
            if (legendFlags.HasFlag(LegendFlags.SupportsDefaultOrder))
                NotifyPropertyChanged(nameof(SupportsDefaultOrder));
            if (legendFlags.HasFlag(LegendFlags.SupportsLabelSorting))
                NotifyPropertyChanged(nameof(SupportsLabelSorting));
        }

        public bool SupportsCustomOrder => LegendFlags.HasFlag(LegendFlags.SupportsCustomOrder);

        public bool SupportsDefaultOrder => LegendFlags.HasFlag(LegendFlags.SupportsDefaultOrder);

        public bool SupportsLabelSorting => LegendFlags.HasFlag(LegendFlags.SupportsLabelSorting);

        public bool HasAllOthers => LegendFlags.HasFlag(LegendFlags.HasAllOthers);

        public bool SupportsRecordCount => LegendFlags.HasFlag(LegendFlags.SupportsRecordCount);

        private bool _showRecordCount;

        /// <summary>
        /// High level to show or hide view of entire record count column.
        /// </summary>
        public bool ShowRecordCount
        {
            set
            {
                if (_showRecordCount == value) return;
                _showRecordCount = value;
                NotifyPropertyChanged(nameof(ShowRecordCount));
            }
            get { return _showRecordCount; }
        }

        private int _columnsRequested;

        public int ColumnsRequested
        {
            // Negative requests are stored as 0, meaning no fixed column count. The stored value
            // only reaches the panel on Loaded, in MeasureItemsPanelDesiredSize and through
            // UpdateControl; the setter itself does not rearrange columns.
            set
            {
                var vTemp = value > 0 ? value : 0;
                if (_columnsRequested == value)
                    return;
                _columnsRequested = vTemp;

            }
            get { return _columnsRequested; }
        }

        private double _containerHeightRequested;
        /// <summary>
        /// Height requested for the container. A positive value triggers auto-arrangement of the columns.
        /// </summary>
        public double ContainerHeightRequested
        {
            // Values of zero or less are stored as 0. Only a change to a positive value triggers
            // AutoArrangeColumns; setting 0 just clears the request.
            set
            {
                double dTemp = value > 0 ? value : 0;
                if (WpfHelper.DoublesEqual(_containerHeightRequested, dTemp, Double.Epsilon))
                    return;
                _containerHeightRequested = dTemp;
                // only handle container height changes
                if (ContainerHeightRequested > 0)
                    AutoArrangeColumns();
            }
            get { return _containerHeightRequested; }
        }

        private double _containerWidthRequested;
        /// <summary>
        /// Width requested for the container. A positive value triggers auto-arrangement of the columns.
        /// </summary>
        public double ContainerWidthRequested
        {
            // Same clamping and trigger rule as ContainerHeightRequested.
            set
            {
                double dTemp = value > 0 ? value : 0;
                if (WpfHelper.DoublesEqual(_containerWidthRequested, dTemp, Double.Epsilon))
                    return;
                _containerWidthRequested = dTemp;
                // only handle container width changes
                if (ContainerWidthRequested > 0)
                    AutoArrangeColumns();
            }
            get { return _containerWidthRequested; }
        }

        public bool WidthChanged { get; set; }

        /// <summary>
        /// This informs user of number of columns currently shown.
        /// </summary>
        public int ColumnsNumber => MiVisualTreeHelper.FindChild<ColumnPanel>(this)?.ColumnCount ?? 0;

        ///<summary>
        ///This informs the legend designer to auto-arrange columns for the legend based on height and width requested for the container.
        ///</summary>
        public void AutoArrangeColumns()
        {
            // Switches the panel to best-fit arrangement for the currently visible rows and forces
            // a new measure pass. Does nothing when no ColumnPanel is in the tree yet.
            var columnPanel = MiVisualTreeHelper.FindChild<ColumnPanel>(this);
            if (columnPanel == null) return;

            // Clearing the fixed column request keeps LegendControlLoaded and
            // MeasureItemsPanelDesiredSize from reimposing a fixed column count over the best fit.
            ColumnsRequested = 0;

            // Hidden rows are excluded so the arrangement matches what the filtered view shows.
            int numberVisibleRows = LegendRows.Count(row => ((LabelRow)row).IsVisible);
            columnPanel.SetColumnArrangement(ColumnArrangement.BestFit, 0, numberVisibleRows);
            columnPanel.InvalidateMeasure();
        }

        /// <summary>
        /// Runs once the control is in the visual tree. Finding the ColumnPanel here marks it as
        /// ready for the label-width helpers, applies any width cached beforehand, and, when a
        /// positive column count was requested, switches the panel to that fixed number of columns
        /// for the visible rows. Without a panel nothing is marked, so the helpers keep using the
        /// cache.
        /// </summary>
        void LegendControlLoaded(object sender, RoutedEventArgs e)
        {
            var columnPanel = MiVisualTreeHelper.FindChild<ColumnPanel>(this);
            if (columnPanel == null) return;
            
            _columnPanelInitted = true;

            SetLabelMaxWidth();

            if (ColumnsRequested <= 0) return;

            int numberVisibleRows = LegendRows.Count(row => ((LabelRow)row).IsVisible);
            columnPanel.SetColumnArrangement(ColumnArrangement.FixedColumns, ColumnsRequested, numberVisibleRows);
            columnPanel.InvalidateMeasure();
        }

        public ItemsControl ItemsPanel => _itemsPanel;

        /// <summary>
        /// Set to true only by a successful SetTitleFont; the setter is protected so derived types
        /// can reset it.
        /// </summary>
        public bool TitleFontEdited { get; protected set; }

        public bool SubtitleFontEdited { get; protected set; }

        private TextAlignment _titleTextAlignment;

        public TextAlignment TitleAlignment
        {
            get { return _titleTextAlignment; }
            set { if (_titleTextAlignment != value) { _titleTextAlignment = value; NotifyPropertyChanged(nameof(TitleAlignment)); } }
        }

        /// <summary>
        /// Rows in insertion order; indexes passed with useDefaultOrdering true refer to this
        /// order.
        /// </summary>
        public ObservableCollection<LegendRowVm> LegendRows { get; private set; }
        /// <summary>
        /// Filtered and sorted view of LegendRows whose View is the DataContext.
        /// </summary>
        public CollectionViewSource LegendRowsView { get; private set; }
        private CollectionViewSource LegendRowsUnfilteredView { get; set; }

        /// <summary>
        /// Counts all rows, hidden ones included.
        /// </summary>
        public bool HasItems => LegendRows.Count > 0;

        #endregion

        #region Public Methods

        /// <summary>
        /// Both views observe the collection, so the new row appears in them without a refresh;
        /// column arrangement and the color bar end labels are not recalculated here.
        /// </summary>
        public void Add(LegendRowVm row)
        {
            LegendRows.Add(row);
        }

        /// <summary>
        /// Each row is disposed before the collection is cleared, so callers must not use any row
        /// after this call.
        /// </summary>
        public void RemoveAllRows()
        {
            foreach (var row in LegendRows)
            {
                row.Dispose();
            }
            LegendRows.Clear();
        }

        /// <summary>
        /// Removes rows that are not tagged.
        /// </summary>
        public void RemoveUntaggedRows()
        {
            // ToList takes a snapshot of the untagged rows so the collection can change while it
            // is enumerated. The second Where removes each row from LegendRows as it is reached
            // and yields only rows whose removal succeeded, so a row is disposed only after it has
            // left the collection. After ClearRowTags, only rows tagged again survive this call.
            foreach (LegendRowVm row in LegendRows.Where(legendRowVm => !legendRowVm.Tag).ToList().Where(legendRowVm => LegendRows.Remove(legendRowVm)))
            {
                row.Dispose();
            }
        }

        /// <summary>
        /// Clears the tag bit in all the rows.
        /// </summary>
        public void ClearRowTags()
        {
            // After this, RemoveUntaggedRows would remove every row unless some are tagged again
            // in between.
            foreach (var row in LegendRows)
            {
                row.Tag = false;
            }
        }

        /// <summary>
        /// Sets the font for the given TextBlock.
        /// </summary>
        private static bool SetTextBlockFont(TextBlock textBlock, string fontFamily, double size, bool bItalic, bool bBold, Color fgColor)
        {
            // A null or empty family throws before anything else, even when textBlock is null. A
            // non-positive size falls back to FallbackFontSize. Sizes are taken in points and
            // converted to WPF pixels; the result is false only when there is no text block.
            if (string.IsNullOrEmpty(fontFamily))
            {
                throw new ArgumentException("Bad argument to LegendControl.SetTitleFont", "fontFamily");
            }
            if (size <= 0)
            {
                size = FallbackFontSize;
            }
            if (textBlock != null)
            {
                textBlock.FontFamily = new FontFamily(fontFamily);
                textBlock.FontSize = WpfHelper.PointsToWpfPixels(size);
                textBlock.FontStyle = bItalic ? FontStyles.Italic : FontStyles.Normal;
                textBlock.FontWeight = bBold ? FontWeights.Bold : FontWeights.Normal;
                textBlock.Foreground = new SolidColorBrush(fgColor);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a text block's font with its size converted from WPF pixels back to points, so
        /// it round-trips with SetTextBlockFont. With no text block every output keeps its default
        /// and the result is false.
        /// </summary>
        private static bool GetTextBlockFont(TextBlock textBlock, out string fontFamily, out double size, out bool bItalic, out bool bBold, out Color fgColor)
        {
            var fontSet = false;
            fontFamily = null;
            size = 0.0;
            bItalic = false;
            bBold = false;
            fgColor = new Color();

            if (textBlock != null)
            {
                fontSet = GetFontInfo(textBlock.FontFamily, textBlock.FontSize,
                    textBlock.FontStyle, textBlock.FontWeight,
                    textBlock.Foreground,
                    out fontFamily, out size, out bItalic, out bBold, out fgColor);
                // The conversion only matters when GetFontInfo ran; otherwise size is still 0.
                size = WpfHelper.WpfPixelsToPoints(size);
            }

            return fontSet;
        }

        /// <summary>
        /// Extracts a plain font description from WPF font objects. Size is passed through
        /// unchanged, so callers that need points convert it themselves. Only exactly Italic and
        /// exactly Bold report true. A foreground that is not a SolidColorBrush reports black.
        /// Returns false when fontFamily is null, with size still set to fontSize.
        /// </summary>
        public static bool GetFontInfo(FontFamily fontFamily, double fontSize,
            FontStyle fontStyle, FontWeight fontWeight, Brush foreground,
            out string fontFamilyString, out double size, out bool bItalic,
            out bool bBold, out Color fgColor)
        {
            fontFamilyString = null;
            size = fontSize;
            bItalic = false;
            bBold = false;
            fgColor = new Color();

            if (fontFamily != null)
            {
                // fontFamily.Source = "Times New Roman,Times New Roman"
                var commaIndex = fontFamily.Source.IndexOf(',');
                // Keeps only the first family name before a comma; with no comma string.Copy
                // returns a separate string with the whole source.
                fontFamilyString = commaIndex != -1 ? fontFamily.Source.Substring(0, commaIndex) : string.Copy(fontFamily.Source);
                bItalic = fontStyle == FontStyles.Italic;
                bBold = fontWeight == FontWeights.Bold;
                var brush = foreground as SolidColorBrush;
                fgColor = brush?.Color ?? Colors.Black;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the font for the legend title
        /// </summary>
        public bool SetTitleFont(string fontFamily, double size, bool bItalic, bool bBold, Color fgColor)
        {
            // TitleFontEdited is set only when a title block exists and was updated.
            if (SetTextBlockFont(_titleBlock, fontFamily, size, bItalic, bBold, fgColor))
            {
                TitleFontEdited = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the font info for the legend title
        /// </summary>
        public bool GetTitleFont(out string fontFamily, out double size, out bool bItalic, out bool bBold, out Color fgColor)
        {
            return GetTextBlockFont(_titleBlock, out fontFamily, out size, out bItalic, out bBold, out fgColor);
        }

        /// <summary>
        /// Sets the font for the legend subtitle
        /// </summary>
        public bool SetSubtitleFont(string fontFamily, double size, bool bItalic, bool bBold, Color fgColor)
        {
            if (SetTextBlockFont(_subtitleBlock, fontFamily, size, bItalic, bBold, fgColor))
            {
                SubtitleFontEdited = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the font info for the legend subtitle
        /// </summary>
        public bool GetSubtitleFont(out string fontFamily, out double size, out bool bItalic, out bool bBold, out Color fgColor)
        {
            return GetTextBlockFont(_subtitleBlock, out fontFamily, out size, out bItalic, out bBold, out fgColor);
        }

        /// <summary>
        /// Applies one font to the four color bar label blocks and to the items panel. Validation
        /// and the size fallback mirror SetTextBlockFont, so an empty family throws before anything
        /// changes.
        /// </summary>
        public bool SetRowsFont(string fontFamily, double size, bool bItalic, bool bBold, Color fgColor)
        {
            if (string.IsNullOrEmpty(fontFamily))
            {
                throw new ArgumentException("Bad argument to LegendControl.SetRowsFont", "fontFamily");
            }
            if (size <= 0)
            {
                size = FallbackFontSize;
            }

            // The && chain stops at the first missing label block, so blocks after it keep their
            // old font and the result is false.
            var ret = ApplyFont(_topLabelBlock, fontFamily, size, bItalic, bBold, fgColor) &&
                       ApplyFont(_bottomLabelBlock, fontFamily, size, bItalic, bBold, fgColor) &&
                       ApplyFont(_leftLabelBlock, fontFamily, size, bItalic, bBold, fgColor) &&
                       ApplyFont(_rightLabelBlock, fontFamily, size, bItalic, bBold, fgColor);

            var containerRet = false;
            // The items panel is updated whatever the label blocks' result was.
            if (_itemsPanel != null)
            {
                _itemsPanel.FontFamily = new FontFamily(fontFamily);
                _itemsPanel.FontSize = WpfHelper.PointsToWpfPixels(size);
                _itemsPanel.FontStyle = bItalic ? FontStyles.Italic : FontStyles.Normal;
                _itemsPanel.FontWeight = bBold ? FontWeights.Bold : FontWeights.Normal;
                _itemsPanel.Foreground = new SolidColorBrush(fgColor);
                containerRet = true;
            }

            // Non-short-circuit & combines both results; true only when all four label blocks and
            // the items panel were updated.
            return ret & containerRet;
        }

        /// <summary>
        /// Same as SetTextBlockFont without the validation and size fallback, which SetRowsFont has
        /// already applied.
        /// </summary>
        private bool ApplyFont(TextBlock textBlock, string fontFamily, double size, bool bItalic, bool bBold, Color fgColor)
        {
            if (textBlock != null)
            {
                textBlock.FontFamily = new FontFamily(fontFamily);
                textBlock.FontSize = WpfHelper.PointsToWpfPixels(size);
                textBlock.FontStyle = bItalic ? FontStyles.Italic : FontStyles.Normal;
                textBlock.FontWeight = bBold ? FontWeights.Bold : FontWeights.Normal;
                textBlock.Foreground = new SolidColorBrush(fgColor);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the shared font for the legend rows.
        /// </summary>
        public bool GetRowsFont(out string fontFamily, out double size, out bool bItalic, out bool bBold, out Color fgColor)
        {
            // Reads the row font back from the element the current mode shows: in color bar mode
            // the top label when vertical or the left label when horizontal, otherwise the items
            // panel. Returns false with default outputs when that element is missing.
            fontFamily = null;
            size = 0;
            bItalic = false;
            bBold = false;
            fgColor = new Color();

            bool retVal = false;

            if (DisplayAsColorBar)
            {
                TextBlock tb = _topLabelBlock;

                if (IsHorizontal)
                    tb = _leftLabelBlock;

                if (tb != null)
                {
                    // fontFamily.Source = "Times New Roman,Times New Roman"
                    var commaIndex = tb.FontFamily.Source.IndexOf(',');
                    // Same first-family parsing as GetFontInfo.
                    fontFamily = commaIndex != -1 ? tb.FontFamily.Source.Substring(0, commaIndex) : string.Copy(tb.FontFamily.Source);
                    // Converted to points so it matches the units SetRowsFont accepts.
                    size = WpfHelper.WpfPixelsToPoints(tb.FontSize);
                    bItalic = tb.FontStyle == FontStyles.Italic;
                    bBold = tb.FontWeight == FontWeights.Bold;

                    var brush = tb.Foreground as SolidColorBrush;
                    fgColor = brush?.Color ?? Colors.Black;

                    retVal = true;
                }
            }
            else
            {
                if (_itemsPanel != null)
                {
                    // fontFamily.Source = "Times New Roman,Times New Roman"
                    var commaIndex = _itemsPanel.FontFamily.Source.IndexOf(',');
                    fontFamily = commaIndex != -1 ? _itemsPanel.FontFamily.Source.Substring(0, commaIndex) : string.Copy(_itemsPanel.FontFamily.Source);
                    size = WpfHelper.WpfPixelsToPoints(_itemsPanel.FontSize);
                    bItalic = _itemsPanel.FontStyle == FontStyles.Italic;
                    bBold = _itemsPanel.FontWeight == FontWeights.Bold;

                    var brush = _itemsPanel.Foreground as SolidColorBrush;
                    fgColor = brush?.Color ?? Colors.Black;

                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Converts user units into inches.
        /// </summary>
        public static double UnitsToInches(double units)
        {
            // Scales by WpfHelper.DeviceIndependentPixelValue, whose value is defined by
            // WpfHelper.
            return units * WpfHelper.DeviceIndependentPixelValue;
        }

        /// <summary>
        /// Returns the number of style (rows in the legend)
        /// </summary>
        public int NumStyles => LegendRows.Count;

        /// <summary>
        /// Returns the number of row visible in the legend. 
        /// </summary>
        public int VisibleRowCount => LegendRows.Count(row => row.IsVisible);

        /// <summary>
        /// Finds a row by position. The bounds check uses the total row count, hidden rows
        /// included. With useDefaultOrdering the index is into LegendRows' insertion order;
        /// otherwise it is the position in the sorted unfiltered view, so both modes reach every
        /// row. Moving the view's current item is a side effect. Returns null when out of range.
        /// </summary>
        LabelRow GetRow(Int32 displayIndex, bool useDefaultOrdering)
        {
            if (displayIndex < 0 || displayIndex >= LegendRows.Count) return null;
            if (useDefaultOrdering)
                return LegendRows[displayIndex];
            if (LegendRowsUnfilteredView.View.MoveCurrentToPosition(displayIndex))
                return LegendRowsUnfilteredView.View.CurrentItem as LabelRow;
            return null;
        }

        /// <summary>
        /// False for an out-of-range index as well as for a hidden row.
        /// </summary>
        public bool IsRowVisible(int rowIndex, bool useDefaultOrdering)
        {
            var legendRowVm = GetRow(rowIndex, useDefaultOrdering);
            return legendRowVm != null && (((LabelRow)legendRowVm).IsVisible);
        }

        /// <summary>
        /// This method sets the row display location
        /// </summary>
        public bool SetRowDisplayIndex(int rowIndex, int newDisplayIndex)
        {
            // Addresses the row by sorted position, not insertion order. Only the row's
            // DisplayIndex changes; the views are not re-sorted here.
            if (rowIndex >= 0 && rowIndex < LegendRows.Count)
            {
                var legendRowVm = GetRow(rowIndex, false);
                if (legendRowVm != null)
                {
                    legendRowVm.DisplayIndex = newDisplayIndex;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Addresses the row by sorted position. The displayed view picks up the new visibility
        /// when it is refreshed, for example through RefreshView or UpdateControl(true); the end
        /// labels are notified at once.
        /// </summary>
        public bool SetRowVisible(int rowIndex, bool bVisible)
        {
            var legendRowVm = GetRow(rowIndex, false);
            if (legendRowVm != null)
            {
                legendRowVm.IsVisible = bVisible;
                UpdateColorBarMinMaxLabels();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Re-applies filter and sort to both views, then notifies the end labels because the first
        /// and last displayed rows may have changed.
        /// </summary>
        public void RefreshView()
        {
            LegendRowsView.View.Refresh();
            LegendRowsUnfilteredView.View.Refresh();
            UpdateColorBarMinMaxLabels();
        }

        /// <summary>
        /// Returns an empty string, not null, for an out-of-range index.
        /// </summary>
        public string GetRowText(int rowIndex, bool useDefaultOrdering)
        {
            var legendRowVm = GetRow(rowIndex, useDefaultOrdering);
            return legendRowVm == null ? "" : (((LabelRow)legendRowVm).Label);
        }

        /// <summary>
        /// -1 means there is no row at that index; GetRowOriginalIndex uses the same convention.
        /// </summary>
        public Int32 GetRowDisplayIndex(int rowIndex, bool useDefaultOrdering)
        {
            return GetRow(rowIndex, useDefaultOrdering)?.DisplayIndex ?? -1;
        }

        public Int32 GetRowOriginalIndex(int rowIndex, bool useDefaultOrdering)
        {
            return GetRow(rowIndex, useDefaultOrdering)?.OriginalIndex ?? -1;
        }

        /// <summary>
        /// Relabels the row at a sorted position. In color bar mode the end labels are notified
        /// only when that row is the first or last displayed row, matched by DisplayIndex;
        /// relabeling a middle row notifies nothing.
        /// </summary>
        public bool SetRowText(int rowIndex, string text)
        {
            var legendRowVm = GetRow(rowIndex, false);
            if (legendRowVm != null)
            {
                legendRowVm.Label = text;

                if (DisplayAsColorBar)
                {
                    var collectionView = LegendRowsView.View;
                    // On an empty view CurrentItem is null, so the comparison fails and the
                    // last-row branch is tried, which finds nothing either.
                    collectionView.MoveCurrentToFirst();

                    var minLegendRowVm = collectionView.CurrentItem as LegendRowVm;
                    if (minLegendRowVm != null && legendRowVm.DisplayIndex == minLegendRowVm.DisplayIndex)
                    {
                        UpdateColorBarMinMaxLabels();
                    }
                    else
                    {
                        collectionView.MoveCurrentToLast();

                        var maxLegendRowVm = collectionView.CurrentItem as LegendRowVm;
                        if (maxLegendRowVm != null && legendRowVm.DisplayIndex == maxLegendRowVm.DisplayIndex)
                        {
                            UpdateColorBarMinMaxLabels();
                        }
                    }
                }
                return true;
            }
            return false;
        }

        public int GetRowStyleType(int rowIndex, bool useDefaultOrdering)
        {
            // The pattern match yields -1 for a missing row or one that is not a LegendRowVm.
            return GetRow(rowIndex, useDefaultOrdering) is LegendRowVm legendRowVm ? legendRowVm.StyleType : -1;
        }

        /// <summary>
        /// Null when there is no row at the index or it is not a LegendRowVm.
        /// </summary>
        public long? GetRowUseCount(int rowIndex, bool useDefaultOrdering)
        {
            return ((GetRow(rowIndex, useDefaultOrdering) as LegendRowVm))?.Count;
        }

        /// <summary>
        /// Returns the FHandle of the row's style definitions wrapper, or 0 when the row or its
        /// wrapper is missing.
        /// </summary>
        public nuint GetRowStyleDefsHandle(int rowIndex, bool useDefaultOrdering)
        {
            ToolSettingsWrapper tools = (GetRow(rowIndex, useDefaultOrdering) as LegendRowVm)?.GetStyleDefs();
            return tools == null ? (nuint)0 : tools.FHandle;
        }

        #endregion

        #region Clean-up
        /// <summary>
        /// Cleanup of memory
        /// </summary>
        internal void FreeMemory()
        {
            // Disposes and removes every row.
            RemoveAllRows();
        }

        /// <summary>
        /// Unsubscribe
        /// </summary>
        private void Unsubscribe()
        {
            // Detaches the three handlers attached in Initialize.
            LegendRowsView.Filter -= LegendRowsViewFilter;
            Loaded -= LegendControlLoaded;
            LayoutUpdated -= LegendControlLayoutUpdated;
        }
        #endregion

        #region Content size

        /// <summary>
        /// Size of the color bar grid including its margins. Returns false when the grid is missing
        /// or collapsed, which MeasureDesiredSize turns into a NaN size.
        /// </summary>
        private bool MeasureColorBarDesiredSize(out Size desiredSize)
        {
            desiredSize = new Size();

            if (_gridColorBar == null || _gridColorBar.Visibility == Visibility.Collapsed)
                return false;

            // calculate size of the color bar grid and its margin
            UpdateLayout();
            // The UpdateLayout call just before makes ActualWidth and ActualHeight reflect the
            // latest settings rather than a stale layout pass.
            desiredSize.Width += _gridColorBar.ActualWidth;
            desiredSize.Height += _gridColorBar.ActualHeight;
            desiredSize.Width += _gridColorBar.Margin.Left + _gridColorBar.Margin.Right;
            desiredSize.Height += _gridColorBar.Margin.Top + _gridColorBar.Margin.Bottom;

            return true;
        }

        /// <summary>
        /// Measures the item list through the ColumnPanel and returns false only when no panel is
        /// in the tree. A positive ColumnsRequested is reapplied first for the current count of
        /// visible rows.
        /// </summary>
        private bool MeasureItemsPanelDesiredSize(out Size desiredSize)
        {
            desiredSize = new Size();

            var itemsControlWrapPanel = MiVisualTreeHelper.FindChild<ColumnPanel>(this);
            if (itemsControlWrapPanel == null)
                return false;

            if (ColumnsRequested > 0) 
            {
                int numberVisibleRows = LegendRows.Count(row => row.IsVisible);
                itemsControlWrapPanel.SetColumnArrangement(ColumnArrangement.FixedColumns, ColumnsRequested, numberVisibleRows);
            }
            
            // Left alignment keeps the panel from being stretched to the available width, so the
            // measurement reflects the content.
            _itemsPanel.HorizontalAlignment = HorizontalAlignment.Left;

            UpdateLayout();
            desiredSize = itemsControlWrapPanel.MeasureDesiredSize();

            // Margins are added only to a real size; a NaN measurement is still returned with
            // true, so NaN passes on into MeasureDesiredSize.
            if (!Double.IsNaN(desiredSize.Width) && !Double.IsNaN(desiredSize.Height))
            {
                desiredSize.Width += _itemsPanel.Margin.Left + _itemsPanel.Margin.Right;
                desiredSize.Height += _itemsPanel.Margin.Top + _itemsPanel.Margin.Bottom;
            }

            return true;
        }

        /// <summary>
        /// Takes the LegendControl and MeasureOverride to determine what the control's
        /// desired size is based on possible minimum and maximum sizes that can be
        /// assigned to the DesignerItem (container).
        /// </summary>
        [SuppressMessage("ReSharper", "ConvertIfStatementToReturnStatement")]
        public Size MeasureDesiredSize()
        {
            // The parts are treated as stacked: width is the largest part width and height is the
            // sum of part heights. Example: body 120×80, title 150×20, hidden subtitle and
            // reference sample 40×30 give 150×130 before the border. A failed body measurement
            // returns NaN for both dimensions.
            Size sl;
            if (DisplayAsColorBar)
            {
                if (!MeasureColorBarDesiredSize(out sl))
                    return new Size(double.NaN, double.NaN);
            }
            else
            {
                if (!MeasureItemsPanelDesiredSize(out sl))
                    return new Size(double.NaN, double.NaN);
            }

            // The title counts only when visible; its actual size comes from the layout pass run
            // by the measuring helper above.
            Size st = new Size();
            if (_titleBlock != null && _titleBlock.Visibility == Visibility.Visible)
            {
                st.Width += _titleBlock.ActualWidth;
                st.Height += _titleBlock.ActualHeight;
                st.Width += _titleBlock.Margin.Left + _titleBlock.Margin.Right;
                st.Height += _titleBlock.Margin.Top + _titleBlock.Margin.Bottom;
            }

            Size ss = new Size();
            if (_subtitleBlock != null && _subtitleBlock.Visibility == Visibility.Visible)
            {
                ss.Width += _subtitleBlock.ActualWidth;
                ss.Height += _subtitleBlock.ActualHeight;
                ss.Width += _subtitleBlock.Margin.Left + _subtitleBlock.Margin.Right;
                ss.Height += _subtitleBlock.Margin.Top + _subtitleBlock.Margin.Bottom;
            }

            Size sr = new Size();
            // The reference sample counts whenever one is assigned, whatever its element's
            // visibility.
            if (ReferenceSample != null)
            {
                sr.Width += _refSample.ActualWidth + _refSample.Margin.Left + _refSample.Margin.Right;
                sr.Height += _refSample.ActualHeight + _refSample.Margin.Top + _refSample.Margin.Bottom;
            }

            Size desiredSize = new Size
            {
                Width = Math.Max(sl.Width, Math.Max(st.Width, Math.Max(ss.Width, sr.Width))),
                Height = sl.Height + st.Height + ss.Height + sr.Height
            };

            // If the content is a Border, its thickness on both sides is added.
            var border = Content as Border;
            if (border != null)
            {
                desiredSize.Width += border.BorderThickness.Left + border.BorderThickness.Right;
                desiredSize.Height += border.BorderThickness.Top + border.BorderThickness.Bottom;
            }

            return desiredSize;
        }

        /// <summary>
        /// This method controls the size, position and visibility of its children VisualElements.
        /// </summary>
        /// <param name="bUpdateRowDisplay"></param>
        public void UpdateControl(bool bUpdateRowDisplay)
        {
            // Refreshes the views first when asked, so rows hidden since the last refresh are left
            // out of the measurement.
            if (bUpdateRowDisplay)
            {
                RefreshView();
            }
            // Sample legend is minimum height.
            if ((ColumnsRequested > 0) || ReferenceSample != null)
            {
                // Only with a fixed column count or a reference sample is the legend measured and
                // the enclosing DesignerItem, if any, given its height; the width is not applied
                // here.
                var legendDesiredSize = MeasureDesiredSize();

                // set height of containing DesignerItem
                var parentDesignerItem = MiVisualTreeHelper.FindParent<DesignerItem>(this);
                parentDesignerItem?.SetContainerHeight(legendDesiredSize.Height);
            }
        }

        #endregion

        /// <summary>
        /// generally only used for Grouped columns.
        /// </summary>
        public bool UseSharedSizeColumns { get; set; }

        #region LegendControlLayoutUpdated

        /// <summary>
        /// Per-part maximum widths across all rows, rebuilt on every layout pass while shared-size
        /// columns are on.
        /// </summary>
        private double _maxRangeFromIntWidth;
        private double _maxRangeFromDecWidth;
        private double _maxToWidth;
        private double _maxRangeToIntWidth;
        private double _maxRangeToDecWidth;
        private double _maxLabelWidth;
        private double _maxBinCountWidth;

        /// <summary>
        /// Extra width added to the measured text of the _to part and the _binCount part
        /// respectively.
        /// </summary>
        private const int ToColExtraSpace = 12;
        private const int BinCountColExtraSpace = 8;

        /// <summary>
        /// Runs after every layout pass but acts only when UseSharedSizeColumns is set. It resets
        /// all maxima, refreshes the label width cap, measures every row's parts in one pass and
        /// applies the maxima in a second; the passes must stay separate so every row gets widths
        /// measured over all rows.
        /// </summary>
        void LegendControlLayoutUpdated(object sender, EventArgs e)
        {
            if (!UseSharedSizeColumns) return;

            _maxRangeFromIntWidth = 0.0;
            _maxRangeFromDecWidth = 0.0;
            _maxToWidth = 0.0;
            _maxRangeToIntWidth = 0.0;
            _maxRangeToDecWidth = 0.0;
            _maxLabelWidth = 0.0;
            _maxBinCountWidth = 0.0;

            var columnPanel = MiVisualTreeHelper.FindChild<ColumnPanel>(this);
            if (columnPanel == null) return;

            RefreshLabelMaxWidth(columnPanel);

            foreach (var cp in columnPanel.Children)
            {
                // Children that are not ContentPresenters become null and are skipped by both
                // helpers.
                var contentPresenter = cp as ContentPresenter;
                GetDesiredColumnSizes(contentPresenter);
            }

            foreach (var cp in columnPanel.Children)
            {
                var contentPresenter = cp as ContentPresenter;
                SetDesiredColumnSizes(contentPresenter);
            }
        }

        /// <summary>
        /// Measures each named text part of a row with FormattedText, using the items panel's font
        /// rather than each block's own font and the current culture's reading direction. A
        /// RangeLegendRowVm row takes only the first branch and feeds the five range columns and
        /// the bin count; another LegendRowVm row feeds the label and bin count columns.
        /// </summary>
        private void GetDesiredColumnSizes(ContentPresenter contentPresenter)
        {
            if (contentPresenter == null) return;

            var typeface = new Typeface(_itemsPanel.FontFamily, _itemsPanel.FontStyle, 
                _itemsPanel.FontWeight, _itemsPanel.FontStretch);
            var fontSize = _itemsPanel.FontSize;
            var brush = _itemsPanel.Foreground;
            var flowDirectionRtl = CultureInfo.CurrentCulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // Pixels per DIP lets FormattedText lay out text for the current display scaling.
            var scale = WpfHelper.PixelsPerDensityIndependentPixel;
            double desiredWidth;
            
            if (contentPresenter.DataContext is RangeLegendRowVm)
            {
                // RangeInteger
                var textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_rangeFromInteger");
                if (textBlock != null)
                {
                    var formattedText = new FormattedText(textBlock.Text, CultureInfo.CurrentCulture, flowDirectionRtl,
                        typeface, fontSize, brush, scale);
                    desiredWidth = formattedText.Width;
                    _maxRangeFromIntWidth = Math.Max(_maxRangeFromIntWidth, desiredWidth);
                }

                // RangeDecimal
                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_rangeFromDecimal");
                if (textBlock != null)
                {
                    var formattedText = new FormattedText(textBlock.Text, CultureInfo.CurrentCulture, flowDirectionRtl,
                        typeface, fontSize, brush, scale);
                    desiredWidth = formattedText.Width;
                    _maxRangeFromDecWidth = Math.Max(_maxRangeFromDecWidth, desiredWidth);
                }

                // To label
                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_to");
                if (textBlock != null)
                {
                    var formattedText = new FormattedText(textBlock.Text, CultureInfo.CurrentCulture, flowDirectionRtl,
                        typeface, fontSize, brush, scale);
                    // The _to column gets ToColExtraSpace on top of its text width; for example
                    // text 20 wide yields 32.
                    desiredWidth = formattedText.Width + ToColExtraSpace;
                    _maxToWidth = Math.Max(_maxToWidth, desiredWidth);
                }

                // RangeInteger
                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_rangeToInteger");
                if (textBlock != null)
                {
                    var formattedText = new FormattedText(textBlock.Text, CultureInfo.CurrentCulture, flowDirectionRtl,
                        typeface, fontSize, brush, scale);
                    desiredWidth = formattedText.Width;
                    _maxRangeToIntWidth = Math.Max(_maxRangeToIntWidth, desiredWidth);
                }

                // RangeDecimal
                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_rangeToDecimal");
                if (textBlock != null)
                {
                    var formattedText = new FormattedText(textBlock.Text, CultureInfo.CurrentCulture, flowDirectionRtl,
                        typeface, fontSize, brush, scale);
                    desiredWidth = formattedText.Width;
                    _maxRangeToDecWidth = Math.Max(_maxRangeToDecWidth, desiredWidth);
                }

                // BinCount
                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_binCount");
                if (textBlock != null)
                {
                    var formattedText = new FormattedText(textBlock.Text, CultureInfo.CurrentCulture, flowDirectionRtl,
                        typeface, fontSize, brush, scale);
                    desiredWidth = formattedText.Width + BinCountColExtraSpace;
                    _maxBinCountWidth = Math.Max(_maxBinCountWidth, desiredWidth);
                }
            }
            else if (contentPresenter.DataContext is LegendRowVm)
            {
                // label
                if (LabelMaxWidthIsSet())
                    _maxLabelWidth = _labelMaxWidth;
                else
                {
                    // Without a width cap from the panel the label column takes the widest
                    // measured label; with a cap, the cached cap was assigned instead and no label
                    // is measured.
                    var textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_labelOne");
                    if (textBlock != null)
                    {
                        var formattedText = new FormattedText(textBlock.Text, CultureInfo.CurrentCulture, flowDirectionRtl,
                            typeface, fontSize, brush, scale);
                        desiredWidth = formattedText.Width;
                        _maxLabelWidth = Math.Max(_maxLabelWidth, desiredWidth);
                    }
                }

                // BinCount
                var binCountTextBlock = contentPresenter.FindVisualChildByName<TextBlock>("_binCount");
                if (binCountTextBlock != null)
                {
                    var formattedText = new FormattedText(binCountTextBlock.Text, CultureInfo.CurrentCulture,
                        flowDirectionRtl,
                        typeface, fontSize, brush, scale);
                    desiredWidth = formattedText.Width + BinCountColExtraSpace;
                    _maxBinCountWidth = Math.Max(_maxBinCountWidth, desiredWidth);
                }
            }
        }

        /// <summary>
        /// Before sizing, balances the label column against the combined range columns so plain and
        /// range rows end up the same total width. If the widest label is larger, the difference
        /// goes to the last range part: a label of 100 against range parts summing to 70 adds 30 to
        /// _maxRangeToDecWidth. Otherwise the label column grows to the range total. After the
        /// first call the totals are equal, so later calls change nothing.
        /// </summary>
        private void SetDesiredColumnSizes(ContentPresenter contentPresenter)
        {
            var maxRangeLabel = _maxRangeFromIntWidth + _maxRangeFromDecWidth + _maxToWidth + _maxRangeToIntWidth + _maxRangeToDecWidth;
            if (_maxLabelWidth > maxRangeLabel)
            {
                _maxRangeToDecWidth += _maxLabelWidth - maxRangeLabel;
            }
            else
            {
                _maxLabelWidth = maxRangeLabel;
            }

            // The balancing above runs even for a null child.
            if (contentPresenter == null) return;

            if (contentPresenter.DataContext is RangeLegendRowVm)
            {
                var textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_rangeFromInteger");
                if (textBlock != null)
                {
                    textBlock.Width = _maxRangeFromIntWidth;
                    // Integer parts are right-aligned and decimal parts left-aligned, so values
                    // meet at the boundary between the two columns.
                    textBlock.TextAlignment = TextAlignment.Right;
                }

                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_rangeFromDecimal");
                if (textBlock != null)
                {
                    textBlock.Width = _maxRangeFromDecWidth;
                    textBlock.TextAlignment = TextAlignment.Left;
                }

                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_to");
                if (textBlock != null)
                {
                    textBlock.Width = _maxToWidth;
                    textBlock.TextAlignment = TextAlignment.Center;
                }

                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_rangeToInteger");
                if (textBlock != null)
                {
                    textBlock.Width = _maxRangeToIntWidth;
                    textBlock.TextAlignment = TextAlignment.Right;
                }

                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_rangeToDecimal");
                if (textBlock != null)
                {
                    textBlock.Width = _maxRangeToDecWidth;
                    textBlock.TextAlignment = TextAlignment.Left;
                }

                // bin count
                textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_binCount");
                if (textBlock != null)
                {
                    textBlock.Width = _maxBinCountWidth;
                    // Bin counts are right-aligned in both kinds of rows.
                    textBlock.TextAlignment = TextAlignment.Right;
                }
            }
            else if (contentPresenter.DataContext is LegendRowVm)
            {
                // label
                var textBlock = contentPresenter.FindVisualChildByName<TextBlock>("_labelOne");
                if (textBlock != null)
                {
                    textBlock.Width = _maxLabelWidth;
                    textBlock.TextAlignment = TextAlignment.Left;
                }

                // bin count
                var binCountTextBlock = contentPresenter.FindVisualChildByName<TextBlock>("_binCount");
                if (binCountTextBlock != null)
                {
                    binCountTextBlock.Width = _maxBinCountWidth;
                    binCountTextBlock.TextAlignment = TextAlignment.Right;
                }
            }
        }
        #endregion

        #region Dispose

        private bool _disposed;

        /// <summary>
        /// Standard dispose pattern calling the virtual overload with disposing set to true.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Event handlers are detached only for an explicit Dispose, while the rows are disposed in
        /// both cases. Calls after the first do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Note that this is not threadsafe.
            if (!_disposed)
            {
                if (disposing)
                {
                    Unsubscribe();
                }
                FreeMemory();
            }
            _disposed = true;
        }

        #endregion

        #region Controller/Window/Organizer method references

        /// <summary>
        /// Notification that the control has removed.
        /// </summary>
        public override void NotifyContentRemoved()
        {
            base.NotifyContentRemoved();
            // The controller is told after the base handling; with no controller set nothing is
            // notified.
            LegendDesignerController?.NotifyLegendControlRemoved(this);
        }

        /// <summary>
        /// This property is set upon addition of this legend control to the workspace.
        /// </summary>
        public ILegendDesignerController LegendDesignerController { get; set; }

        /// <summary>
        /// Gets the HWND of the parent window of this legend control.
        /// </summary>
        public IntPtr LegendDesignerWindow => LegendDesignerController?.GetLegendDesignerWindow() ?? IntPtr.Zero;

        /// <summary>
        /// Unique frame Id of this legend control.
        /// </summary>
        public int LegendFrameId => LegendDesignerController?.GetLegendFrameId(this) ?? -1;
        #endregion
    }
}
