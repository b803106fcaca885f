/*
 * Manages CalmeRel sign-in state for the Excel add-in and writes the resulting access token into
 * the workbook's OLE DB connection strings. Access and refresh tokens live in a static cache keyed
 * by the server URL, trimmed of trailing slashes and lowercased. The refresh and add-connection
 * paths resolve a token in a fixed order: a cached unexpired token, then silent renewal with a
 * refresh token, then the interactive authorization-code flow. The token then goes to
 * UpdateConnectionString, which sets User ID, Password and passwordAsJwt, rewrites the
 * connection's .odc file and can reconnect and refresh. Scheduled refresh uses only the
 * non-interactive steps, plus paired helpers that return original settings for their matching
 * restore call. The caches and flags are static, so every Helper instance and the rest of the
 * add-in share one state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using LoginToCalmeRel.Forms;
using LoginToCalmeRel.Models;
using LoginToCalmeRel.Services;
using LoginToCalmeRel.Utils;
using Excel = Microsoft.Office.Interop.Excel;

namespace LoginToCalmeRel
{
    /// <summary>
    /// The class is exposed to COM under a fixed GUID, so its public members marked ComVisible can
    /// be reached through COM as well as from .NET code in the add-in.
    /// </summary>
    [ComVisible(true)]
    [Guid("d3fda141-ec3e-40f0-91f5-04c8d2542f5f")]
    public class Helper
    {
        // Records whether authentication completed successfully.
        public static bool passedAuthentication = false;
        internal static TaskCompletionSource<string> authorizationCodeCompletionSource = new TaskCompletionSource<string>();

        // Services - shared instances
        private static CalmeRelMetadataService calmeRelMetadataService = new CalmeRelMetadataService();
        /// <summary>
        /// Shared Excel helper for every Helper instance; CreatePivotConnection, CreatePivotTable
        /// and ExecuteAddConnection's pivot-table check all go through it.
        /// </summary>
        private static ExcelService excelService = new ExcelService();
        /// <summary>
        /// Raised through SetRefreshingConnections for the whole run of
        /// RefreshConnectionsFromWorkbookTaskAsync and lowered in its finally block; the worksheet
        /// refresh also lowers it when it ends.
        /// </summary>
        public static bool refreshingConnections = false;
        /// <summary>
        /// Raised by ExecuteAddConnection once the server URL is parsed, and lowered either by
        /// ExitAddConnection on a failure or cancel, or at the end of a successful add.
        /// </summary>
        public static bool creatingConnection = false;
        // Set only while the workbook is being signed in at open (the open gate).
        private static bool authenticatingOnOpen = false;

        public const string NoActiveWorkbookMessage = "No active workbook found.";
        public const string NoActiveSheetMessage = "No active sheet found.";
        /// <summary>
        /// HResult compared in catch filters of the workbook refresh; a COMException with this
        /// value is logged as Excel being busy instead of being shown to the user or rethrown.
        /// </summary>
        private const int VBA_E_IGNORE = unchecked((int)0x800AC472);
        /// <summary>
        /// Thirty minutes, used by GetScheduledCommandTimeoutSeconds when the setting is missing,
        /// not an integer, or negative.
        /// </summary>
        internal const int DefaultScheduledCommandTimeoutSeconds = 1800;

        /// <summary>
        /// Shared across the add-in; after each refresh it is asked to recompute the stalest
        /// connection timestamp for the active or given sheet.
        /// </summary>
        public static readonly LoginToCalmeRel.Refresh.ConnectionRefreshTracker ConnectionTracker = new LoginToCalmeRel.Refresh.ConnectionRefreshTracker();
        /// <summary>
        /// Stateless helpers reused for every call: UrlParser turns templates and user input into
        /// server, auth, token and engine URLs, and ConnectionBuilder produces connection names and
        /// strings for new connections.
        /// </summary>
        private static readonly LoginToCalmeRel.Utils.UrlParser UrlParser = new LoginToCalmeRel.Utils.UrlParser();
        private static readonly LoginToCalmeRel.Utils.ConnectionBuilder ConnectionBuilder = new LoginToCalmeRel.Utils.ConnectionBuilder();

        /// <summary>
        /// The private setter means the flag changes only through NoteAuthPageFailedToLoad and
        /// ClearAuthPageFailure below.
        /// </summary>
        internal static bool AuthPageFailedToLoad { get; private set; }

        internal static void NoteAuthPageFailedToLoad()
        {
            AuthPageFailedToLoad = true;
        }

        internal static void ClearAuthPageFailure()
        {
            AuthPageFailedToLoad = false;
        }

        /// <summary>
        /// True only while RefreshConnectionsFromWorkbookTaskAsync runs with isOpenGate set; its
        /// finally block lowers it again even when sign-in is cancelled or fails.
        /// </summary>
        internal static bool IsAuthenticatingOnOpen => authenticatingOnOpen;

        /// <summary>
        /// Per-instance pre-warm service; when it is null, Application_WorkbookOpen skips both the
        /// quit check and the pre-warmed workbook handling.
        /// </summary>
        internal LoginToCalmeRel.Services.OdcPrewarm OdcPrewarm { get; set; }

        private static SynchronizationContext mainThreadContext;

        /// <summary>
        /// Assigning the context also records the assigning thread as MainThreadId, so it must be
        /// set from the UI thread; assigning null resets the id to 0. NotifySessionRestored and
        /// NotifyAuthenticationRejected do nothing while it is null.
        /// </summary>
        internal static SynchronizationContext MainThreadContext
        {
            get => mainThreadContext;
            set
            {
                mainThreadContext = value;
                MainThreadId = value == null ? 0 : Thread.CurrentThread.ManagedThreadId;
            }
        }
        internal static int MainThreadId { get; private set; }

        /// <summary>
        /// Read from configuration once per process. A missing or unparsable value means false;
        /// bool.TryParse ignores case, so "True" enables it while "yes" does not.
        /// </summary>
        private static readonly Lazy<bool> cachedPersistRefreshToken = new Lazy<bool>(() =>
            bool.TryParse(GetConfigValueOrDefault("persistRefreshToken", "false"), out var v) && v);

        /// <summary>
        /// A non-null test override wins over the configured value, so tests can switch persistence
        /// without touching configuration or the Lazy cache.
        /// </summary>
        internal static bool PersistRefreshTokenEnabled =>
            PersistRefreshTokenOverrideForTests ?? cachedPersistRefreshToken.Value;

        internal static bool? PersistRefreshTokenOverrideForTests { get; set; }

        /// <summary>
        /// Durable refresh-token store. Save and TryLoad are used only when persistence is enabled,
        /// but InvalidateSessionToken consults and deletes from it regardless.
        /// </summary>
        internal static LoginToCalmeRel.Auth.IRefreshTokenStore TokenStore { get; set; } =
            new LoginToCalmeRel.Auth.CredentialManagerTokenStore();

        /// <summary>
        /// One cache entry per datasource. Entries are replaced whole, never edited in place; a
        /// cleared entry keeps UserId with both tokens null.
        /// </summary>
        internal sealed class SessionToken
        {
            public string AccessToken { get; set; }
            public string RefreshToken { get; set; }
            public string UserId { get; set; }
        }

        private static readonly ConcurrentDictionary<string, SessionToken> _sessionTokens =
            new ConcurrentDictionary<string, SessionToken>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Time of the most recent StoreSessionToken per key, used only to word the warning when a
        /// session dies before its first renewal.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTimeOffset> _credentialObtainedAt =
            new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Defaults to true, and an unparsable value also counts as true because of the negated
        /// TryParse: "false" turns the gate off, while "no" leaves it on.
        /// </summary>
        private static readonly Lazy<bool> cachedRequireAuthOnOpen = new Lazy<bool>(() =>
            !bool.TryParse(GetConfigValueOrDefault("requireAuthOnOpen", "true"), out var v) || v);

        private static string DatasourceKey(string serverUrl)
        {
            if (string.IsNullOrEmpty(serverUrl)) return null;
            return serverUrl.TrimEnd('/').ToLowerInvariant();
        }

        /// <summary>
        /// Exact-key lookup only, with no origin fallback. An entry whose access token is expired
        /// or unreadable counts as absent even when it still holds a refresh token, which lets
        /// callers fall through to renewal.
        /// </summary>
        internal static bool TryGetSessionToken(string serverUrl, out string token, out string userId)
        {
            token = null;
            userId = null;
            var key = DatasourceKey(serverUrl);
            if (key == null) return false;
            if (!_sessionTokens.TryGetValue(key, out var stored)) return false;
            if (IsJwtExpired(stored.AccessToken)) return false;
            token = stored.AccessToken;
            userId = stored.UserId;
            return true;
        }

        /// <summary>
        /// A null key or empty token stores nothing. Otherwise the entry is replaced, the refresh
        /// token is written to the durable store when persistence is on, and a datasource blocked
        /// at open is reported as restored.
        /// </summary>
        internal static void StoreSessionToken(string serverUrl, string token, string refreshToken, string userId)
        {
            var key = DatasourceKey(serverUrl);
            if (key == null || string.IsNullOrEmpty(token)) return;
            // Stamped before the merge so the pre-renewal warning measures from the latest
            // successful store, including renewals.
            _credentialObtainedAt[key] = DateTimeOffset.UtcNow;
            _sessionTokens.TryGetValue(key, out var existing);
            // Empty values keep the previous entry's refresh token and user id, so a reused cached
            // token (as in ExecuteAddConnection) or a renewal without a new refresh token does not
            // erase silent renewal.
            if (string.IsNullOrEmpty(refreshToken) && existing != null) refreshToken = existing.RefreshToken;
            if (string.IsNullOrEmpty(userId) && existing != null) userId = existing.UserId;
            _sessionTokens[key] = new SessionToken { AccessToken = token, RefreshToken = refreshToken, UserId = userId };
            if (PersistRefreshTokenEnabled && !string.IsNullOrEmpty(refreshToken))
                TokenStore.Save(key, refreshToken);
            Logger.LogDebug($"Stored session token for '{key}' (silent renewal available: {!string.IsNullOrEmpty(refreshToken)})");
            // Lets pivot tables blocked by BlockPivotsUntilSignedIn come back as soon as any path
            // stores a token for that datasource.
            if (SessionKeepAlive.IsBlocked(key)) NotifySessionRestored(key);
        }

        // Virtual so unit tests can stub out the renewal.
        internal virtual Task<bool> TryRenewSessionTokenAsync(string serverUrl)
            => TryRenewSessionTokenAsync(
                serverUrl,
                GetConfigValueOrDefault("clientId", ""),
                UrlParser.BuildUrlFromTemplate(GetConfigValueOrDefault("tokenUrl", ""), serverUrl));

        /// <summary>
        /// Counts every cached key, including entries cleared by InvalidateSessionToken.
        /// </summary>
        internal static int CachedDatasourceCount => _sessionTokens.Count;
        /// <summary>
        /// An entry counts as invalidated when both tokens are empty, which is the shape
        /// InvalidateSessionToken leaves behind.
        /// </summary>
        internal static int InvalidatedDatasourceCount => _sessionTokens.Count(kvp =>
            string.IsNullOrEmpty(kvp.Value.AccessToken) && string.IsNullOrEmpty(kvp.Value.RefreshToken));

        /// <summary>
        /// Lists only keys whose in-memory entry holds a refresh token; tokens kept only in the
        /// durable store are not included.
        /// </summary>
        internal static IReadOnlyList<string> GetRenewableDatasources()
            => _sessionTokens.Where(kvp => !string.IsNullOrEmpty(kvp.Value.RefreshToken)).Select(kvp => kvp.Key).ToList();

        internal static bool TryResolveDatasourceKey(string url, out string datasourceKey)
        {
            datasourceKey = null;
            var key = DatasourceKey(url);
            if (key != null && _sessionTokens.ContainsKey(key)) { datasourceKey = key; return true; }
            var origin = TryGetOrigin(url);
            if (string.IsNullOrEmpty(origin)) return false;
            foreach (var kvp in _sessionTokens)
            {
                if (string.Equals(TryGetOrigin(kvp.Key), origin, StringComparison.OrdinalIgnoreCase))
                {
                    datasourceKey = kvp.Key; return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Always posts to the UI thread, even when already on it, and returns quietly when the URL
        /// matches no cached datasource or no main-thread context was recorded.
        /// </summary>
        internal static void NotifyAuthenticationRejected(string engineUrl)
        {
            if (!TryResolveDatasourceKey(engineUrl, out var serverUrl)) return;
            var context = MainThreadContext;
            if (context == null) return;
            context.Post(_ =>
            {
                try
                {
                    // Exceptions from the add-in are logged here, because an exception inside a
                    // posted callback would surface on the UI thread's message loop.
                    Globals.ThisAddIn?.ReportAuthenticationRejected(serverUrl);
                }
                catch (Exception ex)
                {
                    Logger.LogException($"Could not act on an authentication rejection for '{serverUrl}'", ex);
                }
            }, null);
        }

        // Unlike the rejection path, this hops to the UI thread only when called off it — the
        // keep-alive timer's inline renewal already runs there, and must not re-enter itself.
        private static void NotifySessionRestored(string serverUrl)
        {
            var context = MainThreadContext;
            if (context == null) return;
            // Comparing against the recorded id decides between running inline and posting;
            // MainThreadContext being non-null guarantees MainThreadId was set.
            if (Thread.CurrentThread.ManagedThreadId == MainThreadId)
            {
                RestoreBlockedSession(serverUrl);
            }
            else
            {
                context.Post(_ => RestoreBlockedSession(serverUrl), null);
            }
        }

        /// <summary>
        /// Swallows and logs failures so unblocking pivots can never make StoreSessionToken throw
        /// for its caller.
        /// </summary>
        private static void RestoreBlockedSession(string serverUrl)
        {
            try
            {
                Globals.ThisAddIn?.ReportSessionRestored(serverUrl);
            }
            catch (Exception ex)
            {
                Logger.LogException($"Could not unblock pivot tables for '{serverUrl}'", ex);
            }
        }

        /// <summary>
        /// The in-memory entry is checked first; an empty or cleared entry falls back to the
        /// durable store, but only when persistence is enabled.
        /// </summary>
        internal static bool TryGetRefreshToken(string serverUrl, out string refreshToken)
        {
            refreshToken = null;
            var key = DatasourceKey(serverUrl);
            if (key == null) return false;
            if (_sessionTokens.TryGetValue(key, out var stored)) refreshToken = stored.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken) && PersistRefreshTokenEnabled)
                TokenStore.TryLoad(key, out refreshToken);
            return !string.IsNullOrEmpty(refreshToken);
        }

        // Warns when a session was lost before the keep-alive's first renewal ever ran for it.
        private static void WarnIfSessionDiedBeforeFirstRenewal(string key)
        {
            try
            {
                // A recorded renewal means the keep-alive already ran for this key, so this loss
                // is not the pre-first-renewal case and no warning is written.
                if (SessionKeepAlive.TryGetTimeSinceRenewal(key, DateTimeOffset.UtcNow, out _))
                    return; // renewal history exists, so this is ongoing-session behaviour
                if (!_credentialObtainedAt.TryGetValue(key, out var obtainedAt)) return;
                // A non-positive interval gives no warning, since no first renewal time can be
                // quoted in the message.
                var interval = SessionKeepAlive.ConfiguredIntervalMinutes;
                if (interval <= 0) return;
                const int floorMinutes = 1;
                var sinceSignIn = DateTimeOffset.UtcNow - obtainedAt;
                // Whole minutes since sign-in, floored at 1 so a session lost after 30 seconds
                // reads "about 1 minute" rather than 0.
                var minutes = Math.Max(floorMinutes, (int)sinceSignIn.TotalMinutes);
                Logger.LogWarning(
                    $"'{key}' lost its session about {minutes} minute(s) after signing in, before the keep-alive's " +
                    $"first renewal at {interval} minute(s) — so silent renewal never ran once for it. " +
                    "If this happens on every sign-in, the server's Offline Session Idle is shorter than " +
                    "tokenKeepAliveMinutes and one of the two needs changing. If it is a one-off, the " +
                    "session was ended server-side instead (revoked, password changed, or Keycloak restarted).");
            }
            catch (Exception ex)
            {
                // Diagnostics here must never interrupt InvalidateSessionToken, so any failure is
                // logged at debug level only.
                Logger.LogDebug($"Could not evaluate the pre-renewal session loss for '{key}': {ex.Message}");
            }
        }

        // Only discards the persisted token when it is the one that was refused: one accepted by
        // another thread since must survive for that thread's connection, and on disk, to recover.
        internal static void InvalidateSessionToken(string serverUrl, string refusedRefreshToken)
        {
            var key = DatasourceKey(serverUrl);
            if (key == null) return;
            // When nothing persisted can be loaded, Delete still runs; a persisted token that
            // differs from the refused one is left in place.
            if (!TokenStore.TryLoad(key, out var persisted) || persisted == refusedRefreshToken)
                TokenStore.Delete(key);
            // Without an in-memory entry nothing else happens: no warning is written and no
            // renewal stamp is forgotten.
            if (!_sessionTokens.TryGetValue(key, out var existing)) return;
            // Both tokens are nulled while UserId is kept, so TryGetSessionToken and
            // TryGetRefreshToken treat the entry as empty.
            _sessionTokens[key] = new SessionToken { AccessToken = null, RefreshToken = null, UserId = existing.UserId };
            // The warning must run before ForgetRenewalStamp, because it checks for a renewal
            // stamp; forgetting it first would make every loss look like one before the first
            // renewal.
            WarnIfSessionDiedBeforeFirstRenewal(key);
            SessionKeepAlive.ForgetRenewalStamp(key);
            Logger.LogInfo($"Cleared the session credentials for '{key}' after an authentication failure");
        }

        // Test-only: resets the static cache so a test starts from a known state.
        internal static void ClearSessionTokensForTests() => _sessionTokens.Clear();

        /// <summary>
        /// Exact lookup first, then any cached entry on the same origin whose access token is still
        /// valid. Unlike TryResolveDatasourceKey, an expired same-origin entry is skipped and the
        /// search goes on.
        /// </summary>
        internal static bool TryResolveSessionToken(string dataSourceUrl, out string token)
        {
            token = null;
            if (string.IsNullOrEmpty(dataSourceUrl)) return false;
            if (TryGetSessionToken(dataSourceUrl, out token, out _)) return true;
            var origin = TryGetOrigin(dataSourceUrl);
            if (string.IsNullOrEmpty(origin)) return false;
            foreach (var kvp in _sessionTokens)
            {
                var storedOrigin = TryGetOrigin(kvp.Key);
                if (!string.IsNullOrEmpty(storedOrigin) &&
                    string.Equals(storedOrigin, origin, StringComparison.OrdinalIgnoreCase) &&
                    !IsJwtExpired(kvp.Value.AccessToken))
                {
                    token = kvp.Value.AccessToken;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Once the set holds 512 paths it is emptied entirely, so those files are simply rewritten
        /// and re-sanitized on their next update.
        /// </summary>
        private const int MaxTrackedOdcFiles = 512;

        /// <summary>
        /// Set of .odc paths that were written and then sanitized successfully; the byte value
        /// carries no meaning.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _cleanOdcFiles =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Workbook key to the connection names already reconnected in that workbook. The outer map
        /// compares keys ordinally and case-sensitively, while the inner sets ignore case.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _openedConnections =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>();

        /// <summary>
        /// A remembered path counts only while its file still exists, so a deleted .odc file is
        /// rewritten on the next update.
        /// </summary>
        private static bool OdcKnownClean(string odcPath)
        {
            return _cleanOdcFiles.ContainsKey(odcPath) && File.Exists(odcPath);
        }

        private static void MarkOdcClean(string odcPath)
        {
            if (_cleanOdcFiles.Count >= MaxTrackedOdcFiles)
                _cleanOdcFiles.Clear();
            _cleanOdcFiles[odcPath] = 0;
        }

        // Test-only.
        internal static void ClearOdcCleanCacheForTests() => _cleanOdcFiles.Clear();

        /// <summary>
        /// Returns null for empty input and for strings Uri cannot parse as absolute URLs, such as
        /// a bare host name.
        /// </summary>
        internal static string TryGetHost(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try { return new Uri(url).Host; }
            catch (UriFormatException) { return null; }
        }

        internal static string TryGetOrigin(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                var uri = new Uri(url);
                return $"{uri.Scheme}://{uri.Host}:{uri.Port}";
            }
            catch (UriFormatException) { return null; }
        }

        /// <summary>
        /// Drops every marker for the workbook, so each of its connections reconnects the next time
        /// EnsureConnectionOpened is called.
        /// </summary>
        internal static void ForgetOpenedConnections(string workbookKey)
        {
            if (string.IsNullOrEmpty(workbookKey)) return;
            _openedConnections.TryRemove(workbookKey, out _);
        }

        /// <summary>
        /// Drops one marker; UpdateConnectionString calls this after rewriting the string so the
        /// next refresh rebuilds the session with the new credentials.
        /// </summary>
        internal static void ForgetOpenedConnection(string workbookKey, string connectionName)
        {
            if (string.IsNullOrEmpty(workbookKey) || string.IsNullOrEmpty(connectionName)) return;
            if (_openedConnections.TryGetValue(workbookKey, out var names)) names.TryRemove(connectionName, out _);
        }

        internal static bool IsConnectionMarkedOpened(string workbookKey, string connectionName)
        {
            return !string.IsNullOrEmpty(workbookKey)
                && !string.IsNullOrEmpty(connectionName)
                && _openedConnections.TryGetValue(workbookKey, out var names)
                && names.ContainsKey(connectionName);
        }

        internal static void MarkConnectionOpenedForTests(string workbookKey, string connectionName)
        {
            _openedConnections.GetOrAdd(
                    workbookKey,
                    _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase))
                .TryAdd(connectionName, 0);
        }

        internal static void ClearOpenedConnectionsForTests() => _openedConnections.Clear();

        /// <summary>
        /// Reconnect runs once per workbook and connection name until the marker is forgotten. An
        /// CalmeRel workbook re-opened or re-pointed by UpdateConnectionString reconnects again.
        /// </summary>
        internal static void EnsureConnectionOpened(WorkbookConnection connection)
        {
            // Only OLE DB connections with a name can be reconnected or tracked; anything else
            // returns without a marker.
            if (connection?.OLEDBConnection == null || string.IsNullOrEmpty(connection.Name)) return;

            Workbook workbook;
            // Reading Parent through COM can throw; any failure skips the reconnect without
            // recording a marker.
            try { workbook = connection.Parent as Workbook; }
            catch { return; }
            if (workbook == null) return;

            var workbookKey = WorkbookKey.For(workbook);
            if (string.IsNullOrEmpty(workbookKey)) return;

            var names = _openedConnections.GetOrAdd(
                workbookKey,
                _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
            // TryAdd claims the name before reconnecting, so a second call for the same workbook
            // and name returns here until the marker is removed.
            if (!names.TryAdd(connection.Name, 0)) return;

            var app = Globals.ThisAddIn?.Application;
            object previousStatusBar = null;
            XlMousePointer previousCursor = XlMousePointer.xlDefault;
            var feedbackSet = false;
            try
            {
                if (app != null)
                {
                    // The current status bar and cursor are saved first, so the finally block can
                    // put back exactly what the user had.
                    previousStatusBar = app.StatusBar;
                    previousCursor = app.Cursor;
                    app.StatusBar = "Connecting to CalmeRel...";
                    app.Cursor = XlMousePointer.xlWait;
                    feedbackSet = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Could not set status feedback: " + ex.Message);
            }

            try
            {
                // Reconnect() rebuilds the live OLE DB session from the connection string (which
                // at open time is the inline credential-free form). Unlike Connection.Refresh(),
                // this forces a brand-new session even when Excel has one cached from an earlier
                // failed attempt — which is exactly what we need when this runs at workbook open.
                connection.OLEDBConnection.Reconnect();
                Logger.LogDebug($"Reconnected OLEDB session for '{connection.Name}'");
            }
            catch (Exception ex)
            {
                Logger.LogException($"Reconnect() failed for connection '{connection.Name}'", ex);
                // A failed reconnect releases the claim, so the next call for this connection
                // tries again instead of being skipped.
                names.TryRemove(connection.Name, out _);
            }
            finally
            {
                // Restores feedback only when it was actually changed, so a failure to read the
                // status bar never overwrites it.
                if (feedbackSet)
                {
                    try
                    {
                        app.StatusBar = previousStatusBar;
                        app.Cursor = previousCursor;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("Could not restore status feedback: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Created on first use and bound to this Helper instance.
        /// </summary>
        private readonly Lazy<PivotTableManager> pivotTableManager;
        
        public PivotTableManager PivotTableManager => pivotTableManager.Value;

        public Helper()
        {
            // Initialize pivot table manager
            pivotTableManager = new Lazy<PivotTableManager>(() => new PivotTableManager(this));
            
        }
        /// <summary>
        /// Each failure shows a message through ExitAddConnection, which also clears
        /// creatingConnection, and returns null. ExecuteAddConnection stops on that null, so an
        /// empty catalog list is handled the same way as an error.
        /// </summary>
        private async Task<List<Catalog>> RetrieveCatalogsAsync(string engineXmlaUrl, string accessToken)
        {
            try
            {
                Logger.LogDebug("Retrieving catalogs from engineXmlaUrl: " + engineXmlaUrl);

                var catalogs = await calmeRelMetadataService.GetAvailableCatalogs(engineXmlaUrl, accessToken);
                Logger.LogInfo($"Successfully retrieved {catalogs?.Count ?? 0} catalogs");

                if (catalogs == null || catalogs.Count == 0)
                {
                    Logger.LogDebug("No catalogs found - this may indicate a connection issue or no catalogs available");
                    ExitAddConnection("No catalogs were found. Please verify that:\n- The Server URL is correct\n- You have access to the server\n- There are catalogs available on the server", "No Catalogs Found");
                    return null;
                }

                return catalogs;
            }
            catch (HttpRequestException httpEx)
            {
                Logger.LogException("HTTP error retrieving catalogs from " + engineXmlaUrl, httpEx);
                ExitAddConnection($"Failed to connect to the server at:\n{engineXmlaUrl}\n\nError: {httpEx.Message}\n\nPlease verify that:\n- The Server URL is correct and accessible\n- Your network connection is working\n- The server is running and reachable\n- You have proper network access", "Connection Error");
                return null;
            }
            catch (TaskCanceledException timeoutEx)
            {
                Logger.LogException("Request timeout while retrieving catalogs from " + engineXmlaUrl, timeoutEx);
                ExitAddConnection($"Connection timeout while connecting to:\n{engineXmlaUrl}\n\nPlease check your network connection and try again.", "Connection Timeout");
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogException("Unexpected error retrieving catalogs from " + engineXmlaUrl, ex);
                
                // Provide user-friendly error messages based on the exception
                string userMessage;
                // The exception text decides the wording: SOAP faults and catalog-retrieval
                // failures get an authentication-oriented message, and anything else gets a
                // general connectivity message.
                if (ex.Message.Contains("SOAP fault") || ex.Message.Contains("Failed to retrieve catalogs"))
                {
                    userMessage = $"Error retrieving catalogs from server:\n{engineXmlaUrl}\n\n{ex.Message}\n\nThis may indicate an authentication or permissions issue. Please verify:\n- Your credentials are correct\n- You have access to the server\n- The Server URL is correct";
                }
                else
                {
                    userMessage = $"An error occurred while connecting to the server:\n{engineXmlaUrl}\n\nError: {ex.Message}\n\nPlease verify that:\n- The Server URL is correct\n- Your network connection is working\n- The server is running";
                }
                
                ExitAddConnection(userMessage, "Connection Error");
                return null;
            }
        }


        /// <summary>
        /// Virtual so tests can replace it. A failure is logged and shown, creatingConnection is
        /// cleared, and false tells ExecuteAddConnection to stop before creating the pivot.
        /// </summary>
        internal virtual bool CreatePivotConnection(Workbook activeWorkbook, string connectionName, string connectionDescription, string connectionString, string modelId)
        {
            try
            {
                Logger.LogDebug("Creating pivot connection");
                // Errors are reported and return false, so the caller stops before the pivot.
                excelService.CreatePivotConnection(activeWorkbook, connectionName, connectionDescription, connectionString, modelId);
                Logger.LogInfo("Pivot connection '" + connectionName + "' created successfully");
                return true;
            }
            catch (Exception exc)
            {
                Logger.LogException("Error creating connection '" + connectionName + "'", exc);
                ExitAddConnection("There was an error creating the connection: " + exc.Message, "Error");
                return false;
            }
        }
        /// <summary>
        /// After the insert, the workbook's PivotTable field list is switched on. Failures follow
        /// the same report-and-return-false pattern as CreatePivotConnection.
        /// </summary>
        internal virtual bool CreatePivotTable(Workbook activeWorkbook, string connectionName)
        {
            try
            {
                Logger.LogDebug("Inserting pivot table for connection '" + connectionName + "'");
                excelService.InsertPivotTable(activeWorkbook, connectionName);
                Logger.LogInfo("Pivot table created successfully for connection '" + connectionName + "'");
                activeWorkbook.ShowPivotTableFieldList = true;
                return true;
            }
            catch (Exception exc)
            {
                Logger.LogException("Error creating PivotTable for connection '" + connectionName + "'", exc);
                ExitAddConnection("There was an error creating the PivotTable: " + exc.Message, "Error");
                return false;
            }
        }

        /// <summary>
        /// A missing key gives the default, but a key present with an empty value returns the empty
        /// string and not the default.
        /// </summary>
        private static string GetConfigValueOrDefault(string key, string defaultValue = "")
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        /// <summary>
        /// The {clientId} placeholder is replaced only when both inputs are non-empty, then the
        /// string is split on spaces with empties dropped. "openid api:{clientId}" with clientId
        /// "x1" gives ["openid", "api:x1"]; null gives an empty array.
        /// </summary>
        internal static string[] BuildScopes(string scopesString, string clientId)
        {
            if (!string.IsNullOrEmpty(scopesString) && !string.IsNullOrEmpty(clientId))
                scopesString = scopesString.Replace("{clientId}", clientId);

            return (scopesString ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static void SetPassedAuthentication(bool value)
        {
            passedAuthentication = value;
        }

        private static void SetCreatingConnection(bool value)
        {
            creatingConnection = value;
        }

        private static void SetAuthenticatingOnOpen(bool value)
        {
            authenticatingOnOpen = value;
        }

        private static void ResetCreatingConnectionFlag()
        {
            creatingConnection = false;
        }

        /// <summary>
        /// Always clears creatingConnection; a message box appears only for a non-empty message,
        /// which is how cancellations end the add without a dialog.
        /// </summary>
        private static void ExitAddConnection(string errorMessage = null, string errorTitle = null)
        {
            creatingConnection = false;
            if (!string.IsNullOrEmpty(errorMessage))
                MessageBox.Show(errorMessage, errorTitle ?? "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Holds URL templates, not resolved URLs; callers resolve them per server with
        /// UrlParser.BuildUrlFromTemplate.
        /// </summary>
        private sealed class RefreshConfig
        {
            public string AuthUrlTemplate { get; set; }
            public string TokenUrlTemplate { get; set; }
            public string RedirectUrl { get; set; }
            public string[] Scopes { get; set; }
            public string ClientId { get; set; }
            public string CodeChallengeMethod { get; set; }
        }

        /// <summary>
        /// Reads configuration on every call. Missing keys become empty strings, except
        /// codeChallengeMethod, which defaults to "S256".
        /// </summary>
        private static RefreshConfig GetRefreshConfig()
        {
            string clientId = GetConfigValueOrDefault("clientId", "");
            string scopes = GetConfigValueOrDefault("scopes", "");
            return new RefreshConfig
            {
                AuthUrlTemplate = GetConfigValueOrDefault("authUrl", ""),
                TokenUrlTemplate = GetConfigValueOrDefault("tokenUrl", ""),
                RedirectUrl = GetConfigValueOrDefault("redirectUrl", ""),
                Scopes = BuildScopes(scopes, clientId),
                ClientId = clientId,
                CodeChallengeMethod = GetConfigValueOrDefault("codeChallengeMethod", "S256"),
            };
        }

        /// <summary>
        /// Empty auth or token URLs throw ArgumentException before any sign-in UI opens.
        /// passedAuthentication is raised only after the provider returns without throwing, so a
        /// cancellation or provider error propagates with the flag unchanged.
        /// </summary>
        private async Task<(string accessToken, string refreshToken, string userId)> PerformAuthenticationFlowAsync(string clientId, string codeChallengeMethod, string authUrl, string tokenUrl, string redirectUrl, string[] scopes)
        {
            Logger.LogInfo("PerformAuthenticationFlowAsync started");

            if (string.IsNullOrEmpty(authUrl))
            {
                var message = "Authentication requires a valid authUrl. Configuration may be missing or incomplete.";
                Logger.LogDebug(message);
                throw new ArgumentException(message, nameof(authUrl));
            }

            if (string.IsNullOrEmpty(tokenUrl))
            {
                var message = "Authentication requires a valid tokenUrl. Configuration may be missing or incomplete.";
                Logger.LogDebug(message);
                throw new ArgumentException(message, nameof(tokenUrl));
            }

            // A new provider is made for each flow and configured through the dictionary below.
            IAuthenticationProvider authProvider = new KeycloakAuthenticationProvider();

            var providerConfig = new Dictionary<string, string>
            {
                { "authUrl", authUrl },
                { "tokenUrl", tokenUrl },
                { "codeChallengeMethod", codeChallengeMethod }
            };

            var (accessToken, refreshToken, userId) = await authProvider.PerformAuthenticationFlowAsync(
                clientId,
                redirectUrl,
                scopes,
                providerConfig);

            Logger.LogInfo($"Authentication flow completed - accessToken received: {!string.IsNullOrEmpty(accessToken)}");
            SetPassedAuthentication(true);
            Logger.LogInfo("PerformAuthenticationFlowAsync completed successfully");
            return (accessToken, refreshToken, userId);
        }

        // Silent token renewal for an already-authenticated CalmeRel datasource. Virtual so
        // unit tests can substitute the renewal result.
        internal virtual Task<bool> TryRenewSessionTokenAsync(
            string serverUrl, string clientId, string tokenUrl)
            => TryRenewSessionTokenAsync(serverUrl, clientId, tokenUrl, null);

        /// <summary>
        /// With no refresh token in memory or in the durable store, returns false without
        /// contacting the server. A rejected renewal invalidates the cached and persisted tokens;
        /// any other failure keeps them so a later attempt can retry. Exceptions return false.
        /// </summary>
        internal async Task<bool> TryRenewSessionTokenAsync(
            string serverUrl, string clientId, string tokenUrl, IAuthenticationProvider provider)
        {
            if (!TryGetRefreshToken(serverUrl, out var refreshToken)) return false;
            try
            {
                var authProvider = provider ?? new KeycloakAuthenticationProvider();
                var providerConfig = new Dictionary<string, string>();
                // The token URL is passed only when known, leaving the provider to handle a
                // missing one.
                if (!string.IsNullOrEmpty(tokenUrl)) providerConfig["tokenUrl"] = tokenUrl;

                var result = await authProvider.TryRenewAsync(clientId, refreshToken, providerConfig);
                if (!result.Succeeded)
                {
                    // The refresh token actually sent is passed on, so InvalidateSessionToken
                    // deletes the persisted copy only if no other thread replaced it meanwhile.
                    if (result.Rejected) InvalidateSessionToken(serverUrl, refreshToken);
                    return false;
                }

                // Storing first also unblocks pivots for the datasource; the renewal stamp and
                // observed token lifetime then feed the keep-alive schedule.
                StoreSessionToken(serverUrl, result.AccessToken, result.RefreshToken, result.UserId);
                SessionKeepAlive.RecordSuccessfulRenewal(
                    DatasourceKey(serverUrl), DateTimeOffset.UtcNow);
                SessionKeepAlive.NoteObservedTokenLifetime(result.ExpiresInSeconds);
                Logger.LogInfo($"Renewed session token for '{serverUrl}' without user interaction");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException($"Silent token renewal failed for '{serverUrl}'", ex);
                return false;
            }
        }

        // Returns a valid access token for the datasource, refreshing or re-authenticating as needed.
        // Virtual so unit tests can short-circuit the whole authentication path with a canned token.
        internal virtual async Task<string> AcquireDatasourceTokenAsync(string serverUrl)
        {
            // Order is cached valid token, then silent renewal, then interactive sign-in. A
            // successful renewal is re-read through TryGetSessionToken, so a renewed token that is
            // already expired still leads to sign-in.
            if (string.IsNullOrEmpty(serverUrl)) return null;
            if (TryGetSessionToken(serverUrl, out var cached, out _)) return cached;

            var config = GetRefreshConfig();
            var tokenUrl = UrlParser.BuildUrlFromTemplate(config.TokenUrlTemplate, serverUrl);

            if (await TryRenewSessionTokenAsync(serverUrl, config.ClientId, tokenUrl)
                && TryGetSessionToken(serverUrl, out var renewed, out _))
                return renewed;

            var authUrl = UrlParser.BuildUrlFromTemplate(config.AuthUrlTemplate, serverUrl);
            var (token, refreshToken, userId) = await PerformAuthenticationFlowAsync(
                config.ClientId, config.CodeChallengeMethod, authUrl, tokenUrl, config.RedirectUrl, config.Scopes);
            // The freshly signed-in token is returned even when StoreSessionToken declines to
            // cache it, such as for an empty token.
            StoreSessionToken(serverUrl, token, refreshToken, userId);
            return token;
        }

        // Re-points every CalmeRel connection in the workbook at the cached, renewed token.
        // No-ops where nothing valid is cached, so it is safe from connection-refreshed/deactivate paths.
        internal void ApplyCachedTokensToWorkbook(Workbook wb)
        {
            if (wb == null) return;
            try
            {
                var config = GetRefreshConfig();
                var datasources = GetCalmeRelConnectionsDatasourceFromWorkbook(
                    wb, config.AuthUrlTemplate, config.TokenUrlTemplate);
                foreach (var ds in datasources)
                {
                    // Only datasources with a valid cached token are updated, and
                    // shouldRefreshConnection is false, so strings are rewritten without
                    // reconnecting or refreshing.
                    if (TryGetSessionToken(ds.serverUrl, out var token, out var userId))
                        UpdateWorkbookConnectionsSilently(wb, token, userId, false, ds.serverUrl);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Could not apply the cached token to the workbook's connections", ex);
            }
        }

        // This method is for updating workbook and/or connection from the CalmeRel metadata
        [ComVisible(true)]
        public async Task ExecuteRefreshConnection(Workbook activeWorkbook, string clientId, string codeChallengeMethod, string authUrl, string tokenUrl, string redirectUrl, string[] scopes, bool shouldRefreshConnection = true, string serverUrl = null)
        {
            try
            {
                Logger.LogDebug("Refresh Connection Started");

                // A null serverUrl finds no cached token and no refresh token, so it goes straight
                // to interactive sign-in.
                if (TryGetSessionToken(serverUrl, out var cachedToken, out var cachedUserId))
                {
                    Logger.LogDebug($"Token valid for '{serverUrl}' — applying cached token (refresh={shouldRefreshConnection})");
                    UpdateWorkbookConnection(activeWorkbook, cachedToken, cachedUserId, shouldRefreshConnection, serverUrl);
                    return;
                }

                // Silent renewal with the refresh token — no user interaction
                if (await TryRenewSessionTokenAsync(serverUrl, clientId, tokenUrl)
                    && TryGetSessionToken(serverUrl, out var renewedToken, out var renewedUserId))
                {
                    UpdateWorkbookConnection(activeWorkbook, renewedToken, renewedUserId, shouldRefreshConnection, serverUrl);
                    return;
                }

                Logger.LogDebug($"ExecuteRefreshConnection: authenticating for '{serverUrl}' (no valid session token)");
                var (accessToken, refreshToken, userId) = await PerformAuthenticationFlowAsync(clientId, codeChallengeMethod, authUrl, tokenUrl, redirectUrl, scopes);
                StoreSessionToken(serverUrl, accessToken, refreshToken, userId);
                UpdateWorkbookConnection(activeWorkbook, accessToken, userId, shouldRefreshConnection, serverUrl);
            }
            catch (TaskCanceledException)
            {
                // Cancellation is rethrown unchanged, so RefreshConnectionsFromWorkbookTaskAsync
                // can stop its loop and the open gate can report blocked datasources.
                Logger.LogInfo($"ExecuteRefreshConnection: sign-in cancelled for '{serverUrl}'");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogException("ExecuteRefreshConnection: Error during refresh", ex);
                throw;
            }
        }

        [ComVisible(true)]
        public async Task ExecuteRefreshWorksheetConnection(Workbook activeWorkbook, Worksheet activeSheet, string clientId, string codeChallengeMethod, string authUrl, string tokenUrl, string redirectUrl, string[] scopes, string serverUrl = null)
        {
            try
            {
                Logger.LogDebug("Refresh Worksheet Connection Started");

                // Same cached, renewed, interactive order as ExecuteRefreshConnection, but only
                // the sheet's pivot-table connections are rewritten, and they are always
                // refreshed.
                if (TryGetSessionToken(serverUrl, out var cachedToken, out var cachedUserId))
                {
                    Logger.LogDebug($"Token valid for '{serverUrl}' — refreshing sheet data without re-auth");
                    UpdateWorksheetConnection(activeWorkbook, activeSheet, cachedToken, cachedUserId, serverUrl);
                    return;
                }

                // Silent renewal with the refresh token — no user interaction
                if (await TryRenewSessionTokenAsync(serverUrl, clientId, tokenUrl)
                    && TryGetSessionToken(serverUrl, out var renewedToken, out var renewedUserId))
                {
                    UpdateWorksheetConnection(activeWorkbook, activeSheet, renewedToken, renewedUserId, serverUrl);
                    return;
                }

                Logger.LogDebug($"ExecuteRefreshWorksheetConnection: authenticating for '{serverUrl}' (no valid session token)");
                var (accessToken, refreshToken, userId) = await PerformAuthenticationFlowAsync(clientId, codeChallengeMethod, authUrl, tokenUrl, redirectUrl, scopes);
                StoreSessionToken(serverUrl, accessToken, refreshToken, userId);
                UpdateWorksheetConnection(activeWorkbook, activeSheet, accessToken, userId, serverUrl);
            }
            catch (TaskCanceledException)
            {
                Logger.LogInfo($"ExecuteRefreshWorksheetConnection: sign-in cancelled for '{serverUrl}'");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogException("ExecuteRefreshWorksheetConnection: Error during refresh", ex);
                throw;
            }
        }

        // This method is for getting the userId from the access token
        public string GetUserId(string accessToken)
        {
            // Returns the token's email claim, or an empty string when the token has no second
            // segment, no email claim, or cannot be decoded; decode failures also show a message
            // box.
            string userId = string.Empty;
            try
            {
                string[] tokenParts = accessToken.Split('.');
                if (tokenParts.Length > 1)
                {
                    string encodedPayload = tokenParts[1];
                    byte[] decodedPayloadBytes = ParseBase64WithoutPadding(encodedPayload);
                    string decodedPayload = Encoding.UTF8.GetString(decodedPayloadBytes);
                    JObject payloadObject = JObject.Parse(decodedPayload);

                    var email = payloadObject["email"]?.ToString();
                    if (!string.IsNullOrEmpty(email))
                    {
                        userId = email;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Get UserId Exception", ex);
                MessageBox.Show("Error Getting UserID:" + ex.Message);
            }
            return userId;
        }

        /// <summary>
        /// Restores base64url padding and alphabet. A length of 2 mod 4 gains "==", 3 gains "=", 0
        /// needs none, and 1 is left as is, so FromBase64String throws for it. For example, 22
        /// characters become 24.
        /// </summary>
        private byte[] ParseBase64WithoutPadding(string base64)
        {
            // Add padding back if needed
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
            }
            var urlUnsafeString = base64.Replace("-", "+").Replace("_", "/");
            return Convert.FromBase64String(urlUnsafeString);
        }

        // UTC expiry of a JWT access token, read from its (unverified) exp claim.
        internal static bool TryGetJwtExpiry(string token, out DateTimeOffset expiry)
        {
            expiry = default;
            if (string.IsNullOrEmpty(token)) return false;
            try
            {
                var parts = token.Split('.');
                if (parts.Length < 2) return false;
                var b64 = parts[1].Replace('-', '+').Replace('_', '/');
                // Adds the padding that base64url drops: a 10-character segment gets (4 - 2) % 4 =
                // 2 '=' signs, and a 12-character one gets (4 - 0) % 4 = 0.
                b64 += new string('=', (4 - b64.Length % 4) % 4);
                var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
                if (!claims.TryGetValue("exp", out var expToken)) return false;
                // exp is read as whole seconds since the Unix epoch; any parse failure falls to
                // the catch and reports no expiry.
                expiry = DateTimeOffset.FromUnixTimeSeconds(expToken.Value<long>());
                return true;
            }
            catch { return false; }
        }

        internal static bool IsJwtExpired(string token)
        {
            // An unreadable token, including null from a cleared cache entry, counts as expired,
            // which makes TryGetSessionToken report no usable token.
            if (!TryGetJwtExpiry(token, out var exp))
            { Logger.LogDebug("IsJwtExpired: could not parse token — treating as expired"); return true; }
            // The token counts as expired at the exp instant itself, not one second later.
            var expired = DateTimeOffset.UtcNow >= exp;
            Logger.LogDebug($"IsJwtExpired: exp={exp:u}, now={DateTimeOffset.UtcNow:u}, expired={expired}");
            return expired;
        }

        // True if the token is within `margin` of expiry (or cannot be read) — used to
        // decide whether an open workbook's embedded connection token needs re-injecting.
        internal static bool IsTokenNearingExpiry(string token, TimeSpan margin, DateTimeOffset now)
        {
            // A token expiring in 4 minutes with a 5-minute margin is near expiry; one already
            // past expiry gives a negative span, which is also near. An unreadable token is
            // treated as near so it gets replaced.
            if (!TryGetJwtExpiry(token, out var exp)) return true;
            return exp - now <= margin;
        }

        /// <summary>
        /// Collects the connection names behind the sheet's external pivot caches; a pivot table
        /// that throws is logged and skipped, and the set removes duplicates.
        /// </summary>
        private HashSet<string> GetConnectionNamesFromWorksheet(Worksheet ws)
        {
            var connectionNames = new HashSet<string>();
            foreach (PivotTable pivotTable in ws.PivotTables())
            {
                try
                {
                    var pivotCache = pivotTable.PivotCache();
                    if (pivotCache != null && pivotCache.SourceType == XlPivotTableSourceType.xlExternal)
                    {
                        var wbConnection = pivotCache.WorkbookConnection;
                        if (wbConnection != null)
                            connectionNames.Add(wbConnection.Name);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("Error getting connection from pivot table", ex);
                }
            }
            return connectionNames;
        }

        /// <summary>
        /// Scheduled-refresh sign-in that never opens a sign-in UI. Each datasource needs a cached
        /// or silently renewed token; the first one without a token returns AuthFailed, leaving
        /// earlier datasources already updated. On success the connections are probed before
        /// reporting the outcome.
        /// </summary>
        public virtual async Task<ScheduledRefreshOutcome> AuthenticateWorkbookSilentlyAsync(Excel.Workbook wb)
        {
            if (wb == null) return ScheduledRefreshOutcome.Error;
            var config = GetRefreshConfig();
            try
            {
                var datasources = GetCalmeRelConnectionsDatasourceFromWorkbook(
                    wb, config.AuthUrlTemplate, config.TokenUrlTemplate);
                // A workbook with no CalmeRel connections is reported as having nothing to
                // refresh, not as a failure.
                if (datasources.Count == 0)
                {
                    Logger.LogWarning("Scheduled refresh: workbook has no CalmeRel connections to authenticate");
                    return ScheduledRefreshOutcome.NothingToRefresh;
                }
                foreach (var ds in datasources)
                {
                    if (!TryGetSessionToken(ds.serverUrl, out var token, out var userId))
                    {
                        if (!await TryRenewSessionTokenAsync(ds.serverUrl, config.ClientId, ds.tokenUrl)
                            || !TryGetSessionToken(ds.serverUrl, out token, out userId))
                        {
                            Logger.LogWarning($"Scheduled refresh: could not obtain a token for '{ds.serverUrl}' without user interaction");
                            return ScheduledRefreshOutcome.AuthFailed;
                        }
                    }
                    // scheduledRefresh=true keeps the .odc link cleared and suppresses dialogs and
                    // tab switching; connections are not refreshed here.
                    UpdateWorkbookConnection(wb, token, userId, false, ds.serverUrl, true);
                }
                return await PreflightConnectionsAsync(wb);
            }
            catch (Exception ex)
            {
                Logger.LogException("Scheduled refresh: silent authentication failed", ex);
                return ScheduledRefreshOutcome.Error;
            }
        }

        // Probes each CalmeRel data source once with the token in its connection string,
        // so a scheduled refresh fails fast with a classified outcome.
        private async Task<ScheduledRefreshOutcome> PreflightConnectionsAsync(Excel.Workbook wb)
        {
            if (wb == null) return ScheduledRefreshOutcome.Error;
            // Targets are collected first so that enumeration failures are classified apart from
            // server or token failures found while probing.
            var targets = new List<(string dataSource, string token)>();
            try
            {
                foreach (WorkbookConnection conn in wb.Connections)
                {
                    try
                    {
                        var oledb = conn.OLEDBConnection;
                        if (oledb == null) continue;
                        string cs = oledb.Connection;
                        if (!ConnectionStringParser.IsCalmeRelConnection(cs)) continue;
                        string dataSource = ConnectionStringParser.GetDataSource(cs);
                        string token = ConnectionStringParser.GetPassword(cs);
                        // A single CalmeRel connection without a data source or token fails the
                        // whole run before any probe. A connection that throws while being read is
                        // only skipped.
                        if (string.IsNullOrEmpty(dataSource) || string.IsNullOrEmpty(token))
                        {
                            Logger.LogWarning($"Scheduled refresh pre-flight: '{conn.Name}' has no usable data source or token");
                            return ScheduledRefreshOutcome.AuthFailed;
                        }
                        targets.Add((dataSource, token));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("Pre-flight: skipped a connection: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Scheduled refresh pre-flight: could not enumerate connections", ex);
                return ScheduledRefreshOutcome.Error;
            }

            var service = new CalmeRelMetadataService();
            var probed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var target in targets)
            {
                // Each data source URL is probed once, with the token from its first connection;
                // later connections with the same URL are skipped.
                if (!probed.Add(target.dataSource)) continue;
                try
                {
                    await service.GetAvailableCatalogs(target.dataSource, target.token);
                    Logger.LogDebug($"Scheduled refresh pre-flight: '{target.dataSource}' reachable and token accepted");
                }
                catch (Exception ex)
                {
                    // The first failing probe decides the outcome, and the remaining data sources
                    // are not probed.
                    var outcome = RefreshFailureClassifier.Classify(ex);
                    Logger.LogWarning($"Scheduled refresh pre-flight failed for '{target.dataSource}' ({outcome}): {ex.Message}");
                    return outcome;
                }
            }
            return ScheduledRefreshOutcome.Success;
        }

        internal static int GetScheduledCommandTimeoutSeconds()
        {
            // Accepts any non-negative integer, including 0, which ApplyCommandTimeout treats as
            // leaving connections unchanged. "abc" or "-5" falls back to 1800 with a warning.
            var configured = GetConfigValueOrDefault(
                "scheduledRefreshCommandTimeoutSeconds",
                DefaultScheduledCommandTimeoutSeconds.ToString(CultureInfo.InvariantCulture));
            if (int.TryParse(configured, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var seconds) && seconds >= 0)
                return seconds;

            Logger.LogWarning($"scheduledRefreshCommandTimeoutSeconds is '{configured}', which is not a whole number of " +
                              $"seconds; using {DefaultScheduledCommandTimeoutSeconds}");
            return DefaultScheduledCommandTimeoutSeconds;
        }

        /// <summary>
        /// Bounds each CalmeRel connection's query time and returns the original strings of the
        /// connections it changed, keyed by name, for RestoreConnectionStrings. With no workbook or
        /// a non-positive timeout it changes nothing and returns an empty map.
        /// </summary>
        internal static Dictionary<string, string> ApplyCommandTimeout(Excel.Workbook wb, int seconds)
        {
            var originals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (wb == null || seconds <= 0) return originals;
            try
            {
                foreach (WorkbookConnection conn in wb.Connections)
                {
                    try
                    {
                        var oledb = conn.OLEDBConnection;
                        if (oledb == null) continue;
                        string cs = oledb.Connection;
                        if (!ConnectionStringParser.IsCalmeRelConnection(cs)) continue;
                        var bounded = ConnectionStringParser.WithCommandTimeout(cs, seconds);
                        // Unchanged strings are not recorded, so the restore touches only
                        // connections that were actually rewritten.
                        if (string.Equals(bounded, cs, StringComparison.Ordinal)) continue;
                        originals[conn.Name] = cs;
                        oledb.Connection = bounded;
                        Logger.LogDebug($"Scheduled refresh: bounded '{conn.Name}' to {seconds}s per query");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("ApplyCommandTimeout: skipped a connection: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("ApplyCommandTimeout: " + ex.Message);
            }
            return originals;
        }

        /// <summary>
        /// Writes each saved string back by connection name; a connection that is missing or fails
        /// to update is logged and the rest are still restored.
        /// </summary>
        internal static void RestoreConnectionStrings(
            Excel.Workbook wb, Dictionary<string, string> saved)
        {
            if (wb == null || saved == null || saved.Count == 0) return;
            foreach (var entry in saved)
            {
                try
                {
                    var conn = wb.Connections[entry.Key];
                    var oledb = conn?.OLEDBConnection;
                    if (oledb == null) continue;
                    oledb.Connection = entry.Value;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"RestoreConnectionStrings: could not restore '{entry.Key}': {ex.Message}");
                }
            }
        }

        // Detaches pivot caches, and therefore the workbook, from their .odc file by
        // clearing SourceConnectionFile, returning the original paths for RestoreOdcLinks.
        internal static Dictionary<string, string> SuspendOdcLinks(Excel.Workbook wb)
        {
            var originals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (wb == null) return originals;
            try
            {
                foreach (WorkbookConnection conn in wb.Connections)
                {
                    try
                    {
                        var oledb = conn.OLEDBConnection;
                        if (oledb == null) continue;
                        if (!ConnectionStringParser.IsCalmeRelConnection(oledb.Connection)) continue;

                        // Connections with no linked .odc file are neither recorded nor touched,
                        // so RestoreOdcLinks leaves them alone.
                        string path = oledb.SourceConnectionFile;
                        if (string.IsNullOrEmpty(path)) continue;

                        originals[conn.Name] = path;
                        oledb.SourceConnectionFile = string.Empty;
                        Logger.LogDebug($"Scheduled refresh: temporarily unlinked ODC for '{conn.Name}'");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("SuspendOdcLinks: skipped a connection: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("SuspendOdcLinks: " + ex.Message);
            }
            return originals;
        }

        /// <summary>
        /// Walks the workbook's connections and restores only those whose names, compared
        /// case-insensitively, appear in the saved map.
        /// </summary>
        static internal void RestoreOdcLinks(Excel.Workbook wb, Dictionary<string, string> saved)
        {
            if (wb == null || saved == null || saved.Count == 0) return;
            try
            {
                foreach (WorkbookConnection conn in wb.Connections)
                {
                    try
                    {
                        if (!saved.TryGetValue(conn.Name, out var path)) continue;
                        if (conn.OLEDBConnection == null) continue;
                        conn.OLEDBConnection.SourceConnectionFile = path;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("RestoreOdcLinks: could not restore '" + conn.Name + "': " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("RestoreOdcLinks: " + ex.Message);
            }
        }

        private bool UpdateConnectionString(WorkbookConnection connection, string authToken, string userId, bool shouldRefreshConnection, string serverUrl = null, bool scheduledRefresh = false)
        {
            // Type is checked before OLEDBConnection is read, and the short-circuit order matters
            // because reading OLEDBConnection on another connection type throws.
            if (connection == null || connection.Type != XlConnectionType.xlConnectionTypeOLEDB || connection.OLEDBConnection == null) return false;

            var oledb = connection.OLEDBConnection;
            var connectionString = (string)oledb.Connection;

            // Connections of other datasources, and non-CalmeRel ones, return false untouched. That
            // lets callers pass every workbook connection in.
            if (!ConnectionStringParser.BelongsToDatasource(connectionString, serverUrl))
                return false;

            // Replaces an existing User ID value but never adds one: "User ID=old;Password=x"
            // becomes "User ID=u1;Password=x", and a string without User ID is left without it.
            connectionString = Regex.Replace(connectionString, @"User ID=[^;]*", "User ID=" + userId);
            // An existing Password value is replaced; otherwise ";Password=token;" is appended to
            // the end of the string.
            if (Regex.IsMatch(connectionString, @"Password=[^;]*"))
                connectionString = Regex.Replace(connectionString, @"Password=[^;]*", "Password=" + authToken);
            else
                connectionString = connectionString + ";Password=" + authToken + ";";

            // CalmeRel needs passwordAsJwt=true to tell it the password is a JWT.
            // Append it to the data source URL if not already set.
            if (!Regex.IsMatch(connectionString, @"passwordAsJwt=true", RegexOptions.IgnoreCase))
            {
                connectionString = Regex.Replace(connectionString, @"Data Source=[^;]*", m =>
                {
                    var ds = m.Value;
                    var sep = ds.Contains("?") ? "&" : "?";
                    return $"{ds}{sep}passwordAsJwt=true";
                });
            }

            // The string Excel holds before the write, kept to tell a token-only change from a
            // real change further down.
            var previousConnectionString = (string)oledb.Connection;
            // Both property changes are best effort; a failure is logged and the new string is
            // still written.
            try { oledb.AlwaysUseConnectionFile = false; }
            catch (Exception ex) { Logger.LogDebug($"Could not clear AlwaysUseConnectionFile for '{connection.Name}': {ex.Message}"); }

            try { oledb.SavePassword = false; }
            catch (Exception ex) { Logger.LogDebug($"Could not clear SavePassword for '{connection.Name}': {ex.Message}"); }

            connection.OLEDBConnection.Connection = connectionString;
            try
            {
                // Clearing the opened marker makes the next EnsureConnectionOpened rebuild the OLE
                // DB session with the new credentials.
                if (connection.Parent is Workbook localWorkbook)
                    ForgetOpenedConnection(WorkbookKey.For(localWorkbook), connection.Name);
            }
            catch (Exception ex) { Logger.LogDebug($"Could not reset the opened-connection marker for '{connection.Name}': {ex.Message}"); }

            // Write ODC file with credentials stripped. The workbook retains its SourceConnectionFile
            // path so it relinks on next open but Excel finds no credentials there.
            string odcPath = null;
            try
            {
                // The .odc file is named after the sanitized connection name inside the add-in's
                // ODC directory; if that path cannot be built, the file steps below are skipped.
                odcPath = Path.Combine(
                    ExcelService.OdcDirectory,
                    ExcelService.SanitizeConnectionName(connection.Name) + ".odc");
            }
            catch (Exception ex) { Logger.LogDebug($"Could not resolve ODC path for '{connection.Name}': {ex.Message}"); }

            // Compares the strings with passwords removed, so a renewal that changes only the
            // token counts as current and skips rewriting an .odc file already known to be clean.
            var inlineIsCurrent = string.Equals(
                ConnectionStringParser.StripPassword(previousConnectionString),
                ConnectionStringParser.StripPassword(connectionString),
                StringComparison.Ordinal);
            if (odcPath != null && (!inlineIsCurrent || !OdcKnownClean(odcPath)))
            {
                try
                {
                    Directory.CreateDirectory(ExcelService.OdcDirectory);
                    oledb.SaveAsODC(odcPath, Type.Missing, Type.Missing);
                    // The path is remembered as clean only when sanitizing succeeds, so a failed
                    // sanitize forces a rewrite on the next update.
                    if (ExcelService.SanitizeOdcFile(odcPath))
                        MarkOdcClean(odcPath);
                    Logger.LogDebug("Re-wrote ODC file without credentials: " + odcPath);
                }
                catch (Exception ex) { Logger.LogDebug($"Could not re-write ODC file for '{connection.Name}': {ex.Message}"); }
            }

            // Restore the ODC link after SaveAsODC. During a scheduled refresh
            // the link is deliberately left cleared (see SuspendOdcLinks).
            try
            {
                // Only an empty link is filled in; an existing SourceConnectionFile path is left
                // as it is.
                if (!scheduledRefresh && odcPath != null && File.Exists(odcPath)
                    && string.IsNullOrEmpty(oledb.SourceConnectionFile))
                    oledb.SourceConnectionFile = odcPath;
            }
            catch (Exception ex) { Logger.LogDebug($"Could not restore SourceConnectionFile for '{connection.Name}': {ex.Message}"); }

            if (shouldRefreshConnection)
            {
                // The session is rebuilt before Refresh so the refresh runs with the credentials
                // just written.
                EnsureConnectionOpened(connection);
                connection.Refresh();
            }
            return true;
        }

        // Re-injects the cached token into the workbook's connections when the token
        // embedded in any of them is nearing expiry.
        internal bool ReinjectTokenIfNearingExpiry(Excel.Workbook wb, string serverUrl, TimeSpan margin)
        {
            // Needs a valid cached token for the server; without one nothing is re-injected and
            // false is returned.
            if (wb == null || string.IsNullOrEmpty(serverUrl)) return false;
            if (!TryGetSessionToken(serverUrl, out var token, out var userId)) return false;

            try
            {
                if (!AnyConnectionTokenNearingExpiry(wb, serverUrl, margin)) return false;
                Logger.LogInfo($"Re-injecting renewed token for '{serverUrl}': the token in the connection string is nearing expiry");
                UpdateWorkbookConnectionsSilently(wb, token, userId, false, serverUrl);
                return true;
            }
            catch (COMException ex) when (ComErrors.IsTransientBusy(ex))
            {
                // Excel is busy (modal dialog/edit mode); the next keep-alive tick retries.
                Logger.LogDebug($"Re-injection skipped for '{serverUrl}' (Excel busy): {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogException($"Re-injection failed for '{serverUrl}'", ex);
                return false;
            }
        }

        private static bool AnyConnectionTokenNearingExpiry(Excel.Workbook wb, string serverUrl, TimeSpan margin)
        {
            // A single "now" is used for every connection, so all embedded tokens are judged
            // against the same instant.
            var now = DateTimeOffset.UtcNow;
            foreach (WorkbookConnection conn in wb.Connections)
            {
                try
                {
                    var oledb = conn.OLEDBConnection;
                    if (oledb == null) continue;
                    string cs = oledb.Connection;
                    if (!ConnectionStringParser.BelongsToDatasource(cs, serverUrl)) continue;
                    string embedded = ConnectionStringParser.GetPassword(cs);
                    // Connections with no embedded password are skipped, while an embedded token
                    // that cannot be read counts as near expiry.
                    if (string.IsNullOrEmpty(embedded)) continue;
                    if (IsTokenNearingExpiry(embedded, margin, now)) return true;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"Could not read connection token for '{conn.Name}': {ex.Message}");
                }
            }
            return false;
        }

        // Update workbook connections from metadata. Returns true if at least one connection was updated.
        internal virtual bool UpdateWorkbookConnectionsSilently(Workbook activeWorkbook, string authToken, string userId, bool shouldRefreshConnection, string serverUrl = null, bool scheduledRefresh = false)
        {
            bool updated = false;
            foreach (WorkbookConnection connection in activeWorkbook.Connections)
            {
                // UpdateConnectionString is called before the flag is set, so every connection is
                // processed even after one succeeds; an exception from any of them propagates to
                // the caller.
                if (UpdateConnectionString(connection, authToken, userId, shouldRefreshConnection, serverUrl, scheduledRefresh))
                    updated = true;
            }
            return updated;
        }

        /// <summary>
        /// Adds user-facing reporting around the silent update. In scheduled mode no dialog or
        /// ribbon change happens, and failures are only logged.
        /// </summary>
        public void UpdateWorkbookConnection(Workbook activeWorkbook, string authToken, string userId, bool shouldRefreshConnection, string serverUrl = null, bool scheduledRefresh = false)
        {
            try
            {
                Logger.LogDebug("Update Connection Started");

                if (UpdateWorkbookConnectionsSilently(activeWorkbook, authToken, userId, shouldRefreshConnection, serverUrl, scheduledRefresh))
                {
                    // A scheduled run returns before activating the ribbon tab, since no one may
                    // be at the screen.
                    if (scheduledRefresh) return;
                    try { Globals.Ribbons.RefreshConnection.tab1.RibbonUI.ActivateTab("tab1"); }
                    catch (Exception ex) { Logger.LogException("Could not activate CalmeRel tab", ex); }
                }
                else if (scheduledRefresh)
                    Logger.LogWarning("Scheduled refresh: no applicable connections found to update");
                else
                    MessageBox.Show("No applicable connections found to update or refresh.");
            }
            catch (Exception ex)
            {
                Logger.LogException("Update Connection Exception", ex);
                if (!scheduledRefresh)
                    MessageBox.Show("Error updating or refreshing connection: " + ex.Message);
            }
        }

        public void UpdateWorksheetConnection(Workbook activeWorkbook, Worksheet activeSheet, string authToken, string userId, string serverUrl = null)
        {
            try
            {
                Logger.LogDebug("Update Connection for Active Sheet Started");
                var connectionNames = GetConnectionNamesFromWorksheet(activeSheet);
                bool updated = false;
                foreach (string connectionName in connectionNames)
                {
                    try
                    {
                        // Indexing Connections throws for an unknown name; each connection's
                        // failure is logged and the others are still updated.
                        var connection = activeWorkbook.Connections[connectionName];
                        if (UpdateConnectionString(connection, authToken, userId, true, serverUrl))
                            updated = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException($"Error updating connection {connectionName}", ex);
                    }
                }

                if (updated)
                {
                    try { Globals.Ribbons.RefreshConnection.tab1.RibbonUI.ActivateTab("tab1"); }
                    catch (Exception ex) { Logger.LogException("Could not activate CalmeRel tab", ex); }
                    // The timestamp display is updated only when at least one connection was
                    // rewritten and refreshed.
                    ConnectionTracker.GetStalestConnectionTimestampInSheet(activeSheet);
                }
                else
                {
                    MessageBox.Show("No applicable connections found to update on this sheet.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Update Connection for Active Sheet Exception", ex);
                MessageBox.Show("Error updating connection: " + ex.Message);
            }
        }
        /// <summary>
        /// 32 random bytes give a 43-character base64url string, since the 44-character base64 form
        /// loses its single '=' pad.
        /// </summary>
        public static string GenerateCodeVerifier()
        {
            using (var rng = new RNGCryptoServiceProvider())
            {
                var bytes = new byte[32];
                rng.GetBytes(bytes);
                return Base64UrlEncode(bytes);
            }
        }

        /// <summary>
        /// Computes the S256 PKCE challenge: SHA-256 of the verifier's UTF-8 bytes,
        /// base64url-encoded, which always yields 43 characters for the 32-byte hash.
        /// </summary>
        public static string GenerateCodeChallenge(string codeVerifier)
        {
            using (var sha256 = SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
                return Base64UrlEncode(bytes);
            }
        }

        /// <summary>
        /// Standard base64 turned into the URL-safe form: padding trimmed, '+' becomes '-', and '/'
        /// becomes '_'.
        /// </summary>
        private static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        [ComVisible(true)]
        public async Task ExecuteAddConnection(Workbook activeWorkbook, string clientId, string redirectUrl, string authUrlTemplate, string tokenUrlTemplate, string engineUrlTemplate, string codeChallengeMethod, string[] scopes, string defaultServerUrl)
        {
            Logger.LogInfo("=== ExecuteAddConnection Started ===");
            // Starting inside an existing pivot table would place the new pivot on top of it, so
            // the add stops before any prompt.
            if (excelService.IsActiveCellInPivotTable(activeWorkbook))
            {
                Logger.LogDebug("User attempted to create connection inside pivot table - showing warning");
                MessageBox.Show("Please select a cell outside of the existing pivot table.");
                return;
            }

            // Ask user for CalmeRel Server URL and extract just the host portion
            Logger.LogDebug("Prompting user for CalmeRel Server URL");
            var serverForm = new ServerUrlForm(defaultServerUrl);
            if (serverForm.ShowDialog() != DialogResult.OK)
            {
                Logger.LogDebug("User canceled Server URL form");
                return;
            }
            Logger.LogDebug($"User provided Server URL: {serverForm.ServerUrl}");

            // The user's input is reduced to the server URL used as the token-cache key and for
            // building the auth and token URLs.
            string serverUrl = UrlParser.GetServerUrl(serverForm.ServerUrl);
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                Logger.LogDebug("Parsed Server URL is empty after processing");
                return;
            }
            Logger.LogDebug($"Parsed Server URL: {serverUrl}");

            // Temporarily negate the automatic authentication
            SetCreatingConnection(true);

            // Authentication Process - 1. Authorization Code
            Logger.LogDebug("Starting authentication flow");
            var authUrl = UrlParser.BuildUrlFromTemplate(authUrlTemplate, serverUrl);
            var tokenUrl = UrlParser.BuildUrlFromTemplate(tokenUrlTemplate, serverUrl);
            Logger.LogDebug("Auth URLs built from templates");

            string accessToken = null;
            string refreshToken = null;
            string userId = null;

            // Reuse the existing session token: no new sign-in while the session is still valid
            if (TryGetSessionToken(serverUrl, out var cachedToken, out var cachedUserId))
            {
                Logger.LogDebug($"ExecuteAddConnection: reusing session token for key='{serverUrl}'");
                accessToken = cachedToken;
                userId = cachedUserId;
            }
            else if (await TryRenewSessionTokenAsync(serverUrl, clientId, tokenUrl)
                     && TryGetSessionToken(serverUrl, out var renewedToken, out var renewedUserId))
            {
                accessToken = renewedToken;
                userId = renewedUserId;
            }

            // refreshToken stays null when a cached or renewed token was used, and
            // StoreSessionToken then keeps the refresh token already cached.
            if (string.IsNullOrEmpty(accessToken))
            {
                Logger.LogDebug("Calling PerformAuthenticationFlowAsync");
                try
                {
                    (accessToken, refreshToken, userId) = await PerformAuthenticationFlowAsync(
                        clientId, codeChallengeMethod, authUrl, tokenUrl, redirectUrl, scopes);
                    Logger.LogInfo("Authentication completed - AccessToken received");
                }
                catch (Exception ex)
                {
                    Logger.LogException("Authentication failed", ex);
                    // A cancelled sign-in ends the add without a dialog; other failures show the
                    // provider's message.
                    ExitAddConnection(ex is TaskCanceledException ? null : $"Authentication failed: {ex.Message}\n\nPlease check your credentials and try again.", "Authentication Error");
                    return;
                }
            }

            // The user id is checked before the token, because it fills the connection string's
            // User ID.
            if (string.IsNullOrWhiteSpace(userId))
            {
                Logger.LogDebug("Failed retrieving user ID or user ID is empty");
                ExitAddConnection("Failed retrieving user ID. Please try again.", "Authentication Error");
                return;
            }

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                Logger.LogDebug("Access token is null or empty after authentication");
                ExitAddConnection("Failed to obtain access token. Please try again.", "Authentication Error");
                return;
            }

            // Stored before catalogs are fetched, so a later failure in the add still leaves the
            // session usable by other connections.
            StoreSessionToken(serverUrl, accessToken, refreshToken, userId);

            // Build engineXmlaUrl from template (for HTTP POST requests)
            Logger.LogDebug("Building engineXmlaUrl for datasource connection");
            var engineXmlaUrl = UrlParser.BuildUrlFromTemplate(engineUrlTemplate, serverUrl, true);
            Logger.LogDebug($"engineXmlaUrl built: {engineXmlaUrl}");

            // Validate engineXmlaUrl before retrieving catalogs
            if (string.IsNullOrWhiteSpace(engineXmlaUrl))
            {
                Logger.LogDebug("engineXmlaUrl is null or empty before retrieving catalogs");
                ExitAddConnection("The Server URL is missing. Please check your configuration and try again.", "Missing Server URL");
                return;
            }

            // Validate URL format
            if (!Uri.TryCreate(engineXmlaUrl, UriKind.Absolute, out _))
            {
                Logger.LogDebug($"engineXmlaUrl is not a valid URL: {engineXmlaUrl}");
                ExitAddConnection($"The Server URL '{engineXmlaUrl}' is not a valid URL. Please check your configuration and try again.", "Invalid Server URL");
                return;
            }

            // Retrieve catalogs from engineXmlaUrl using the access token (catalog retrieval happens on datasource endpoint)
            var catalogs = await RetrieveCatalogsAsync(engineXmlaUrl, accessToken);
            // A null result means the failure was already shown and creatingConnection already
            // cleared.
            if (catalogs == null) return;

            // Prompt user to select catalog and model, passing catalogs to avoid duplicate retrieval
            Logger.LogDebug("Opening catalog/model selection form");
            var catalogForm = new CatalogModelSelectionForm(catalogs, calmeRelMetadataService, engineXmlaUrl, accessToken);
            if (catalogForm.ShowDialog() != DialogResult.OK)
            {
                Logger.LogDebug("User canceled catalog/model selection form");
                ExitAddConnection(null, null);
                return;
            }
            string selectedCatalogId = catalogForm.SelectedCatalogId;
            string selectedModelId = catalogForm.SelectedModelId;
            Logger.LogDebug($"User selected - CatalogId: {selectedCatalogId}, ModelId: {selectedModelId}");

            // The name built from the engine URL, catalog and model is only a default; the user
            // may change it in the next form.
            string defaultConnectionName = GetUniqueConnectionName(activeWorkbook,
                ConnectionBuilder.BuildConnectionName(engineXmlaUrl, selectedCatalogId, selectedModelId));
            Logger.LogDebug($"Default connection name: {defaultConnectionName}");

            // Prompt user to name the connection
            Logger.LogDebug("Opening connection info form");
            var infoForm = new ConnectionInfoForm(defaultConnectionName);
            if (infoForm.ShowDialog() != DialogResult.OK)
            {
                Logger.LogDebug("User canceled connection info form");
                ExitAddConnection(null, null);
                return;
            }
            string connectionName = infoForm.ConnectionName;
            string connectionDescription = infoForm.Description;
            Logger.LogDebug($"Connection info - Name: {connectionName}, Description: {connectionDescription}");

            // Use engineXmlaUrl for connection string (same as datasource per metadata spec)
            var datasourceUrl = engineXmlaUrl;
            // CalmeRel reads the password as a JWT only with this query flag, so it is added with
            // '?' or '&' depending on whether the URL already has a query.
            if (!datasourceUrl.Contains("passwordAsJwt=true"))
            {
                try
                {
                    var uri = new Uri(datasourceUrl);
                    var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
                    datasourceUrl = datasourceUrl + separator + "passwordAsJwt=true";
                    Logger.LogDebug($"Appended {separator}passwordAsJwt=true to Data Source URL for connection string: {datasourceUrl}");
                }
                catch (UriFormatException uriEx)
                {
                    Logger.LogException($"Invalid URI format for datasource URL: {datasourceUrl}", uriEx);
                    // An unparsable data source URL ends the add with the exception rethrown.
                    throw;
                }
            }
            Logger.LogDebug($"Connection details - engineXmlaUrl (HTTP): {engineXmlaUrl}, datasourceUrl (connection): {datasourceUrl}, catalogId: {selectedCatalogId}, modelId: {selectedModelId}");

            // Build the connection string and description (both use datasourceUrl)
            string connectionString = ConnectionBuilder.BuildConnectionString(datasourceUrl, selectedCatalogId, selectedModelId, userId, accessToken);
            Logger.LogDebug("Connection string built successfully");

            // Create the pivot connection
            if (!CreatePivotConnection(activeWorkbook, connectionName, connectionDescription, connectionString, selectedModelId)) return;

            // Wait for connection to be registered before creating pivot table
            WaitForConnectionReady(activeWorkbook, ExcelService.SanitizeConnectionName(connectionName), 2000, 50);

            // Insert a pivot table using the new connection
            if (!CreatePivotTable(activeWorkbook, connectionName)) return;

            // Propagate the fresh token to all existing CalmeRel connections in the workbook
            // so that connections bound during earlier sessions are not left with an expired token.
            try
            {
                foreach (WorkbookConnection wbConn in activeWorkbook.Connections)
                {
                    // Every other connection gets the fresh token without a refresh;
                    // UpdateConnectionString ignores connections of other datasources.
                    if (!string.Equals(wbConn.Name, connectionName, StringComparison.OrdinalIgnoreCase))
                        UpdateConnectionString(wbConn, accessToken, userId, false, serverUrl);
                }
            }
            catch (Exception propEx)
            {
                Logger.LogException("ExecuteAddConnection: error propagating fresh token to existing connections", propEx);
            }

            // Re-enable automatic authentication
            SetCreatingConnection(false);
            Logger.LogInfo("=== ExecuteAddConnection Completed Successfully ===");
        }

        /// <summary>
        /// Waits for a connection to be fully registered in the workbook's connection collection.
        /// Polls until the connection is accessible or timeout is reached.
        /// </summary>
        internal virtual void WaitForConnectionReady(Workbook workbook, string connectionName, int timeoutMs = 2000, int pollIntervalMs = 50)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    // Indexing throws until Excel has registered the name, which the empty catch
                    // treats as "not ready yet".
                    var conn = workbook.Connections[connectionName];
                    if (conn != null && conn.OLEDBConnection != null)
                    {
                        Logger.LogDebug($"Connection '{connectionName}' is ready after {stopwatch.ElapsedMilliseconds}ms");
                        return;
                    }
                }
                catch
                {
                    // Connection not fully registered yet
                }

                // Process pending Windows messages to keep UI responsive
                System.Windows.Forms.Application.DoEvents();
                // DoEvents lets the UI process messages between polls, while Sleep blocks the
                // calling thread for each interval, giving about 40 polls over the default
                // timeout.
                Thread.Sleep(pollIntervalMs);
            }

            Logger.LogWarning($"Timeout waiting for connection '{connectionName}' after {timeoutMs}ms. Proceeding anyway.");
        }

        /// <summary>
        /// On a clash, 8 hex characters of a new GUID are appended, e.g. "Sales" becomes "Sales_"
        /// plus 8 characters; the new name is not checked again.
        /// </summary>
        private static string GetUniqueConnectionName(Workbook workbook, string baseName)
        {
            string sanitized = ExcelService.SanitizeConnectionName(baseName);
            foreach (WorkbookConnection conn in workbook.Connections)
            {
                try
                {
                    if (string.Equals(conn.Name, sanitized, StringComparison.OrdinalIgnoreCase))
                        return sanitized + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                }
                catch { /* connection may not be fully initialized yet; skip */ }
            }
            return sanitized;
        }

        public void ExecuteEditConnections()
        {
            Excel.Application application = Globals.ThisAddIn.Application;
            try
            {
                // Opens Excel's built-in Queries and Connections pane by its ribbon control id.
                application.CommandBars.ExecuteMso("ShowQueriesAndConnections");
            }
            catch (Exception exc)
            {
                Logger.LogException("Error editing connections", exc);
                MessageBox.Show("There was an error editing connections: " + exc.Message);
            }
        }

        /// <summary>
        /// Returns one entry per distinct server URL, in connection order, with auth and token URLs
        /// built from the templates. Unlike the worksheet variant, it has no per-connection catch,
        /// so a COM error ends the whole scan.
        /// </summary>
        private List<(string serverUrl, string authUrl, string tokenUrl)> GetCalmeRelConnectionsDatasourceFromWorkbook(Workbook wb, string authUrlTemplate, string tokenUrlTemplate)
        {
            var dataSources = new HashSet<string>();
            var result = new List<(string serverUrl, string authUrl, string tokenUrl)>();
            foreach (WorkbookConnection conn in wb.Connections)
            {
                // Only an OLE DB connection has an OLEDBConnection; reading it on another type throws.
                if (conn.Type == XlConnectionType.xlConnectionTypeOLEDB && conn.OLEDBConnection != null)
                {
                    var oledb = conn.OLEDBConnection;
                    string connStr = oledb.Connection;
                    if (ConnectionStringParser.IsCalmeRelConnection(connStr))
                    {
                        string dataSource = ConnectionStringParser.GetDataSource(connStr);
                        // Data Source is the engineXmlaUrl — derive the host (no path/query) for auth URLs
                        string datasourceUrl = UrlParser.GetServerUrl(dataSource);
                        if (!dataSources.Contains(datasourceUrl))
                        {
                            dataSources.Add(datasourceUrl);
                            var authUrl = UrlParser.BuildUrlFromTemplate(authUrlTemplate, datasourceUrl);
                            var tokenUrl = UrlParser.BuildUrlFromTemplate(tokenUrlTemplate, datasourceUrl);
                            result.Add((datasourceUrl, authUrl, tokenUrl));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same result shape as the workbook scan, limited to connections behind the sheet's
        /// external pivot caches; a failing connection is logged and skipped.
        /// </summary>
        private List<(string serverUrl, string authUrl, string tokenUrl)> GetCalmeRelConnectionsDatasourceFromWorksheet(
            Workbook wb, 
            Worksheet ws,
            string authUrlTemplate,
            string tokenUrlTemplate)
        {
            var dataSources = new HashSet<string>();
            var result = new List<(string serverUrl, string authUrl, string tokenUrl)>();
            var connectionNames = GetConnectionNamesFromWorksheet(ws);

            foreach (string connectionName in connectionNames)
            {
                try
                {
                    var connection = wb.Connections[connectionName];
                    if (connection != null && connection.OLEDBConnection != null)
                    {
                        var oledb = connection.OLEDBConnection;
                        string connStr = oledb.Connection;
                        if (ConnectionStringParser.IsCalmeRelConnection(connStr))
                        {
                            string dataSource = ConnectionStringParser.GetDataSource(connStr);
                            // Data Source is the engineXmlaUrl — derive the host (no path/query) for auth URLs
                            string datasourceUrl = UrlParser.GetServerUrl(dataSource);
                            if (!dataSources.Contains(datasourceUrl))
                            {
                                dataSources.Add(datasourceUrl);
                                var authUrl = UrlParser.BuildUrlFromTemplate(authUrlTemplate, datasourceUrl);
                                var tokenUrl = UrlParser.BuildUrlFromTemplate(tokenUrlTemplate, datasourceUrl);
                                result.Add((datasourceUrl, authUrl, tokenUrl));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException($"Error processing connection {connectionName}", ex);
                }
            }
            return result;
        }
        public void Application_WorkbookOpen(Workbook wb)
        {
            try
            {
                // The boot thread is harvesting this very workbook as a
                // connection template and will close it without saving.
                // Touching its connections mid-walk would hang the quit.
                if (OdcPrewarm != null && OdcPrewarm.QuitPending) return;

                // Cached pivot state for the workbook is dropped first, so a reopened workbook is
                // not judged by an earlier session.
                LoginToCalmeRel.Services.PivotTableManager.ForgetWorkbookState(wb);
                bool prewarmed = OdcPrewarm != null && OdcPrewarm.IsPrewarmedWorkbook(wb);
                // A workbook opened from a pre-warmed connection file has its connections hardened
                // and the pre-warm cooled before any authentication decision.
                if (prewarmed)
                {
                    OdcPrewarm.HardenConnections(wb);
                    OdcPrewarm.Cool("workbook opened");
                }

                // With the gate on, pivots are blocked before sign-in starts. The returned task is
                // not awaited, so this handler returns while sign-in continues asynchronously.
                if (GetRequireAuthOnOpen())
                {
                    BlockPivotsUntilSignedIn(wb);
                    RefreshConnectionsFromWorkbook(wb, false, isOpenGate: true);
                }
                else if (prewarmed)
                {
                    Logger.LogInfo($"Workbook '{wb.Name}' opened from a pre-warmed connection file - already " +
                        "signed in, pivots left enabled");
                    // Pre-warmed workbooks already signed in only get the cached tokens written
                    // in, with no reconnect or refresh.
                    ApplyCachedTokensToWorkbook(wb);
                }
                else
                {
                    Logger.LogInfo($"Workbook '{wb.Name}' opened - authentication skipped (requireAuthOnOpen=false)");
                    PivotTableManager.ConfigurePivotTablesForDeferredAuth(wb);
                }

                // Initialize CalmeRel tab display with current connection timestamps
                Worksheet activeSheet = Globals.ThisAddIn.GetActiveWorksheet();
                if (activeSheet != null)
                    ConnectionTracker.GetStalestConnectionTimestampInSheet(activeSheet);
            }
            catch (Exception ex)
            {
                Logger.LogException("Initial Login Window Exception", ex);
            }
        }

        // Disables the workbook's CalmeRel pivot tables before authentication runs, so a pivot the user adds
        // during the sign-in dialog can't go live mid-sign-in (Excel's automatic refresh uses the pivot's own
        // captured connection string). Only datasources without a valid session token are blocked.
        private void BlockPivotsUntilSignedIn(Workbook wb)
        {
            if (wb == null) return;
            try
            {
                var config = GetRefreshConfig();
                foreach (var ds in GetCalmeRelConnectionsDatasourceFromWorkbook(wb, config.AuthUrlTemplate, config.TokenUrlTemplate))
                {
                    // Datasources with a valid cached token are not blocked, since their sign-in
                    // will be silent.
                    if (TryGetSessionToken(ds.serverUrl, out _, out _)) continue;
                    // Only datasources where at least one pivot table was actually blocked are
                    // marked, so StoreSessionToken later knows which ones to report as restored.
                    if (PivotTableManager.BlockPivotTablesForDatasource(wb, ds.serverUrl) > 0)
                    {
                        SessionKeepAlive.MarkBlocked(ds.serverUrl);
                        Logger.LogInfo($"Blocked pivot tables for '{ds.serverUrl}' until sign-in completes");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Could not block pivot tables while authenticating on open", ex);
            }
        }

        public static bool GetRequireAuthOnOpen() => cachedRequireAuthOnOpen.Value;

        // Refreshes all pivot tables without authentication (for workspaces without OAuth configuration)
        public virtual void RefreshAllConnectionsWithoutAuth(Workbook wb)
            => RefreshAllConnectionsWithoutAuth(wb, false);

        /// <summary>
        /// Refreshes CalmeRel pivot tables without authentication, reporting the outcome.
        /// Returns a tuple of (tablesAttempted, tablesRefreshed) so callers can act on failure.
        /// </summary>
        public virtual (int attempted, int refreshed) RefreshAllConnectionsWithoutAuth(Workbook wb, bool scheduledRefresh)
        {
            try
            {
                Logger.LogDebug("Refresh All Connections Without Auth Started");

                // Ensure all pivot tables are enabled before refreshing
                if (!GetRequireAuthOnOpen())
                    PivotTableManager.EnableAllPivotTables(wb);

                (int attempted, int refreshed) outcome = PivotTableManager.RefreshAllCalmeRelPivotTables(wb);

                // Three outcomes: some tables refreshed updates the timestamp display; tables
                // found but none refreshed is a failure; nothing found is reported separately.
                // Scheduled runs log instead of showing a dialog.
                if (outcome.refreshed > 0)
                {
                    Worksheet activeSheet = Globals.ThisAddIn.GetActiveWorksheet();
                    if (activeSheet != null)
                        ConnectionTracker.GetStalestConnectionTimestampInSheet(activeSheet);
                }
                else if (outcome.attempted > 0)
                {
                    // Found connections but refresh failed — surface to the user.
                    Logger.LogWarning($"None of the {outcome.attempted} CalmeRel connection(s) could be refreshed.");
                    if (!scheduledRefresh)
                        MessageBox.Show("None of the CalmeRel connections could be refreshed.");
                }
                else if (scheduledRefresh)
                    Logger.LogWarning("Scheduled refresh: no applicable CalmeRel connections found to refresh.");
                else
                    MessageBox.Show("No applicable CalmeRel connections found to refresh.");

                return outcome;
            }
            catch (Exception ex)
            {
                Logger.LogException("Refresh All Connections Without Auth Exception", ex);
                if (!scheduledRefresh)
                    MessageBox.Show("Error refreshing connections: " + ex.Message);
                return (0, 0);
            }
        }

        public async Task RefreshConnectionsFromWorkbook(Excel.Workbook wb, bool shouldRefreshConnection = true, bool isOpenGate = false)
        {
            try
            {
                // A cancelled sign-in is absorbed here; only the open gate reports it, listing the
                // datasources left blocked.
                await RefreshConnectionsFromWorkbookTaskAsync(wb, shouldRefreshConnection, isOpenGate: isOpenGate);
            }
            catch (TaskCanceledException)
            {
                // The open-time sign-in was cancelled; report the datasources left blocked.
                if (isOpenGate) ReportOpenSignInCancelled(wb);
            }
        }

        /// <summary>
        /// Nothing is shown when no datasource is blocked, for example when every datasource signed
        /// in silently before the cancel.
        /// </summary>
        private static void ReportOpenSignInCancelled(Excel.Workbook wb)
        {
            try
            {
                var blocked = new List<string>();
                foreach (var ds in SessionKeepAlive.BlockedDatasources()) blocked.Add(ds);

                if (blocked.Count == 0) return;
                Logger.LogInfo($"Sign-in on open was cancelled; {blocked.Count} datasource(s) left blocked");
                MessageBox.Show(
                    SessionKeepAlive.BuildSignInRequiredMessage(string.Join(", ", blocked)),
                    "CalmeRel sign-in required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Could not report the cancelled sign-in on open: " + ex.Message);
            }
        }

        public async Task RefreshConnectionsFromWorkbookTaskAsync(Excel.Workbook wb, bool shouldRefreshConnection = true, string onlyServerUrl = null, bool isOpenGate = false)
        {
            if (wb == null) { Logger.LogWarning("RefreshConnectionsFromWorkbookTaskAsync called with null workbook"); return; }
            try
            {
                // The refreshing flag is raised for the whole run, and the open-gate flag only
                // when requested; both are lowered in the finally block, even on cancellation.
                SetRefreshingConnections(true);
                if (isOpenGate) SetAuthenticatingOnOpen(true);

                Logger.LogDebug("RefreshConnectionsFromWorkbook: Starting refresh");
                var config = GetRefreshConfig();
                var wbDataSources = GetCalmeRelConnectionsDatasourceFromWorkbook(wb, config.AuthUrlTemplate, config.TokenUrlTemplate);
                if (!string.IsNullOrEmpty(onlyServerUrl))
                {
                    var scoped = wbDataSources
                        .Where(ds => string.Equals(ds.serverUrl, onlyServerUrl, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // A server filter that matches nothing falls back to all CalmeRel connections
                    // instead of doing nothing.
                    if (scoped.Count > 0) wbDataSources = scoped;
                    else Logger.LogDebug($"RefreshConnectionsFromWorkbook: no connection matched server '{onlyServerUrl}'; authenticating all CalmeRel connections");
                }
                // Datasources are handled one after another, so only one interactive sign-in can
                // be open at a time.
                if (wbDataSources.Count > 0)
                {
                    foreach (var ds in wbDataSources)
                    {
                        // An empty auth or token URL means the templates could not produce it;
                        // that datasource is skipped and the others continue.
                        if (string.IsNullOrEmpty(ds.authUrl) || string.IsNullOrEmpty(ds.tokenUrl))
                        {
                            Logger.LogError($"RefreshConnectionsFromWorkbook: skipping '{ds.serverUrl}' — authUrl/tokenUrl are not configured in calmerelPlugin.config");
                            continue;
                        }
                        // Cancellation is rethrown to end the loop, leaving later datasources
                        // unauthenticated; any other error is logged and the loop goes on.
                        try { await ExecuteRefreshConnection(wb, config.ClientId, config.CodeChallengeMethod, ds.authUrl, ds.tokenUrl, config.RedirectUrl, config.Scopes, shouldRefreshConnection, ds.serverUrl); }
                        catch (TaskCanceledException) { throw; }
                        catch (Exception ex) { Logger.LogException("RefreshConnectionsFromWorkbook: Error refreshing connection", ex); }
                    }
                }
                try
                {
                    Worksheet activeSheet = Globals.ThisAddIn.GetActiveWorksheet();
                    if (activeSheet != null) ConnectionTracker.GetStalestConnectionTimestampInSheet(activeSheet);
                }
                catch (COMException vbaEx) when (vbaEx.HResult == VBA_E_IGNORE)
                {
                    Logger.LogDebug("Sheet unavailable for timestamp update (locked or refreshing): " + vbaEx.Message);
                }
                catch (Exception ex) { Logger.LogWarning("Error updating connection timestamp: " + ex.Message); }
                // Metadata caches are cleared after the tokens change, and filterable levels are
                // prefetched with a new manager rather than the lazily created one.
                CalmeRelMetadataService.InvalidateMetadataCaches();
                new LoginToCalmeRel.Services.PivotTableManager(this)
                    .PrefetchFilterableLevelsForWorkbook(wb);
                Logger.LogInfo("RefreshConnectionsFromWorkbook: Refresh completed successfully");
            }
            catch (TaskCanceledException)
            {
                Logger.LogInfo("RefreshConnectionsFromWorkbook: Authentication was cancelled by user");
                throw;
            }
            catch (COMException vbaEx) when (vbaEx.HResult == VBA_E_IGNORE)
            {
                Logger.LogWarning("RefreshConnectionsFromWorkbook: Excel is busy (VBA_E_IGNORE), user can retry after Excel completes current operation");
            }
            catch (Exception ex) { Logger.LogException("RefreshConnectionsFromWorkbook: Unhandled exception", ex); MessageBox.Show("Error refreshing connections: " + ex.Message, "Refresh Error", MessageBoxButtons.OK, MessageBoxIcon.Error); throw; }
            finally { SetRefreshingConnections(false); if (isOpenGate) SetAuthenticatingOnOpen(false); }
        }

        /// <summary>
        /// async void, so callers cannot await or observe failures; everything is caught here. A
        /// cancelled sign-in is caught by the inner catch, and the loop moves on to the next
        /// datasource.
        /// </summary>
        public async void RefreshConnectionsFromWorksheet(Workbook wb, Worksheet ws)
        {
            try
            {
                Logger.LogDebug("RefreshConnectionsFromWorksheet: Starting refresh");
                var config = GetRefreshConfig();
                var worksheetDataSources = GetCalmeRelConnectionsDatasourceFromWorksheet(wb, ws, config.AuthUrlTemplate, config.TokenUrlTemplate);
                if (worksheetDataSources.Count > 0)
                {
                    foreach (var ds in worksheetDataSources)
                    {
                        if (string.IsNullOrEmpty(ds.authUrl) || string.IsNullOrEmpty(ds.tokenUrl))
                        {
                            Logger.LogError($"RefreshConnectionsFromWorksheet: skipping '{ds.serverUrl}' — authUrl/tokenUrl are not configured in calmerelPlugin.config");
                            continue;
                        }
                        try { await ExecuteRefreshWorksheetConnection(wb, ws, config.ClientId, config.CodeChallengeMethod, ds.authUrl, ds.tokenUrl, config.RedirectUrl, config.Scopes, ds.serverUrl); }
                        catch (Exception ex) { Logger.LogException("RefreshConnectionsFromWorksheet: Error refreshing connection", ex); }
                    }
                }
                ConnectionTracker.GetStalestConnectionTimestampInSheet(ws);
                Logger.LogInfo("RefreshConnectionsFromWorksheet: Refresh completed successfully");
            }
            catch (Exception ex) { Logger.LogException("RefreshConnectionsFromWorksheet: Unhandled exception", ex); MessageBox.Show("Error refreshing connections: " + ex.Message, "Refresh Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { SetRefreshingConnections(false); }
        }

        internal static void SetRefreshingConnections(bool isRefreshing)
        {
            refreshingConnections = isRefreshing;
        }
    }
}
