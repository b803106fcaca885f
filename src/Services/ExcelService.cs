using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Office.Interop.Excel;
using LoginToCalmeRel.Utils;
using ExcelWorkbook = Microsoft.Office.Interop.Excel.Workbook;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;
using ExcelWorksheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExcelPivotTable = Microsoft.Office.Interop.Excel.PivotTable;
using ExcelPivotTables = Microsoft.Office.Interop.Excel.PivotTables;
using ExcelPivotCache = Microsoft.Office.Interop.Excel.PivotCache;
using ExcelWorkbookConnection = Microsoft.Office.Interop.Excel.WorkbookConnection;
using ExcelOLEDBConnection = Microsoft.Office.Interop.Excel.OLEDBConnection;
using ExcelXlCmdType = Microsoft.Office.Interop.Excel.XlCmdType;
using ExcelXlPivotTableSourceType = Microsoft.Office.Interop.Excel.XlPivotTableSourceType;
using ExcelXlPivotTableVersionList = Microsoft.Office.Interop.Excel.XlPivotTableVersionList;

namespace LoginToCalmeRel.Services
{
    public class ExcelService
    {
        // Default location where Excel discovers ODC data connection files. Resolved at runtime
        // (rather than a const) so the user-profile folder isn't hard-coded for a different user,
        // and is internal so tests can see the real default.
        internal static readonly string OdcDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Data Sources");

        private const string OdcNamespace = "urn:schemas-microsoft-com:office:odc";
        private readonly string odcFolder;

