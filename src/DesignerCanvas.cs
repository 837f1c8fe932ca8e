using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Xml;
using System.Windows.Markup;
using TeltaTro.MelsaNex.Dialogs;
using TeltaTro.MelsaNex.Controls;

namespace TeltaTro.MelsaNex.Controls
{
	/// <summary>
	/// DesignerCanvas, the main part of the viewmodel. 
	/// Could be part of the view as well since it also containes view (specific) logic.
	/// </summary>
	public class DesignerCanvas : Canvas
	{
		public static readonly RoutedEvent DesignerCanvasChangedEvent = EventManager.RegisterRoutedEvent("DesignerCanvasChanged",
			RoutingStrategy.Bubble, typeof(DesignerCanvasRoutedEventHandler), typeof(DesignerCanvas));

		#region Constructors

		public DesignerCanvas()
		{
			this.AllowDrop = true;
			this.Focusable = true;
			// Sets the guideline snap distance from the initial 20-unit grid, giving 10.
			UpdateGuidelineSnapDistance();
		}

		#endregion
		#region Rubberband Selection (Members)

		Point? rubberbandSelectionStartPoint;

		#endregion
		#region ICommands & Command methods

		RelayCommand alignLeftCommand;
		RelayCommand alignRightCommand;
		RelayCommand alignTopCommand;
		RelayCommand alignBottomCommand;
		RelayCommand zoomInCommand;
		RelayCommand zoomOutCommand;
		RelayCommand removeAllGuideLines;
		RelayCommand removeGuideLine;
		RelayCommand addVerticalGuideLine;
		RelayCommand addHorizontalGuideLine;
		RelayCommand hideGuideLines;

		/// <summary>
		/// Align left
		/// </summary>
		public ICommand AlignLeftCommand
		{
			get
			{
				if (alignLeftCommand == null)
					alignLeftCommand = new RelayCommand(param => this.ExecuteSnapToLeftGuideline(param),
						param => this.CanSnapToVertGuideline(param));
				return alignLeftCommand;
			}
		}
		/// <summary>
		/// Align right
		/// </summary>
		public ICommand AlignRightCommand
		{
			get
			{
				if (alignRightCommand == null)
					alignRightCommand = new RelayCommand(param => this.ExecuteSnapToRightGuideline(param),
						param => this.CanSnapToVertGuideline(param));
				return alignRightCommand;
			}
		}
		/// <summary>
		/// Align top
		/// </summary>
		public ICommand AlignTopCommand
		{
			get
			{
				if (alignTopCommand == null)
					alignTopCommand = new RelayCommand(param => this.ExecuteSnapToTopGuideline(param),
						param => this.CanSnapToHorizGuideline(param));
				return alignTopCommand;
			}
		}
		/// <summary>
		/// Align bottom
		/// </summary>
		public ICommand AlignBottomCommand
		{
			get
			{
				if (alignBottomCommand == null)
					alignBottomCommand = new RelayCommand(param => this.ExecuteSnapToBottomGuideline(param),
						param => this.CanSnapToHorizGuideline(param));
				return alignBottomCommand;
			}
		}
		/// <summary>
		/// Zoom In
		/// </summary>
		public ICommand ZoomInCommand
		{
			get
			{
				if (zoomInCommand == null)
					zoomInCommand = new RelayCommand(param => this.ExecuteZoomIn(param));
				return zoomInCommand;
			}
		}
		/// <summary>
		/// Zoom out
		/// </summary>
		public ICommand ZoomOutCommand
		{
			get
			{
				if (zoomOutCommand == null)
					zoomOutCommand = new RelayCommand(param => this.ExecuteZoomOut(param));
				return zoomOutCommand;
			}
		}

		/// <summary>
		/// SnapToLeftGuideline
		/// </summary>
		/// <param name="o"></param>
		private void ExecuteSnapToLeftGuideline(object o)
		{
			SnapToLeftGuideline();
		}
		/// <summary>
		/// SnapToRightGuideline
		/// </summary>
		/// <param name="o"></param>
		private void ExecuteSnapToRightGuideline(object o)
		{
			SnapToRightGuideline();
		}

		/// <summary>
		/// CanSnapToVertGuideline
		/// </summary>
		/// <param name="o"></param>
		public bool CanSnapToVertGuideline(object o)
		{
			bool canExecute = false;
			if (SelectedItems.Count > 0 && _guidelines.HasVerticalGuidelines && GuidelinesAreVisible)
			{
				canExecute = true;
			}
			return canExecute;
		}
		/// <summary>
		/// SnapToTopGuideline
		/// </summary>
		/// <param name="o"></param>
		private void ExecuteSnapToTopGuideline(object o)
		{
			SnapToTopGuideline();
		}
		/// <summary>
		/// SnapToBottomGuideline
		/// </summary>
		/// <param name="o"></param>
		private void ExecuteSnapToBottomGuideline(object o)
		{
			SnapToBottomGuideline();
		}

