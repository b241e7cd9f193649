/*
 * Checks ComDexIdentifier on simulated devices: confirming a connected device by the name key it
 * reports, counting enumerated USB devices that appear as one, and accepting single key lines.
 * ConnectedDevice sets a process-wide environment variable, so the class joins the Device
 * collection and does not run in parallel with the other device tests.
 */
using System.Collections.Generic;
using Quabetix.Comdex.Device;
using Quabetix.Windows.Connectivity.USB;
using Xunit;

namespace Quabetix.Comdex.Tests
{
    [Collection(DeviceCollection.Name)]
    public class ComDexIdentifierTests
    {
        /// <summary>
        /// The answer is read only after the identifier is disposed. A callback that never came
        /// leaves null, which Assert.True and Assert.False both reject.
        /// </summary>
        private static bool? IsDeviceComdex()
        {
            bool? confirmed = null;
            using (var identifier = new ComDexIdentifier())
            {
                identifier.IsDeviceComdex(result => confirmed = result);
            }
            return confirmed;
        }

        [Fact]
        public void IsDeviceComdex_ConfirmsOnlyADeviceThatNamesItselfComdex()
        {
            using (new ConnectedDevice(ConnectedDevice.Serialnumber, ConnectedDevice.ComdexName))
            {
                Assert.True(IsDeviceComdex());
            }

            // The answer of the device before must not count once it is gone.
            Assert.False(IsDeviceComdex());

            // The serial number is the same but the name key differs, so only the name decides.
            using (new ConnectedDevice(ConnectedDevice.Serialnumber, ConnectedDevice.OtherName))
            {
                Assert.False(IsDeviceComdex());
            }
        }

        [Fact]
        public void IsDeviceConnected_CountsTheDevicesThatAppearAsComdex()
        {
            var identifier = new ComDexIdentifier();
            var devices = new Dictionary<string, UsbDevice>
            {
                { "1", new UsbDevice("1", "USB\\VID_0A12", "CSR BlueCore USB Device") },
                { "2", new UsbDevice("2", "USB\\VID_0A12", "BlueCore4 DFU") },
                { "3", new UsbDevice("3", "USB\\VID_046D", "USB Mass Storage Device") }
            };

            // Two of the three devices must count. The third has another vendor id.
            Assert.True(identifier.IsDeviceConnected(devices, out int count));
            Assert.Equal(2, count);

            devices.Remove("1");
            devices.Remove("2");
            Assert.False(identifier.IsDeviceConnected(devices, out count));
            Assert.Equal(0, count);

            // A null device and a blank description give false instead of throwing.
            Assert.False(identifier.AppearsAsComdexDevice(null));
            Assert.False(identifier.AppearsAsComdexDevice(new UsbDevice("4", "USB\\VID_0A12", "   ")));
        }

        /// <summary>
        /// A different key, an empty value and one changed word are refused. Upper-case hex is
        /// accepted like lower-case.
        /// </summary>
        [Theory]
        [InlineData(ConnectedDevice.ComdexName, true)]
        [InlineData("&0109 = 4f43 2d4d 4544 2058 3130", false)]
        [InlineData("&0108 =", false)]
        [InlineData("&0108 = 4F43 2D4D 4544 2058 3130", true)]
        [InlineData("&0108 = 4f43 2d4d 4544 2058 3a30", false)]
        public void CheckDeviceName_AcceptsOnlyTheComdexNameKey(string line, bool accepted)
        {
            Assert.Equal(accepted, ComDexIdentifier.CheckDeviceName(line));
        }
    }
}
