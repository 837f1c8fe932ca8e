/*
 * Builds a window whose content is the legend designer, then fills the designer with two legends
 * and a title frame before running the application. Each frame is handed both to the designer and
 * to the controller's Frames list. The controller is wired to the designer before any frame is
 * added. The first legend's rows show a drawn symbol, a bitmap or no swatch, and the second legend
 * holds three adjacent value ranges. Ordering, grid and arrangement settings are applied last,
 * once all frames exist.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TeltaTro.MelsaNex.Controls;

namespace Example
{
    /// <summary>
    /// Stands in for the host program: a window holding the legend designer, filled with a
    /// title, a legend and a legend of ranges.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            var app = new Application();
            var designer = new LegendDesignerControl();
            var controller = new ExampleController(designer);
            designer.Controller = controller;
            var window = new Window { Title = "Legend designer", Width = 800, Height = 600, Content = designer };

            var regions = new LegendControl(LegendFlags.SupportsRecordCount | LegendFlags.SupportsLabelSorting, "Regions", "Inhabitants") { ShowRecordCount = true };
            var drawing = new SwatchDrawing(true);
            drawing.AddSymbol("\u25CF", "Arial", 16, Colors.SteelBlue, 0, false, Colors.White, false, false, false, Colors.Gray, VerticalAlignment.Center);
            regions.Add(new LegendRowVm(0, "North", 120, true) { SwatchDrawing = drawing, SwatchWidth = drawing.Width, SwatchHeight = drawing.Height });
            // A 16 by 12 bitmap filled with one colour; the using block disposes the Graphics
            // before the bitmap is given to the row.
            var bitmap = new System.Drawing.Bitmap(16, 12);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.IndianRed);
            }
            regions.Add(new LegendRowVm(1, "South", 75, true) { StyleSwatch = bitmap });
            regions.Add(new LegendRowVm(2, "East", 42, true));
            regions.Add(new LegendRowVm(3, "West", 97, true));
            designer.AddLegend(regions);
            controller.Frames.Add(regions);

            // Unlike the regions legend, this one is built with SupportsDefaultOrder in place of
            // SupportsLabelSorting.
            var incomes = new LegendControl(LegendFlags.SupportsRecordCount | LegendFlags.SupportsDefaultOrder, "Income", null) { ShowRecordCount = true };
            // The ranges meet at 10.5 and 25, so each upper bound repeats the next range's lower
            // bound.
            incomes.Add(new RangeLegendRowVm(0, "0", "10.5", "Low", 12, true));
            incomes.Add(new RangeLegendRowVm(1, "10.5", "25", "Middle", 30, true));
            incomes.Add(new RangeLegendRowVm(2, "25", "100", "High", 8, true));
            designer.AddLegend(incomes);
            controller.Frames.Add(incomes);

            // Added after the legends: AutoArrange, deferred until the legends have loaded, arranges
            // from the first legend's canvas index on, and puts the title frames above the legends.
            var title = new LegendTextFrame { Content = new TextBlock { Text = "Population by region", FontSize = 18 } };
            designer.AddTitleFrame(title, 0, 0);
            controller.Frames.Add(title);

            designer.SetLegendOrder(regions, Order.LabelAscending);
            designer.SetGridSettings(Colors.LightGray, true, true);
            designer.AutoArrange(true);

            // Run shows the window and blocks until the application shuts down.
            app.Run(window);
        }
    }
}