		/// <summary>
		/// CanSnapToHorizGuideline
		/// </summary>
		/// <param name="o"></param>
		public bool CanSnapToHorizGuideline(object o)
		{
			bool canExecute = false;
			if (SelectedItems.Count > 0 && _guidelines.HasHorizontalGuidelines && GuidelinesAreVisible)
			{
				canExecute = true;
			}
			return canExecute;
		}

		private void ExecuteZoomIn(object o)
		{
			double s = Scale;
			// Zoom multiplies the scale by 1.2 and zoom out by 0.8. These steps do not cancel: 1.0
			// zoomed in and then out gives 0.96.
			this.Scale = s + (s * 0.2);
		}
		private void ExecuteZoomOut(object o)
		{
			double s = Scale;
			this.Scale = s - (s * 0.2);
		}
		/// <summary>
		/// Remove all guide lines command handler
		/// </summary>
		public ICommand RemoveAllGuideLinesCommand
		{
			get
			{
				if (removeAllGuideLines == null)
					removeAllGuideLines = new RelayCommand(param => this.RemoveAllGuideLines(param),
						param => this.CanRemoveAllGuideLines(param));
				return removeAllGuideLines;
			}
		}
		/// <summary>
		/// Remove a guide line command handler
		/// </summary>
		public ICommand RemoveGuideLineCommand
		{
			get
			{
				if (removeGuideLine == null)
					removeGuideLine = new RelayCommand(param => this.RemoveGuideLine(param),
						param => this.CanRemoveGuideLine(param));
				return removeGuideLine;
			}
		}
		/// <summary>
		/// Shows or hides the guide lines.
		/// </summary>
		public ICommand ShowOrHideGuideLinesCommand
		{
			get
			{
				if (hideGuideLines == null)
					hideGuideLines = new RelayCommand(param => this.ShowHideGuideLines(param),
						param => this.CanShowHideGuideLines(param));
				return hideGuideLines;
			}
		}
		/// <summary>
		/// Adds a vertical guide line in the center of the canvas (cut and add).
		/// </summary>
		public ICommand AddVerticalGuideLineCommand
		{
			get
			{
				if (addVerticalGuideLine == null)
					addVerticalGuideLine = new RelayCommand(param => this.AddStdVerticalGuideLine(param),
						param => this.CanExecuteVerticalMode(param));
				return addVerticalGuideLine;
			}
		}
		/// <summary>
		/// Adds a horizontal guide line in the center of the canvas (cut and add).
		/// </summary>
		public ICommand AddHorizontalGuideLineCommand
		{
			get
			{
				if (addHorizontalGuideLine == null)
					addHorizontalGuideLine = new RelayCommand(param => this.AddStdHorizontalGuideLine(param),
						param => this.CanExecuteHorizontalMode(param));
				return addHorizontalGuideLine;
			}
		}

		private void AddStdVerticalGuideLine(object o)
		{
			Point leftTopPnt = new Point();
			Point rightBottomPnt = new Point();
			GetCanvasVisibleArea(ref leftTopPnt, ref rightBottomPnt);
			// The new line goes at the middle of the visible area rather than the whole canvas, so
			// it appears on screen even when scrolled. With a visible area of 100..800 vertically,
			// the centre Y is 450.
			Point centerPoint = new Point(((rightBottomPnt.X - leftTopPnt.X) * 0.5) + leftTopPnt.X, (rightBottomPnt.Y - leftTopPnt.Y) * 0.5 + leftTopPnt.Y);
			AddVerticalGuideline(centerPoint);
		}
		private void AddStdHorizontalGuideLine(object o)
		{
			Point leftTopPnt = new Point();
			Point rightBottomPnt = new Point();
			GetCanvasVisibleArea(ref leftTopPnt, ref rightBottomPnt);
			Point centerPoint = new Point(((rightBottomPnt.X - leftTopPnt.X) * 0.5) + leftTopPnt.X, (rightBottomPnt.Y - leftTopPnt.Y) * 0.5 + leftTopPnt.Y);
			AddHorizontalGuideline(centerPoint);
		}

