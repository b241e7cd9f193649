/*
 * Base for pages in the flow: it holds an optional navigator and offers device checks and logging
 * helpers. Each device helper creates its own UsbDeviceProvider and ComDexIdentifier and disposes
 * of both before returning, so no device state is shared between calls. The logging helpers write
 * to App.Log, which the App constructor must already have set up. The dispose pattern gives
 * subclasses an override point for cleanup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Quabetix.Comdex.Device;
using Quabetix.Comdex.Fut.Flow;
using Quabetix.Windows.Connectivity.USB;
using System;

namespace Quabetix.Comdex.Fut.Pages
{
    public class BasePage : Page, IDisposable
    {
        private readonly IFlowNavigator navigator;

        public IFlowNavigator Navigator { get { return navigator; } }

        /// <summary>
        /// This constructor leaves Navigator null.
        /// </summary>
        public BasePage()
        {
        }

        public BasePage(IFlowNavigator navigator)
        {
            this.navigator = navigator;
        }

        /// <summary>
        /// Returns true with the identifier's count only when it reports a connected device;
        /// otherwise deviceCount is 0 and the result is false.
        /// </summary>
        protected bool CheckConnection(out int deviceCount)
        {
            using (var provider = new UsbDeviceProvider())
            {
                Dictionary<string, UsbDevice> deviceList = provider.Aquire();
                using (var query = new ComDexIdentifier())
                {
                    int connectedComdexDeviceCount;
                    if (query.IsDeviceConnected(deviceList, out connectedComdexDeviceCount))
                    {
                        deviceCount = connectedComdexDeviceCount;
                        return true;
                    }
                }
            }
            deviceCount = 0;
            return false;
        }

        /// <summary>
        /// The device list from Aquire is not used here; confirmed is handed to IsDeviceComdex,
        /// which decides when and with what value it is called.
        /// </summary>
        protected void EnsureComdex(Action<bool> confirmed)
        {
            using (var provider = new UsbDeviceProvider())
            {
                provider.Aquire();
                using (var query = new ComDexIdentifier())
                {
                    query.IsDeviceComdex(confirmed);
                }
            }
        }
        
        /// <summary>
        /// Returns an empty list, never null, when no devices are found; otherwise it holds one
        /// description for each device that AppearsAsComdexDevice accepts.
        /// </summary>
        protected List<string> GetConflictingDeviceNames()
        {
            List<string> names = new List<string>();
            using (var provider = new UsbDeviceProvider())
            {
                Dictionary<string, UsbDevice> deviceList = provider.Aquire();
                if (deviceList != null && deviceList.Any())
                {
                    using (var query = new ComDexIdentifier())
                    {
                        foreach (var kvp in deviceList)
                        {
                            if (query.AppearsAsComdexDevice(kvp.Value))
                                names.Add(kvp.Value.Description);
                        }
                    }
                }
            }
            return names;
        }

        public virtual void LogDeviceActivity(string message)
        {
            if (!string.IsNullOrEmpty(message))
                App.Log.Info(message);
        }

        public virtual void LogDeviceActivity(List<string> messages)
        {
            if (messages != null && messages.Count > 0)
            {
                foreach (var message in messages)
                {
                    if (!string.IsNullOrEmpty(message))
                        App.Log.Info(message);
                }
            }
        }

        /// <summary>
        /// Program activity is logged at Error level, while device activity is logged at Info.
        /// </summary>
        public virtual void LogProgramActivity(string message)
        {
            if (!string.IsNullOrEmpty(message))
                App.Log.Error(message);
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This is an empty hook; overrides should release resources when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// The finalizer runs only if Dispose() was never called, because Dispose() suppresses
        /// finalization.
        /// </summary>
        ~BasePage()
        {
            Dispose(false);
        }

        #endregion
    }
}
