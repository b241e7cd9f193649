/*
 * Turns a page's menu selection into an action. Only the About menu is accepted, and each of its
 * items does one thing: opens a dialog, launches the bundled user guide, starts an update check,
 * toggles the global auto-upgrade flag, or asks the navigator to exit. Handle is static and keeps
 * no state of its own. The calling page supplies its Dispatcher for the update callback, and App
 * holds the auto-upgrade flag that UpgradePage reads. Any other menu type throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Quabetix.Comdex.Fut.Dialogs;
using Quabetix.Comdex.Fut.Pages;

namespace Quabetix.Comdex.Fut.Flow
{
    public class MenuActionHandler
    {
        private const string UserGuideFileName = "UserGuide.xps";

        public static void Handle(BasePage owner, IFlowNavigator navigator, MenuType menu, MenuItemType item)
        {
            if (menu == MenuType.About)
            {
                switch (item)
                {
                    case MenuItemType.About:
                        AboutDialog aboutDialog = new AboutDialog();
                        aboutDialog.Show();
                        break;
                    
                    case MenuItemType.UserGuide:
                        try
                        {
                            // Built from the entry assembly's folder, so it does not depend on the
                            // current directory; an executable in C:\App resolves to
                            // C:\App\UserGuide.xps.
                            string userGuide = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), UserGuideFileName);
                            // The shell opens the file with whatever program is associated with
                            // its extension. A missing file or viewer is swallowed by the empty
                            // catch, so the menu item then silently does nothing.
                            Process.Start(userGuide);
                        }
                        catch
                        {
                        }

                        break;

                    case MenuItemType.Update:
                        try
                        {
                            // The first callback, for an available update, is posted onto the
                            // owner page's dispatcher before it builds the dialog. The second, for
                            // no update, builds its dialog directly on whichever thread the
                            // updater invokes it from.
                            new ComDexProgramUpdater().CheckForUpdate(() =>
                                {
                                    owner.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) (() =>
                                    {
                                        const string message = "Theres a new version of the program available";
                                        ConfirmationDialog dialog = new ConfirmationDialog("Update available", message);
                                        dialog.ActivateLink("Download", "https://updates.example/download");
                                        dialog.Show();
                                    }));
                                },
                                () =>
                                {
                                    const string message = "There are no software updates available for the upgrade tool";
                                    ConfirmationDialog dialog = new ConfirmationDialog("No updates available", message);
                                    dialog.Show();
                                });
                        }
                        catch
                        {
                            // Any exception thrown while the check is being started lands here and
                            // is reported as a connection problem, whatever its real cause.
                            const string message = "A connection to the internet could not be created. " +
                                                   "Please check your connection, and try again.";
                            ConfirmationDialog dialog = new ConfirmationDialog("No updates available", message);
                            dialog.Show();
                        }
                        
                        break;

                    case MenuItemType.Automatic:
                        // The same item serves both Checked and Unchecked, so the current flag
                        // decides the direction. Turning the flag off is silent; turning it on
                        // shows a notice and then sets it.
                        if (App.IsAutoUpgradeEnabled)
                        {
                            App.IsAutoUpgradeEnabled = false;
                        }
                        else
                        {
                            const string message = "You will no longer have to confirm software updates, all connected COM-DEX will be updated automatically";
                            ConfirmationDialog dialog = new ConfirmationDialog("Enable automatic update", message);
                            dialog.Show();
                            App.IsAutoUpgradeEnabled = true;
                        }
                        break;

                    case MenuItemType.Driver:
                        {
                            const string message = "The COM-DEX USB driver can be downloaded from the link below";
                            ConfirmationDialog dialog = new ConfirmationDialog("Driver registration", message);
                            dialog.ActivateLink("Download", "https://downloads.example/drivers");
                            dialog.Show();
                        }
                        break;

                    case MenuItemType.Exit:
                        navigator.Exit();
                        break;
                }
            }
            else
            {
                // Only MenuType.About has handlers; every call in UpgradePage passes that type.
                throw new Exception("Menu action not supported");
            }
        }
    }
}
