using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Quabetix.Comdex.Helpers;

namespace Quabetix.Comdex.Device
{
    /// <summary>
    /// The firmware version bundled with the program, and how versions are shown. A version is one
    /// PS key word whose four digits read as decimal MMmm: "0102" is version 1.2.
    /// </summary>
    public static class FirmwareVersion
    {
        internal const string VersionKey = "&028a";

        /// <summary>
        /// The version that the bundled configuration, Data/Firmware/new_york.psr, sets; "" when absent.
        /// </summary>
        public static string GetLocalString()
        {
            string configPath = Path.Combine(PathHelper.GetFirmwareFolder(), "new_york.psr");
            if (!File.Exists(configPath))
                return "";

            return ReadKey(File.ReadAllLines(configPath), VersionKey) ?? "";
        }

        public static int GetLocalVersionAsInt()
        {
            return ToInt(GetLocalString());
        }

        /// <summary>
        /// Shows MMmm as M.m; "" stays "", and anything not a number is returned as it is.
        /// </summary>
        public static string VersionFriendly(string version)
        {
            int value;
            if (!int.TryParse(version, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                return version;

            return (value / 100) + "." + (value % 100);
        }

        /// <summary>
        /// The version as a decimal number, 0 when it is not one.
        /// </summary>
        internal static int ToInt(string version)
        {
            int value;
            return int.TryParse(version, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// The words of the first "&amp;KKKK = WWWW ..." line of the key, joined without spaces;
        /// null when no line holds the key.
        /// </summary>
        internal static string ReadKey(IEnumerable<string> lines, string key)
        {
            foreach (string line in lines)
            {
                if (line.StartsWith(key + " = ", System.StringComparison.Ordinal))
                    return line.Substring(key.Length + 3).Replace(" ", "");
            }

            return null;
        }
    }
}
