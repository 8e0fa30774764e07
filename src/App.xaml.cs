using System.Windows;

namespace PC_ALTADOR
{
    /// <summary>
    /// The program's start: App.xaml opens MainWindow, and closing it ends the program even while
    /// the GeoAdjust window is only hidden.
    /// </summary>
    public partial class App : Application
    {
    }
}
