/*
 * Holds the launcher's version number as a fixed string constant.
 */
using System.Net.Http;
using System.Windows;

namespace TorviRio.Launcher
{
    internal static class LauncherVersion
    {
        internal const string Number = "1.0.0.1";
    }
}
