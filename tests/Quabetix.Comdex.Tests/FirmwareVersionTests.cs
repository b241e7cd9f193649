/*
 * Checks that versions read as decimal MMmm: four- and three-digit forms both show as 1.2, while
 * empty and non-numeric text pass through VersionFriendly unchanged and count as 0 in
 * GetFromVersionAsInt.
 */
using Quabetix.Comdex.Device;
using Xunit;

namespace Quabetix.Comdex.Tests
{
    public class FirmwareVersionTests
    {
        [Fact]
        public void Versions_ReadAsDecimalMajorAndMinor()
        {
            Assert.Equal("1.2", FirmwareVersion.VersionFriendly("0102"));
            Assert.Equal("1.2", FirmwareVersion.VersionFriendly("102"));
            Assert.Equal("", FirmwareVersion.VersionFriendly(""));
            Assert.Equal("Upgrade failed", FirmwareVersion.VersionFriendly("Upgrade failed"));
            Assert.Equal(0, new DeviceUpgradeInformation { FromVersion = "Upgrade failed" }.GetFromVersionAsInt());
        }
    }
}
