using Quabetix.Comdex.Helpers;
using Quabetix.Comdex.Query;
using Quabetix.Windows.Connectivity.USB;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Quabetix.Comdex.Device
{
    public sealed class ComDexIdentifier : IDisposable
    {
        #region Constants

        private const string LoggerName = "ComDexIdentifier";

        #endregion

        #region Fields

        private static readonly ILog s_Log = LogManager.GetLogger(LoggerName);

        #endregion

        #region Properties

        public static ILog Log
        {
            get { return s_Log; }
        }

        #endregion

        #region Constructors

        public ComDexIdentifier()
        {
        }

        ~ComDexIdentifier()
        {
            Dispose(false);
        }

        #endregion

        #region Public

        /// <summary>
        /// count is the number of matching devices, 0 when none match. devices must not be null, or
        /// the foreach throws.
        /// </summary>
        public bool IsDeviceConnected(Dictionary<string, UsbDevice> devices, out int count)
        {
            int comdexDeviceCount = 0;
            foreach (KeyValuePair<string, UsbDevice> keyValuePair in devices)
            {
                if (AppearsAsComdexDevice(keyValuePair.Value))
                {
                    comdexDeviceCount++;
                }
            }

            count = comdexDeviceCount;

            if (comdexDeviceCount > 0)
                return true;

            return false;
        }

        public bool AppearsAsComdexDevice(UsbDevice device)
        {
            if (device == null)
                return false;

            if (String.IsNullOrEmpty(device.Description))
                return false;

            // Matching is a case-insensitive substring search, so any description containing
            // either word counts. A null or blank description never matches.
            string description = device.Description.Trim().ToLower();

            if (description.Contains("csr") || description.Contains("bluecore"))
                return true;

            return false;
        }

        /// <summary>
        /// Determines if the connected device is white-listed. 
        /// Existence of the output file is NOT enough. 
        /// The device must actually answer the query request in a specific manner.
        /// </summary>
        /// <param name="confirmed">Returns true,if confirmed</param>
        public void IsDeviceComdex(Action<bool> confirmed)
        {
            // Collect the paths
            string programPath = Path.Combine(PathHelper.GetLocalBasePath(), "Data", "DFU", "pscli.exe");
            string resultPath = Path.Combine(PathHelper.GetLogsFolder(), "confirmation.psr");
            string queryPath = Path.Combine(PathHelper.GetFirmwareFolder(), "serialnumber.psq");

            // Log the paths, that may be used for debugging purposes
            Log.Info("Program path: " + programPath);
            Log.Info("Result path: " + resultPath);
            Log.Info("Query path: " + queryPath);

            // Create a query that will check the model number
            ConfirmComdexQuery query = new ConfirmComdexQuery(programPath, queryPath, resultPath);

            // Lets run the query, and parse the resultant content into a string list and finally check for the correct model
            query.Run(() =>
            {
                // Readup the resulting status sheet
                bool confirm = false;
                // A read error is logged and reported as not confirmed. A missing result file also
                // yields false. The callback still runs in either case.
                try
                {
                    // Must exist
                    if (File.Exists(resultPath))
                    {
                        string[] lines = File.ReadAllLines(resultPath);
                        foreach (string line in lines)
                        {
                            // Any single matching line confirms the device, and later lines cannot
                            // undo it.
                            if (!String.IsNullOrEmpty(line) && CheckDeviceName(line))
                            {
                                confirm = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Report the issue
                    Log.Error("Error locating device", ex);
                }

                // Provide the response to the caller
                if (confirmed != null)
                    confirmed(confirm);
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private

        private void Dispose(bool disposing)
        {
        }

        #endregion

        #region Statics

        public static bool CheckDeviceName(string line)
        {
            // Assume we cannot identify the device
            bool valid = false;
            // Only lines starting with "&0108" are considered. The length check keeps Substring(8)
            // in range, and the first 8 characters are skipped before matching.
            if (line.StartsWith("&0108") && line.Length > 8)
            {
                // Store the line in question
                string identifier = line.Substring(8).ToLower();

                // Locate the tell-tales
                Match comdexIdentifier = Regex.Match(identifier, @"4f43 2d4d 4544 2058 3[0-9]3[0-9]");
                // The pattern is written in lowercase, hence the ToLower above. Each 3[0-9]
                // accepts any decimal digit, and the match is unanchored, so the sequence may
                // appear anywhere after the prefix.
                if (comdexIdentifier.Success)
                {
                    // Assume successful
                    valid = true;
                }
            }

            // Provide the result
            return valid;
        }

        #endregion
    }
}
