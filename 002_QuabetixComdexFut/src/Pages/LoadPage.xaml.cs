/*
 * Runs the start-up checks once the page is loaded. Two thread-pool work items start
 * independently: one asks an updater whether a newer program is available, and the other arms a
 * one-shot timer that tests the device connection. Anything that touches the UI is sent back
 * through the Dispatcher. The connection check moves the navigator on to a ConnectPage, passing
 * whether a connected device was found. The timer is released when the page unloads.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Quabetix.Comdex.Fut.Dialogs;
using Quabetix.Comdex.Fut.Flow;

namespace Quabetix.Comdex.Fut.Pages
{
    /// <summary>
    /// This page checks for program updates and the connection of the COMDEX device, then navigates to the connect page.
    /// </summary>
    public partial class LoadPage : BasePage
    {
        /// <summary>
        /// Assigned on a thread-pool thread by PerformConnectedCheckInBackground and cleared by
        /// Dispose, so it is null before the check starts and after disposal.
        /// </summary>
        private Timer delayTimer;

        /// <summary>
        /// Create a new instance of the <see cref="LoadPage"/> (default constructor)
        /// </summary>
        public LoadPage(IFlowNavigator navigator)
            : base(navigator)
        {
            InitializeComponent();
            // Loaded starts both checks, and Unloaded disposes the timer, so a connection check
            // that has not fired yet is cancelled when the page goes away.
            Loaded += LoadPage_Loaded;
            Unloaded += LoadPage_Unloaded;
        }

        private void LoadPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Check for program updates and the connection of the COMDEX device.
            try
            {
                // The two checks run in parallel and neither waits for the other. The catch below
                // only sees exceptions raised while queuing the work, not those thrown later
                // inside the work items on pool threads.
                ThreadPool.QueueUserWorkItem(x =>
                {
                    PerformVersionCheckInBackground();
                });

                ThreadPool.QueueUserWorkItem(x =>
                {
                    PerformConnectedCheckInBackground();
                });
            }
            catch (Exception exc)
            {
                LogProgramActivity(exc.ToString());
            }
        }

        private void PerformVersionCheckInBackground()
        {
            try
            {                
                // Setup version check triggers
                ComDexProgramUpdater updater = new ComDexProgramUpdater();
                // The first callback handles an available update and the second handles failure.
                // The dialog must be created on the UI thread, which is why the first callback
                // goes through BeginInvoke.
                updater.CheckForUpdate(
                    () =>
                    {
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                        {
                            // Success
                            ConfirmationDialog dialog = new ConfirmationDialog("Update available", "Theres a new version of the program available");
                            dialog.ActivateLink("Download", "https://downloads.example/download");
                            dialog.Show();
                        }));
                    },
                    () =>
                    {
                        // Failed, do nothing
                    });
            }
            catch             
            {
                // Reached only for exceptions thrown synchronously while creating the updater or
                // calling CheckForUpdate.
                LogProgramActivity("Program version check failed, perhaps no internet");                
            }
        }

        private void PerformConnectedCheckInBackground()
        {
            // Start a check
            this.delayTimer = new Timer(x =>
            {
                // The timer fires once, 2000 ms after creation, because a period of -1 turns off
                // repeats. This callback therefore runs a single time on a pool thread.
                int state = 0;
                // Both conditions must hold. For example, a true result with state 1 gives
                // ConnectPage(true), while a true result with state 0, or a false result, gives
                // ConnectPage(false).
                if (CheckConnection(out state) && state > 0)
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                    {
                        this.Navigator.NextStep(new ConnectPage(this.Navigator, true));
                    }));
                }
                else
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                    {
                        this.Navigator.NextStep(new ConnectPage(this.Navigator, false));
                    }));
                }
            }, null, 2000, -1); // 2 second delay            
        }

        private void LoadPage_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Dispose(true);
        }

        protected override void Dispose(bool disposing)
        {
            // Dispose of members.
            if (this.delayTimer != null)
            {
                // The timer is released whatever the disposing flag is. Setting the field to null
                // makes a second Dispose call skip this block.
                this.delayTimer.Dispose();
                this.delayTimer = null;
            }

            // Then inherit.
            base.Dispose(disposing);
        }
    }
}
