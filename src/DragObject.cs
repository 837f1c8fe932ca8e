/*
 * Holds a XAML string and an optional desired size.
 */
using System;
using System.Windows;

namespace TeltaTro.MelsaNex.Controls
{
    public class DragObject
    {
        public String Xaml { get; set; }

        public Size? DesiredSize { get; set; }
    }
}
