/*
 * Groups the designer's calls to its host into three kinds. Some are notifications of removal,
 * selection, contents, layout, guidelines and key presses. Some are requests to open title, frame
 * or theme dialogs. The rest are queries for the window handle, string resources, a legend's frame
 * id and whether a canvas index holds a theme frame.
 */
using System;
using System.Windows.Input;
using TeltaTro.MelsaNex.Controls;

namespace TeltaTro.MelsaNex.Controllers
{
    /// <summary>
    /// The host's side of the legend designer. The host implements it and hands it to
    /// LegendDesignerControl.Controller.
    /// </summary>
    public interface ILegendDesignerController
    {
        void NotifyLegendControlRemoved(LegendControl legendControl);
        IntPtr GetLegendDesignerWindow();
        int GetLegendFrameId(LegendControl legendControl);
        void OnFrameSelectionChanged();
        string GetStringResource(int id);
        void NotifyWinContentsChanged();
        void SetCustomLayout();
        void UpdateThemeColumnsNumber(LegendControl legendControl);
        void UpdateMenuItemState();
        void NotifyKeyDown(KeyEventArgs e);
        void OnContextMenuRequested();
        void ReportErrors(bool report);
        void OnGuidelinesChanged();
        void QuickRefresh();
        void OnTitleFramePropertiesDialog(int titleFrameIndex);
        void OnFramePropertiesDialog(int legendIndex);
        bool IsThemeFrame(int canvasIndex);
        void OnModifyThematics(int canvasIndex);
    }
}
