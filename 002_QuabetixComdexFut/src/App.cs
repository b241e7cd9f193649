/*
 * Sets up log4net when the WPF application object is constructed, then makes sure the cache
 * database exists. Logging must be ready first, because a database failure is written through Log.
 * That failure is logged and swallowed, so startup goes on.
 */
using System.Windows;
using Quabetix.Comdex.Fut.Storage;
using log4net;
using log4net.Config;
using System;
using System.Reflection;
using System.Threading;
using Quabetix.Comdex.Helpers;

namespace Quabetix.Comdex.Fut
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
        public static bool IsAutoUpgradeEnabled;
	    public static bool IsUpgradeInProgress;

        public static ILog Log { get; private set; }

		public App()
		{
			InitializeLogging();

            // Make sure a database exists
            try
            {
                DbCache.EnsureDatabase();
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while initializing the cache database", ex);
            }
        }

        private static void InitializeLogging()
        {
            // Naming the GUI thread lets its log entries be told apart from those of other
            // threads.
            Thread.CurrentThread.Name = "GUI";

            // This is set before Configure, so the property already exists when the configuration
            // is applied.
            log4net.GlobalContext.Properties["LogFileName"] = PathHelper.GetLogsFolder();
            XmlConfigurator.Configure();
            Log = LogManager.GetLogger("Comdex.Fut");
            Version version = Assembly.GetEntryAssembly().GetName().Version;

            Log.Info("*********************************************************************************");
            Log.Info("Quabetix.Comdex.Fut version " + version);
            Log.Info("*********************************************************************************");
        }
	}
}
