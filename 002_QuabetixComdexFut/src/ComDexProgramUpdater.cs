using System;
using System.Net;
using System.Reflection;

namespace Quabetix.Comdex.Fut
{
    /// <summary>
    /// Asks the update service whether a newer version of this program is available.
    /// </summary>
    public class ComDexProgramUpdater
    {
        /// <summary>
        /// The URL that answers the newest program version as text, such as 1.0.1.0.
        /// </summary>
        private const string SERVICE_PROGRAM_VERSION = @"https://updates.example/version";

        /// <summary>
        /// Runs on the caller's thread; a failed connection throws.
        /// </summary>
        public void CheckForUpdate(Action updateAvailable, Action noUpdate)
        {
            string newest;
            using (WebClient client = new WebClient())
            {
                newest = client.DownloadString(SERVICE_PROGRAM_VERSION);
            }

            if (new Version(newest.Trim()) > Assembly.GetEntryAssembly().GetName().Version)
                updateAvailable();
            else
                noUpdate();
        }
    }
}
