using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// The latest scheduled-refresh record of each workbook, kept in a JSON status file under
    /// Documents\ExcelPluginSSO so it outlives Excel. Never throws: an unreadable file reads as
    /// empty and a failed write is logged.
    /// </summary>
    internal static class ScheduledRefreshStatus
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// The status file; settable so tests can keep theirs elsewhere.
        /// </summary>
        internal static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ExcelPluginSSO", "scheduled-refresh-status.json");

        /// <summary>
        /// The most recent record for the workbook key, or null when there is none.
        /// </summary>
        internal static ScheduledRefreshRecord Get(string workbookKey)
        {
            if (string.IsNullOrEmpty(workbookKey)) return null;
            lock (_lock)
            {
                return Load().TryGetValue(workbookKey, out var record) ? record : null;
            }
        }

        /// <summary>
        /// Stores the record as the latest for its WorkbookKey, replacing the one before.
        /// </summary>
        internal static void Record(ScheduledRefreshRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.WorkbookKey)) return;
            lock (_lock)
            {
                try
                {
                    var records = Load();
                    records[record.WorkbookKey] = record;
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(records, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    Logger.LogException("Could not record the scheduled refresh status for '" + record.WorkbookKey + "'", ex);
                }
            }
        }

        // Workbook keys are paths, which Windows compares ignoring case.
        private static Dictionary<string, ScheduledRefreshRecord> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var stored = JsonConvert.DeserializeObject<Dictionary<string, ScheduledRefreshRecord>>(File.ReadAllText(FilePath));
                    if (stored != null) return new Dictionary<string, ScheduledRefreshRecord>(stored, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("The scheduled refresh status file could not be read: " + ex.Message);
            }
            return new Dictionary<string, ScheduledRefreshRecord>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
