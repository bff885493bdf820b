using System.Windows;

namespace ColorConfigure
{
    /// <summary>
    /// Opens MainWindow through StartupUri; the window reads and writes the settings file itself.
    /// </summary>
    public partial class App : Application
    {
    }
}
