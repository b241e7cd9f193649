using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Quabetix.Comdex.Device;
using Quabetix.Comdex.Helpers;

namespace Quabetix.Comdex.Fut.Storage
{
    /// <summary>
    /// A class to read and write to the local cache database.
    /// </summary>
    public sealed class DbCache
    {
        #region Constants

        /// <summary>
        /// The URL to the service for logging.
        /// </summary>
        private static readonly string SERVICE_LOG_UPGRADE = @"https://log-service.example/log/upgrade";

        /// <summary>
        /// The URL to the service for logging statstics.
        /// </summary>
        private static readonly string SERVICE_LOG_STATISTICS = @"https://log-service.example/log/statistics";

        /// <summary>
        /// The standard datetime format.
        /// </summary>
        private const string DateTimeFormat = @"yyyy-MM-dd HH:mm:ss.fff";

        #endregion Constants

        #region Static Fields

        /// <summary>
        /// The path to the database.
        /// </summary>
        private static string dbPath;

        #endregion Static Fields

        #region Internal

        /// <summary>
        /// Adds an entry to the cache.
        /// </summary>
        /// <param name="info">
        /// The information to add.
        /// </param>
        public static void AddEntry(DeviceUpgradeInformation info)
        {
            // A null entry is ignored silently rather than writing an empty row.
            if (info == null)
            {
                return;
            }

            dbPath = PathHelper.GetDbCachePath();
            using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0}", dbPath)))
            {
                using (SQLiteCommand command = new SQLiteCommand(conn))
                {
                    conn.Open();
                    command.CommandText = "INSERT INTO [device_upgrades] (serial_number,previous_version,new_version,added_date,ended_date) Values (@serial,@previous,@new,@added,@ended)";
                    command.Parameters.AddWithValue("@serial", ToText(info.Serialnumber));
                    command.Parameters.AddWithValue("@previous", ToText(info.FromVersion));
                    command.Parameters.AddWithValue("@new", ToText(info.ToVersion));
                    // Dates are stored as text in a fixed format with milliseconds, whatever the
                    // culture, for example 2020-01-02 13:04:05.006, and are uploaded to the service
                    // as this same string.
                    command.Parameters.AddWithValue("@added", info.StartUpgrade.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@ended", info.EndUpgrade.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
                    command.ExecuteNonQuery();
                    // The parameters are cleared so the second insert does not carry the upgrade
                    // parameters over; @added and @ended are bound again with the same values.
                    command.Parameters.Clear();
                    // Each upgrade also writes one statistics row with the same start and end
                    // times; the two inserts are not in a transaction, so a failure here leaves
                    // the upgrade row alone.
                    command.CommandText = "INSERT INTO [device_statistics] (data,added_date,ended_date) Values (@data,@added,@ended)";
                    command.Parameters.AddWithValue("@data", ToText(info.Statistics));
                    command.Parameters.AddWithValue("@added", info.StartUpgrade.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@ended", info.EndUpgrade.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Synchornize the local database and upload the results to the servcie.
        /// </summary>
        public static void SyncDatabase()
        {
            // Fire and forget: the caller returns at once and never sees the outcome; failures are
            // only logged inside PerformSyncDatabase, since an exception escaping an async void
            // work item would not reach the caller.
            ThreadPool.QueueUserWorkItem(async o => await PerformSyncDatabase());
        }

        #endregion Internal

        #region Methods

        /// <summary>
        /// Converts a value to its text form, using an empty string for null.
        /// </summary>
        /// <param name="value">
        /// The value to convert.
        /// </param>
        /// <returns>
        /// The text form of the value.
        /// </returns>
        private static string ToText(object value)
        {
            // Null maps to an empty string so the columns always hold text and can be read back
            // with GetString.
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// Handles the implementation for SyncDatabase.
        /// </summary>
        private static async Task PerformSyncDatabase()
        {
            try
            {
                // The path is refreshed here because DeleteEntries reads the static field rather
                // than taking the path as an argument.
                dbPath = PathHelper.GetDbCachePath();
                using (SQLiteConnection connection = new SQLiteConnection(string.Format(@"Data Source={0}", dbPath)))
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        connection.Open();

                        // Upgrade items
                        command.CommandText = @"SELECT * FROM [device_upgrades]";

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            var itemsToDelete = new List<int>();

                            while (reader.Read())
                            {
                                // Columns are read by position, so this relies on the column order
                                // created in EnsureDatabase: id, serial_number, previous_version,
                                // new_version, added_date, ended_date.
                                int id = reader.GetInt32(0);
                                // GetString throws on a NULL column; AddEntry always writes text,
                                // using an empty string for null values, so rows written here
                                // never hold NULL.
                                string serial = reader.GetString(1);
                                var previous = reader.GetString(2);
                                var current = reader.GetString(3);
                                var addedDate = reader.GetString(4);
                                var endedDate = reader.GetString(5);

                                // The upload is awaited while this reader is still open, so rows
                                // are sent one at a time in table order and the connection stays
                                // open across network calls.
                                bool success = await SyncUpgradeItem(serial, previous, current, addedDate, endedDate);

                                if (success)
                                {
                                    itemsToDelete.Add(id);
                                }
                            }

                            // Skipping an empty list avoids opening a second connection for
                            // nothing.
                            if (itemsToDelete.Any())
                            {
                                // Deletion runs on a separate connection after all rows were read,
                                // and only ids whose upload succeeded are removed, so failed rows
                                // stay for the next sync.
                                DeleteEntries(itemsToDelete, "[device_upgrades]");
                            }
                        }

                        // Statistic Items
                        command.CommandText = @"SELECT * FROM [device_statistics]";

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            var itemsToDelete = new List<int>();

                            while (reader.Read())
                            {
                                // Positions follow the device_statistics layout: id, data,
                                // added_date, ended_date.
                                int id = reader.GetInt32(0);
                                var data = reader.GetString(1);
                                var dateStarted = reader.GetString(2);
                                var dateEnded = reader.GetString(3);

                                bool success = await SyncStatisticItem(data, dateStarted, dateEnded);

                                if (success)
                                {
                                    itemsToDelete.Add(id);
                                }
                            }

                            if (itemsToDelete.Any())
                            {
                                DeleteEntries(itemsToDelete, "[device_statistics]");
                            }
                        }

                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("Attempt to synchronize database failed", ex);
            }
        }

        /// <summary>
        /// Synchronizes a single upgrade item.
        /// </summary>
        /// <param name="serial">
        /// The serial number of the device.
        /// </param>
        /// <param name="previous">
        /// The previous version of the product.
        /// </param>
        /// <param name="current">
        /// The new version of the product.
        /// </param>
        /// <param name="addedDate">
        /// The date the process started.
        /// </param>
        /// <param name="endedDate">
        /// The date the process ended.
        /// </param>
        /// <returns>
        /// A boolean indicating whether the operation was successful.
        /// </returns>
        private static async Task<bool> SyncUpgradeItem(string serial, string previous, string current, string addedDate, string endedDate)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var values = new Dictionary<string, string>
                    {
                       { "serial", serial },
                       { "previousVersion", previous },
                       { "currentVersion", current },
                       { "added", addedDate },
                       { "ended", endedDate }
                    };

                    var content = new FormUrlEncodedContent(values);

                    var response = await client.PostAsync(SERVICE_LOG_UPGRADE, content);

                    // The body is read before the status check, so it is fetched even for an error
                    // response.
                    var responseString = await response.Content.ReadAsStringAsync();

                    // Any non-success status throws here and is turned into false below, so the
                    // row is kept and retried on the next sync.
                    response.EnsureSuccessStatusCode();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Synchronizes a single statistic item.
        /// </summary>
        /// <param name="data">
        /// The data to upload.
        /// </param>
        /// <param name="dateStarted">
        /// The date the process started.
        /// </param>
        /// <param name="dateEnded">
        /// The date the process ended.
        /// </param>
        /// <returns>
        /// A boolean indicating whether the operation was successful.
        /// </returns>
        private static async Task<bool> SyncStatisticItem(string data, string dateStarted, string dateEnded)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var values = new Dictionary<string, string>
                    {
                       { "data", data },
                       { "added", dateStarted },
                       { "ended", dateEnded }
                    };

                    var content = new FormUrlEncodedContent(values);

                    var response = await client.PostAsync(SERVICE_LOG_STATISTICS, content);

                    response.EnsureSuccessStatusCode();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the entries from the upload.
        /// </summary>
        /// <param name="idsToDelete">
        /// A list of ids to delete.
        /// </param>
        /// <param name="tableName">
        /// The table to delete from.
        /// </param>
        private static void DeleteEntries(List<int> idsToDelete, string tableName)
        {
            using (SQLiteConnection connection = new SQLiteConnection(string.Format(@"Data Source={0}", dbPath)))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    connection.Open();

                    foreach (var entry in idsToDelete)
                    {
                        // The table name is concatenated rather than bound, because SQLite
                        // parameters can only stand for values, not identifiers; callers pass only
                        // the two fixed bracketed table names.
                        command.CommandText = @"DELETE FROM " + tableName + @" WHERE id=" + entry ?? @"";
                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Ensures that the database exists, creating it if not.
        /// </summary>
        public static void EnsureDatabase()
        {
            dbPath = PathHelper.GetDbCachePath();
            // The tables are created only when the file is new; an existing file is assumed to
            // already have both tables.
            if (!System.IO.File.Exists(dbPath))
            {
                SQLiteConnection.CreateFile(dbPath);

                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0}", dbPath)))
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        conn.Open();
                        // The AUTOINCREMENT id is what the sync uses to delete rows once they are
                        // uploaded.
                        command.CommandText = @"CREATE TABLE IF NOT EXISTS [device_upgrades] (
                          [id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                          [serial_number] NVARCHAR(50)  NULL,
                          [previous_version] VARCHAR(10)  NULL,
                          [new_version] VARCHAR(10)  NULL,
                          [added_date] VARCHAR(50)  NULL,
                          [ended_date] VARCHAR(50)  NULL
                          )";

                        command.ExecuteNonQuery();

                        command.CommandText = @"CREATE TABLE IF NOT EXISTS [device_statistics] (
                          [id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                          [data] NVARCHAR(2048)  NULL,
                          [added_date] VARCHAR(50)  NULL,
                          [ended_date] VARCHAR(50)  NULL
                          )";

                        command.ExecuteNonQuery();

                        conn.Close();
                    }
                }
            }
        }

        #endregion Methods
    }
}