		/// <summary>
		/// Gets the visible canvas area. Left, top, right and bottom.
		/// </summary>
		private void GetCanvasVisibleArea(ref Point leftTopPnt, ref Point rightBottomPnt)
		{
			double height = this.RenderSize.Height;
			double width = this.RenderSize.Width;
			double vertScrollOffset = 0.0;
			double horizScrollOffset = 0.0;

			// When the parent is not a ScrollContentPresenter, the whole render size starting at
			// 0,0 is used.
			try
			{
				DependencyObject parentObj = VisualTreeHelper.GetParent(this as DependencyObject);
				ScrollContentPresenter scp = parentObj as ScrollContentPresenter;
				if (scp != null)
				{
					if (scp.CanVerticallyScroll)
					{
						// The visible span is measured in unscaled canvas units, so scroll amounts
						// are divided by Scale. For example, height 1000, ScrollableHeight 600,
						// VerticalOffset 200 and Scale 2 give height 1000 - 200 = 800 and a top
						// offset of 300 - 200 = 100, so rows 100 to 800 are visible.
						height = this.RenderSize.Height - (scp.ScrollOwner.ScrollableHeight - scp.ScrollOwner.VerticalOffset) / this.Scale;
						vertScrollOffset = (scp.ScrollOwner.ScrollableHeight / this.Scale) - (this.RenderSize.Height - height);
					}
					if (scp.CanHorizontallyScroll)
					{
						width = this.RenderSize.Width - (scp.ScrollOwner.ScrollableWidth - scp.ScrollOwner.HorizontalOffset) / this.Scale;
						horizScrollOffset = (scp.ScrollOwner.ScrollableWidth / this.Scale) - (this.RenderSize.Width - width);
					}
				}
			}
			catch (Exception)
			{
				height = this.RenderSize.Height;
				width = this.RenderSize.Width;
				vertScrollOffset = 0.0;
				horizScrollOffset = 0.0;
			}
			finally
			{
				leftTopPnt.X = horizScrollOffset;
				leftTopPnt.Y = vertScrollOffset;
				rightBottomPnt.X = width;
				rightBottomPnt.Y = height;
			}
		}
		public void ShowHideGuideLines(object o)
		{
			// The parameter must be a bool. Visibility and SnapToGuidelineOn are set together, and
			// GuidelinesAreVisible reads the snap flag.
			bool show = (bool)o;
			System.Windows.Visibility visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
			AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(this);
			Adorner[] ads = aLayer.GetAdorners(this);
			if (ads != null)
			{
				foreach (Adorner ad in ads)
				{
					GuidelineAdorner gad = ad as GuidelineAdorner;
					if (gad != null)
						gad.Visibility = visibility;
				}
			}
			// Hiding the guidelines also turns off guideline snapping.
			this.GuidelineSet.SnapToGuidelineOn = show;
		}
		private bool CanExecuteHorizontalMode(object o)
		{
			if (this.GuidelinesAreVisible)
				return true;
			return false;
		}
		private bool CanExecuteVerticalMode(object o)
		{
			if (this.GuidelinesAreVisible)
				return true;
			return false;
		}
		private void RemoveGuideLine(object o)
		{
			Adorner ad = o as Adorner;
			if (ad != null)
			{
				AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(this);
				if (aLayer != null)
				{
					aLayer.Remove(ad);
					// The adorner is taken out of both the layer and the guideline set so the two
					// stay in step.
					this._guidelines.Remove((GuidelineAdorner)o);
				}
			}
		}
		public void RemoveAllGuideLines(object o)
		{
			if (this._guidelines.HasHorizontalGuidelines || this._guidelines.HasVerticalGuidelines)
			{
				AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(this);
				if (aLayer != null)
				{
					// Only guideline adorners are removed, as ShowHideGuideLines filters them,
					// before the set is cleared.
					Adorner[] ads = aLayer.GetAdorners(this);
					if (ads != null)
					{
						foreach (Adorner ad in ads)
						{
							if (ad is GuidelineAdorner)
								aLayer.Remove(ad);
						}
					}
					this._guidelines.ClearAllGuidelines();
				}
			}
		}
		private bool CanShowHideGuideLines(object o)
		{
			return true;
		}
		private bool CanRemoveAllGuideLines(object o)
		{
			return this.GuideLinesExist(o);
		}
		private bool CanRemoveGuideLine(object o)
		{
			if (this.GuideLinesExist(o) && GuidelinesAreVisible)
				return true;
			return false;
		}
		private bool GuideLinesExist(object o)
		{
			if (this.GuidelineSet.HasHorizontalGuidelines || this.GuidelineSet.HasVerticalGuidelines)
			{
				return true;
			}   return false;
		}
		/// <summary>
		/// Returns true if the guide lines are visible.
		/// </summary>
		public bool GuidelinesAreVisible
		{
			get{return this._guidelines.SnapToGuidelineOn;}
		}
		#endregion // ICommands & Command methods

		#region Events

		protected void OnDesignerItemChanged(object sender, DesignerCanvasEventArgs e)
		{
			DesignerCanvasEventArgs args = new DesignerCanvasEventArgs(DesignerCanvas.DesignerCanvasChangedEvent, e.Source, e.EventType);
			this.RaiseEvent(args);
			// The items raise only their own changes, which come from the user.
			RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.ModifiedThruUserInteraction);
		}

		public event DesignerCanvasRoutedEventHandler DesignerCanvasChanged
		{
			add { AddHandler(DesignerCanvasChangedEvent, value); }
			remove { RemoveHandler(DesignerCanvasChangedEvent, value); }
		}

