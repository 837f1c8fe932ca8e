using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TeltaTro.MelsaNex.Controls.EvdeVo.Properties;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Adorner on a DesignerCanvas that draws one guide across the canvas. It can be dragged and
    /// removed with a right click, and it raises PropertyChanged for ReferencePosition on release.
    /// </summary>
    public class GuidelineAdorner : Adorner, INotifyPropertyChanged
    {
        private readonly GuidelineOrientation _orientation = GuidelineOrientation.Vertical;
        private readonly bool _bDrawSnapArea;
        private readonly DesignerCanvas _designerCanvas;
        private readonly Pen _pen;
        private readonly Pen _penSnapArea;
        private readonly Pen _penTransparent;
        private readonly Pen _penRuler;

        private Point _end;
        private double _snapDistance;
        private Point _start;

        // Guide line ruler help ////////////////////////////////////////////////////////////
        private bool _boolDrawRuler;
        private readonly VisualCollection _ourVisuals;
        private readonly DrawingVisual _rulerHelpVisual;
        //////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Performs drawing of the guideline.
        /// During resizing draws also the snap area around the line.
        /// </summary>
        public GuidelineAdorner(DesignerCanvas canvas, Point start, GuidelineOrientation orientation, Color color, bool bDrawSnapArea = false)
            : base(canvas)
        {
            _designerCanvas = canvas;
            _orientation = orientation;
            _bDrawSnapArea = bDrawSnapArea;

            SolidColorBrush brushSnapArea = new SolidColorBrush(Colors.LightGray) { Opacity = 0.25 };
            _penSnapArea = new Pen(brushSnapArea, 2);

            SolidColorBrush brush = new SolidColorBrush(color) { Opacity = 0.5 };
            _pen = new Pen(brush, 2) { DashStyle = DashStyles.Dash };

            SolidColorBrush brushRuler = new SolidColorBrush(color) { Opacity = 0.6 };
            _penRuler = new Pen(brushRuler, 0.6) { DashStyle = DashStyles.Dash };

            var brushTransparent = new SolidColorBrush(Colors.Transparent);
            // This pen is five times the line's thickness (10 px) and drawn over it. A transparent
            // brush is still hit-tested, so the thin dashed line is easier to grab.
            _penTransparent = new Pen(brushTransparent, _pen.Thickness * 5);

            // The canvas size sets the line's end point, so the line is rebuilt whenever the
            // canvas resizes, until the line is removed through its context menu.
            _designerCanvas.SizeChanged += this.DesignerCanvasSizeChanged;

            // Prepare helper ruler
            _ourVisuals = new VisualCollection(this);
            // Parented through _ourVisuals but added only while a drag shows the ruler, so at
            // other times VisualChildrenCount is 0.
            _rulerHelpVisual = new DrawingVisual();
            _boolDrawRuler = false;

            // Guide line drawing
            Reset(start);

            MenuItem removeThis = new MenuItem() { Header = Resource.LG_GUIDELINES_MENUITEM_REMOVE };
            removeThis.Click += this.RemoveThisGuideLine;

            this.ContextMenu = new ContextMenu();
            this.ContextMenu.Items.Add(removeThis);
            this.ContextMenu.Closed += this.ContextMenuClosed;
        }
        public GuidelineOrientation Orientation
        {
            get { return _orientation; }
        }
        public double SnapDistance
        {
            get { return _snapDistance; }
            set
            {
                // Zero and negative values are ignored and the last value kept. The snap pen is
                // SnapDistance thick, so 10 shades 5 px on each side of the guide.
                _snapDistance = value > 0 ? value : _snapDistance;
                _penSnapArea.Thickness = _snapDistance;
            }
        }
        public double ReferencePosition
        {
            get { return (_orientation == GuidelineOrientation.Vertical) ? _start.X : _start.Y; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Triggers invalidation of the guideline if the resolution changes.
        /// </summary>
        protected void DesignerCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Reset(_start);
            InvalidateVisual();
        }

        /// <summary>
        /// Resets the start and end points of the guideline accorfding to the given orientation and resolution.
        /// </summary>
        protected void Reset(Point start)
        {
            // Only the coordinate on the guide's axis is used. The end comes from RenderSize, so
            // before layout the line has zero length until SizeChanged arrives.
            if (_orientation == GuidelineOrientation.Vertical)
            {
                _start.X = start.X;
                _start.Y = 0;
                _end.X = start.X;
                _end.Y = _designerCanvas.RenderSize.Height;
            }
            else
            {
                _start.X = 0;
                _start.Y = start.Y;
                _end.X = _designerCanvas.RenderSize.Width;
                _end.Y = start.Y;
            }
        }

        /// <summary>
        /// Triggers event to indicate that the dependency property has changed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Left mouse button down - capture mouse.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Capture keeps move events coming while the pointer is outside the thin line.
            if (!this.IsMouseCaptured)
                this.CaptureMouse();

            _boolDrawRuler = true;
            e.Handled = false;
        }

        /// <summary>
        /// Right mouse button down - when guide line was clicked than context menu (for remove line) should be show
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);

            // The menu opens only while this adorner holds capture. Capture is released first so
            // the menu can take mouse input.
            if (this.IsMouseCaptured)
            {
                this.ReleaseMouseCapture();

                if (this.ContextMenu != null)
                {
                    this.ContextMenu.PlacementTarget = this;
                    this.ContextMenu.IsOpen = true;
                }
            }
            
            // Handled, so the right click does not reach the canvas.
            e.Handled = true;
        }
        

        /// <summary>
        /// During moving of the mouse redraws the guideline.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            switch (_orientation)
            {
                case GuidelineOrientation.Vertical:
                    this.Cursor = Cursors.ScrollWE;
                    break;

                case GuidelineOrientation.Horizontal:
                    this.Cursor = Cursors.ScrollNS;
                    break;

                default:
                    this.Cursor = Cursors.Arrow;
                    break;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!this.IsMouseCaptured)
                    this.CaptureMouse();

                // Not to leave the visible area of the DesignerCanvas - because panning screent out of the GuideLine will unpin guide line

                if (e.GetPosition(this).X >= 0
                    && e.GetPosition(this).Y >= 0
                    && e.GetPosition(this).X <= _designerCanvas.RenderSize.Width
                    && e.GetPosition(this).Y <= _designerCanvas.RenderSize.Height)
                {
                    // The bounds test uses the position relative to the adorner, while Reset takes
                    // it relative to the canvas. A pointer outside the canvas area leaves the line
                    // where it is.
                    Reset(e.GetPosition(_designerCanvas));
                }

                // If ruler should be drawn
                if(_boolDrawRuler)
                {
                    // After Reset, _end holds the guide's coordinate on its axis and the canvas
                    // extent on the other axis.
                    UpdateRulerHelpVisual(_end, e.GetPosition(this));

                    if(!_ourVisuals.Contains(_rulerHelpVisual))
                        _ourVisuals.Add(_rulerHelpVisual);
                }

                InvalidateVisual();
            }
            else if (this.IsMouseCaptured)
            {
                this.ReleaseMouseCapture();
            }

            _boolDrawRuler = true;
            e.Handled = true;
        }

        /// <summary>
        /// Releases mouse capture and notifies the listener about the change in the Infra reference line position.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (this.IsMouseCaptured)
            {
                this.ReleaseMouseCapture();
                // Some clients may want to invalidate any selectable containers of the infra line
                // when it changes position, therefore we call this, even w/o checking for possible
                // change (the datacontainer should not propagate the change if it's equal to the old
                // one anyway)
                OnPropertyChanged("ReferencePosition");
            }

            // The ruler is detached on release, so the child count returns to 0.
            if(_ourVisuals.Contains(_rulerHelpVisual))
                _ourVisuals.Remove(_rulerHelpVisual);

            _boolDrawRuler = false;

            e.Handled = true;
        }

        /// <summary>
        /// Handles rendering of the guideline, and the snap area when rescaling is in progress.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // The snap area is drawn first, so the dashed line lies on top of it.
            if (_bDrawSnapArea && _snapDistance>0)
            {
                dc.DrawLine(_penSnapArea, _start, _end);
            }
            dc.DrawLine(_pen, _start, _end);
            dc.DrawLine(_penTransparent, _start, _end);
        }

        /// <summary>
        /// Number of UI elements set to be shown for the guide line.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return _ourVisuals.Count; }
        }

        /// <summary>
        /// Returns the child from _Visuals at given position.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            if(_ourVisuals==null)
                throw new System.ArgumentOutOfRangeException();

            return _ourVisuals[index];
        }

        /// <summary>
        /// Update position of UI elements for the ruler, if ruler should be shown
        /// </summary>
        private void UpdateRulerHelpVisual(Point endPoint, Point mousePoint)
        {
            // Draws a ruler across the guide at the pointer, labelled with the distance to each
            // canvas edge. Example: width 800 and a vertical guide at 300 give 300 and 500.
            Point ptStart = new Point();
            Point ptEnd = new Point();

            Point ptTextPosStart = new Point();
            Point ptTextPosEnd = new Point();

            string leftValue = "";
            string rightValue = "";

            // Size order depends on ruler orientation - actually if user wants to vertical ruler, than from the mouse to line distance in horizontaly, etc.
            double sizeHeight = _designerCanvas.RenderSize.Height;
            double sizeWidth = _designerCanvas.RenderSize.Width;
            
            DependencyObject parentPanelValue = VisualTreeHelper.GetParent(_designerCanvas);
            ScrollContentPresenter parent = parentPanelValue as ScrollContentPresenter;

            // target ruler limits by sizes of the visible part (scroll viewer) of the screen
            double targetSizeVert = 0;
            double targetSizeHoriz = 0;

            if (parent != null)
            {
                if (parent.CanVerticallyScroll)
                {
                    // This is the lower edge of the visible part in canvas coordinates. Example:
                    // height 1000, ScrollableHeight 400 and offset 100 give 700, and
                    // targetSizeVert then comes to 100, the top of the view.
                    sizeHeight = _designerCanvas.RenderSize.Height -
                                                (parent.ScrollOwner.ScrollableHeight - parent.ScrollOwner.VerticalOffset);

                    targetSizeVert = parent.ScrollOwner.ScrollableHeight -
                                     (_designerCanvas.RenderSize.Height - sizeHeight);
                }
                if (parent.CanHorizontallyScroll)
                {
                    sizeWidth = _designerCanvas.RenderSize.Width -
                                                (parent.ScrollOwner.ScrollableWidth - parent.ScrollOwner.HorizontalOffset);

                    targetSizeHoriz = parent.ScrollOwner.ScrollableWidth -
                    (_designerCanvas.RenderSize.Width - sizeWidth);
                }
            }
            
            // Mouse position - visible area correction
            var xPosDist = mousePoint.X;
            var yPosDist = mousePoint.Y;

            // If screen should be panned - ruler should be draw at the same position as it was before pan (from end of the vertical line)
            if (mousePoint.Y < 0)
            {
                yPosDist = 5;
            }
            if (mousePoint.Y > endPoint.Y)
            {
                yPosDist = endPoint.Y - 8;
            }
            if (mousePoint.X > endPoint.X)
            {
                xPosDist = endPoint.X - 10;
            }
            if (mousePoint.X < 0)
            {
                xPosDist = 5;
            }

            // These visible-area clamps run after the canvas clamps above and override them. The 5
            // to 10 px offsets keep the ruler and text off the edge.
            if (mousePoint.Y > sizeHeight)
            {
                yPosDist = sizeHeight - 8;
            }
            if (mousePoint.Y < targetSizeVert)
            {
                yPosDist = targetSizeVert + 8;
            }
            if (mousePoint.X > sizeWidth)
            {
                xPosDist = sizeWidth - 10;
            }
            if (mousePoint.X < targetSizeHoriz)
            {
                xPosDist = targetSizeHoriz + 10;
            }

            if (_orientation == GuidelineOrientation.Vertical)
            {
                ptStart.X = 0;
                ptStart.Y = yPosDist;
                ptEnd.X = _designerCanvas.RenderSize.Width;
                ptEnd.Y = yPosDist;

                // Truncated to whole pixels and culture-independent; 300.7 shows as 300.
                leftValue = ((int) endPoint.X).ToString(System.Globalization.CultureInfo.InvariantCulture);
                rightValue = ((int)(_designerCanvas.RenderSize.Width - endPoint.X)).ToString(System.Globalization.CultureInfo.InvariantCulture);

                if(mousePoint.X < targetSizeHoriz) // If panning is over and ruler should be draw at the first visible position
                {
                    ptTextPosStart.X = targetSizeHoriz + 10;
                }
                else
                {
                    // The first label sits halfway between the top of the view and the guide.
                    ptTextPosStart.X = (endPoint.X + targetSizeHoriz) / 2;
                }
                ptTextPosStart.Y = yPosDist - 15;

                if (mousePoint.X > sizeWidth) // If panning is over and ruler should be draw at the last visible position
                {
                    ptTextPosEnd.X = sizeWidth - 10;
                }
                else
                {
                    ptTextPosEnd.X = (sizeWidth - endPoint.X) / 2 + endPoint.X;
                }
                ptTextPosEnd.Y = yPosDist - 15;
            }
            else if (_orientation == GuidelineOrientation.Horizontal)
            {
                ptStart.X = xPosDist;
                ptStart.Y = 0;
                ptEnd.X = xPosDist;
                ptEnd.Y = _designerCanvas.RenderSize.Height;

                leftValue = ((int)endPoint.Y).ToString(System.Globalization.CultureInfo.InvariantCulture);
                rightValue = ((int)(_designerCanvas.RenderSize.Height - endPoint.Y)).ToString(System.Globalization.CultureInfo.InvariantCulture);

                ptTextPosStart.X = xPosDist - 15;
                if (mousePoint.Y < targetSizeVert) // If panning is over and ruler should be draw at the first visible position
                {
                    ptTextPosStart.Y = targetSizeVert + 10;
                }
                else
                {
                    ptTextPosStart.Y = (endPoint.Y + targetSizeVert) / 2;

                }

                ptTextPosEnd.X = xPosDist - 15;
                if (mousePoint.Y > sizeHeight) // If panning is over and ruler should be draw at the last visible position
                {
                    ptTextPosEnd.Y = sizeHeight - 8;
                }
                else
                {
                    ptTextPosEnd.Y = (sizeHeight - endPoint.Y) / 2 + endPoint.Y;
                }
            }
            // RenderOpen replaces the previous drawing of the visual on each call.
            using (DrawingContext visDrawingContext = _rulerHelpVisual.RenderOpen())
            {
                visDrawingContext.DrawLine(_penRuler, ptStart, ptEnd);

                // The labels use the guide pen's brush, so they match the line colour at half
                // opacity.
                FormattedText textGuideRulerStart = new FormattedText(
                leftValue,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Verdana"),
                9,
                _pen.Brush);

                FormattedText textGuideRulerEnd = new FormattedText(
                    rightValue,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Verdana"),
                    9,
                    _pen.Brush);

                visDrawingContext.DrawText(textGuideRulerStart, ptTextPosStart);
                visDrawingContext.DrawText(textGuideRulerEnd, ptTextPosEnd);
            }
        }
        private void RemoveThisGuideLine(object o, RoutedEventArgs e)
        {
            // Hidden at once so the line disappears as the command runs; the command receives this
            // adorner.
            this.Visibility = Visibility.Hidden;
            _designerCanvas.RemoveGuideLineCommand.Execute(this);
            _designerCanvas.SizeChanged -= this.DesignerCanvasSizeChanged;

            this.ContextMenu.IsOpen = false;
            this.Focus();
        }

        private void ContextMenuClosed(object sender, RoutedEventArgs e)
        {
            // Makes this adorner the focused element of the canvas's focus scope after the menu
            // closes.
            FocusManager.SetFocusedElement(_designerCanvas, this);
        }
    }
}
