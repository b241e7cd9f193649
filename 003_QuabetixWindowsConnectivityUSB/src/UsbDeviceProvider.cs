/*
 * Queries WMI for USB devices and returns them keyed by device ID. One searcher per provider is
 * reused, and each query replaces its Query before calling Get. Aquire fills one dictionary from
 * the hub query and then the USB Plug and Play entity query. Dispose releases the searcher.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Quabetix.Windows.Connectivity.USB
{
    public class UsbDeviceProvider : IDisposable
    {
        private ManagementObjectSearcher searcher;

        public UsbDeviceProvider()
        {
            searcher = new ManagementObjectSearcher();
        }

        ~UsbDeviceProvider()
        {
            Dispose(false);
        }

        public Dictionary<string, UsbDevice> Aquire()
        {
            Dictionary<string, UsbDevice> devices = new Dictionary<string, UsbDevice>();

            // Hubs are added first, so a device that both queries report keeps its hub entry.
            AquireDevices("Select * From Win32_USBHub", devices);

            // Plug-and-play entities are limited to those on the USB bus.
            AquireDevices("Select * From Win32_PnPEntity Where DeviceID Like 'USB%'", devices);
            
            return devices;
        }

        private void AquireDevices(string query, Dictionary<string, UsbDevice> devices)
        {
            try
            {
                searcher.Query = new ObjectQuery(query);

                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementBaseObject device in collection)
                    {
                        UsbDevice d = new UsbDevice(
                        (string) device.GetPropertyValue("DeviceID"),
                        (string) device.GetPropertyValue("PNPDeviceID"),
                        (string) device.GetPropertyValue("Description"));

                        // The first device seen for an ID is kept; a later duplicate is skipped,
                        // so Add never throws on it.
                        if (!devices.ContainsKey(d.DeviceID)) 
                            devices.Add(d.DeviceID, d);

                        // Its values are copied, so its handles are released at once
                        device.Dispose();
                    }
                }
            }
            catch
            {
                // Any failure, such as a failed WMI call or a property missing from a result,
                // surfaces as this single general Exception.
                throw new Exception("Failed to obtain USB devices");
            }         
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path touches the searcher, because the finalizer passes false.
        /// Setting the searcher to null makes a second Dispose do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                    searcher = null;
                }
            }
        }

        #endregion
    }
}