		protected virtual void RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType eventType)
		{
			DesignerCanvasEventArgs newEventArgs = new DesignerCanvasEventArgs(DesignerCanvas.DesignerCanvasChangedEvent, this, eventType);
			RaiseEvent(newEventArgs);
		}

		#endregion

		#region Public properties
		/// <summary>
		/// Returns existing selected items or sets the selection to the new item
		/// </summary>
		public ObservableCollection<ISelectable> SelectedItems
		{
			get { return selectedItems ?? (selectedItems = new ObservableCollection<ISelectable>()); }
			set { selectedItems = value; }
		}
		private ObservableCollection<ISelectable> selectedItems; 

		#endregion

		#region Overrides

		protected override void OnGotFocus(RoutedEventArgs e)
		{
			// Marked handled so the focus event does not bubble past the canvas.
			e.Handled = true;
		}

		protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseRightButtonDown(e);
			if (!this.IsKeyboardFocused) Keyboard.Focus(this);
			// The context menu opens at the mouse only for clicks on empty canvas.
			if (e.Source == this)
			{
				FrameworkElement fe = e.Source as FrameworkElement;
				if (fe != null && fe.ContextMenu != null)
				{
					fe.ContextMenu.Placement = PlacementMode.MousePoint;
					fe.ContextMenu.IsOpen = true;
					e.Handled = true;
				}
			}
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			if (!this.IsKeyboardFocused) Keyboard.Focus(this);
			// Source equals this only for clicks on empty canvas, not on an item. Item clicks fall
			// through untouched.
			if (e.Source == this)
			{
				// Adding a vertical guideline (we only do this on mouse down (and notup) in case they drag the guideline onto canvas)
				if (this.GuidelineToolMode == GuidelineToolMode.VerticalTool)
				{
					AddVerticalGuideline(e.GetPosition(this));
					e.Handled = true;
					return;
				}

				// Adding a horizontal guideline
				if (this.GuidelineToolMode == GuidelineToolMode.HorizontalTool)
				{
					AddHorizontalGuideline(e.GetPosition(this));
					e.Handled = true;
					return;
				}


				// The start point is kept for a rubberband selection. OnMouseMove turns it into an
				// adorner while the button stays down.
				rubberbandSelectionStartPoint = e.GetPosition(this);
				// Shift or Ctrl keeps the current selection, so the rubberband adds to it.
				if (!InputUtility.IsShiftPressed && !InputUtility.IsCtrlPressed)
				{
					foreach (ISelectable item in this.SelectedItems)
					{
						item.IsSelected = false;
					}
					selectedItems.Clear();
				}
				e.Handled = true;
			}
		}

		protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseLeftButtonUp(e);
			if (!this.IsKeyboardFocused) Keyboard.Focus(this);

			bool snappedToGuideline = false;
			if (this.GuidelineSet.SnapToGuidelineOn)
			{
				DesignerItem designerItem = e.Source as DesignerItem;
				if (designerItem != null && designerItem.IsSelected)
				{
					snappedToGuideline = SnapToGuideline(designerItem);
				}
			}
			// Grid snapping runs whenever no guideline snap happened. SnapToGrid itself checks
			// whether grid snapping is enabled.
			if (!snappedToGuideline)
			{
				// Always call SnapToGrid now that the grid has display on/off functionality
				foreach (ISelectable item in this.SelectedItems)
				{
					this.SnapToGrid(item as DesignerItem);
				}
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			// Releasing the button ends any pending rubberband, so a later move does not start
			// one.
			if (e.LeftButton != MouseButtonState.Pressed) rubberbandSelectionStartPoint = null;
			if (this.rubberbandSelectionStartPoint.HasValue)
			{
				AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this);
				if (adornerLayer != null)
				{
					RubberbandAdorner adorner = new RubberbandAdorner(this, rubberbandSelectionStartPoint);
					adornerLayer.Add(adorner);
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// This handles dropping controls into the designer canvas.
		/// </summary>
		protected override void OnDrop(DragEventArgs e)
		{
			base.OnDrop(e);
			DragObject dragObject = e.Data.GetData(typeof(DragObject)) as DragObject;
			if (dragObject != null && !String.IsNullOrEmpty(dragObject.Xaml))
			{
				Object content = XamlReader.Load(XmlReader.Create(new StringReader(dragObject.Xaml)));
				if (content != null)
				{
					DesignerItem newItem = new DesignerItem { Content = content };
					Point position = e.GetPosition(this);
					if (dragObject.DesiredSize.HasValue)
					{
						System.Windows.Size desiredSize = dragObject.DesiredSize.Value;
						newItem.Width = desiredSize.Width;
						newItem.Height = desiredSize.Height;
						// With a known size, the dropped item is centred on the cursor and clamped
						// so its top-left corner stays at or above 0,0.
						SetLeft(newItem, Math.Max(0, position.X - newItem.Width / 2));
						SetTop(newItem, Math.Max(0, position.Y - newItem.Height / 2));
					}
					else
					{
						SetLeft(newItem, Math.Max(0, position.X));
						SetTop(newItem, Math.Max(0, position.Y));
					}
					newItem.DesignerItemChanged += OnDesignerItemChanged;
					this.Children.Add(newItem);
					RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.NumberOfItemsChanged);

					foreach (ISelectable item in this.SelectedItems)
					{
						item.IsSelected = false;
					}
					selectedItems.Clear();

					newItem.IsSelected = true;
					this.SelectedItems.Add(newItem);

					// Always call SnapToGrid now that the grid has display on/off functionality
					this.SnapToGrid(newItem);
					// Focus is given to the new item so keyboard movement applies to it.
					if (FocusManager.GetFocusedElement(FocusManager.GetFocusScope(this)) != newItem)
					{
						FocusManager.SetFocusedElement(this, newItem);
					}
				}
				e.Handled = true;
			}
		}
		/// <summary>
		/// We need to override this to handle the case where we have larger content that larger than our visible region.
		/// In particular, our designer items them off to the left/top then we don't see them at all due to the negative offset.
		/// </summary>
		/// <param name="constraint"></param>
		/// <returns></returns>
		protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
		{
			System.Windows.Size size = new System.Windows.Size();
			foreach (UIElement element in this.Children)
			{
				double left = GetLeft(element);
				double top = GetTop(element);
				// Unset Canvas.Left and Canvas.Top are NaN; they are treated as 0 so the element
				// still counts toward the size.
				left = double.IsNaN(left) ? 0 : left;
				top = double.IsNaN(top) ? 0 : top;
				element.Measure(constraint);

				System.Windows.Size desiredSize = element.DesiredSize;
				if (!double.IsNaN(desiredSize.Width) && !double.IsNaN(desiredSize.Height))
				{
					// The desired size is the far right and bottom edge of all children, plus a
					// 10-unit cushion. This lets the scroll area reach items placed beyond the
					// visible region.
					size.Width = Math.Max(size.Width, left + desiredSize.Width);
					size.Height = Math.Max(size.Height, top + desiredSize.Height);
				}
			}
			double xCushion = 10.0;
			double yCushion = 10.0;
			size.Width += xCushion;
			size.Height += yCushion;
			return size;
		}
		#endregion // Overrides

		#region Scale transform code

		/// <summary>
		/// Used to manage the state of the scale transform that is applied to this control.
		/// Adjusting the scale factor will cause the legend to update visually zoom in or out.
		/// </summary>
		public double Scale
		{
			get
			{
				return this._scale;
			}
			// The value is kept only when LayoutTransform is a ScaleTransform. Otherwise the
			// setter does nothing and raises no change event.
			set
			{
				System.Windows.Media.ScaleTransform transform = this.LayoutTransform as System.Windows.Media.ScaleTransform;
				if (transform != null)
				{
					this._scale = value;
					transform.ScaleX = this._scale; transform.ScaleY = this._scale;
					RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.Any);
				}
			}
		}
		private double _scale = 1.0;

		#endregion

		#region Member data

		private readonly LogicalGrid _grid = new LogicalGrid(20);
		private readonly GuidelineSet _guidelines = new GuidelineSet();

		#endregion
		#region Grid code

		/// <summary>
		/// GridSize represents the spacing between the gridlines. All DesignerItems will try to align to these lines when dropped or moved into place.
		/// Setting this to zero will have the effect of having no gridsnapping.
		/// </summary>
		public double GridSize
		{
			get
			{
				return _grid.Increment;
			}
			set
			{
				OnGridSizeChanged(value);
			}
		}
		/// <summary>
		/// Whether the grid is shown.
		/// </summary>
		public bool GridDisplay
		{
			get
			{
				return _grid.Display;
			}
		}
		/// <summary>
		/// Sets GridSnapEnabled.
		/// </summary>
		public bool SnapToGridEnabled
		{
			set
			{
				_grid.SnapEnabled = value;
			}
			get
			{
				return _grid.SnapEnabled;
			}
		}
		/// <summary>
		/// Updates the viewport then sets the member variable for the grid increment in pixels.
		/// </summary>
		/// <param name="newValue"></param>
		public void OnGridSizeChanged(double newValue)
		{
			// If we don't have the gridlines, we don't have anything to do...
			DrawingBrush brush = this.Background as DrawingBrush;
			if (brush != null)
			{
				// Reset the tiles based on the slider
				brush.Viewport = new Rect(0, 0, newValue, newValue);
				// The brush is stored so ShowGrid can restore it after the grid has been hidden.
				this._grid.GridLinesBrush = brush;
			}

			// The grid increment is stored as an integer, so any fraction of newValue is dropped
			// here, even though the brush viewport keeps it.
			_grid.Increment = (int)newValue;
			// The guideline snap distance follows the grid size, so it must be recomputed after
			// every increment change.
			UpdateGuidelineSnapDistance();
			RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.GridSettingsChanged);
		}
		/// <summary>
		/// Sets the gridline color.
		/// </summary>
		public Color GridlineColor
		{
			set
			{
				// Uses the background when the grid is shown. When it is hidden, the stored grid
				// brush is used so the colour still applies.
				DrawingBrush brush = this.Background as DrawingBrush ?? this._grid.GridLinesBrush as DrawingBrush;
				if (brush == null) return;
				DrawingGroup drawingGroup = brush.Drawing as DrawingGroup;
				if (drawingGroup == null) return;
				foreach (GeometryDrawing child in drawingGroup.Children.OfType<GeometryDrawing>())
				{
					child.Brush = new SolidColorBrush(value);
				}
			}
		} 
		/// <summary>
		/// Applies the grid snapping to the passed left, top
		/// </summary>
		/// <param name="left"></param>
		/// <param name="top"></param>
		protected void PreviewSnapToGrid(ref double left, ref double top)
		{
			this._grid.SnapToGrid(ref left, ref top);
		}

		/// <summary>
		/// This is used in the D&D to have the items snapping to a grid. The list selection items also use this for consistency.
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		protected bool SnapToGrid(DesignerItem item)
		{
			if (item != null)
			{
				if(_grid.SnapEnabled)
				{
					double xPos = GetLeft(item);
					double yPos = GetTop(item);
					PreviewSnapToGrid(ref xPos, ref yPos);
					SetLeft(item, xPos);
					SetTop(item, yPos);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Used to control the attribution of the gridlines brush to the while canvas background.
		/// </summary>
		/// <param name="show"></param>
		public void ShowGrid(bool show, bool? snap)
		{
			this._grid.Display = show;
			// A null snap leaves grid snapping as it was.
			if (snap != null)
			{
				this._grid.SnapEnabled = (bool)snap;
			}
			this.Background = show ? this._grid.GridLinesBrush : System.Windows.SystemColors.WindowBrush;
			RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.GridSettingsChanged);
		}

		#endregion
		#region Guideline Code

		/// <summary>
		/// Retrieves the guideline set.
		/// </summary>
		public GuidelineSet GuidelineSet
		{
			get { return _guidelines; }
		}

		public Color GuidelineColor
		{
			get; set;
		}

		public GuidelineToolMode GuidelineToolMode
		{
			get
			{
				return _guidelines.ToolMode;
			}
			set
			{
				_guidelines.ToolMode = value;
			}
		}

		/// <summary>
		/// Updates the snap distance for the guidelines based on the grid snap distance
		/// </summary>
		protected void UpdateGuidelineSnapDistance()
		{
			// The guideline snap distance is half a grid step, rounded up. A grid of 20 gives 10,
			// and a grid of 15 gives 8. This keeps the guideline pull no wider than the grid
			// spacing.
			_guidelines.SnapDistance = Math.Ceiling(_grid.Increment / 2.0);
		}

		/// <summary>
		/// Adds a vertical guide line to the adorner layer at the specified position
		/// </summary>
		/// <param name="position">Position to add guide line at</param>
		protected void AddVerticalGuideline(Point position)
		{
			AddGuideline(position, GuidelineOrientation.Vertical);
		}

		/// <summary>
		/// Adds a horizontal guide line to the adorner collection at the specified position
		/// </summary>
		/// <param name="position">Position to add guide line at</param>
		protected void AddHorizontalGuideline(Point position)
		{
			AddGuideline(position, GuidelineOrientation.Horizontal);
		}

		/// <summary>
		/// Removes any matching guide line of the given orientation from the adorner layer and adds a new one at the specified position
		/// </summary>
		/// <param name="position">Position to add guide line at</param>
		/// <param name="guidelineOrientation">Orientation for the guide line</param>
		private void AddGuideline(Point position, GuidelineOrientation guidelineOrientation)
		{
			AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(this);
			if (aLayer != null)
			{
				GuidelineAdorner ga = new GuidelineAdorner(this, position, guidelineOrientation, this.GuidelineColor, false);
				// The adorner is added to the layer only when the set accepts it.
				if (_guidelines.Add(ga))
				{
					aLayer.Add(ga);
				}
			}
		}
		#endregion // Guideline Code

		#region Add/Remove DesignerItem

		public void SetInitialPosition(DesignerItem item, Point pos)
		{
			SetLeft(item, pos.X);
			SetTop(item, pos.Y);
		}

		protected void SetItemLeft(DesignerItem item, double xPos)
		{
			// Negative positions are ignored entirely rather than clamped, so no move and no
			// change event occur.
			if (xPos >= 0)
			{
				SetLeft(item, xPos);
				InvalidateMeasure();
				RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.DesignerItemMoved);
			}
		}


		protected void SetItemTop(DesignerItem item, double yPos)
		{
			if (yPos >= 0)
			{
				SetTop(item, yPos);
				InvalidateMeasure();
				RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.DesignerItemMoved);
			}
		}

		/// <summary>
		/// Unlike SetItemLeft and SetItemTop, this accepts any value and then applies grid snapping
		/// before notifying.
		/// </summary>
		public void SetItemPosition(DesignerItem item, double xPos, double yPos)
		{
			SetLeft(item, xPos);
			SetTop(item, yPos);
			SnapToGrid(item);
			InvalidateMeasure();
			RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.DesignerItemMoved);
		}

		public void GetItemPosition(DesignerItem item, out double xPos, out double yPos)
		{
			xPos = GetLeft(item);
			yPos = GetTop(item);
		}

		/// <summary>
		/// Measures the dragged item against the nearest guideline, then shifts every selected item
		/// by the same distance. This keeps the selection's relative layout.
		/// </summary>
		protected bool SnapToGuideline(DesignerItem item)
		{
			bool snapped = false;

			double itemLeft = GetLeft(item);
			double itemRight = itemLeft + item.ActualWidth;
			double itemTop = GetTop(item);
			double itemBottom = itemTop + item.ActualHeight;

			GuidelineSnapDirection dir;
			double distance;
			GuidelineAdorner guideLineAdorner = _guidelines.FindNearestGuideline(itemLeft, itemTop, itemRight, itemBottom, out dir, out distance);
			// Snapping only happens within SnapDistance. Beyond that the caller falls back to grid
			// snapping.
			if (guideLineAdorner != null && distance <= _guidelines.SnapDistance)
			{
				snapped = true;
				//Adjust the item to the actual guideline
				foreach (ISelectable sel in SelectedItems)
				{
					DesignerItem selectedItem = sel as DesignerItem;
					if (selectedItem != null)
					{
						switch (dir)
						{
							case GuidelineSnapDirection.Left:
								double val = GetLeft(selectedItem) - distance;
								// Left and top results are clamped at 0, because SetItemLeft and
								// SetItemTop ignore negative values and the item would otherwise
								// not move.
								val = (val < 0) ? 0 : val;
								SetItemLeft(selectedItem, val);
								break;
							case GuidelineSnapDirection.Right:
								SetItemLeft(selectedItem, GetLeft(selectedItem) + distance);
								break;
							case GuidelineSnapDirection.Top:
								val = GetTop(selectedItem) - distance;
								val = (val < 0) ? 0 : val;
								SetItemTop(selectedItem, val);
								break;
							case GuidelineSnapDirection.Bottom:
								SetItemTop(selectedItem, GetTop(selectedItem) + distance);
								break;
						}
					}
				}
			}
			return snapped;
		}

		public void SnapToLeftGuideline()
		{
			if (_guidelines.IsEmpty)
				return;
			foreach (ISelectable selItem in SelectedItems)
			{
				DesignerItem item = FindDesignerItem(selItem as DependencyObject);
				if (item != null)
				{
					// Tries the Left direction first, then Right. The first guideline found wins.
					double val = GetLeft(item);
					if (_guidelines.FindNearestGuideline(GuidelineSnapDirection.Left, ref val))
					{
						SetItemLeft(item, val);
					}
					else
						if (_guidelines.FindNearestGuideline(GuidelineSnapDirection.Right, ref val))
						{
							SetItemLeft(item, val);
						}
				}
			}
		}
		public void SnapToTopGuideline()
		{
			if (_guidelines.IsEmpty)
				return;
			foreach (ISelectable selItem in SelectedItems)
			{
				DesignerItem item = FindDesignerItem(selItem as DependencyObject);
				if (item != null)
				{
					double val = GetTop(item);
					if (_guidelines.FindNearestGuideline(GuidelineSnapDirection.Top, ref val))
					{
						SetItemTop(item, val);
					}
					else
						if (_guidelines.FindNearestGuideline(GuidelineSnapDirection.Bottom, ref val))
						{
							SetItemTop(item, val);
						}
				}
			}
		}

		public void SnapToRightGuideline()
		{
			if (_guidelines.IsEmpty)
				return;
			foreach (ISelectable selItem in SelectedItems)
			{
				DesignerItem item = FindDesignerItem(selItem as DependencyObject);
				if (item != null)
				{
					// The right edge is compared with the guidelines, and the item is then placed
					// so that edge sits on the line. When no line is found in the Right direction,
					// the Left direction is tried.
					double itemLeft = GetLeft(item);
					double itemRight = itemLeft + item.ActualWidth;
					if (_guidelines.FindNearestGuideline(GuidelineSnapDirection.Right, ref itemRight))
					{
						SetItemLeft(item, itemRight - item.ActualWidth);
					}
					else
						if (_guidelines.FindNearestGuideline(GuidelineSnapDirection.Left, ref itemRight))
						{
							SetItemLeft(item, itemRight - item.ActualWidth);
						}
				}
			}
		}
		public void SnapToBottomGuideline()
		{
			if (_guidelines.IsEmpty)
				return;
			foreach (ISelectable selItem in SelectedItems)
			{
				DesignerItem item = FindDesignerItem(selItem as DependencyObject);
				if (item != null)
				{
					// Same as the right-edge case, but using the bottom edge and the item height.
					double itemTop = GetTop(item);
					double itemBottom = itemTop + item.ActualHeight;
					if (_guidelines.FindNearestGuideline(GuidelineSnapDirection.Bottom, ref itemBottom))
					{
						SetItemTop(item, itemBottom - item.ActualHeight);
					}
					else
						if (_guidelines.FindNearestGuideline(GuidelineSnapDirection.Top, ref itemBottom))
						{
							SetItemTop(item, itemBottom - item.ActualHeight);
						}
				}
			}
		}
		#region Finding a UIElement AKA CanvasChild or CanvasItem

		// Returns the topmost UIElement that is a child of DesignerCanvas
		protected UIElement FindCanvasChild(DependencyObject depObj)
		{
			// Walks up through the visual tree, or the logical tree for non-visual nodes, until it
			// reaches a direct child of this canvas. Returns null if no ancestor is a child.
			while (depObj != null)
			{
				UIElement element = depObj as UIElement;
				if (element != null && Children.Contains(element))
				{
					break;
				}
				// Visual3D nodes also go through VisualTreeHelper, because content elements have
				// no visual parent.
				if (depObj is Visual || depObj is Visual3D)
					depObj = VisualTreeHelper.GetParent(depObj);
				else
					depObj = LogicalTreeHelper.GetParent(depObj);
			}
			return depObj as UIElement;
		}

		protected DesignerItem FindDesignerItem(DependencyObject depObj)
		{
			UIElement element = FindCanvasChild(depObj);
			return element as DesignerItem;
		}

		#endregion
		public void RemoveDesignerItem(DesignerItem item)
		{
			// Unsubscribes first so that deselecting and removing the item raise no canvas changes
			// through it. FreeMemory runs last, after the item has left both the selection and the
			// children.
			item.DesignerItemChanged -= OnDesignerItemChanged;
			RemoveDesignerItemFromSelection(item);
			Children.Remove(item);
			RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.NumberOfItemsChanged);
			item.FreeMemory();
		}

		/// <summary>
		/// Removes every designer item, freeing each legend, and every guideline.
		/// </summary>
		public void Dispose()
		{
			foreach (DesignerItem item in Children.OfType<DesignerItem>().ToList())
			{
				RemoveDesignerItem(item);
			}
			RemoveAllGuideLines(null);
		}

		public void RemoveDesignerItemFromSelection(DesignerItem item)
		{
			item.IsSelected = false;
			SelectedItems.Remove(item);
		}

		public bool AddDesignerItem(DesignerItem newItem, Point position, bool bSelect = false)
		{
			if (newItem != null)
			{
				// Negative positions are clamped to 0 so the item starts inside the canvas.
				SetLeft(newItem, Math.Max(0, position.X));
				SetTop(newItem, Math.Max(0, position.Y));
				// Item changes are re-raised as the canvas's own DesignerCanvasChanged event.
				newItem.DesignerItemChanged += OnDesignerItemChanged;
				Children.Add(newItem);
				RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.NumberOfItemsChanged);

				if (bSelect)
				{
					foreach (ISelectable item in this.SelectedItems)
					{
						item.IsSelected = false;
					}
					// The backing field is safe to use here because the SelectedItems getter above
					// has already created the collection.
					selectedItems.Clear();
					newItem.IsSelected = true;
					this.SelectedItems.Add(newItem);
				}
				SnapToGrid(newItem);

				// Focus moves to the new item so that arrow keys act on it straight away.
				if (FocusManager.GetFocusedElement(FocusManager.GetFocusScope(this)) != newItem)
				{
					FocusManager.SetFocusedElement(this, newItem);
				}
				return true;
			}
			return false;
		}

		#endregion

		#region Arrow Key Movement

		public bool MoveSelectedDesignerItems(double xOffset, double yOffset, bool largeMove)
		{
			bool selectedItemMoved = false;
			// A large move steps by one grid increment; a small move steps by one unit.
			double moveSize = largeMove ? GridSize : 1.0;
			double borderOffsetX = 0.0;
			double borderOffsetY = 0.0;
			// Positive small moves add a whole grid step because SetItemPosition snaps to the grid
			// afterwards. This lets the snapped result move forward instead of landing back where
			// it was. Negative moves get no extra step.
			if (SnapToGridEnabled && !largeMove)
			{
				if (xOffset > 0)
				{
					borderOffsetX = GridSize;
				}
				if (yOffset > 0)
				{
					borderOffsetY = GridSize;
				}
			}
			foreach (ISelectable selectedItem in this.SelectedItems)
			{
				DesignerItem item = selectedItem as DesignerItem;
				if (item != null)
				{
					double xPos;
					double yPos;
					GetItemPosition(item, out xPos, out yPos);
					xPos = xPos + (xOffset * moveSize) + borderOffsetX;
					yPos = yPos + (yOffset * moveSize) + borderOffsetY;
					// Positions are clamped at 0 so arrow keys can never push an item off the left
					// or top edge.
					xPos = Math.Max(xPos, 0);
					yPos = Math.Max(yPos, 0);
					SetItemPosition(item, xPos, yPos);
					selectedItemMoved = true;
				}
			}
			return selectedItemMoved;
		}

		/// <summary>
		/// Moves the selection by the arrow keys held now, one grid step while Ctrl is held.
		/// Returns false when no arrow key is down.
		/// </summary>
		public bool MoveSelectedDesignerItems()
		{
			bool left = Keyboard.IsKeyDown(Key.Left);
			bool right = Keyboard.IsKeyDown(Key.Right);
			bool up = Keyboard.IsKeyDown(Key.Up);
			bool down = Keyboard.IsKeyDown(Key.Down);
			if (!left && !right && !up && !down)
				return false;
			bool moved = MoveSelectedDesignerItems((right ? 1 : 0) - (left ? 1 : 0), (down ? 1 : 0) - (up ? 1 : 0), InputUtility.IsCtrlPressed);
			if (moved)
				RaiseDesignerCanvasChangedEvent(DesignerCanvasEventType.ModifiedThruUserInteraction);
			return moved;
		}


		#endregion
	}
}
