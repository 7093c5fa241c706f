/*
 * Holds the launcher's version number as a fixed string constant, which gives the assembly its
 * version and file version.
 */
using System.Reflection;

[assembly: AssemblyVersion(TorviRio.Launcher.LauncherVersion.Number)]
[assembly: AssemblyFileVersion(TorviRio.Launcher.LauncherVersion.Number)]

namespace TorviRio.Launcher
{
    internal static class LauncherVersion
    {
        internal const string Number = "1.0.0.1";
    }
}
