namespace Quabetix.Comdex.Device
{
    /// <summary>
    /// Receives what the upgrader and the device tools report during an upgrade.
    /// </summary>
    public interface IUpgradeRequester
    {
        void LogDeviceActivity(string message);

        void LogProgramActivity(string message);
    }
}
