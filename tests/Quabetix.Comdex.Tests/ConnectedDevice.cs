using System;
using System.Collections.Generic;
using System.IO;
using Quabetix.Comdex.Device;
using Xunit;

namespace Quabetix.Comdex.Tests
{
    /// <summary>
    /// Tests that connect a device, or rely on none being connected, run one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DeviceCollection
    {
        public const string Name = "Device";
    }

    /// <summary>
    /// A device as the pscli and DFUWizard stand-ins see it: a .psr file named by COMDEX_DEVICE,
    /// which is unset again when disposed.
    /// </summary>
    public sealed class ConnectedDevice : IDisposable
    {
        public const string Serialnumber = "&0001 = 0012 3456";
        public const string ComdexName = "&0108 = 4f43 2d4d 4544 2058 3130";
        public const string OtherName = "&0108 = 4548 4453 5445 2054 3130";
        public const string Version = "&028a = 0101";

        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public ConnectedDevice(params string[] keys)
        {
            PsrPath = Path.Combine(folder, "device.psr");
            File.WriteAllLines(PsrPath, keys);
            Environment.SetEnvironmentVariable("COMDEX_DEVICE", PsrPath);
        }

        public string PsrPath { get; }

        /// <summary>
        /// Where DFUWizard downloads the firmware image to.
        /// </summary>
        public string ImagePath => Path.ChangeExtension(PsrPath, ".dfu");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("COMDEX_DEVICE", null);
            Directory.Delete(folder, true);
        }
    }

    public sealed class Requester : IUpgradeRequester
    {
        public List<string> DeviceActivity { get; } = new List<string>();

        public List<string> ProgramActivity { get; } = new List<string>();

        public void LogDeviceActivity(string message)
        {
            lock (DeviceActivity) DeviceActivity.Add(message);
        }

        public void LogProgramActivity(string message)
        {
            lock (ProgramActivity) ProgramActivity.Add(message);
        }
    }
}
