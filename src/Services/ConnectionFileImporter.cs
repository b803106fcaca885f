using LoginToCalmeRel.Utils;
using Microsoft.Office.Interop.Excel;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// Opens an CalmeRel connection from an .odc file. It reads the file and signs in. Then it
    /// reuses a matching connection in the workbook or adds a new one, and adds a PivotTable on it.
    /// </summary>
    internal class ConnectionFileImporter
    {
        private static readonly UrlParser urlParser = new UrlParser();
        private static readonly ConnectionBuilder connectionBuilder = new ConnectionBuilder();

        private readonly Helper helper;

        internal ConnectionFileImporter(Helper helper)
        {
            this.helper = helper;
        }

        /// <summary>
        /// Shows a message explaining why an import was not done. Virtual so tests can see
        /// which message was chosen without a dialog appearing.
        /// </summary>
        internal virtual void Warn(string message, MessageBoxIcon icon)
        {
            MessageBox.Show(message, "CalmeRel connection", MessageBoxButtons.OK, icon);
        }

        /// <summary>The part of an .odc that identifies the model, or why there is none.</summary>
        internal sealed class ImportTarget
        {
            internal string DatasourceUrl { get; set; }
            internal string CatalogId { get; set; }
            internal string ModelId { get; set; }
            internal string ServerUrl { get; set; }

            /// <summary>Why there is nothing to import, or null when there is.</summary>
            internal string Error { get; set; }

            /// <summary>
            /// IsUsable depends only on Error. A target is usable when no error message was set.
            /// </summary>
            internal bool IsUsable
            {
                get { return Error == null; }
            }
        }

        /// <summary>Message shown when the file given was not made by this plugin.</summary>
        internal const string NotOurConnectionFileMessage =
            "That connection file was not created by the CalmeRel plugin, so it cannot be imported.";

        /// <summary>Message shown when a plugin-made file does not name a server, catalog and model.</summary>
        internal const string IncompleteConnectionFileMessage =
            "That connection file does not name a server, catalog and model, so there is nothing to open.";

        /// <summary>
        /// What part of an .odc tells us which model it is for.
        ///
        /// Takes the file's own text rather than reading it, so tests can call it directly.
        /// </summary>
        internal static ImportTarget ReadImportTarget(string content)
        {
            // The origin check comes before any parsing, so an unrelated .odc gets the "not ours"
            // message instead of the "incomplete" one.
            if (!OdcPrewarm.IsCalmeRelOdc(content))
            {
                return new ImportTarget { Error = NotOurConnectionFileMessage };
            }

            string connectionString = ExcelService.ReadOdcConnectionString(content);

            var target = new ImportTarget
            {
                DatasourceUrl = ConnectionStringParser.GetDataSource(connectionString),
                CatalogId = ConnectionStringParser.GetCatalog(connectionString),
                ModelId = ConnectionStringParser.GetCube(connectionString)
            };

            // All three values are needed. If any is missing, the result keeps the partial values
            // it read, but ServerUrl stays null.
            if (string.IsNullOrEmpty(target.DatasourceUrl) ||
                string.IsNullOrEmpty(target.CatalogId) ||
                string.IsNullOrEmpty(target.ModelId))
            {
                target.Error = IncompleteConnectionFileMessage;
                return target;
            }

            // ServerUrl is set only on the usable path, and it is used for sign-in. The full
            // DatasourceUrl is what gets matched against existing connections.
            target.ServerUrl = urlParser.GetServerUrl(target.DatasourceUrl);
            return target;
        }

        /// <summary>
        /// Reads the .odc at the given path and imports it. No-op when the path is empty or
        /// the workbook is not there.
        /// </summary>
        internal async Task ImportAsync(Workbook activeWorkbook, string odcPath)
        {
            // A null workbook or an empty path returns with no message and no log entry.
            if (activeWorkbook == null || string.IsNullOrEmpty(odcPath))
            {
                return;
            }

            string content;
            // Read errors are caught here, apart from the import step, so a missing or locked file
            // is reported as a read failure.
            try
            {
                content = ExcelService.ReadOdcContent(odcPath) ?? throw new System.IO.FileNotFoundException("The file was not found.", odcPath);
            }
            catch (Exception ex)
            {
                Logger.LogException($"Could not read the connection file '{odcPath}'", ex);
                Warn($"Could not read that connection file: {ex.Message}", MessageBoxIcon.Error);
                return;
            }

            await ImportConnectionFile(activeWorkbook, odcPath, content);
        }

        internal async Task ImportConnectionFile(Workbook activeWorkbook, string odcPath, string content)
        {
            try
            {
                // Problems with the file content are shown with an information icon and are logged
                // as warnings, not as exceptions.
                ImportTarget target = ReadImportTarget(content);
                if (!target.IsUsable)
                {
                    Logger.LogWarning($"Connection file '{odcPath}' cannot be imported: {target.Error}");
                    Warn(target.Error, MessageBoxIcon.Information);
                    return;
                }

                string datasourceUrl = target.DatasourceUrl;
                string catalogId = target.CatalogId;
                string modelId = target.ModelId;
                string serverUrl = target.ServerUrl;

                // Only the server, catalog and model are logged here. The session token is read
                // after this line, so it never reaches the log.
                Logger.LogInfo($"Importing connection file '{odcPath}': server='{serverUrl}', catalog='{catalogId}', cube='{modelId}'");

                // Sign-in runs before the session check below. If the browser is closed here, the
                // TaskCanceledException handler ends the import quietly with no message.
                await helper.AcquireDatasourceTokenAsync(serverUrl);

                // Without a usable session, say so instead of creating anything.
                if (!Helper.TryGetSessionToken(serverUrl, out var sessionToken, out var userGuid))
                {
                    Logger.LogInfo($"Import connection file: no usable session for '{serverUrl}', nothing created");
                    Warn($"Could not sign in to {serverUrl}, so nothing was imported.", MessageBoxIcon.Warning);
                    return;
                }

                // Reusing a matching connection keeps repeated imports from piling up connections.
                string existingName = FindMatchingConnection(activeWorkbook, datasourceUrl, catalogId, modelId);
                if (existingName != null)
                {
                    Logger.LogInfo($"Import connection file: '{existingName}' is already in this workbook, adding a PivotTable to it");

                    // Refreshes the credentials on that connection as well - the file's token
                    // may have expired since it was saved.
                    helper.UpdateWorkbookConnectionsSilently(activeWorkbook, sessionToken, userGuid, false, serverUrl, false);
                    helper.CreatePivotTable(activeWorkbook, existingName);
                    return;
                }

                // The flag is added only to the URL used for a new connection. The lookup above
                // used the file's URL exactly as saved.
                string datasourceUrlToUse = AppendPasswordAsJwt(datasourceUrl);

                string connectionName = connectionBuilder.BuildConnectionName(datasourceUrlToUse, catalogId, modelId);
                string connectionString = connectionBuilder.BuildConnectionString(datasourceUrlToUse, catalogId, modelId, userGuid, sessionToken);

                if (!helper.CreatePivotConnection(
                    activeWorkbook,
                    connectionName,
                    $"Opened from {System.IO.Path.GetFileName(odcPath)}",
                    connectionString,
                    modelId)) return;

                // Waits a bounded time for the connection to be ready before building on it.
                helper.WaitForConnectionReady(activeWorkbook, ExcelService.SanitizeConnectionName(connectionName), 2000, 50);
                helper.CreatePivotTable(activeWorkbook, connectionName);
            }
            catch (TaskCanceledException)
            {
                // Dismissing the browser is expected, not an error.
                Logger.LogInfo($"Import connection file: sign-in cancelled for '{odcPath}'");
            }
            catch (Exception ex)
            {
                Logger.LogException($"Could not import the connection file '{odcPath}'", ex);
                Warn($"Could not import that connection file: {ex.Message}", MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Finds this workbook's existing connection to the model the file describes, by
        /// parsing connection strings rather than comparing the generated name.
        /// </summary>
        internal virtual string FindMatchingConnection(Workbook wb, string datasourceUrl, string catalogId, string modelId)
        {
            foreach (WorkbookConnection conn in wb.Connections)
            {
                // The name is read apart from the OLEDB check, so a failed name read still lets
                // the connection string be compared and the outcome logged.
                string name = null;
                try
                {
                    name = conn.Name;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"Could not read a connection name while matching: {ex.Message}");
                }

                try
                {
                    OLEDBConnection oledb = conn.OLEDBConnection;
                    if (oledb == null)
                    {
                        // Text, web and model connections have no OLEDB side.
                        continue;
                    }

                    string connStr = oledb.Connection;
                    if (!MatchesSavedConnection(connStr, datasourceUrl, catalogId, modelId))
                    {
                        continue;
                    }

                    // Found it - but if we could not read its name there is nothing to return.
                    if (name != null)
                    {
                        return name;
                    }

                    Logger.LogWarning("Import connection file: a matching connection has an unreadable name; adding a new one");
                    return null;
                }
                catch (Exception compareEx)
                {
                    Logger.LogDebug($"Could not compare connection '{name}' against the saved file: {compareEx.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// True when a connection string is an CalmeRel connection to exactly this model. The
        /// server, catalog and model are each compared ignoring case.
        /// </summary>
        internal static bool MatchesSavedConnection(string connectionString, string datasourceUrl, string catalogId, string modelId)
        {
            if (!ConnectionStringParser.IsCalmeRelConnection(connectionString))
            {
                return false;
            }

            // All three of server, catalog and model must match. The server is compared with the
            // passwordAsJwt=true flag on both sides, as a connection made from the file gets it.
            return Same(AppendPasswordAsJwt(ConnectionStringParser.GetDataSource(connectionString)), AppendPasswordAsJwt(datasourceUrl))
                && Same(ConnectionStringParser.GetCatalog(connectionString), catalogId)
                && Same(ConnectionStringParser.GetCube(connectionString), modelId);
        }

        private static bool Same(string a, string b)
        {
            // An empty or null value from the stored string never matches, even when the file's
            // value is also empty.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds passwordAsJwt=true to the datasource URL unless it is already there.
        /// </summary>
        internal static string AppendPasswordAsJwt(string datasourceUrl)
        {
            // Null or empty input is returned as is, and a URL that already has the flag in any
            // letter case is left alone, so calling this twice adds the flag only once.
            if (string.IsNullOrEmpty(datasourceUrl) || datasourceUrl.IndexOf("passwordAsJwt=true", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return datasourceUrl;
            }

            return datasourceUrl + (datasourceUrl.Contains("?") ? "&" : "?") + "passwordAsJwt=true";
        }
    }
}