        // Matches the <ConnectionString> element of an .odc data source, with or without a
        // namespace prefix such as `<odc:ConnectionString>`; group 2 is the element's content.
        private static readonly Regex OdcConnectionStringElement = new Regex(
            @"(<(?:\w+:)?ConnectionString>)(.*?)(</(?:\w+:)?ConnectionString>)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));

        // The <SavePassword> flag of an .odc data source.
        private static readonly Regex OdcSavePasswordElement = new Regex(
            @"(<(?:\w+:)?SavePassword>)([^<]*)(</(?:\w+:)?SavePassword>)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));

        // Matches a value with no key in a connection string: a run of at least 20 token
        // characters directly after a ';', with its trailing ';' if present.
        private static readonly Regex OrphanedValue = new Regex(
            @"(?<=;)[A-Za-z0-9_\-]{20,};?",
            RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));

        // Parameterless constructor preserves the existing public API.
        public ExcelService() : this(OdcDirectory)
        {
        }

        // Test-injection seam: points the service at a disposable temporary folder so tests never
        // touch the real user-profile odc directory.
        internal ExcelService(string odcFolder)
        {
            this.odcFolder = odcFolder;
        }

        public void CreatePivotConnection(ExcelWorkbook activeWorkbook, string name, string description, string connectionString, string modelId)
        {
            if (activeWorkbook == null) throw new ArgumentNullException(nameof(activeWorkbook));
            if (string.IsNullOrEmpty(connectionString)) throw new ArgumentException("connectionString required", nameof(connectionString));

            try
            {
                Logger.LogInfo("Creating new Excel Data Connection...");
                string sanitized = SanitizeConnectionName(name);
                if (sanitized != name)
                    Logger.LogDebug($"Sanitized connection name: \"{name}\" -> \"{sanitized}\"");

                // Create the connection using Excel's native API
                ExcelWorkbookConnection excelConnection = null;
                try
                {
                    // Use xlCmdCube so Excel recognizes it as a PivotTable-capable cube connection.
                    excelConnection = activeWorkbook.Connections.Add2(
                        sanitized,
                        description ?? string.Empty,
                        connectionString,
                        modelId ?? string.Empty,
                        ExcelXlCmdType.xlCmdCube,
                        System.Type.Missing,
                        System.Type.Missing);
                    
                    Logger.LogDebug($"Connection created. Type: {excelConnection.Type}");
                }
                catch (COMException ex)
                {
                    Logger.LogException("COMException creating connection (Add2)", ex);
                    throw;
                }
                catch (ArgumentException ex)
                {
                    Logger.LogException("ArgumentException creating connection (Add2)", ex);
                    throw;
                }

                // Ensure OLEDB settings are set correctly before saving
                if (excelConnection.OLEDBConnection != null)
                {
                    excelConnection.OLEDBConnection.CommandType = ExcelXlCmdType.xlCmdCube;
                    excelConnection.OLEDBConnection.CommandText = modelId ?? string.Empty;
                    excelConnection.OLEDBConnection.SavePassword = false;
                    excelConnection.OLEDBConnection.RefreshOnFileOpen = false;
                    Logger.LogDebug("OLEDB connection CommandType set to xlCmdCube with CommandText: " + modelId);
                }

                // Save connection as ODC file for Excel to discover
                string odcFilePath = null;
                try
                {
                    Logger.LogDebug("Attempting SaveAsODC via Excel API...");
                    
                    // Ensure ODC directory exists
                    Directory.CreateDirectory(odcFolder);
                    
                    // Create ODC file path
                    odcFilePath = Path.Combine(odcFolder, sanitized + ".odc");
                    
                    // Save the connection as ODC file using Excel's SaveAsODC
                    if (excelConnection.OLEDBConnection != null)
                    {
                        SaveAsOdc(excelConnection.OLEDBConnection, odcFilePath);
                        // SaveAsODC persists the live connection, which may carry the token
                        // in its Password= attribute. Scrub it straight off the file; a file it
                        // stays in is written again by the manual generation below.
                        if (!SanitizeOdcFile(odcFilePath))
                            throw new IOException("Could not remove the credential from " + odcFilePath);
                        Logger.LogInfo("Connection saved via SaveAsODC at: " + odcFilePath);
                    }
                    else
                    {
                        Logger.LogDebug("OLEDBConnection is null — falling back to manual ODC generation.");
                        // Fallback to manual generation when OLEDB connection isn't available
                        ManualGenerateOdcFile(sanitized, description, connectionString, odcFolder);
                        odcFilePath = Path.Combine(odcFolder, sanitized + ".odc");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("Error during SaveAsODC, falling back to manual ODC file generation", ex);
                    // Fallback to manual generation if SaveAsODC fails
                    ManualGenerateOdcFile(sanitized, description, connectionString, odcFolder);
                    odcFilePath = Path.Combine(odcFolder, sanitized + ".odc");
                }

                // Delete the temporary connection and recreate from ODC file
                // This ensures Excel's PivotTables dialog can discover it
                if (!string.IsNullOrEmpty(odcFilePath) && File.Exists(odcFilePath))
                {
                    try
                    {
                        Logger.LogDebug("Deleting temporary in-workbook connection and recreating from ODC file...");
                        
                        // Delete the temporary connection
                        excelConnection.Delete();
                        excelConnection = null;

                        // Recreate the connection from the ODC file
                        excelConnection = activeWorkbook.Connections.AddFromFile(odcFilePath);
                        
                        // Ensure the OLEDB settings are maintained on the new connection
                        if (excelConnection.OLEDBConnection != null)
                        {
                            excelConnection.OLEDBConnection.AlwaysUseConnectionFile = false;
                            excelConnection.OLEDBConnection.CommandType = ExcelXlCmdType.xlCmdCube;
                            excelConnection.OLEDBConnection.CommandText = modelId ?? string.Empty;
                            excelConnection.OLEDBConnection.SavePassword = false;
                            excelConnection.OLEDBConnection.RefreshOnFileOpen = false;
                            
                            // Set the full connection string from credentials
                            excelConnection.OLEDBConnection.Connection = connectionString;
                            
                            // Point the connection back at the .odc file; a failure here is
                            // logged and the connection is kept as it is.
                            try
                            {
                                excelConnection.OLEDBConnection.SourceConnectionFile = odcFilePath;
                            }
                            catch (Exception restoreEx)
                            {
                                Logger.LogDebug($"Could not restore SourceConnectionFile: {restoreEx.Message}");
                            }
                            
                            Logger.LogDebug($"SourceConnectionFile after recreate: '{excelConnection.OLEDBConnection.SourceConnectionFile}'");
                        }
                        
                        Logger.LogInfo("Connection successfully recreated from ODC file: " + odcFilePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException("Error recreating connection from ODC file, attempting to recreate original connection", ex);
                        try
                        {
                            // Try to recreate the original connection if ODC recreation fails
                            excelConnection = activeWorkbook.Connections.Add2(
                                sanitized,
                                description ?? string.Empty,
                                connectionString,
                                modelId ?? string.Empty,
                                ExcelXlCmdType.xlCmdCube,
                                System.Type.Missing,
                                System.Type.Missing);
                            
                            if (excelConnection.OLEDBConnection != null)
                            {
                                excelConnection.OLEDBConnection.CommandType = ExcelXlCmdType.xlCmdCube;
                                excelConnection.OLEDBConnection.CommandText = modelId ?? string.Empty;
                                excelConnection.OLEDBConnection.SavePassword = false;
                                excelConnection.OLEDBConnection.RefreshOnFileOpen = false;
                            }
                            
                            Logger.LogDebug("Successfully recreated original connection after ODC file recreation failure");
                        }
                        catch (Exception fallbackEx)
                        {
                            Logger.LogException("Failed to recreate original connection", fallbackEx);
                            // Report the failure of both attempts
                            throw new InvalidOperationException($"Failed to recreate connection '{sanitized}' from ODC file '{odcFilePath}', and the fallback also failed: {fallbackEx.Message}", fallbackEx);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Unexpected error creating connection", ex);
                throw;
            }
        }

        // Saves the connection as an .odc file through Excel. Virtual for tests.
        internal virtual void SaveAsOdc(ExcelOLEDBConnection oledb, string path)
        {
            oledb.SaveAsODC(path, System.Type.Missing, System.Type.Missing);
        }

        // Rewrites an .odc file in place with its stored credential removed, so the
        // connection-scoped secret is never left behind as a user-discoverable file.
        // Idempotent and best-effort: an already-clean or missing file is left alone.
        // Returns whether the result is clean, so a caller can fail loudly instead of
        // leaving a secret discoverable.
        internal static bool SanitizeOdcFile(string odcPath) => SanitizeOdcFile(odcPath, out _);

        // Also reports, through removed, whether this call actually removed the credential
        // rather than finding it already gone.
        internal static bool SanitizeOdcFile(string odcPath, out bool removed)
        {
            // The scrub's write result only says whether bytes changed; the file is re-read below
            // so a credential the scrub could not reach still reports false.
            var wroteChange = TryTransformOdcFile(odcPath, ScrubOdcContent);
            removed = wroteChange;
            try
            {
                var content = ReadOdcContent(odcPath);
                if (content == null)
                {
                    // No file to check.
                    removed = false;
                    return true;
                }

                // A password still parsed from the rewritten file means the scrub failed;
                // returning false lets the caller treat the secret as left behind.
                if (!string.IsNullOrEmpty(ConnectionStringParser.GetPassword(content)))
                {
                    Logger.LogWarning("Could not remove the credential from ODC file: " + odcPath);
                    removed = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Already reporting: do not turn an unremoved credential into a crash.
                Logger.LogException("Could not confirm the credential was removed from '" + odcPath + "'", ex);
                removed = false;
                return false;
            }
            if (wroteChange)
            {
                Logger.LogDebug("Scrubbed credentials from ODC file: " + odcPath);
            }
            return true;
        }

        /// <summary>
        /// Order matters: the password is stripped first, then any keyless value left behind is
        /// removed, then SavePassword is cleared. Each step returns its input unchanged when there
        /// is nothing to do, so a clean file produces no write.
        /// </summary>
        internal static string ScrubOdcContent(string content) =>
            SetOdcSavePassword(RepairOrphanedValue(ConnectionStringParser.StripPassword(content)), false);

        // Removes a value with no key from the connection string of the .odc content;
        // keys are left as they are.
        internal static string RepairOrphanedValue(string content)
        {
            if (string.IsNullOrEmpty(content)) return content;
            var element = OdcConnectionStringElement.Match(content);
            if (!element.Success) return content;

            var inner = element.Groups[2];
            // Only runs of 20 or more token characters right after a ';' are removed, so ordinary
            // short values such as "Integrated Security=SSPI" still keep their keys. For example
            // ";abcdefghijklmnopqrstuv;" loses the 22-character run and its ';'.
            var repaired = OrphanedValue.Replace(inner.Value, string.Empty);
            // An ordinal comparison with no change returns the original content instance, which
            // lets TryTransformOdcFile skip the write.
            if (string.Equals(repaired, inner.Value, StringComparison.Ordinal)) return content;

            Logger.LogWarning(
                $"ODC file carried {inner.Length - repaired.Length} characters of a value with no key; " +
                "removing it so the connection string parses again (CALMEREL-52389)");
            // Only the first ConnectionString element is spliced; text outside group 2 is kept
            // byte-for-byte.
            return content.Substring(0, inner.Index) + repaired + content.Substring(inner.Index + inner.Length);
        }

        // Splices the token into the connection string of the .odc content and sets the
        // SavePassword flag that the scrub cleared.
        internal static string InjectOdcCredential(string content, string token)
        {
            if (string.IsNullOrEmpty(content) || string.IsNullOrEmpty(token)) return content;
            // Repair before splicing, so SetPassword works on a connection string that parses.
            content = RepairOrphanedValue(content);

            var element = OdcConnectionStringElement.Match(content);
            string spliced;
            if (element.Success)
            {
                var inner = element.Groups[2];
                var injected = ConnectionStringParser.SetPassword(inner.Value, token);
                spliced = content.Substring(0, inner.Index) +
                          injected +
                          content.Substring(inner.Index + inner.Length);
            }
            else
            {
                Logger.LogWarning("ODC file has no connection-string element; not injecting a credential");
                return content;
            }
            // SavePassword is set to true only after a successful splice; the early returns leave
            // the flag as it was.
            return SetOdcSavePassword(spliced, true);
        }

        // Rewrites the <SavePassword> flag. Content that already has the wanted value is
        // returned unchanged, so file writes stay limited to genuine changes.
        private static string SetOdcSavePassword(string content, bool save)
        {
            if (string.IsNullOrEmpty(content)) return content;
            var match = OdcSavePasswordElement.Match(content);
            if (!match.Success) return content;

            var inner = match.Groups[2];
            var wanted = save ? bool.TrueString : bool.FalseString;
            // The comparison ignores case and surrounding whitespace, so " true " already counts
            // as True and is not rewritten.
            if (string.Equals(inner.Value.Trim(), wanted, StringComparison.OrdinalIgnoreCase)) return content;

            return content.Substring(0, inner.Index) + wanted + content.Substring(inner.Index + inner.Length);
        }

        // ODC is XML; keep the file's existing encoding, writing UTF-8 without BOM.
        private static Encoding WithoutBom(Encoding encoding)
        {
            // BOM-less UTF-8 replaces any UTF-8 reader encoding and a null; other detected
            // encodings, such as UTF-16, are kept.
            return encoding == null || encoding is UTF8Encoding ? new UTF8Encoding(false) : encoding;
        }

        // Reads the .odc file, detecting its encoding from the byte order mark.
        internal static string ReadOdcContent(string odcPath)
            => ReadOdcContent(odcPath, out _);

        // Whether the content has a <ConnectionString> element at all.
        internal static bool HasOdcConnectionStringElement(string content)
            => !string.IsNullOrEmpty(content) && OdcConnectionStringElement.IsMatch(content);

        // The HTML-decoded connection string of the .odc content, or the whole content
        // when it has no <ConnectionString> element.
        internal static string ReadOdcConnectionString(string content)
        {
            if (string.IsNullOrEmpty(content)) return null;
            var element = OdcConnectionStringElement.Match(content);
            // Without the element, the whole content is decoded, so callers get a string even from
            // a bare connection string.
            return WebUtility.HtmlDecode(element.Success ? element.Groups[2].Value : content);
        }

        private static string ReadOdcContent(string odcPath, out Encoding encoding)
        {
            encoding = null;
            if (string.IsNullOrEmpty(odcPath) || !File.Exists(odcPath)) return null;
            // BOM detection overrides the UTF-8 default, and the encoding actually used is
            // reported for the write-back.
            using (var reader = new StreamReader(odcPath, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true))
            {
                var content = reader.ReadToEnd();
                encoding = reader.CurrentEncoding;
                return content;
            }
        }

        // Applies transform to the file when that changes it, preserving the encoding found.
        // Reports whether it wrote.
        internal static bool TryTransformOdcFile(string odcPath, Func<string, string> transform)
        {
            try
            {
                var content = ReadOdcContent(odcPath, out var encoding);
                if (content == null) return false;

                var updated = transform(content);
                // A null result or identical text means no write, which keeps the file's timestamp
                // and content stable.
                if (updated == null || string.Equals(content, updated, StringComparison.Ordinal)) return false;

                File.WriteAllText(odcPath, updated, WithoutBom(encoding));
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("Failed to update ODC file '" + odcPath + "'", ex);
                // Failures are logged and reported as "not written"; the caller re-checks the file
                // rather than relying on this result.
                return false;
            }
        }

        // Manual ODC generation method that follows Excel's SaveAsODC() schema
        private void ManualGenerateOdcFile(string sanitizedName, string description, string connectionString, string odcDir)
        {
            try
            {
                // Falls back to the same default name SanitizeConnectionName uses for blank input.
                if (string.IsNullOrWhiteSpace(sanitizedName)) sanitizedName = "CalmeRelConnection";
                // Strip any Password attribute before writing the file.
                connectionString = ConnectionStringParser.StripPassword(connectionString);
                Directory.CreateDirectory(odcDir);

                var odcFilePath = Path.Combine(odcDir, sanitizedName + ".odc");

                // Use Excel's namespace
                XNamespace ns = OdcNamespace;

                // Build OfficeDataConnection element with proper Excel-compatible structure
                var root = new XElement(ns + "OfficeDataConnection",
                    new XElement(ns + "SourceFile", odcFilePath),
                    new XElement(ns + "Connection",
                        new XElement(ns + "ConnectionString", connectionString ?? string.Empty),
                        new XElement(ns + "CommandType", "Cube"),
                        new XElement(ns + "CommandText", ConnectionStringParser.GetCube(connectionString) ?? string.Empty),
                        new XElement(ns + "AlwaysUseConnectionFile", bool.FalseString),
                        new XElement(ns + "Description", BuildDescription(description, connectionString))
                    ),
                    new XElement(ns + "BackgroundQuery", bool.FalseString),
                    new XElement(ns + "RefreshOnOpen", bool.FalseString),
                    new XElement(ns + "SavePassword", bool.FalseString),
                    new XElement(ns + "MaxNumberOfRecords", "0")
                );

                var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root);
                
                // Write the file to disk without pretty formatting to match Excel's format
                var xmlContent = doc.ToString(SaveOptions.DisableFormatting);
                // Written as BOM-less UTF-8 to match the declaration and WithoutBom.
                File.WriteAllText(odcFilePath, xmlContent, new UTF8Encoding(false));
                
                Logger.LogDebug("Excel-compatible ODC file written to: " + odcFilePath);
            }
            catch (Exception ex)
            {
                Logger.LogException("Failed to manually generate ODC file", ex);
                throw;
            }
        }

        private string BuildDescription(string description, string connectionString)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(description)) sb.AppendLine(description.Trim());
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                try
                {
                    var parts = connectionString.Split(';').Select(p => p.Trim());
                    // Prefer the data source or provider part over the whole connection string.
                    var dataSourcePart = parts.FirstOrDefault(p =>
                        p.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase) ||
                        p.StartsWith("DataSource=", StringComparison.OrdinalIgnoreCase) ||
                        p.StartsWith("Provider=", StringComparison.OrdinalIgnoreCase) ||
                        p.StartsWith("DataSource", StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(dataSourcePart))
                    {
                        sb.AppendLine(dataSourcePart);
                    }
                    else
                    {
                        // Text longer than 200 characters is cut to 200 plus "...", so a
                        // 250-character string becomes 203 characters.
                        var shortCs = connectionString.Length > 200 ? connectionString.Substring(0, 200) + "..." : connectionString;
                        sb.AppendLine(shortCs);
                    }
                }
                catch
                {
                    sb.AppendLine(connectionString.Length > 200 ? connectionString.Substring(0, 200) + "..." : connectionString);
                }
            }

            // Uses local time, so two generations of the same connection differ only in this line.
            sb.AppendLine($"Generated {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            return sb.ToString().Trim();
        }

        public static string SanitizeConnectionName(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "CalmeRelConnection";
            var sanitized = input.Trim();

            // Strip URL scheme prefix (http:// or https://)
            if (sanitized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                sanitized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Both schemes are removed anywhere in the name, not only at the start, once
                // either one begins it.
                sanitized = sanitized.Replace("http://", "").Replace("https://", "");
            }

            // Replace invalid characters with underscores
            char[] invalid = { ':', '/', '\\', '?', '&', '=', '%', '"', '*', '<', '>', '|', ',' };
            foreach (var c in invalid)
                sanitized = sanitized.Replace(c, '_');

            // Replace runs of whitespace with a single underscore
            sanitized = string.Join("_", sanitized.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

            // Remove duplicate underscores
            while (sanitized.Contains("__"))
                sanitized = sanitized.Replace("__", "_");

            // If too long, create a short hash
            if (sanitized.Length > 200)
            {
                var baseName = sanitized.Substring(0, 180);
                var hash = ComputeShortHash(sanitized);
                sanitized = baseName + "_" + hash;
            }

            // Ensure doesn't start with number
            if (sanitized.Length > 0 && char.IsDigit(sanitized[0])) sanitized = "Conn_" + sanitized;

            // Final safety check
            if (sanitized.All(c => !char.IsLetterOrDigit(c))) sanitized = "CalmeRelConnection";

            return sanitized;
        }

        private static string ComputeShortHash(string text)
        {
            // Create a simple 8-character hash
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                var hash = sha1.ComputeHash(bytes);
                // Keeps the first 4 bytes of the digest as 8 uppercase hex characters; this is for
                // uniqueness only.
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 8);
            }
        }

        public void InsertPivotTable(ExcelWorkbook activeWorkbook, string connectionName)
        {
            if (activeWorkbook == null) throw new ArgumentNullException(nameof(activeWorkbook));
            if (string.IsNullOrWhiteSpace(connectionName)) throw new ArgumentException(nameof(connectionName));

            var ws = activeWorkbook.ActiveSheet as ExcelWorksheet;
            if (ws == null)
                throw new InvalidOperationException("ActiveSheet is not a worksheet.");

            // Must use the same sanitizing as CreatePivotConnection, or the lookup misses the
            // connection.
            var sanitized = SanitizeConnectionName(connectionName);

            // The connection lives in the workbook by whatever name we gave it at
            // creation — which may have been sanitized — so do not look it up by the
            // raw, unsanitized name.
            ExcelWorkbookConnection excelConnection = null;
            try
            {
                excelConnection = activeWorkbook.Connections[sanitized];
            }
            catch (Exception ex)
            {
                Logger.LogException($"Unable to find connection '{sanitized}' in workbook", ex);
                throw;
            }

            // Pass the ExcelWorkbookConnection object (more reliable than index)
            var pivotCaches = activeWorkbook.PivotCaches();
            var cache = pivotCaches.Create(
                ExcelXlPivotTableSourceType.xlExternal,
                excelConnection,
                ExcelXlPivotTableVersionList.xlPivotTableVersion15
            );

            // Choose destination: start at the active cell on the active worksheet (try to match manual workflow)
            var activeCell = activeWorkbook.Application.ActiveCell;
            ExcelRange destination;

            if (activeCell != null)
            {
                // Use the same coordinates as the selected cell on the active worksheet
                destination = ws.Cells[activeCell.Row, activeCell.Column] as ExcelRange;
            }
            else
            {
                // Fallback to A1
                destination = ws.Cells[1, 1] as ExcelRange;
            }

            // Create PivotTable directly (no intermediate xlReport step), named with
            // the next free PivotTable name, which is also the name reported below.
            var pivotName = NextAvailablePivotTableName(activeWorkbook);
            AddPivotTable(ws, cache, destination, pivotName);

            Logger.LogInfo($"PivotTable created as {pivotName} using connection '{sanitized}'.");
        }

        // Late-bound, so the call dispatches to Excel's PivotTables.Add(PivotCache, TableDestination, TableName).
        internal virtual void AddPivotTable(ExcelWorksheet sheet, ExcelPivotCache cache, ExcelRange destination, string name)
        {
            // Casting to _Worksheet picks the PivotTables method over the like-named event on the
            // Worksheet interface.
            dynamic pivotTables = ((_Worksheet)sheet).PivotTables(System.Type.Missing);
            pivotTables.Add(PivotCache: cache, TableDestination: destination, TableName: name);
        }

        // Pivots live on each worksheet; returns the first PivotTableN name not used on any
        // worksheet of the workbook. A workbook with none names the first one PivotTable1.
        internal static string NextAvailablePivotTableName(ExcelWorkbook wb)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ExcelWorksheet ws in wb.Worksheets)
            {
                // Each worksheet COM object is released even when reading its pivot names throws.
                try { AddPivotTableNames(ws, used); }
                finally { ComRelease.Release(ws); }
            }

            // Ends because the set is finite; with PivotTable1 and PivotTable3 used, this returns
            // PivotTable2.
            for (var i = 1; ; i++)
            {
                var candidate = $"PivotTable{i}";
                if (!used.Contains(candidate)) return candidate;
            }
        }

        private static void AddPivotTableNames(ExcelWorksheet ws, HashSet<string> used)
        {
            ExcelPivotTables tables;
            // A sheet whose PivotTables call fails adds no names rather than stopping the scan.
            try { tables = ((_Worksheet)ws).PivotTables() as ExcelPivotTables; }
            catch { return; }
            if (tables == null) return;

            try
            {
                int n = tables.Count;
                // COM collections are 1-based here.
                for (int i = 1; i <= n; i++)
                {
                    ExcelPivotTable pt = null;
                    try
                    {
                        pt = tables.Item(i);
                        if (pt != null) used.Add(pt.Name);
                    }
                    catch { }
                    finally { ComRelease.Release(pt); }
                }
            }
            finally { ComRelease.Release(tables); }
        }

        public bool IsActiveCellInPivotTable(ExcelWorkbook activeWorkbook)
        {
            try
            {
                var activeCell = activeWorkbook.Application.ActiveCell;
                // The PivotCell property throws COM errors outside a PivotTable, which the catches
                // map to false. A null ActiveCell also lands in a catch.
                return activeCell.PivotCell != null;
            }
            catch (COMException)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
