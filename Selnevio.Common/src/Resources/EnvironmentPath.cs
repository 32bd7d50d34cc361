using System;
using System.IO;

namespace Selnevio.Common.Resources
{
    public static class EnvironmentPath
    {
        /// <summary>
        /// The per-user data folder of the platform, created when missing.
        /// </summary>
        public static string LocalDataPath => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selnevio")).FullName;
        /// <summary>
        /// The ini file in which updates record versions and downloaded packages.
        /// </summary>
        public static string UpdateIniPath => Path.Combine(LocalDataPath, "update.ini");
    }
}
