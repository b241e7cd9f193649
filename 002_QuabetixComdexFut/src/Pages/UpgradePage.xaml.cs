/*
 * Drives one firmware upgrade of a connected device. On load it reads the device's information and
 * shows the current and bundled versions. It then either waits for the Upgrade button or, with
 * auto-upgrade on, starts at once. RunUpdate runs the upgrade on a thread-pool thread while a
 * one-second DispatcherTimer advances a progress bar and gives up after 300 ticks. Success and
 * failure both store the device entry in DbCache and navigate to SuccessPage, which gets false on
 * failure. The upgrader and currentDevice fields and App.IsUpgradeInProgress are shared across
 * threads, so UI changes are posted through dispatchers.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Quabetix.Comdex.Device;
using Quabetix.Comdex.Fut.Flow;
using Quabetix.Comdex.Fut.Storage;
using Quabetix.Comdex.Helpers;
using Quabetix.Comdex.Query;

namespace Quabetix.Comdex.Fut.Pages
{
    public partial class UpgradePage : BasePage, IUpgradeRequester
    {
        /// <summary>
        /// Assigned by the background upgrade, so that the timeout in ProgressTick can terminate
        /// it; it is null until the first upgrade starts.
        /// </summary>
        private ComDexUpgrader upgrader;
        /// <summary>
        /// Null when reading device information failed; the Upgrade button checks this before
        /// anything else.
        /// </summary>
        private DeviceUpgradeInformation currentDevice;

        private int timerTickCount = 0;
        /// <summary>
        /// Also used as the progress bar's Maximum, so with one tick per second the bar fills at
        /// about five minutes, exactly when the timeout fires.
        /// </summary>
        private int timerTickMax = 300;
        private DispatcherTimer timer;
        /// <summary>
        /// When true, the version comparison is bypassed on both the automatic and the button path,
        /// so the upgrade runs even if the device already reports the bundled version.
        /// </summary>
        private bool isRetry = false;

        public UpgradePage(IFlowNavigator navigator, bool isRetry = false) : base(navigator)
        {
            InitializeComponent();

            //  Update menu state
            if (App.IsAutoUpgradeEnabled)
            {
                // The handler is detached while IsChecked is restored, because firing Checked here
                // would run the toggle in MenuActionHandler and switch the global flag back off.
                menuItemAutoupdate.Checked -= menuItemAutoupdate_Checked;
                menuItemAutoupdate.IsChecked = true;
                menuItemAutoupdate.Checked += menuItemAutoupdate_Checked;
            }

            this.isRetry = isRetry;

            prgUpgradeProcess.Maximum = timerTickMax;
            prgUpgradeProcess.Minimum = 0;

            Loaded += UpgradePage_Loaded;
            Unloaded += UpgradePage_Unloaded;
        }

        private void UpgradePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps the designer from touching the device or the firmware files.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            //  Cache the firmware version, so it is not fetched in the background thread later on.
            string currentFirmwareVersion = Quabetix.Comdex.Device.FirmwareVersion.GetLocalString();

            // The callback runs only if GetDeviceInformation reports back. If the call throws
            // instead, the catch in SetDeviceInformation shows the labels with no versions, and
            // none of this code runs.
            SetDeviceInformation(() =>
            {
                if (currentDevice != null)
                {
                    //  Override the "local" firmware version with the one we cached before the background task.
                    currentDevice.ToVersion = currentFirmwareVersion;
                }

                if (App.IsAutoUpgradeEnabled)
                {
                    bool showInformationPanel = true;
                    //  Skip an update if no connected units are upgradeable.
                    if (!isRetry && !IsComdexUpgradeable())
                    {
                        showInformationPanel = false;
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => { Navigator.NextStep(new SuccessPage(Navigator)); }));
                    }

                    if (showInformationPanel)
                    {
                        SwitchToAwaitInput(currentDevice.FromVersion, currentFirmwareVersion);
                        // RunUpdate is queued on the application dispatcher because it creates a
                        // DispatcherTimer. The timer binds to the dispatcher of the thread that
                        // creates it, and its ticks must reach the progress bar on the UI thread.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            RunUpdate();
                        }));
                    }
                }
                else
                {
                    SwitchToAwaitInput(currentDevice.FromVersion, currentFirmwareVersion);
                }
            });
        }

        private void UpgradePage_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        private void SetDeviceInformation(Action completed)
        {
            try
            {
                // The upgrader lives only for this call: Terminate runs after GetDeviceInformation
                // returns, and Dispose runs when the using block ends.
                using (ComDexUpgrader upgrader = new ComDexUpgrader(this))
                {
                    upgrader.GetDeviceInformation(info =>
                    {
                        LogDeviceActivity(upgrader.DeviceInfoLog);
                        currentDevice = info;
                        if (completed != null)
                        {
                            completed();
                        }
                    });
                    upgrader.Terminate();
                }
            }
            catch (Exception e)
            {
                LogProgramActivity(e.ToString());
                // No versions are passed, so both labels get the default arguments, and
                // currentDevice keeps whatever value it already had.
                SwitchToAwaitInput();
            }
        }

        /// <summary>
        /// Compares whole-number versions; an equal or older bundled firmware means nothing to do.
        /// For example, device 130 against bundled 125 returns false.
        /// </summary>
        private bool IsComdexUpgradeable()
        {
            int currentVersion = currentDevice.GetFromVersionAsInt();
            int targetVersion = Quabetix.Comdex.Device.FirmwareVersion.GetLocalVersionAsInt();
            return currentVersion < targetVersion;
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // Reading the device information failed, so there is no device to upgrade
            if (currentDevice == null)
            {
                MessageBox.Show("No COM-DEX is available to upgrade. Reconnect the COM-DEX and try again.");
                return;
            }

            // A retry should work
            if (isRetry)
            {
                RunUpdate();
                return;
            }

            //  Skip an update if no connected units are upgradeable.
            if (!IsComdexUpgradeable())
            {
                //  There are no COM-DEX units that are upgradeable.
                int currentVersion = currentDevice.GetFromVersionAsInt();
                // Both versions are read again here only to build the message, and are converted
                // back to strings for the friendly format.
                int targetVersion = Quabetix.Comdex.Device.FirmwareVersion.GetLocalVersionAsInt();

                MessageBox.Show($"The COM-DEX is already up-to-date. " +
                          $"It is currently version {Quabetix.Comdex.Device.FirmwareVersion.VersionFriendly(currentVersion.ToString())}, " +
                          $"and the one included in this program is version {Quabetix.Comdex.Device.FirmwareVersion.VersionFriendly(targetVersion.ToString())}");

                return;
            }

            RunUpdate();
        }

        /// <summary>
        /// Configures the UI, sets up a timer to provide feedback, and runs the actual update in a background thread.
        /// </summary>
        private void RunUpdate()
        {
            SwitchToInstallMode();
            // Clears any timer left from an earlier run before a new one is created, so only one
            // timer drives ProgressTick.
            StopDeadlock();

            // Set before the worker is queued, so the flag is already raised when the background
            // upgrade begins.
            App.IsUpgradeInProgress = true;
            currentDevice.StartUpgrade = DateTime.Now;
            // The upgrade runs off the UI thread so that the dispatcher stays free to process
            // timer ticks and progress-bar updates.
            ThreadPool.QueueUserWorkItem(o => PerformUpgradeInBackground());

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += ProgressTick;
            timer.Start();
        }

        private void StopTimer()
        {
            // Detaching the handler and clearing the field let this be called again and again
            // (from success, failure, timeout and unload) with no further effect.
            if (timer != null)
            {
                timer.Stop();
                timer.Tick -= ProgressTick;
                timer = null;
            }
        }
        
        private void ProgressTick(object sender, EventArgs e)
        {
            // Runs on the UI thread once a second. Tick 300 sets Value to 300; the next tick finds
            // the count already at 300 and takes the timeout branch.
            if (timerTickCount < timerTickMax)
            {
                timerTickCount++;
                prgUpgradeProcess.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => { prgUpgradeProcess.Value = timerTickCount; }));
            }
            else
            {
                //  Cancel program in background thread
                App.IsUpgradeInProgress = false;
                if (upgrader != null)
                {
                    // Terminates the upgrader that the worker thread assigned; if the worker has
                    // not assigned it yet, the field is still null and this is skipped.
                    upgrader.Terminate();
                }

                //  Inform user
                SwitchToFailureMode();
            }
        }

        private void btnEject_Click(object sender, RoutedEventArgs e)
        {
            // The eject tool is expected at Data\DFU\pscli.exe under the local base path.
            string program = Path.Combine(PathHelper.GetLocalBasePath(), "Data", "DFU", "pscli.exe");
            // Ejection runs on a pool thread. SwitchToEjectedMode posts its popup change through
            // the dispatcher, so it can be called from here.
            ThreadPool.QueueUserWorkItem(o =>
            {
                EjectDeviceQuery query = new EjectDeviceQuery(program);
                query.Run(() => { SwitchToEjectedMode(); });
                // The query log is recorded after Run returns, whether or not the completion
                // callback fired.
                LogDeviceActivity(query.Log);
            });
        }

        private void PerformUpgradeInBackground()
        {
            try
            {
                upgrader = new ComDexUpgrader(this);
                upgrader.Upgrade(() =>
                {
                    // The timeout is stopped first, so a late tick cannot also report failure. The
                    // entry is then stamped, saved and synced before navigating.
                    StopDeadlock();

                    //  Store information
                    currentDevice.EndUpgrade = DateTime.Now;
                    DbCache.AddEntry(currentDevice);
                    DbCache.SyncDatabase();
                    
                    upgrader.Terminate();

                    //  Alert the GUI
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
                    {
                        Navigator.NextStep(new SuccessPage(Navigator));
                    }));
                }, () =>
                {
                    // The failure callback terminates the upgrader and leaves recording and
                    // navigation to SwitchToFailureMode.
                    upgrader.Terminate();
                    SwitchToFailureMode();
                });
            }
            catch (Exception e)
            {
                // Any exception, including one thrown from the success callback, ends in failure
                // mode.
                LogProgramActivity(e.ToString());
                SwitchToFailureMode();
            }
        }

        private void StopDeadlock()
        {
            // Both the success path and the failure path call this before recording results, so
            // the in-progress flag and the timer always end together.
            App.IsUpgradeInProgress = false;
            StopTimer();
        }

        #region menu handlers

        private void menuItemAbout_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, Navigator, MenuType.About, MenuItemType.About);
        }

        private void menuItemUserGuide_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, Navigator, MenuType.About, MenuItemType.UserGuide);
        }

        private void menuItemUpdates_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, Navigator, MenuType.About, MenuItemType.Update);
        }

        private void menuItemAutoupdate_Checked(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, Navigator, MenuType.About, MenuItemType.Automatic);
        }

        private void menuItemAutoupdate_Unchecked(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, Navigator, MenuType.About, MenuItemType.Automatic);
        }

        private void menuItemExit_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, Navigator, MenuType.About, MenuItemType.Exit);
        }

        private void menuDriverRegistration_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, Navigator, MenuType.About, MenuItemType.Driver);
        }

        #endregion

        #region UI mode settings

        private void SwitchToAwaitInput(string fromVersion = "", string toVersion = "")
        {
            // Each label and popup is updated through its own dispatcher, so this can be called
            // from the device-information callback or from the catch block on any thread.
            lblCurrentVersion.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
            {
                string version = Quabetix.Comdex.Device.FirmwareVersion.VersionFriendly(fromVersion);
                lblCurrentVersion.Content = version;
            }));

            lblLatestVersion.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
            {
                string version = Quabetix.Comdex.Device.FirmwareVersion.VersionFriendly(toVersion);
                lblLatestVersion.Content = version;
            }));

            popupConfirmDisconnect.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                popupConfirmDisconnect.Visibility = Visibility.Hidden;
            }));

            popupUpdateProgress.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                popupUpdateProgress.Visibility = Visibility.Hidden;
            }));
        }

        private void SwitchToFailureMode()
        {
            StopDeadlock();

            //  Store information
            currentDevice.EndUpgrade = DateTime.Now;
            // The failure text replaces the starting version before saving, so the stored entry
            // marks this attempt as failed.
            currentDevice.FromVersion = "Upgrade failed";
            DbCache.AddEntry(currentDevice);
            DbCache.SyncDatabase();

            Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
            {
                // SuccessPage receives false here, unlike the success path, which uses the
                // one-argument constructor.
                Navigator.NextStep(new SuccessPage(Navigator, false));
            }));
        }

        private void SwitchToInstallMode()
        {
            popupUpdateProgress.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                popupUpdateProgress.Visibility = Visibility.Visible;
            }));
        }

        private void SwitchToEjectedMode()
        {
            popupConfirmDisconnect.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                popupConfirmDisconnect.Visibility = Visibility.Visible;
            }));
        }

        #endregion

        #region disconnect confirmation
        
        private void btnConfirmDisconnect_Click(object sender, RoutedEventArgs e)
        {
            popupConfirmDisconnect.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                popupConfirmDisconnect.Visibility = Visibility.Hidden;
            }));

            Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // Returns to ConnectPage with allDevicesMustBeRemoved set to false once the user
                // confirms the device was disconnected.
                Navigator.NextStep(new ConnectPage(Navigator, allDevicesMustBeRemoved: false));
            }));
        }

        #endregion
    }
}
