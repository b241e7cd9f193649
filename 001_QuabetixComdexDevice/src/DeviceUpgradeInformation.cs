using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quabetix.Comdex.Device
{
    /// <summary>
    /// What is known of one device and its upgrade, as stored in the cache and uploaded.
    /// </summary>
    public class DeviceUpgradeInformation
    {
        private const string SerialnumberKey = "&0001";

        private static readonly Regex KeyLine = new Regex(@"^&[0-9a-fA-F]{4} = ");

        public string Serialnumber { get; set; }

        public string FromVersion { get; set; }

        public string ToVersion { get; set; }

        public string Statistics { get; set; }

        public DateTime StartUpgrade { get; set; }

        public DateTime EndUpgrade { get; set; }

        /// <summary>
        /// The device's version as a decimal number, 0 when it is not one.
        /// </summary>
        public int GetFromVersionAsInt()
        {
            return FirmwareVersion.ToInt(FromVersion);
        }

        /// <summary>
        /// Reads the "&amp;KKKK = ..." lines of a device dump; the tools' other output is passed over.
        /// </summary>
        public static DeviceUpgradeInformation FromDump(List<string> dump)
        {
            List<string> keyLines = dump.Where(line => line != null && KeyLine.IsMatch(line)).ToList();

            return new DeviceUpgradeInformation
            {
                Serialnumber = FirmwareVersion.ReadKey(keyLines, SerialnumberKey),
                FromVersion = FirmwareVersion.ReadKey(keyLines, FirmwareVersion.VersionKey) ?? "",
                Statistics = String.Join(Environment.NewLine, keyLines),
                ToVersion = FirmwareVersion.GetLocalString()
            };
        }
    }
}
