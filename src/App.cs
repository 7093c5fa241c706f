using System.Windows;

namespace TorviRio.Launcher
{
    /// <summary>
    /// Entry point for the Windows game launcher.
    /// </summary>
    public partial class App : Application
    {
    }
}
