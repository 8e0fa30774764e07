/*
 * Fills a read-only grid from a semicolon-separated file and prints that grid. Show(file) loads
 * the rows and opens the window, owned by the given GeoAdjust window. The PRINT button prints the
 * grid as it appears on screen.
 */
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace PC_ALTADOR
{
    /// <summary>
    /// Shows a label file (name;value lines) in a grid, and prints the grid on PrinterName, or
    /// on the printer the print dialog gives when PrinterName is empty.
    /// </summary>
    public class APLabelGrid : MetroWindow
    {
        private readonly MainWindow mainWindow;
        private readonly DataGrid grid = new DataGrid { IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.None, Margin = new Thickness(4) };

        public APLabelGrid(MainWindow mainWindow, GeoAdjust geoAdjust)
        {
            this.mainWindow = mainWindow;
            Owner = geoAdjust;
            Title = "LABEL";
            SizeToContent = SizeToContent.WidthAndHeight;
            var print = new Button { Content = "PRINT", Width = 100, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Right };
            print.Click += Print_Click;
            var panel = new StackPanel();
            panel.Children.Add(grid);
            panel.Children.Add(print);
            Content = panel;
        }

        public void Show(string file)
        {
            // Each line is split on ';' into Name and Value; a line without ';' gets an empty
            // Value, and fields after the second are dropped.
            grid.ItemsSource = File.ReadAllLines(file).Select(line => line.Split(';')).Select(c => new { Name = c[0], Value = c.Length > 1 ? c[1] : "" }).ToList();
            Show();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PrintDialog();
            if (!string.IsNullOrEmpty(mainWindow.PrinterName))
            {
                // A named printer is used directly; the dialog appears only when no name is set,
                // and cancelling it prints nothing.
                dialog.PrintQueue = new LocalPrintServer().GetPrintQueue(mainWindow.PrinterName);
            }
            else if (dialog.ShowDialog() != true)
            {
                return;
            }
            // Prints the grid visual as laid out on screen, with the window title as the job's
            // description.
            dialog.PrintVisual(grid, Title);
        }
    }
}
