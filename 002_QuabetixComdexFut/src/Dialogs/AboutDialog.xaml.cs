/*
 * Shows a Metro-styled About window that, once loaded, fills three labels: a fixed release text,
 * the executing assembly's product version, and a friendly form of the locally bundled firmware
 * version. If reading any of these throws, the error is logged and the labels keep their defaults.
 * The window also sets itself topmost each time it is activated.
 */
using MahApps.Metro.Controls;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Quabetix.Comdex.Device;

namespace Quabetix.Comdex.Fut.Dialogs
{
    public partial class AboutDialog : MetroWindow
    {
        public AboutDialog()
        {
            InitializeComponent();

            Loaded += AboutDialog_Loaded;
            Activated += AboutDialog_Activated;
        }

        private void AboutDialog_Loaded(object sender, RoutedEventArgs e)
        {
			try
			{
				string localFirmwareString = Quabetix.Comdex.Device.FirmwareVersion.GetLocalString();
				string exe = Assembly.GetExecutingAssembly().Location;
				// ProductVersion comes from the file's version resource, so it shows what the
				// build stamped into the executable rather than the runtime assembly version.
				FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
				string localVersion = info.ProductVersion;

				lblProgramRelease.Content = "09.01.2017";
				lblProgramVersion.Content = localVersion;
				lblFirmwareVersion.Content = Quabetix.Comdex.Device.FirmwareVersion.VersionFriendly(localFirmwareString);
			}
			catch (System.Exception ex)
			{
				// No message is shown to the user here, so a failure leaves an About window with
				// partly or wholly empty labels.
				App.Log.Error($"An error occured while trying to display About-dialog", ex);
			}
        }

        private void AboutDialog_Activated(object sender, System.EventArgs e)
        {
            Topmost = true;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
