using System;
using System.IO;

namespace Quabetix.Comdex.Helpers
{
    /// <summary>
    /// The folders and files the program reads and writes.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// The program's own folder; Data/DFU and Data/Firmware are below it.
        /// </summary>
        public static string GetLocalBasePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetFirmwareFolder()
        {
            return Path.Combine(GetLocalBasePath(), "Data", "Firmware");
        }

        /// <summary>
        /// The log folder in the user's local application data, created when missing.
        /// </summary>
        public static string GetLogsFolder()
        {
            return Directory.CreateDirectory(Path.Combine(GetDataFolder(), "Logs")).FullName;
        }

        /// <summary>
        /// The cache database in the user's local application data; its folder is created when missing.
        /// </summary>
        public static string GetDbCachePath()
        {
            return Path.Combine(Directory.CreateDirectory(GetDataFolder()).FullName, "cache.db");
        }

        private static string GetDataFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quabetix", "Comdex");
        }
    }
}
