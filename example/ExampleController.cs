/*
 * Implements the designer's host callbacks for the example host. Arrow-key presses become a move
 * of the selected frames. String lookups answer a single id. Frame queries read positions in the
 * Frames list, and the remaining callbacks only write to Trace. IsThemeFrame and GetLegendFrameId
 * both index Frames, so a legend's frame id here is its canvas index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using TeltaTro.MelsaNex.Controllers;
using TeltaTro.MelsaNex.Controls;

namespace Example
{
    /// <summary>
    /// The host's side of the designer, as the example host does it: arrow keys move the
    /// selected frames, and everything else it is told goes to Trace.
    /// </summary>
    internal class ExampleController : ILegendDesignerController
    {
        /// <summary>
        /// The only id GetStringResource answers with text; any other id gets an empty string.
        /// </summary>
        private const int ModifyThemeToolTipId = 3750;
        private readonly LegendDesignerControl _designer;

        public ExampleController(LegendDesignerControl designer)
        {
            _designer = designer;
        }

        /// <summary>
        /// The frames in the order they were added, which is their order on the canvas.
        /// </summary>
        public List<BasicFrameControl> Frames { get; } = new List<BasicFrameControl>();

        public void NotifyKeyDown(KeyEventArgs e)
        {
            // Only the four arrow keys are handled; other keys are left unhandled and keep
            // routing.
            if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
            {
                _designer.MoveSelectedFrames();
                e.Handled = true;
            }
        }

        public string GetStringResource(int id)
        {
            return id == ModifyThemeToolTipId ? "Modify the theme of the selected legend" : string.Empty;
        }

        public bool IsThemeFrame(int canvasIndex)
        {
            // Bounds are checked first, so out-of-range indexes give false instead of throwing;
            // with three frames, index 3 or -1 is false.
            return canvasIndex >= 0 && canvasIndex < Frames.Count && Frames[canvasIndex] is LegendControl;
        }

        public IntPtr GetLegendDesignerWindow()
        {
            // The designer must already sit in a window, and the handle stays IntPtr.Zero until
            // that window's native handle exists.
            return new WindowInteropHelper(Window.GetWindow(_designer)).Handle;
        }

        public int GetLegendFrameId(LegendControl legendControl)
        {
            // List.IndexOf gives -1 for a legend that is not in Frames.
            return Frames.IndexOf(legendControl);
        }

        public void NotifyLegendControlRemoved(LegendControl legendControl) => Trace.WriteLine("Legend removed: " + legendControl.Title);
        public void OnFrameSelectionChanged() => Trace.WriteLine("Frame selection changed");
        public void NotifyWinContentsChanged() => Trace.WriteLine("Contents changed");
        public void SetCustomLayout() => Trace.WriteLine("Custom layout");
        public void UpdateThemeColumnsNumber(LegendControl legendControl) => Trace.WriteLine("Columns of " + legendControl.Title + ": " + legendControl.ColumnsNumber);
        public void UpdateMenuItemState() => Trace.WriteLine("Menu item state");
        public void OnContextMenuRequested() => Trace.WriteLine("Context menu requested");
        public void ReportErrors(bool report) => Trace.WriteLine("Report errors: " + report);
        public void OnGuidelinesChanged() => Trace.WriteLine("Guidelines changed");
        public void QuickRefresh() => Trace.WriteLine("Quick refresh");
        public void OnTitleFramePropertiesDialog(int titleFrameIndex) => Trace.WriteLine("Title frame properties: " + titleFrameIndex);
        public void OnFramePropertiesDialog(int legendIndex) => Trace.WriteLine("Legend properties: " + legendIndex);
        public void OnModifyThematics(int canvasIndex) => Trace.WriteLine("Modify theme: " + canvasIndex);
    }
}
