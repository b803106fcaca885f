/*
 * Runs the refresh commands that need a live server session, re-enables CalmeRel pivot tables, and
 * removes value filters from OLAP pivots. Refresh Selected and interactive Refresh All
 * authenticate first and then probe each session with the server. A refusal with any status other
 * than 403 is stored in the shared pendingRefresh field, and RunPendingRefreshAfterSignIn replays
 * it once a sign-in for a matching server completes. A 403 is reported as not permitted. Scheduled
 * Refresh All takes a separate path: it suspends ODC links, authenticates through the helper,
 * applies a command timeout, counts what refreshed, and restores links and connection strings in a
 * finally block. Filter removal clears fields in one ManualUpdate batch, tries several strategies
 * per field, and drops tracked filter state only for the fields that cleared.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using LoginToCalmeRel.Models;
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;

namespace LoginToCalmeRel.Services
{
    public partial class PivotTableManager
    {
        /// <summary>
        /// Replays the refresh deferred by AuthenticateAndRefreshSelectedAsync or
        /// AuthenticateAndRefreshAllAsync. It does so only when something is pending and
        /// PendingRefreshMatches accepts the stored server URL against the one just signed in to.
        /// </summary>
        internal void RunPendingRefreshAfterSignIn(string serverUrl)
        {
            // Reads the shared field once, so the checks and the replay all act on the same
            // pending request.
            PendingRefresh pending = pendingRefresh;
            if (pending == null)
            {
                return;
            }
            if (!PendingRefreshMatches(pending.ServerUrl, serverUrl))
            {
                return;
            }
            // Clears the field before the refresh runs, so a refresh that throws is not replayed
            // on the next sign-in.
            pendingRefresh = null;
            try
            {
                // A null pivot marks a deferred Refresh All, because
                // AuthenticateAndRefreshAllAsync stores null for both pivot and server URL.
                if (pending.Pivot != null)
                {
                    Logger.LogInfo("Running the Refresh Selected that was waiting on the sign-in");
                    this.RefreshSelectedPivotTable(pending.Workbook, pending.Pivot);
                }
                else
                {
                    Logger.LogInfo("Running the Refresh All that was waiting on the sign-in");
                    // Passes false, the same value the interactive Refresh All path uses.
                    this.helper.RefreshAllConnectionsWithoutAuth(pending.Workbook, false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failed replay never propagates into
                // the sign-in flow that called this.
                Logger.LogException("Could not run the refresh that was waiting on the sign-in", ex);
            }
        }

        /// <summary>
        /// Returns true only when the refresh of the pivot was actually started. It returns false
        /// on null arguments, cancelled or failed authentication, a refused session, or a 403.
        /// </summary>
        public async Task<bool> AuthenticateAndRefreshSelectedAsync(Workbook wb, PivotTable pivot)
        {
            if (wb == null || pivot == null)
            {
                return false;
            }
            try
            {
                // The server URL may be null when the pivot's connection cannot be parsed. That
                // null is passed on unchanged.
                await this.EnsureWorkbookAuthenticated(wb, this.GetPivotServerUrl(pivot));
            }
            catch (TaskCanceledException)
            {
                Logger.LogInfo("Authentication was cancelled by user");
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogException("Refresh Selected: authentication failed", ex);
                return false;
            }
            // Unreadable connections, missing tokens and probes that do not complete all come back
            // as Accepted, so only an explicit server refusal stops the refresh here.
            SessionCheck pivotSession = await this.SessionStillAcceptedForPivotAsync(pivot);
            if (pivotSession == SessionCheck.SignInRequired)
            {
                // Stores this pivot and its server so that a later sign-in to that server runs
                // this same Refresh Selected.
                RememberRefreshAfterSignIn(wb, pivot, this.GetPivotServerUrl(pivot));
                Logger.LogInfo("Refresh Selected: the server refused the current sign-in — deferred until the user signs in again");
                return false;
            }
            if (pivotSession == SessionCheck.NotPermitted)
            {
                // A 403 is not deferred, since signing in again would not change the outcome. The
                // user is told instead.
                ReportRefreshNotPermitted(this.GetPivotServerUrl(pivot));
                return false;
            }
            Logger.LogInfo("Refresh Selected: refreshing '" + pivot.Name + "'");
            this.RefreshSelectedPivotTable(wb, pivot);
            return true;
        }

        /// <summary>
        /// Takes Item1 of the parsed connection parts as the engine URL and reduces it to a server
        /// URL with UrlParser. Returns null when that part is empty or when anything throws.
        /// </summary>
        public virtual string GetPivotServerUrl(PivotTable pt)
        {
            try
            {
                string engineUrl = this.ParseConnectionParts(pt).Item1;
                return (!string.IsNullOrEmpty(engineUrl) ? new UrlParser().GetServerUrl(engineUrl) : null);
            }
            catch (Exception ex)
            {
                Logger.LogDebug("GetPivotServerUrl: could not resolve the pivot's server: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// When scheduledRefresh is false, any authentication exception other than
        /// TaskCanceledException propagates to the caller, unlike in
        /// AuthenticateAndRefreshSelectedAsync. The scheduled path never defers a refresh and never
        /// runs the session probe. It maps the helper's authentication outcome straight into the
        /// result.
        /// </summary>
        public async Task<ScheduledRefreshRunResult> AuthenticateAndRefreshAllAsync(Workbook wb, bool scheduledRefresh = false)
        {
            if (wb == null)
            {
                return new ScheduledRefreshRunResult(ScheduledRefreshOutcome.Error, 0, null);
            }
            if (scheduledRefresh)
            {
                // The links returned here are handed back to RestoreOdcLinks in the finally block,
                // whatever the outcome.
                Dictionary<string, string> odcLinks = Helper.SuspendOdcLinks(wb);
                Helper.SetRefreshingConnections(true);
                // Stays null when authentication does not succeed. In that case
                // RestoreConnectionStrings in the finally block receives null.
                Dictionary<string, string> timeoutSaved = null;
                ScheduledRefreshRunResult result;
                try
                {
                    // Drops the record of connections already opened for this workbook, so this
                    // run starts without entries left from earlier ones.
                    Helper.ForgetOpenedConnections(WorkbookKey.For(wb));
                    ScheduledRefreshOutcome authOutcome = await this.helper.AuthenticateWorkbookSilentlyAsync(wb);
                    if (authOutcome != ScheduledRefreshOutcome.Success)
                    {
                        result = new ScheduledRefreshRunResult(authOutcome, 0, null);
                    }
                    else
                    {
                        // Applies the scheduled command timeout to the workbook's connections and
                        // keeps the previous values for restoration.
                        timeoutSaved = Helper.ApplyCommandTimeout(wb, Helper.GetScheduledCommandTimeoutSeconds());
                        // Passing true marks this as a scheduled run and yields the found and
                        // refreshed counts used below.
                        var counts = this.helper.RefreshAllConnectionsWithoutAuth(wb, true);
                        // counts.attempted is the number of connections found and counts.refreshed the number
                        // refreshed.
                        // For example, 3 found and 0 refreshed gives Error, while 3 found and 2
                        // refreshed gives Success with a count of 2.
                        if (counts.attempted == 0)
                        {
                            result = new ScheduledRefreshRunResult(ScheduledRefreshOutcome.NothingToRefresh, 0, null);
                        }
                        else if (counts.refreshed == 0)
                        {
                            result = new ScheduledRefreshRunResult(ScheduledRefreshOutcome.Error, 0, string.Format("none of the {0} CalmeRel connection(s) could be refreshed — ", counts.attempted) + "the query may have timed out or the server may have stopped responding");
                        }
                        else
                        {
                            result = new ScheduledRefreshRunResult(ScheduledRefreshOutcome.Success, counts.refreshed, null);
                        }
                    }
                }
                finally
                {
                    // Undoes the setup in reverse order: connection strings first, then the
                    // refreshing flag, then the ODC links.
                    Helper.RestoreConnectionStrings(wb, timeoutSaved);
                    Helper.SetRefreshingConnections(false);
                    Helper.RestoreOdcLinks(wb, odcLinks);
                }
                return result;
            }
            try
            {
                // A null server URL asks for authentication for the whole workbook rather than for
                // one server.
                await this.EnsureWorkbookAuthenticated(wb, null);
            }
            catch (TaskCanceledException)
            {
                Logger.LogInfo("Authentication was cancelled by user");
                return new ScheduledRefreshRunResult(ScheduledRefreshOutcome.AuthFailed, 0, null);
            }
            // Probes every distinct engine URL behind the workbook's CalmeRel pivots. The first
            // refusal decides the outcome.
            SessionCheck sessionCheck = await this.SessionsStillAcceptedAsync(wb);
            if (sessionCheck == SessionCheck.SignInRequired)
            {
                // Null pivot and null server URL mark this as a deferred Refresh All for
                // RunPendingRefreshAfterSignIn.
                RememberRefreshAfterSignIn(wb, null, null);
                Logger.LogInfo("Refresh All: the server refused the current sign-in — deferred until the user signs in again");
                return new ScheduledRefreshRunResult(ScheduledRefreshOutcome.AuthFailed, 0, null);
            }
            if (sessionCheck == SessionCheck.NotPermitted)
            {
                ReportRefreshNotPermitted(null);
                return new ScheduledRefreshRunResult(ScheduledRefreshOutcome.Error, 0, null);
            }
            Logger.LogInfo("Refresh All: refreshing workbook connections");
            this.helper.RefreshAllConnectionsWithoutAuth(wb, false);
            // The interactive path reports Success with a count of 0 because it does not count
            // refreshed connections.
            return new ScheduledRefreshRunResult(ScheduledRefreshOutcome.Success, 0, null);
        }

        /// <summary>
        /// Probes each distinct engine URL once, using the token taken from the first pivot found
        /// for it. For example, three CalmeRel pivots on two engine URLs that differ only by letter
        /// case produce one probe. Failing to enumerate the sheets gives Accepted, and a pivot that
        /// throws is skipped.
        /// </summary>
        private async Task<SessionCheck> SessionsStillAcceptedAsync(Workbook wb)
        {
            HashSet<string> checkedEngineUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<ValueTuple<string, string>> sessionsToCheck = new List<ValueTuple<string, string>>();
            try
            {
                foreach (Worksheet worksheet in wb.Worksheets)
                {
                    // Type.Missing asks for the sheet's whole PivotTables collection rather than a
                    // single item.
                    foreach (PivotTable pivotTable in ((_Worksheet)worksheet).PivotTables(Type.Missing))
                    {
                        try
                        {
                            if (!IsCalmeRelPivotTable(pivotTable))
                            {
                                continue;
                            }
                            ValueTuple<string, string, string, string> parts = this.ParseConnectionParts(pivotTable);
                            string engineUrl = parts.Item1;
                            string token = parts.Item2;
                            if (string.IsNullOrEmpty(engineUrl))
                            {
                                continue;
                            }
                            if (string.IsNullOrEmpty(token))
                            {
                                // A connection string without a token falls back to a token
                                // resolved for the engine URL. A pivot with neither is skipped and
                                // causes no probe.
                                Helper.TryResolveSessionToken(engineUrl, out token);
                            }
                            if (string.IsNullOrEmpty(token))
                            {
                                continue;
                            }
                            // HashSet.Add returns false for an engine URL already seen, compared
                            // ignoring case, so a later pivot on the same URL adds nothing.
                            if (checkedEngineUrls.Add(engineUrl))
                            {
                                sessionsToCheck.Add(new ValueTuple<string, string>(engineUrl, token));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogDebug("SessionsStillAccepted: skipped a pivot: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                Logger.LogDebug("SessionsStillAccepted: could not enumerate pivots: " + ex2.Message);
                return SessionCheck.Accepted;
            }
            // Probes run one after another, and the loop stops at the first result that is not
            // Accepted.
            foreach (ValueTuple<string, string> session in sessionsToCheck)
            {
                string engineUrl = session.Item1;
                string token = session.Item2;
                SessionCheck sessionCheck = await this.SessionStillAcceptedAsync(engineUrl, token);
                if (sessionCheck != SessionCheck.Accepted)
                {
                    return sessionCheck;
                }
            }
            return SessionCheck.Accepted;
        }

        /// <summary>
        /// Applies the single-pivot form of the same rules. A missing engine URL, a missing token
        /// or an unreadable connection all give Accepted, so the refresh goes ahead.
        /// </summary>
        private async Task<SessionCheck> SessionStillAcceptedForPivotAsync(PivotTable pivot)
        {
            string engineUrl;
            string token;
            try
            {
                ValueTuple<string, string, string, string> parts = this.ParseConnectionParts(pivot);
                engineUrl = parts.Item1;
                token = parts.Item2;
                if (string.IsNullOrEmpty(engineUrl))
                {
                    return SessionCheck.Accepted;
                }
                if (string.IsNullOrEmpty(token))
                {
                    Helper.TryResolveSessionToken(engineUrl, out token);
                }
                if (string.IsNullOrEmpty(token))
                {
                    return SessionCheck.Accepted;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Could not read the pivot's connection to check the session (" + ex.Message + "); refreshing anyway");
                return SessionCheck.Accepted;
            }
            return await this.SessionStillAcceptedAsync(engineUrl, token);
        }

        /// <summary>
        /// Status 403 gives NotPermitted. Every other status, including 401 or 0, gives
        /// SignInRequired. For example, 401 leads to a deferred refresh, while 403 leads to the
        /// not-permitted report.
        /// </summary>
        internal static SessionCheck ClassifyRefusal(int statusCode)
        {
            if (statusCode != (int)HttpStatusCode.Forbidden)
            {
                return SessionCheck.SignInRequired;
            }
            return SessionCheck.NotPermitted;
        }

        /// <summary>
        /// Only a CalmeRelAuthenticationException counts as a refusal and is classified by its
        /// status code. Any other failure, such as a network error, gives Accepted and is only
        /// logged at debug level.
        /// </summary>
        private async Task<SessionCheck> SessionStillAcceptedAsync(string engineXmlaUrl, string token)
        {
            SessionCheck result;
            try
            {
                await MetadataService.VerifySessionAsync(engineXmlaUrl, token);
                result = SessionCheck.Accepted;
            }
            catch (CalmeRelAuthenticationException ex)
            {
                result = ClassifyRefusal(ex.StatusCode);
            }
            catch (Exception ex2)
            {
                Logger.LogDebug("Session check did not complete for " + engineXmlaUrl + " (" + ex2.Message + "); refreshing anyway");
                result = SessionCheck.Accepted;
            }
            return result;
        }

        /// <summary>
        /// Enables pivots across the workbook with no server filter. With the default
        /// enableCacheAfter of false, each cache is left with refresh switched off.
        /// </summary>
        public virtual void EnableAllPivotTablesInWorkbook(Workbook wb, PivotTable exclude = null, bool enableCacheAfter = false)
        {
            this.EnablePivotTables(wb, exclude, enableCacheAfter, null);
        }

        /// <summary>
        /// Limits the work to connections for serverUrl, also enables those connections, and
        /// switches cache refresh back on afterward.
        /// </summary>
        public virtual void EnablePivotTablesForDatasource(Workbook wb, string serverUrl)
        {
            this.EnablePivotTables(wb, null, true, serverUrl);
        }

        /// <summary>
        /// Works in two passes. The first collects matching pivots and their caches, releasing
        /// everything it does not keep. The second changes settings on the collected entries and
        /// releases them. An empty set of CalmeRel connection names ends the method at once.
        /// </summary>
        private void EnablePivotTables(Workbook wb, PivotTable exclude, bool enableCacheAfter, string onlyServerUrl)
        {
            if (wb == null)
            {
                return;
            }
            try
            {
                HashSet<string> calmeRelConnectionNames = this.GetCalmeRelConnectionNames(wb, onlyServerUrl);
                if (calmeRelConnectionNames.Count == 0)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(onlyServerUrl))
                {
                    this.EnableConnectionsForDatasource(wb, onlyServerUrl);
                }
                // The excluded pivot is identified by its name together with its sheet's name,
                // because pivot names alone can repeat across sheets.
                string excludeName = exclude?.Name;
                string excludeSheetName = (exclude?.Parent as Worksheet)?.Name;
                // A value of -1 turns off the shared-cache exclusion. It stays -1 when there is no
                // exclusion or when the cache index cannot be read.
                int excludeCacheIndex = -1;
                if (exclude != null)
                {
                    PivotCache pivotCache = null;
                    try
                    {
                        pivotCache = exclude.PivotCache();
                        excludeCacheIndex = pivotCache?.Index ?? -1;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("EnableAllPivotTablesInWorkbook: read exclude PivotCache index: " + ex.Message);
                    }
                    finally
                    {
                        if (pivotCache != null)
                        {
                            ComRelease.Release(pivotCache);
                        }
                    }
                }
                // Each entry keeps its pivot and cache COM references alive until the second loop
                // releases them.
                List<ValueTuple<PivotTable, PivotCache>> pivotsToEnable = new List<ValueTuple<PivotTable, PivotCache>>();
                foreach (Worksheet worksheet in wb.Worksheets)
                {
                    try
                    {
                        foreach (PivotTable pivotTable in ((_Worksheet)worksheet).PivotTables(Type.Missing))
                        {
                            PivotCache cache = null;
                            WorkbookConnection workbookConnection = null;
                            bool collected = false;
                            try
                            {
                                // A pivot is skipped only when both its name and its sheet name
                                // match the excluded one.
                                if (excludeName == null || pivotTable.Name != excludeName || worksheet.Name != excludeSheetName)
                                {
                                    // Pivots that share the excluded pivot's cache are skipped
                                    // too, since changing that cache would affect the excluded
                                    // pivot.
                                    if (excludeCacheIndex >= 0)
                                    {
                                        PivotCache probeCache = null;
                                        try
                                        {
                                            probeCache = pivotTable.PivotCache();
                                            if (probeCache.Index == excludeCacheIndex)
                                            {
                                                // The continue still runs the finally blocks.
                                                // cache is null at this point, so nothing
                                                // extra is released.
                                                continue;
                                            }
                                        }
                                        catch (Exception ex2)
                                        {
                                            Logger.LogDebug("EnableAllPivotTablesInWorkbook: probe shared-cache index for '" + pivotTable.Name + "': " + ex2.Message);
                                        }
                                        finally
                                        {
                                            if (probeCache != null)
                                            {
                                                ComRelease.Release(probeCache);
                                            }
                                        }
                                    }
                                    cache = pivotTable.PivotCache();
                                    // Only external-source caches whose workbook connection is one
                                    // of the collected CalmeRel names are kept. Other caches are
                                    // released in the finally block.
                                    if (cache != null && cache.SourceType == XlPivotTableSourceType.xlExternal)
                                    {
                                        workbookConnection = cache.WorkbookConnection;
                                        if (workbookConnection != null && calmeRelConnectionNames.Contains(workbookConnection.Name))
                                        {
                                            pivotsToEnable.Add(new ValueTuple<PivotTable, PivotCache>(pivotTable, cache));
                                            // The flag hands ownership of cache to the list, so
                                            // the finally block must not release it.
                                            collected = true;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex3)
                            {
                                Logger.LogDebug("Error collecting pivot table '" + pivotTable.Name + "': " + ex3.Message);
                            }
                            finally
                            {
                                // The connection read here is only used for the name check and is
                                // released in every case.
                                if (workbookConnection != null)
                                {
                                    ComRelease.Release(workbookConnection);
                                }
                                if (!collected && cache != null)
                                {
                                    ComRelease.Release(cache);
                                }
                            }
                        }
                    }
                    catch (Exception ex4)
                    {
                        Logger.LogDebug("Error iterating pivot tables in '" + worksheet.Name + "': " + ex4.Message);
                    }
                }
                foreach (ValueTuple<PivotTable, PivotCache> entry in pivotsToEnable)
                {
                    PivotTable pivotTable = entry.Item1;
                    PivotCache cache = entry.Item2;
                    WorkbookConnection workbookConnection = null;
                    try
                    {
                        // Refresh on the cache is off while the visual properties are enabled. It
                        // is switched back on afterward only when enableCacheAfter is true.
                        cache.EnableRefresh = false;
                        this.EnablePivotTableVisualProperties(pivotTable);
                        if (enableCacheAfter)
                        {
                            cache.EnableRefresh = true;
                        }
                        workbookConnection = cache.WorkbookConnection;
                        if (workbookConnection != null)
                        {
                            OLEDBConnection oleDbconnection = workbookConnection.OLEDBConnection;
                            if (oleDbconnection != null)
                            {
                                // The OLE DB connection's own refresh is enabled whatever
                                // enableCacheAfter says.
                                oleDbconnection.EnableRefresh = true;
                                ComRelease.Release(oleDbconnection);
                            }
                        }
                    }
                    catch (Exception ex5)
                    {
                        Logger.LogDebug("Error enabling pivot table '" + pivotTable.Name + "': " + ex5.Message);
                    }
                    finally
                    {
                        // The pivot, the cache and the connection are released whether or not
                        // enabling succeeded, which ends the ownership taken in the first loop.
                        if (workbookConnection != null)
                        {
                            ComRelease.Release(workbookConnection);
                        }
                        if (cache != null)
                        {
                            ComRelease.Release(cache);
                        }
                        if (pivotTable != null)
                        {
                            ComRelease.Release(pivotTable);
                        }
                    }
                }
            }
            catch (Exception ex6)
            {
                Logger.LogException("Error enabling all pivot tables in workbook", ex6);
            }
        }

        /// <summary>
        /// A null or empty name is ignored, and the list of failures returned by RemoveValueFilters
        /// is discarded.
        /// </summary>
        public void RemoveValueFilter(Workbook wb, PivotTable pt, string hierarchyUniqueName)
        {
            if (string.IsNullOrEmpty(hierarchyUniqueName))
            {
                return;
            }
            this.RemoveValueFilters(wb, pt, new string[] { hierarchyUniqueName });
        }

        /// <summary>
        /// Returns the hierarchy names that could not be cleared, or an empty list when an argument
        /// is null or empty. For example, the input ["A", "", "B"] with B failing clears A, forgets
        /// A's tracked state, persists the store, and returns ["B"]. The empty name is neither
        /// cleared nor reported.
        /// </summary>
        public IList<string> RemoveValueFilters(Workbook wb, PivotTable pt, IList<string> hierarchyUniqueNames)
        {
            List<string> failed = new List<string>();
            IList<string> result;
            if (wb == null || pt == null || hierarchyUniqueNames == null || hierarchyUniqueNames.Count == 0)
            {
                result = failed;
            }
            else
            {
                List<KeyValuePair<string, string>> cleared = new List<KeyValuePair<string, string>>();
                List<string> names = (from h in hierarchyUniqueNames
                                      where !string.IsNullOrEmpty(h)
                                      select h).ToList<string>();
                if (names.Count > 0)
                {
                    this.ClearInManualUpdateBatch(wb, pt, names, cleared, failed);
                }
                // When nothing was cleared, the tracked state stays as it was and is not
                // persisted.
                if (cleared.Count == 0)
                {
                    result = failed;
                }
                else
                {
                    foreach (KeyValuePair<string, string> keyValuePair in cleared)
                    {
                        // The state key uses the cube field name, the pair's value, rather than
                        // the hierarchy name that was requested.
                        FilterStateStore.ForgetFieldState(FilterStateStore.BuildFilterStateKey(wb, pt, keyValuePair.Value));
                        Logger.LogInfo($"RemoveValueFilter: cleared {keyValuePair.Key} ({keyValuePair.Value}) on '{SafePivotName(pt)}'");
                    }
                    FilterStateStore.PersistFilterState(wb);
                    result = failed;
                }
            }
            return result;
        }

        /// <summary>
        /// Saves ManualUpdate and suppresses pivot change sync around the whole batch. The matching
        /// EndSuppressPivotChangeSync sits in the finally block, so every begin is paired with an
        /// end even when a clear throws.
        /// </summary>
        private void ClearInManualUpdateBatch(Workbook wb, PivotTable pt, List<string> batched, List<KeyValuePair<string, string>> cleared, List<string> failed)
        {
            bool manualUpdate = pt.ManualUpdate;
            BeginSuppressPivotChangeSync();
            try
            {
                // All fields are cleared while ManualUpdate is true, so the pivot is not updated
                // after each individual field.
                pt.ManualUpdate = true;
                foreach (string hierarchyUniqueName in batched)
                {
                    string cubeFieldName = this.ClearFilterOnField(wb, pt, hierarchyUniqueName);
                    if (!string.IsNullOrEmpty(cubeFieldName))
                    {
                        cleared.Add(new KeyValuePair<string, string>(hierarchyUniqueName, cubeFieldName));
                    }
                    else
                    {
                        failed.Add(hierarchyUniqueName);
                    }
                }
            }
            finally
            {
                // Cache refresh is switched off before ManualUpdate is restored, and a re-arm of
                // cache refresh is scheduled with 500 once the restore has run.
                SetCacheRefreshEnabled(pt, false);
                try
                {
                    pt.ManualUpdate = manualUpdate;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug("RemoveValueFilters: restore ManualUpdate: " + ex.Message);
                }
                ScheduleCacheRefreshRearm(pt, 500);
                EndSuppressPivotChangeSync();
            }
        }

        /// <summary>
        /// Returns the cube field name when the filter was cleared and null when it was not. When
        /// the hierarchy has no level PivotField on any axis, the off-axis path handles it instead.
        /// </summary>
        internal virtual string ClearFilterOnField(Workbook wb, PivotTable pt, string hierarchyUniqueName)
        {
            string result;
            PivotField pivotField = this.FindLevelPivotField(pt, hierarchyUniqueName);
            if (pivotField == null)
            {
                result = ClearFilterOnOffAxisField(wb, pt, hierarchyUniqueName);
            }
            else
            {
                string cubeFieldName = null;
                bool cleared = false;
                CubeField cubeField = null;
                try
                {
                    // If the CubeField cannot be read, the orientation stays xlHidden and the name
                    // stays null. The page-field branch of TryClearFilterOnField is then skipped.
                    XlPivotFieldOrientation orient = XlPivotFieldOrientation.xlHidden;
                    try
                    {
                        cubeField = pivotField.CubeField;
                        cubeFieldName = cubeField?.Name;
                        orient = (cubeField != null) ? cubeField.Orientation : XlPivotFieldOrientation.xlHidden;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("RemoveValueFilter: read CubeField: " + ex.Message);
                    }
                    bool wasExclude = false;
                    if (!string.IsNullOrEmpty(cubeFieldName))
                    {
                        // wasExclude stays false when no filter mode is tracked for this field or
                        // when the cube field name is unknown.
                        FilterStateStore.lastFilterModeByCubeField.TryGetValue(FilterStateStore.BuildFilterStateKey(wb, pt, cubeFieldName), out wasExclude);
                    }
                    cleared = TryClearFilterOnField(pt, pivotField, cubeField, cubeFieldName, orient, wasExclude);
                }
                finally
                {
                    ReleaseCom(cubeField);
                    ReleaseCom(pivotField);
                }
                if (cleared)
                {
                    result = cubeFieldName;
                }
                else
                {
                    // Returning null here leaves the tracked state in place, because
                    // RemoveValueFilters forgets state only for fields reported as cleared.
                    Logger.LogWarning("RemoveValueFilter: every clear attempt failed for '" + hierarchyUniqueName + "' on '" + SafePivotName(pt) + "', keeping tracked state");
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Tries the strategies in a fixed order. For a page field in exclude mode, ClearAllFilters
        /// runs first, and its failure returns false immediately. Hiding the cube field, then
        /// clearing its visible-items list, counts as success. Otherwise it tries ClearAllFilters
        /// in exclude mode, then an empty VisibleItemsList, then ClearAllFilters as a last resort.
        /// For example, a row field with an include filter goes straight to the VisibleItemsList
        /// reset.
        /// </summary>
        private static bool TryClearFilterOnField(PivotTable pt, PivotField pageField, CubeField cubeField, string cubeFieldName, XlPivotFieldOrientation orient, bool wasExclude)
        {
            if (orient == XlPivotFieldOrientation.xlPageField && cubeField != null)
            {
                if (wasExclude)
                {
                    try
                    {
                        pageField.ClearAllFilters();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("RemoveValueFilter: dormant-exclude ClearAllFilters failed: " + ex.Message);
                        return false;
                    }
                }
                bool hidden = false;
                try
                {
                    cubeField.Orientation = XlPivotFieldOrientation.xlHidden;
                    hidden = true;
                }
                catch (Exception ex2)
                {
                    Logger.LogDebug("RemoveValueFilter: Orientation=xlHidden failed: " + ex2.Message);
                }
                // If hiding failed, the code falls through to the generic strategies below instead
                // of returning.
                if (hidden)
                {
                    if (!string.IsNullOrEmpty(cubeFieldName))
                    {
                        ClearCubeFieldVisibleItemsList(pt, cubeFieldName);
                    }
                    return true;
                }
            }
            if (wasExclude)
            {
                try
                {
                    pageField.ClearAllFilters();
                    return true;
                }
                catch (Exception ex3)
                {
                    Logger.LogDebug("RemoveValueFilter: exclude ClearAllFilters failed: " + ex3.Message);
                }
            }
            try
            {
                // An empty array replaces the field's visible-items list. If the assignment
                // throws, ClearAllFilters is tried next.
                pageField.VisibleItemsList = new object[0];
                return true;
            }
            catch (Exception ex4)
            {
                Logger.LogDebug("RemoveValueFilter: VisibleItemsList reset failed: " + ex4.Message);
                try
                {
                    pageField.ClearAllFilters();
                    return true;
                }
                catch (Exception ex5)
                {
                    Logger.LogException("RemoveValueFilter: ClearAllFilters", ex5);
                }
            }
            return false;
        }

        /// <summary>
        /// Handles a hierarchy with no level PivotField on any axis. It finds the cube field name
        /// from tracked state, clears label filters on the matching levels, then clears the cube
        /// field's visible-items list. It returns null when no name is found or when the label
        /// clear fails.
        /// </summary>
        private static string ClearFilterOnOffAxisField(Workbook wb, PivotTable pt, string hierarchyUniqueName)
        {
            string cubeFieldName = ResolveTrackedCubeFieldName(wb, pt, hierarchyUniqueName);
            if (string.IsNullOrEmpty(cubeFieldName))
            {
                Logger.LogDebug("RemoveValueFilter: no PivotField on any axis and no tracked state for " + hierarchyUniqueName);
                return null;
            }
            if (!ClearCubeFieldLabelFilters(pt, cubeFieldName, hierarchyUniqueName))
            {
                Logger.LogInfo("RemoveValueFilter: off-axis clear failed for '" + cubeFieldName + "', keeping tracked state");
                return null;
            }
            ClearCubeFieldVisibleItemsList(pt, cubeFieldName);
            Logger.LogInfo("RemoveValueFilter: cleared off-axis (dormant) filter on '" + cubeFieldName + "'");
            return cubeFieldName;
        }

        /// <summary>
        /// Loads persisted filter state first so the lookup sees it. Keys built for this pivot with
        /// an empty field name form the prefix, and for an entry whose value equals the hierarchy
        /// name, ignoring case, the part of the key after the prefix is returned. When no entry
        /// matches, ExtractHierarchyForm of the hierarchy name is returned instead.
        /// </summary>
        private static string ResolveTrackedCubeFieldName(Workbook wb, PivotTable pt, string hierarchyUniqueName)
        {
            FilterStateStore.EnsureFilterStateHydrated(wb);
            string prefix = FilterStateStore.BuildFilterStateKey(wb, pt, string.Empty);
            return (from kv in FilterStateStore.lastFilteredLevelByCubeField
                    where kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && string.Equals(kv.Value, hierarchyUniqueName, StringComparison.OrdinalIgnoreCase)
                    select kv.Key.Substring(prefix.Length)).FirstOrDefault<string>()
                   ?? ExtractHierarchyForm(hierarchyUniqueName);
        }

        /// <summary>
        /// A cube field that cannot be found by name counts as already cleared and returns true. A
        /// null PivotFields collection, or any exception outside the lookup, returns false. COM
        /// objects are released in the reverse order they were obtained.
        /// </summary>
        private static bool ClearCubeFieldLabelFilters(PivotTable pt, string cubeFieldName, string hierarchyUniqueName)
        {
            CubeFields cubeFields = null;
            CubeField cubeField = null;
            PivotFields pivotFields = null;
            bool cleared;
            try
            {
                cubeFields = pt.CubeFields;
                try
                {
                    cubeField = cubeFields[cubeFieldName];
                }
                catch (Exception ex)
                {
                    Logger.LogDebug("ClearCubeFieldLabelFilters lookup '" + cubeFieldName + "': " + ex.Message);
                }
                if (cubeField == null)
                {
                    cleared = true;
                }
                else
                {
                    pivotFields = cubeField.PivotFields;
                    cleared = pivotFields != null && ClearLabelFiltersOnMatchingLevels(pivotFields, cubeFieldName, hierarchyUniqueName);
                }
            }
            catch (Exception ex2)
            {
                Logger.LogDebug("ClearCubeFieldLabelFilters '" + cubeFieldName + "': " + ex2.Message);
                cleared = false;
            }
            finally
            {
                ReleaseCom(pivotFields);
                ReleaseCom(cubeField);
                ReleaseCom(cubeFields);
            }
            return cleared;
        }

        /// <summary>
        /// Walks the level fields with COM's 1-based indexes and clears every field that
        /// IsLevelFieldNamed matches against the hierarchy name or its extracted form. A failed
        /// ClearAllFilters makes the result false, but the loop continues with the remaining
        /// fields. An error reading a field is only logged. When nothing matches, the result stays
        /// true and only an info line is written.
        /// </summary>
        private static bool ClearLabelFiltersOnMatchingLevels(PivotFields levelPfs, string cubeFieldName, string hierarchyUniqueName)
        {
            bool result = true;
            bool anyMatched = false;
            string form = ExtractHierarchyForm(hierarchyUniqueName);
            int count = levelPfs.Count;
            for (int i = 1; i <= count; i++)
            {
                PivotField pivotField = null;
                try
                {
                    pivotField = levelPfs.Item(i);
                    if (IsLevelFieldNamed(pivotField, hierarchyUniqueName, form))
                    {
                        anyMatched = true;
                        try
                        {
                            pivotField.ClearAllFilters();
                        }
                        catch (Exception ex)
                        {
                            result = false;
                            Logger.LogDebug(string.Format("ClearCubeFieldLabelFilters pf[{0}] ClearAllFilters: {1}", i, ex.Message));
                        }
                    }
                }
                catch (Exception ex2)
                {
                    Logger.LogDebug(string.Format("ClearCubeFieldLabelFilters pf[{0}]: {1}", i, ex2.Message));
                }
                finally
                {
                    ReleaseCom(pivotField);
                }
            }
            if (!anyMatched)
            {
                Logger.LogInfo("ClearCubeFieldLabelFilters: no level PivotField matched " + hierarchyUniqueName + " on '" + cubeFieldName + "'");
            }
            return result;
        }
    }
}
