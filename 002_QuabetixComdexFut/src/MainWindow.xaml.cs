using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Quabetix.Comdex.Fut.Flow;
using Quabetix.Comdex.Fut.Pages;
using Quabetix.Comdex.Fut.Properties;
using Quabetix.Comdex.Fut.Storage;

namespace Quabetix.Comdex.Fut
{
    /// <summary>
    ///  Main window for application. Holds the flow steps of the firmware-updater.
    /// </summary>
    public partial class MainWindow : MetroWindow, IFlowNavigator
    {
        /// <summary>
        ///     Sets up window of COMDEX Firmware update.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Activated += MainWindow_Activated;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Cancels the window close when DoExit returns false. That happens only while an upgrade
        /// is running and the user does not confirm with OK.
        /// </summary>
        void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (DoExit() == false)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        ///  Bring window into focus.
        /// </summary>
        /// <param name="sender">Reference to object raising the event.</param>
        /// <param name="e">Event arguments .</param>
        void MainWindow_Activated(object sender, EventArgs e)
        {
            // This is set again on every activation. Nothing here clears it, so once the window
            // has been activated it stays above other windows.
            Topmost = true;
        }

        /// <summary>
        ///  Handle event window is loaded by initiating flow by sending display to first step (loadpage) and initiating 
        /// cache in database.
        /// </summary>
        /// <param name="sender">Reference to object raising the event.</param>
        /// <param name="e">Event arguments .</param>
        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the flow,
            NextStep(new LoadPage(this));
            // NextStep only queues the navigation on the dispatcher, so this sync runs before the
            // first step is actually shown.
            DbCache.SyncDatabase();
        }

        /// <summary>
        /// Navigate to next step of flow.
        /// </summary>
        /// <param name="step">Step to navigate too.</param>
        public void NextStep(Page step)
        {
            if (step != null)
            {
                // Navigation is posted through the frame's dispatcher, so timer threads and other
                // pages may call this from any thread. A null step is ignored.
                steps.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                                                                                               {
                                                                                                   steps.Navigate(step);
                                                                                               }));
            }
        }

        /// <summary>
        /// Returns to previous step of flow.
        /// </summary>
        public void PreviousStep()
        {
            steps.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
                                                                                            {
                                                                                                // There is no history on the first step, so a queued
                                                                                                // back request there does nothing.
                                                                                                if (steps.CanGoBack)
                                                                                                {
                                                                                                    steps.GoBack();
                                                                                                }
                                                                                            }));
        }

        /// <summary>
        /// DoExit is posted instead of called directly so any thread may request an exit. Its
        /// result is discarded, so if the user declines the confirmation the application simply
        /// keeps running.
        /// </summary>
        public void Exit()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
                                                                                     {
                                                                                         DoExit();
                                                                                     }));
        }

        /// <summary>
        ///     Exits flow and closes down application
        /// </summary>
        bool DoExit()
        {
            // Shutdown is requested only when no upgrade is running or the user confirmed.
            // Returning true lets a pending window close proceed.
            if (App.IsUpgradeInProgress)
            {
                return ConfirmedExit();
            }
            System.Windows.Application.Current.Shutdown();
            return true;
        }

        /// <summary>
        ///     Prompts the user whether to close down the application while an upgrade is in progress.
        /// </summary>
        bool ConfirmedExit()
        {
            const string CONFIRMMESSAGE = @"Closing the program during an upgrade may potentially harm your device, are you certain?";
            const string CONFIRMTITLE = @"An upgrade is in progress";
            MessageBoxResult answer = MessageBox.Show(CONFIRMMESSAGE, CONFIRMTITLE, MessageBoxButton.OKCancel);

            // Both Cancel and dismissing the box count as refusing, so the application stays open.
            if (answer != MessageBoxResult.OK)
            {
                return false;
            }

            System.Windows.Application.Current.Shutdown();
            return true;
        }
    }
}
