/*
 * Shows the outcome of a device software update and lets the user retry, start over, or use the
 * menu. In automatic mode it also polls the connection so the next attached device is picked up.
 * The constructor records the outcome and syncs the auto-update menu item. On load, SetState fills
 * in the icon, texts and buttons, and ToogleContinousMode starts a repeating timer that checks the
 * connection every two seconds. A verified device leads to a new UpgradePage, and an unverified
 * one shows a warning popup. The timer lives in a field shared by the toggle and Dispose, and
 * unloading the page disposes it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Quabetix.Comdex.Fut.Flow;

namespace Quabetix.Comdex.Fut.Pages
{
    /// <summary>
    /// This page shows the result of the COMDEX software update and, in automatic mode, waits for the next device.
    /// </summary>
    public partial class SuccessPage : BasePage
    {
        /// <summary>
        /// Chosen once in the constructor and read only by SetState to pick the success or failure
        /// layout.
        /// </summary>
        private bool upgradeSuccessfull;
        /// <summary>
        /// Non-null only while automatic mode is polling. It is created in ToogleContinousMode and
        /// released there or in Dispose.
        /// </summary>
        private System.Threading.Timer unpluggedCheckTimer;

        /// <summary>
        /// Create a new instance of the <see cref="SuccessPage"/> (default constructor)
        /// </summary>
        public SuccessPage(IFlowNavigator navigator, bool success = true)
            : base(navigator)
        {
            // InitializeComponent must run first, because the menu item used below is created by
            // it.
            InitializeComponent();

            // Sync the menu items
            if (App.IsAutoUpgradeEnabled)
            {
                // The Checked handler is detached while IsChecked is set, so that showing the
                // stored setting does not call MenuActionHandler or start a second polling timer.
                // The handler is reattached afterwards so that later user clicks still reach it.
                this.menuItemAutoupdate.Checked -= this.menuItemAutoupdate_Checked;
                this.menuItemAutoupdate.IsChecked = true;
                this.menuItemAutoupdate.Checked += this.menuItemAutoupdate_Checked;
            }

            Loaded += this.SuccessPage_Loaded;
            Unloaded += this.SuccessPage_Unloaded;

            // Indicate state of success.
            upgradeSuccessfull = success;
        }

        private void SuccessPage_Loaded(object sender, RoutedEventArgs e)
        {            
            // SetState runs before polling starts, so the result layout is already queued when the
            // first connection check fires 200 ms later.
            this.SetState();

            if (App.IsAutoUpgradeEnabled)
            {
                this.ToogleContinousMode();
            }
        }

        private void SetState()
        {
            // Each update is queued through the control's own Dispatcher with BeginInvoke, so
            // SetState returns before the controls change. The two branches set the same six
            // controls, so each layout fully overwrites the other.
            if (this.upgradeSuccessfull)
            {
                this.imgStatusIcon.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    // Update image
                    string path = "pack://application:,,,/Quabetix.Comdex.Fut;component/Resources/iconCheckmarkLarge.png";
                    this.imgStatusIcon.Source = new ImageSourceConverter().ConvertFromString(path) as ImageSource;
                }));

                this.header.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    this.header.Content = "Successful COM-DEX software update";
                }));

                this.stepDescription.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    // Builds the version text from the local firmware string at the moment the
                    // update runs on the UI thread.
                    string version = Device.FirmwareVersion.VersionFriendly(Device.FirmwareVersion.GetLocalString());

                    this.stepDescription.Text = "The COM-DEX software has succesfully been updated to the latest software version: " + version + Environment.NewLine + Environment.NewLine +
                                                    "It is safe to unplug the COM-DEX from the USB cable and the COM-DEX is ready for normal use.";
                })));

                this.lblConnectionStatus.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    this.lblConnectionStatus.Text = "COM-DEX is safe to unplug " + Environment.NewLine + "from the USB cable";
                })));

                // Retry and Cancel are hidden on success and UpgradeMore is shown; the failure
                // branch reverses all three.
                this.btnRetry.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    this.btnRetry.Visibility = Visibility.Hidden;
                })));

                this.btnCancel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    this.btnCancel.Visibility = Visibility.Hidden;
                })));

                this.btnUpgradeMore.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    this.btnUpgradeMore.Visibility = Visibility.Visible;
                })));
            }
            else
            {
                this.imgStatusIcon.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    // Update image
                    string path = "pack://application:,,,/Quabetix.Comdex.Fut;component/Resources/iconWarningLarge.png";
                    this.imgStatusIcon.Source = new ImageSourceConverter().ConvertFromString(path) as ImageSource;
                }));

                this.header.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    this.header.Content = "The COM-DEX software update failed";
                }));

                this.stepDescription.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    this.stepDescription.Text = "Unfortunately the COM-DEX software update failed." + Environment.NewLine + Environment.NewLine + 
                                                    "1. Unplug the COM-DEX from the USB cable" + Environment.NewLine +
                                                    "2. Reconnect the COM-DEX to the computer" + Environment.NewLine +
                                                    "3. Attempt to reapply the software update to the COM-DEX by pressing the reapply-button" + Environment.NewLine + Environment.NewLine + 
                                                    "If the problem persists, then please contact your local Quabetix Proffessionel or your local Quabetix Customer Service.";
                })));

                // On failure, the connection label reports a lost connection rather than the
                // unplug hint shown on success.
                this.lblConnectionStatus.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    this.lblConnectionStatus.Text = "Connection lost";
                })));

                this.btnRetry.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    // Retry is shown only on failure, and it leads to an UpgradePage built with
                    // true.
                    this.btnRetry.Visibility = Visibility.Visible;
                })));

                this.btnCancel.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    this.btnCancel.Visibility = Visibility.Visible;
                })));

                this.btnUpgradeMore.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)((() =>
                {
                    this.btnUpgradeMore.Visibility = Visibility.Hidden;
                })));
            }
        }

        private void SuccessPage_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Like Cancel, this returns to a ConnectPage built with false, so the flow starts again
        /// from the connect step.
        /// </summary>
        private void btnUpgradeMore_Click(object sender, RoutedEventArgs e)
        {
            // Goto start
            this.Navigator.NextStep(new ConnectPage(Navigator, false));
        }

        private void menuItemAbout_Click(object sender, RoutedEventArgs e)
        {
            // Every menu handler on this page passes MenuType.About and differs only in the item
            // type.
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

        private void menuItemAutoupdate_Checked(object sender, RoutedEventArgs e)
        {
            // Checked and Unchecked run the same two steps. ToogleContinousMode reads
            // App.IsAutoUpgradeEnabled after the menu handler has run, so it acts on whatever
            // value that handler leaves.
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.Automatic);
            this.ToogleContinousMode();
        }

        private void menuItemAutoupdate_Unchecked(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.Automatic);
            this.ToogleContinousMode();
        }

        private void menuItemExit_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.Exit);
        }

        private void menuDriverRegistration_Click(object sender, RoutedEventArgs e)
        {
            MenuActionHandler.Handle(this, this.Navigator, MenuType.About, MenuItemType.Driver);            
        }

        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {                
                // Navigation is queued on the dispatcher instead of run directly inside the click
                // handler.
                this.Navigator.NextStep(new UpgradePage(Navigator, true));
            }));
            
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Goto start
            this.Navigator.NextStep(new ConnectPage(Navigator, false));
        }

        private void ToogleContinousMode()
        {
            // When the flag is on, a timer is created. When it is off, any existing timer is
            // disposed.
            if (App.IsAutoUpgradeEnabled)
            {
                // Start a check
                this.unpluggedCheckTimer = new System.Threading.Timer(x =>
                {
                    // The callback runs on a pool thread, so exceptions are caught and logged here
                    // rather than lost.
                    try
                    {
                        int state = 0;
                        if (this.CheckConnection(out state))
                        {
                            // Only states 1 and 0 are acted on. State 1 asks EnsureComdex to
                            // verify the device, and state 0 hides the invalid-device popup. Any
                            // other state, or a failed check, leaves the page as it is.
                            if (state == 1)
                            {
                                EnsureComdex(verified =>
                                {
                                    if (verified)
                                    {                                        
                                        // The verification result is marshalled to the UI thread
                                        // before navigating, because the navigator changes the
                                        // visible page.
                                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                                        {
                                            this.Navigator.NextStep(new UpgradePage(this.Navigator, false));
                                        }));
                                    }
                                    else
                                    {
                                        // The popup stays visible until a later poll reports state
                                        // 0.
                                        this.popupInvalidDevice.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                                        {
                                            this.popupInvalidDevice.Visibility = Visibility.Visible;
                                        }));
                                    }
                                });                                
                            }
                            else if (state == 0)
                            {
                                this.popupInvalidDevice.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                                {
                                    this.popupInvalidDevice.Visibility = Visibility.Hidden;
                                }));
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        LogProgramActivity(exc.ToString());
                    }
                }, null, 200, 2000); // Firmware takes a short while to determine the state of the USB connection, so delay check 200ms.
            }
            else
            {
                // Dispose of unpluggedCheckTimer
                if (this.unpluggedCheckTimer != null)
                {
                    // Nulling the field lets Dispose skip a timer that has already been released.
                    this.unpluggedCheckTimer.Dispose();
                    this.unpluggedCheckTimer = null;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Dispose of members.
            if (disposing)
            {
                // Dispose of unpluggedCheckTimer
                if (this.unpluggedCheckTimer != null)
                {
                    // The timer is released only when disposing is true. The Unloaded handler
                    // passes true, so unloading the page stops the polling.
                    this.unpluggedCheckTimer.Dispose();
                    this.unpluggedCheckTimer = null;
                }
            }

            // Then inherit.
            base.Dispose(disposing);
        }
    }
}
