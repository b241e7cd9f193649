/*
 * Holds the ID, Plug and Play ID and description of one USB device, with getters that never return
 * null.
 */
namespace Quabetix.Windows.Connectivity.USB
{
    public class UsbDevice
    {
        // Properties
        public string DeviceID        
        {
            // A null or empty ID reads back as string.Empty, so the provider can always use it as
            // a dictionary key, and every device without an ID shares that one key.
            get
            { 
                if (!string.IsNullOrEmpty(deviceId))
                {
                    return  deviceId;
                }

                return string.Empty; 
            }
        }

        public string PnpDeviceID
        {
            get
            {
                if (!string.IsNullOrEmpty(pnpDeviceId))
                {
                    return pnpDeviceId;
                }

                return string.Empty;
            }
        }

        public string Description
        {
            get
            {
                if (!string.IsNullOrEmpty(description))
                {
                    return description;
                }

                return string.Empty;
            }
        }

        // Attributes
        private string deviceId;
        private string pnpDeviceId;
        private string description;

        /// <summary>
        /// Values are stored as given, nulls included; the getters handle null.
        /// </summary>
        public UsbDevice(string deviceID, string pnpDeviceID, string description)
        {
            this.deviceId = deviceID;
            this.pnpDeviceId = pnpDeviceID;
            this.description = description;
        }

    }
}
