/*
 * Drives ComDexUpgrader and EjectDeviceQuery against a simulated device. The tests cover reading
 * device information, a full upgrade that merges the bundled version key and downloads the bundled
 * image beside the device's key file, a failure of either tool, and termination while the merge
 * hangs. Outcomes are captured through Upgrade's two callbacks and through what Requester records,
 * so each test checks both which callback ran and what was logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quabetix.Comdex.Device;
using Quabetix.Comdex.Helpers;
using Quabetix.Comdex.Query;
using Xunit;

namespace Quabetix.Comdex.Tests
{
    [Collection(DeviceCollection.Name)]
    public class ComDexUpgraderTests
    {
        /// <summary>
        /// The download must reproduce this image byte for byte beside the device's key file.
        /// </summary>
        private static readonly string BundledImage = Path.Combine(PathHelper.GetFirmwareFolder(), "new_york.dfu");

        /// <summary>
        /// Upgrades as the upgrade page does, and returns which of the callbacks were called.
        /// </summary>
        private static List<string> Upgrade(Requester requester)
        {
            // The callbacks may arrive on another thread, so the test waits on an event and fails
            // if neither comes within 30 seconds. A list shows a double report as two entries.
            var outcomes = new List<string>();
            var done = new ManualResetEventSlim();
            using (var upgrader = new ComDexUpgrader(requester))
            {
                upgrader.Upgrade(() => { outcomes.Add("completed"); done.Set(); },
                                 () => { outcomes.Add("failed"); done.Set(); });
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            }
            return outcomes;
        }

        [Fact]
        public void GetDeviceInformation_ReadsTheConnectedDeviceOnly()
        {
            DeviceUpgradeInformation info = null;
            // One upgrader is used twice, so the second read also shows that nothing from the
            // first device is carried over.
            var upgrader = new ComDexUpgrader(new Requester());

            using (new ConnectedDevice(ConnectedDevice.Serialnumber, ConnectedDevice.ComdexName, ConnectedDevice.Version))
            {
                upgrader.GetDeviceInformation(result => info = result);
            }

            // The serial words are joined without spaces, so "0012 3456" becomes "00123456".
            // ToVersion comes from the bundled configuration, not from the device.
            Assert.Equal("00123456", info.Serialnumber);
            Assert.Equal("0101", info.FromVersion);
            Assert.Equal("0102", info.ToVersion);
            Assert.Contains("Read 3 keys from the device", upgrader.DeviceInfoLog);
            Assert.Contains(ConnectedDevice.Version, upgrader.DeviceInfoLog);
            Assert.Equal(String.Join(Environment.NewLine, ConnectedDevice.Serialnumber, ConnectedDevice.ComdexName, ConnectedDevice.Version), info.Statistics);

            // With no device, pscli exits with 1 and prints no key lines. ReadKey then yields null
            // for the serial number, while FromVersion falls back to "".
            upgrader.GetDeviceInformation(result => info = result);

            Assert.Null(info.Serialnumber);
            Assert.Equal("", info.FromVersion);
            Assert.Contains("pscli.exe exited with code 1", upgrader.DeviceInfoLog);
        }

        [Fact]
        public void Upgrade_MergesTheConfigurationAndDownloadsTheImage()
        {
            var requester = new Requester();
            using (var device = new ConnectedDevice(ConnectedDevice.Serialnumber, ConnectedDevice.ComdexName, ConnectedDevice.Version))
            {
                Assert.Equal(new[] { "completed" }, Upgrade(requester));

                Assert.Contains("&028a = 0102", File.ReadAllLines(device.PsrPath));
                Assert.Equal(File.ReadAllBytes(BundledImage), File.ReadAllBytes(device.ImagePath));
            }
            // Only the version key is merged, and a successful upgrade reports nothing as program
            // activity.
            Assert.Contains("Merged 1 keys into the device", requester.DeviceActivity);
            Assert.Empty(requester.ProgramActivity);
        }

        [Fact]
        public void Upgrade_ReportsAFailedToolAsFailed()
        {
            var requester = new Requester();
            // Without a device the first pscli call fails, the upgrade stops there, and exactly
            // one exit line is reported.
            Assert.Equal(new[] { "failed" }, Upgrade(requester));
            Assert.Equal(new[] { "pscli.exe exited with code 1" }, requester.ProgramActivity);

            requester = new Requester();
            using (var device = new ConnectedDevice(ConnectedDevice.Serialnumber, ConnectedDevice.ComdexName, ConnectedDevice.Version))
            {
                // A folder where the image goes makes the download fail after the merge.
                Directory.CreateDirectory(device.ImagePath);

                // Here pscli succeeds, so only DFUWizard's exit line is reported.
                Assert.Equal(new[] { "failed" }, Upgrade(requester));
            }
            Assert.Equal(new[] { "DFUWizard.exe exited with code 1" }, requester.ProgramActivity);
        }

        [Fact]
        public async Task Upgrade_TerminatedDuringTheMergeGoesNoFurther()
        {
            // A device that does not answer: python3 first runs the sitecustomize of PYTHONPATH.
            string hung = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(hung, "sitecustomize.py"), "import time\ntime.sleep(30)\n");
            Environment.SetEnvironmentVariable("PYTHONPATH", hung);
            var outcomes = new List<string>();
            try
            {
                // Upgrade runs on a pool thread while the merge waits on the sleeping interpreter.
                // Terminate must let it return within 10 seconds with neither callback called.
                using (var upgrader = new ComDexUpgrader(new Requester()))
                {
                    var upgrade = Task.Run(() => upgrader.Upgrade(() => outcomes.Add("completed"), () => outcomes.Add("failed")));
                    await Task.Delay(500);

                    upgrader.Terminate();

                    await upgrade.WaitAsync(TimeSpan.FromSeconds(10));
                }
            }
            finally
            {
                // PYTHONPATH is process-wide, so it is cleared even when the test fails; otherwise
                // later tool runs would hang as well.
                Environment.SetEnvironmentVariable("PYTHONPATH", null);
                Directory.Delete(hung, true);
            }
            Assert.Empty(outcomes);
        }

        [Fact]
        public void EjectDeviceQuery_ResetsTheDevice()
        {
            bool completed = false;
            // The query runs the bundled pscli directly. Run is synchronous, so completed is
            // already set before the device is removed.
            var query = new EjectDeviceQuery(Path.Combine(PathHelper.GetLocalBasePath(), "Data", "DFU", "pscli.exe"));

            using (new ConnectedDevice(ConnectedDevice.Serialnumber, ConnectedDevice.ComdexName, ConnectedDevice.Version))
            {
                query.Run(() => completed = true);
            }

            Assert.True(completed);
            Assert.Contains("Device cold reset", query.Log);
        }
    }
}
