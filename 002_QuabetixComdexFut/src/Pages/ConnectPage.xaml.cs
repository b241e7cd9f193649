/*
 * Polls for USB devices on thread-pool timers and switches a warning popup between states until a
 * device passes the check, then moves the flow to the upgrade page. On load the page runs one of
 * two scans: a disconnect scan when all devices must first be removed, otherwise a connect scan.
 * The disconnect scan polls until CheckConnection reports a code of 0, then stops itself and
 * starts the connect scan. The connect scan sends a code of 1 through EnsureComdex, shows the
 * remove state for codes of 2 or more, and hides the popup for 0. Timer callbacks run off the UI
 * thread, so every control change goes through a Dispatcher, and unloading the page disposes both
 * timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Quabetix.Comdex.Fut.Flow;
using Quabetix.Comdex.Fut.Storage;

namespace Quabetix.Comdex.Fut.Pages
{
    /// <summary>
    /// Interaction logic for ConnectPage.xaml
    /// </summary>
    public partial class ConnectPage : BasePage
    {
        /// <summary>
        /// Created by StartDeviceConnectScan and released only in Dispose.
        /// </summary>
        Timer connectionCheckInterval;
        /// <summary>
        /// Set by StartDeviceDisconnectScan and swapped to null by StopDeviceDisconnectScan, which
        /// keeps the scan from being stopped twice.
        /// </summary>
        Timer disconnectCheckInterval;

        /// <summary>
        /// Chooses the first scan on load; the disconnect scan clears it once no device is
        /// reported.
        /// </summary>
        bool disconnectAllDevices;

        public ConnectPage(IFlowNavigator navigator, bool allDevicesMustBeRemoved)
            : base(navigator)
        {
            InitializeComponent();

            this.disconnectAllDevices = allDevicesMustBeRemoved;

            if (App.IsAutoUpgradeEnabled)
            {
                // The handler is detached while IsChecked is set in code, so restoring the saved
                // setting does not raise Checked and run the Automatic menu action; it is
                // reattached so user clicks still reach it.
                this.menuItemAutoupdate.Checked -= this.menuItemAutoupdate_Checked;
                this.menuItemAutoupdate.IsChecked = true;
                this.menuItemAutoupdate.Checked += this.menuItemAutoupdate_Checked;
            }

            Loaded += ConnectPage_Loaded;
            Unloaded += ConnectPage_Unloaded;
        }

        void ConnectPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Failures are logged and not rethrown, so the page still shows even if no scan could
            // be started.
            try
            {
                if (this.disconnectAllDevices)
                {
                    SetRemoveDevicesState();
                    StartDeviceDisconnectScan();
                }
                else
                {
                    SetConnectDeviceState();
                    StartDeviceConnectScan();
                }
            }
            catch (Exception ex)
            {
                LogProgramActivity(ex.ToString());
            }
        }

        void StartDeviceConnectScan()
        {
            // The first check runs after 500 ms and then every 2000 ms on a thread-pool thread.
            this.connectionCheckInterval = new Timer(new TimerCallback(x =>
            {
                try
                {
                    int resultCode = 0;

                    // When CheckConnection returns false the popup is hidden, whatever code it
                    // wrote.
                    if (CheckConnection(out resultCode))
                    {
                        // The timer keeps firing after the navigation is queued, so later ticks
                        // with a code of 1 call EnsureComdex again until the Unloaded handler
                        // disposes the timer.
                        if (resultCode == 1)
                        {
                            EnsureComdex(verified =>
                            {
                                if (verified == true)
                                {
                                    // The verification callback may run off the UI thread, so the
                                    // navigation is queued on this page's Dispatcher.
                                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                                    {
                                        Navigator.NextStep(new UpgradePage(Navigator, false));
                                    }));
                                }
                                else
                                {
                                    SetInvalidDeviceState();
                                }
                            });
                        }
                        else
                        {
                            // Negative codes match neither branch and leave the popup as it is;
                            // for example, -1 changes nothing.
                            if (resultCode >= 2)
                            {
                                SetRemoveDevicesState();
                            }
                            else if (resultCode == 0)
                            {
                                SetConnectDeviceState();
                            }
                        }
                    }
                    else
                    {
                        SetConnectDeviceState();
                    }
                }
                catch (Exception ex)
                {
                    // The exception is only logged, so the timer keeps running and the next tick
                    // tries again.
                    LogProgramActivity(ex.ToString());
                }
            }), null, 500, 2000);
        }

        void StartDeviceDisconnectScan()
        {
            try
            {
                // A due time of 0 makes the first check run at once, then every 2000 ms.
                this.disconnectCheckInterval = new Timer(new TimerCallback(x =>
                {
                    try
                    {
                        int resultCode = 0;
                        CheckConnection(out resultCode);

                        // Any positive code, including 1, keeps the remove state; only exactly 0
                        // ends the scan, and negative codes do nothing.
                        if (resultCode > 0)
                        {
                            SetRemoveDevicesState();
                        }
                        else if (resultCode == 0)
                        {
                            // The flag is cleared and the disconnect timer disposed before the
                            // connect scan starts, so the two scans never poll at the same time.
                            // Disposing the timer from inside its own callback still lets the
                            // current callback finish. Only the callback that stops the scan starts
                            // the connect scan, and none does once the page has disposed the timer.
                            this.disconnectAllDevices = false;

                            if (StopDeviceDisconnectScan())
                            {
                                SetConnectDeviceState();
                                StartDeviceConnectScan();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogProgramActivity(ex.ToString());
                    }
                }), null, 0, 2000);
            }
            catch (Exception ex)
            {
                LogProgramActivity(ex.ToString());
            }
        }

        void SetRemoveDevicesState()
        {
            // The names are read on the calling thread, often a timer thread, before the UI
            // updates are queued; the lambda captures the list.
            List<string> deviceNames = GetConflictingDeviceNames();

            // Each update is queued separately at Normal priority, so the four changes run on the
            // UI thread in the order they were queued.
            this.popupMultipleDevices.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                this.popupMultipleDevices.Visibility = Visibility.Visible;
            }));

            this.iconWarning.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // The pack URI points to an image resource in this assembly; the converter's
                // result is cast with as, so a result that is not an ImageSource leaves Source
                // null.
                string iconPath = "pack://application:,,,/Quabetix.Comdex.Fut;component/Resources/iconWarningLarge.png";
                this.iconWarning.Source = new System.Windows.Media.ImageSourceConverter().ConvertFromString(iconPath) as System.Windows.Media.ImageSource;
            }));

            this.txtMultipleDeviceHeader.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                this.txtMultipleDeviceHeader.Content = "Conflicting devices detected";
            }));

            this.txtMultipleDeviceDescription.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                this.txtMultipleDeviceDescription.Text =
                    "One or more device(s) have been detected. To protect your devices, the updater can not continue until they are removed." + Environment.NewLine +
                    Environment.NewLine +
                    "Remove these USB devices connected to the computer:" + Environment.NewLine +
                    Environment.NewLine +
                    FormatNames(deviceNames);
            }));
        }

        /// <summary>
        /// Joins with a comma and a space: ["A", "B"] gives "A, B", and an empty list gives an
        /// empty string.
        /// </summary>
        string FormatNames(List<string> names)
        {
            return String.Join(", ",names);
        }

        /// <summary>
        /// Reuses the popup controls of the remove state, with the info icon and a message about a
        /// device that does not respond.
        /// </summary>
        void SetInvalidDeviceState()
        {
            List<string> deviceNames = GetConflictingDeviceNames();

            this.popupMultipleDevices.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                this.popupMultipleDevices.Visibility = Visibility.Visible;
            }));

            this.iconWarning.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                string iconPath = "pack://application:,,,/Quabetix.Comdex.Fut;component/Resources/iconInfoLarge.png";
                this.iconWarning.Source = new System.Windows.Media.ImageSourceConverter().ConvertFromString(iconPath) as System.Windows.Media.ImageSource;
            }));

            this.txtMultipleDeviceHeader.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                this.txtMultipleDeviceHeader.Content = "Unknown device detected";
            }));

            this.txtMultipleDeviceDescription.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                this.txtMultipleDeviceDescription.Text =
                    "A device identifying itself as a COM-DEX device is connected, but is not responding. Please wait a few minutes as your operating system, may still be installing the COM-DEX USB driver." + Environment.NewLine +
                    Environment.NewLine +
                    "If this problem persists remove this USB device, and make sure a COM-DEX is connected to the computer." + Environment.NewLine + 
                    Environment.NewLine +
                    "Current detected device: " + FormatNames(deviceNames);
            }));
        }

        /// <summary>
        /// Hidden keeps the popup's layout space, unlike Collapsed, so the page layout does not
        /// shift between states.
        /// </summary>
        void SetConnectDeviceState()
        {
            this.popupMultipleDevices.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                this.popupMultipleDevices.Visibility = Visibility.Hidden;
            }));
        }

        bool StopDeviceDisconnectScan()
        {
            // Taken atomically, so of overlapping callbacks only one stops the scan
            Timer disconnectScan = Interlocked.Exchange(ref this.disconnectCheckInterval, null);
            // A null result means another caller already took the timer, so it is not disposed
            // twice.
            if (disconnectScan != null)
            {
                disconnectScan.Dispose();
            }
            return disconnectScan != null;
        }

        /// <summary>
        /// Raised when the page leaves view, for example after the Navigator moves to the upgrade
        /// page, so both timers stop with the page.
        /// </summary>
        void ConnectPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Dispose(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each timer is nulled after disposal, so calling Dispose more than once, or after
                // StopDeviceDisconnectScan, is harmless. The disconnect scan is stopped first, so a
                // callback that has not yet stopped it starts no connect scan.
                StopDeviceDisconnectScan();

                // This timer is set to null after disposal, so a second Dispose call skips it.
                if (this.connectionCheckInterval != null)
                {
                    this.connectionCheckInterval.Dispose();
                    this.connectionCheckInterval = null;
                }
            }

            // Runs after both timers are released, so the base class tears down only once polling
            // has stopped.
            base.Dispose(disposing);
        }

        private void menuItemAbout_Click(object sender, RoutedEventArgs e)
        {
            // Every menu handler forwards to MenuActionHandler with this page, the Navigator and
            // MenuType.About, differing only in the MenuItemType.
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.About);
        }

        private void menuItemUserGuide_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.UserGuide);
        }

        private void menuItemUpdates_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.Update);
        }

        /// <summary>
        /// Both Checked and Unchecked pass MenuItemType.Automatic, so the handler gets the same
        /// item in both directions.
        /// </summary>
        private void menuItemAutoupdate_Checked(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.Automatic);
        }

        private void menuItemAutoupdate_Unchecked(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.Automatic);
        }

        private void menuItemExit_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.Exit);
        }

        private void menuDriverRegistration_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.Driver);
        }
    }
}
