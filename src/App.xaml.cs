using System.Windows;

namespace Bt_Wpf
{
    /// <summary>
    /// Starts MainWindow (StartupUri), which hides itself and serves the tablet.
    /// </summary>
    public partial class App : Application
    {
    }
}
