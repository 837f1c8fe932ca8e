// Stand-in for the host program's TeltaTro.MelsaNex.Base.ToolBarHelper.
using System.Windows.Controls;

namespace TeltaTro.MelsaNex.Base
{
    public static class ToolBarHelper
    {
        /// <summary>
        /// Puts a text element with the given text into the toolbar's header.
        /// </summary>
        public static void InitToolBarHeader(string header, ToolBar toolBar)
        {
            toolBar.Header = new TextBlock { Text = header };
        }
    }
}
