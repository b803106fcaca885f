using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// Keeps logged-in server sessions warm indefinitely.
    ///
    /// The OAuth refresh token is the only thing that can outlive the access
    /// token: every successful refresh may mint a new one (Azure AD does once past
    /// half the old one's life), and CalmeRel uses it to reinstate the user's DWH
    /// session after Offline Session Idle. So as long as it stays inside its
    /// 90-day sliding window, a keep-alive can hold a session open forever.
    ///
    /// Deliberately runs unconditionally, not gated on TokenMonitor being enabled.
    ///
    /// Internal only where tests need it.
    /// </summary>
    internal static class SessionKeepAlive
    {
        /// <summary>
        /// Config key holding the renewal interval in minutes.
        /// Config search lives in ConfigManager.FindConfigValue.
        /// </summary>
        internal const string IntervalConfigKey = "tokenKeepAliveMinutes";

        /// <summary>
        /// The OIDC scope that allows refresh-token issuance.
        /// </summary>
        internal const string OfflineAccessScope = "offline_access";

        /// <summary>
        /// 15 minutes sits inside the ~20-30 minute Offline Session Idle window
        /// CalmeRel typically ships with. Shorter than every commonly observed
        /// idle setting, so a single slipped beat cannot drop a session.
        /// </summary>
        internal const int DefaultIntervalMinutes = 15;

        /// <summary>
        /// Caps the timer at twelve hours.
        /// Past idle, longer renewal windows are unreachable, so the field
        /// exists for environments where idle is much longer than 20-30 min.
        /// </summary>
        internal const int MaxIntervalMinutes = 720;

        /// <summary>
        /// The access-token lifetime the server has been observed granting, so the
        /// renewal cadence can be clamped to it. Zero until the first token lands.
        ///
        /// Static because Helper sees every token fetch while the monitor
        /// lives on a per-connection COM client, and because one server fixes the
        /// value in practice. Started here rather than in Helper because
        /// every other lifetime default is a constant on this class, not a fact
        /// learned at runtime.
        /// </summary>
        private static int _shortestTokenLifetimeSeconds;

        /// <summary>
        /// Whether the configured scopes include <c>offline_access</c>, which
        /// the IDP needs in order to issue refresh tokens at all.
        /// </summary>
        /// <remarks>
        /// Without it the add-in can sign in but never renew: the monitor shows
        /// its no-refresh-token state and every keep-alive finds nothing, while
        /// the user logs in having triggered all of the upkeep there is.
        /// </remarks>
        internal static bool ScopesSupportRenewal(string configuredScopes)
        {
            // Null or blank scope text cannot contain offline_access, so renewal is reported as
            // unsupported.
            if (string.IsNullOrWhiteSpace(configuredScopes))
                return false;

            // Scopes may be separated by spaces or commas, and empty entries from repeated
            // separators are dropped. For example, "openid,, offline_access" matches.
            foreach (var scope in configuredScopes.Split(
                new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The comparison ignores case, so "OFFLINE_ACCESS" also counts.
                if (string.Equals(scope.Trim(), OfflineAccessScope,
                    StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves the configured renewal interval into minutes.
        ///
        /// A missing or unparseable value falls back to the default rather than
        /// disabling the feature: the whole point of this file is that absence
        /// of a setting should not mean absence of protection. A parseable value
        /// of zero is the one deliberate opt-out, and the caller treats that as
        /// "do not start a timer".
        /// </summary>
        internal static int ResolveIntervalMinutes(string configuredValue)
        {
            if (string.IsNullOrWhiteSpace(configuredValue))
                return DefaultIntervalMinutes;

            // Non-numeric text such as "15m" falls back to the default instead of turning the
            // keep-alive off.
            if (!int.TryParse(configuredValue.Trim(), out int minutes))
                return DefaultIntervalMinutes;

            // Negative values are treated the same as zero, which is the explicit opt-out. They
            // never fall back to the default.
            if (minutes <= 0)
                return 0;

            // Values above the cap are reduced to 720 minutes. For example, "1000" resolves to
            // 720.
            return Math.Min(minutes, MaxIntervalMinutes);
        }

        /// <summary>
        /// Hosts whose sign-in this class is owed and has never managed to ask for.
        ///
        /// Deliberately not "sessions it observed expiring": at startup the session
        /// is already invalid, so the first renewal comes back lost while the
        /// prompt is refused. The entry has to outlive that refusal or the prompt
        /// arrives the next morning, with the user unaware the night did not go to
        /// plan.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _pendingSignIn
            = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Servers whose refresh token was rejected and which the keep-alive skips.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _blockedDatasources
            = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Number of hosts still owed a sign-in prompt.
        /// </summary>
        internal static int PendingSignInCount => _pendingSignIn.Count;

        internal static void MarkSignInRequired(string serverUrl)
        {
            var key = ServerKey(serverUrl);
            // A null or empty URL has no key and is ignored, so nothing is ever queued under an
            // empty name.
            if (key == null)
                return;

            // TryAdd fails for a host that is already pending, so repeated losses log once per
            // pending spell.
            if (_pendingSignIn.TryAdd(key, 0))
                Logger.LogInfo($"SessionKeepAlive: '{key}' needs a fresh sign-in");
        }

        internal static void ClearPendingSignIn(string serverUrl)
        {
            var key = ServerKey(serverUrl);
            if (key != null)
                _pendingSignIn.TryRemove(key, out _);
        }

        internal static bool TryTakeSignIn(out string serverUrl)
        {
            serverUrl = null;
            // Keys returns a snapshot, and TryRemove can lose a race with another taker or a
            // ClearPendingSignIn call. The loop then moves on to the next key, so each pending
            // host is handed out at most once.
            foreach (var key in _pendingSignIn.Keys)
            {
                if (_pendingSignIn.TryRemove(key, out _))
                {
                    serverUrl = key;
                    return true;
                }
            }
            return false;
        }

        internal static void ClearPendingSignInsForTests() => _pendingSignIn.Clear();

        private static string ServerKey(string serverUrl)
        {
            // Null and empty URLs map to null, which every caller treats as "no such host". This
            // is why lookups and removals on them return false.
            if (string.IsNullOrEmpty(serverUrl))
                return null;

            // Case-insensitive matching comes from the dictionaries' comparer;
            // only a trailing slash is normalised here.
            return serverUrl.TrimEnd('/');
        }

        /// <summary>
        /// Marks a server whose refresh token was rejected as dead, so the
        /// keep-alive stops burning render time re-discovering it every beat.
        ///
        /// Only the keep-alive checks this. Query-time OAuth still attempts
        /// refresh: a 400 there only formalises that a browser login is needed,
        /// while skipping a refresh that might have succeeded costs a query.
        /// The block clears the instant a fresh login persists a new token.
        /// </summary>
        internal static void MarkBlocked(string serverUrl)
        {
            var key = ServerKey(serverUrl);
            if (key != null)
                _blockedDatasources.TryAdd(key, 0);
        }

        /// <summary>
        /// Clears the block for a server whose refresh token has just been
        /// replaced, so the next keep-alive beat may use it again.
        ///
        /// Returns whether anything was blocked, because the common case is
        /// nothing.
        /// </summary>
        internal static bool TryClearBlocked(string serverUrl)
        {
            var key = ServerKey(serverUrl);
            // The return is true only when an entry was actually removed, so a clear on a host
            // that was never blocked reports nothing to save.
            return key != null && _blockedDatasources.TryRemove(key, out _);
        }

        internal static bool IsBlocked(string serverUrl)
        {
            var key = ServerKey(serverUrl);
            return key != null && _blockedDatasources.ContainsKey(key);
        }

        /// <summary>
        /// Records the lifetime of an access token the server just granted.
        ///
        /// Only the shortest is kept: which datasource needs the tightest cadence
        /// is unknowable from here, so the cadence is tuned for the worst one.
        /// Against CalmeRel's stock settings — 1800-second tokens — nothing
        /// changes, because 1800 seconds already allows the 15-minute default.
        /// </summary>
        internal static void NoteObservedTokenLifetime(int expiresInSeconds)
        {
            // A zero or negative lifetime carries no cadence information, and storing zero would
            // reset the field to "nothing observed".
            if (expiresInSeconds <= 0)
                return;

            // Zero is the "nothing seen yet" marker, so the first positive lifetime is always
            // taken, even when it is longer than a later one.
            if (_shortestTokenLifetimeSeconds == 0
                || expiresInSeconds < _shortestTokenLifetimeSeconds)
            {
                _shortestTokenLifetimeSeconds = expiresInSeconds;
            }
        }

        internal static void ResetObservedTokenLifetimeForTests()
            => _shortestTokenLifetimeSeconds = 0;

        /// <summary>
        /// Returns the configured interval reduced to what the observed token
        /// lifetime can survive.
        ///
        /// The clamp is to half the access-token lifetime — fifteen minutes
        /// at CalmeRel's 1800-second default:
        /// <list type="bullet">
        /// <item>Against a stock 20-minute idle window CalmeRel ships, 15 minutes
        /// is already inside it; the clamp changes nothing. Above that, Azure
        /// issues a replacement refresh token once the old one passes half its
        /// remaining life — hours in — so one that reaches the server before
        /// then stays live for the remainder, idle clock included, and a slipped
        /// or skewed interval cannot drop the session.</item>
        /// <item>Each renewal needs a refresh token it can present, and the
        /// newest one is only valid after its predecessor has been used at least
        /// once. The keep-alive's own beat provides that use.</item>
        /// </list>
        /// </summary>
        internal static int ClampIntervalToTokenLifetime(int intervalMinutes, int expiresInSeconds)
        {
            // Zero means no token has been observed yet, so the configured interval passes through
            // unchanged.
            if (expiresInSeconds <= 0)
                return intervalMinutes;

            // Half the lifetime in minutes: seconds / 60 / 2. An 1800-second token gives 15, and a
            // 90-second token gives 0, which is raised to 1 below.
            int cap = expiresInSeconds / 120;
            // A lifetime under 120 seconds would otherwise produce a zero cap, and zero is the
            // value callers read as "do not start a timer", so the floor keeps the timer running.
            if (cap < 1)
                cap = 1;

            return Math.Min(intervalMinutes, cap);
        }

        /// <summary>
        /// The interval to actually schedule, after the token-lifetime clamp.
        /// </summary>
        internal static int EffectiveIntervalMinutes(int configuredMinutes)
            => ClampIntervalToTokenLifetime(configuredMinutes, _shortestTokenLifetimeSeconds);

        internal static List<string> BlockedDatasources()
            => new List<string>(_blockedDatasources.Keys);

        internal static void ClearBlockedForTests()
            => _blockedDatasources.Clear();

        /// <summary>
        /// The interval saved at startup, for judging whether a timestamp is older
        /// than any plausible gap between renewal attempts.
        ///
        /// Set once by StartKeepAlive rather than read from ConfigManager here:
        /// this class has no path to the addin's configuration, and the value it
        /// was started with is the one scheduled timer ticks actually use.
        /// Settable rather than const because the monitor reads it to judge whether
        /// renewal cadence outlasted the life a server granted.
        /// </summary>
        internal static int ConfiguredIntervalMinutes { get; set; }

        /// <summary>
        /// Drops a datasource's renewal history, for use once its session is known
        /// to be gone — which is exactly what an unattended session stranded behind
        /// a blocked save looks like to this class afterwards.
        /// </summary>
        internal static void ForgetRenewalStamp(string serverUrl)
        {
            var key = ServerKey(serverUrl);
            if (key != null)
                _lastRenewal.TryRemove(key, out _);
        }

        /// <summary>
        /// When this class last renewed each datasource's session, in memory.
        ///
        /// In memory rather than persisted: the diagnostic it feeds is about why a
        /// session was lost while this process was running, and a timestamp from a
        /// previous run would misfire on nothing but a run happening to end a long
        /// while after the last renewal.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTimeOffset> _lastRenewal
            = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records a successful renewal: the session is warm locally and, whether or
        /// not the DWH re-established, does not need renewing again for a while.
        /// </summary>
        internal static void RecordSuccessfulRenewal(string serverUrl, DateTimeOffset at)
        {
            if (!string.IsNullOrEmpty(serverUrl))
                _lastRenewal[ServerKey(serverUrl)] = at;
        }

        /// <summary>
        /// How long ago this class last renewed a datasource's session, if it ever
        /// has.
        /// </summary>
        internal static bool TryGetTimeSinceRenewal(
            string serverUrl, DateTimeOffset now, out TimeSpan elapsed)
        {
            elapsed = TimeSpan.Zero;
            if (string.IsNullOrEmpty(serverUrl))
                return false;

            // Stamps are kept under ServerKey, so a trailing slash finds the same entry.
            if (!_lastRenewal.TryGetValue(ServerKey(serverUrl), out var renewedAt))
                return false;

            elapsed = now - renewedAt;
            // A stamp later than now, for example after a clock change, yields a negative span. It
            // is reported as no usable history rather than as an elapsed time.
            return elapsed >= TimeSpan.Zero;
        }

        internal static void ClearRenewalTimesForTests() => _lastRenewal.Clear();

        /// <summary>
        /// Whether a session being gone is more likely a server with a shorter idle
        /// window than the interval than a refresh that is being refused.
        ///
        /// Logged, not acted on: unlike the unattended case there is no built-in
        /// setting of this class's own to blame, and quietly changing the interval
        /// when an operator configured it would be a worse surprise than the
        /// mistake. The log is what lets the next such report start from a cause.
        /// </summary>
        internal static bool IsIntervalLikelyTooLong(TimeSpan sinceLastRenewal, int intervalMinutes)
        {
            // Zero or negative means keep-alive is off, so a lost session cannot be blamed on the
            // interval. Otherwise, a loss sooner than one interval after the last renewal points
            // at a server idle window shorter than the interval.
            return intervalMinutes > 0
                && sinceLastRenewal < TimeSpan.FromMinutes(intervalMinutes);
        }

        private static bool _warnedNothingRenewable;

        /// <summary>
        /// Whether a beat that renewed nothing should be reported as news.
        ///
        /// Renewed+Lost+Unreachable is zero in exactly two situations:
        /// <list type="bullet">
        /// <item>A healthy co-hosted datasource set: cached, but invalidated and
        /// not renewable. This is every ordinary beat. Logging it was the bulk of
        /// the kept-alive log and none of its information, since "applied to 0/0"
        /// and "applied to 0/39" always mean the same thing here.</item>
        /// <item>A real outage: cached and renewable, but the renewals failed at
        /// the transport layer. That is the beat an operator's log should keep.</item>
        /// </list>
        /// So the line appears once, when cached datasources are left that are
        /// neither invalidated nor renewable — and is quiet afterwards until
        /// something renewable shows up again.
        /// </summary>
        internal static bool ShouldWarnNothingRenewable(
            int cachedDatasources, int renewableDatasources, int invalidatedDatasources)
        {
            // Stranded means at least one cached entry that is neither invalidated nor renewable.
            // With nothing cached, or with every cached entry invalidated, there is nothing to
            // report.
            bool stranded =
                cachedDatasources > 0
                && renewableDatasources == 0
                && invalidatedDatasources < cachedDatasources;

            if (!stranded)
            {
                // A renewable entry appeared. Re-arm, so a *later* stranded state
                // reports again instead of inheriting this morning's silence.
                _warnedNothingRenewable = false;
                return false;
            }

            // The warning has already been issued for this stranded spell, so it stays quiet until
            // a renewable entry re-arms the flag.
            if (_warnedNothingRenewable)
                return false;

            // The flag is set before returning true so that later beats in the same stranded spell
            // return false.
            _warnedNothingRenewable = true;
            return true;
        }

        internal static void ResetNothingRenewableWarningForTests()
            => _warnedNothingRenewable = false;

        internal static readonly TimeSpan UnattendedAfter = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Whether an expired session should be put in front of the user now.
        /// </summary>
        internal static bool ShouldPromptForSignIn(
            bool isExcelEditing, bool authAlreadyInProgress,
            bool promptInFlight, int pendingCount, bool userIsPresent)
        {
            // Every condition must hold: something is pending, Excel is not in cell edit, no other
            // authentication or prompt is running, and the user is present.
            return pendingCount > 0
                && !isExcelEditing
                && !authAlreadyInProgress
                && !promptInFlight
                && userIsPresent;
        }

        internal const string SignInRequiredCaption = "CalmeRel sign-in required";

        /// <summary>
        /// Names the server for every registered CalmeRel connection rather than
        /// implying all of them failed.
        ///
        /// Load-bearing since the isolation change: only PivotTable logins share
        /// <see cref="AuthenticationCoordinator"/>. A semantic-search connection
        /// can also hold a session, and BeginUserTokenAcquisition is per server,
        /// so another workbook logging back in is enough on its own. Stating the
        /// locality turns what looked like a broken sign-in into a scoped one the
        /// user can act on by refreshing one connection. Unnamed for connections
        /// created outside LoadServerSettings.
        /// </summary>
        internal static string BuildSignInRequiredMessage(string serverUrl)
        {
            // With no URL the message still names the scope as "this server" instead of showing an
            // empty line.
            if (string.IsNullOrEmpty(serverUrl))
                return "Your sign-in to this CalmeRel server has ended. "
                     + "PivotTables using it will not refresh until you sign in again.\n\n"
                     + "Any other CalmeRel connections in this workbook are not affected.\n\n"
                     + "To sign in, double-click one of those PivotTables, or choose Refresh "
                     + "on the CalmeRel tab.";

            return "Your sign-in to this CalmeRel server has ended:\n\n"
                 + serverUrl + "\n\n"
                 + "PivotTables using it will not refresh until you sign in again. "
                 + "Any other CalmeRel connections in this workbook are not affected.\n\n"
                 + "To sign in, double-click one of those PivotTables, or choose Refresh "
                 + "on the CalmeRel tab.";
        }

        /// <summary>
        /// Warns when the session died materially sooner than this class's own
        /// configured cadence.
        ///
        /// The 15-minute default deliberately sits under the idle setting CalmeRel
        /// ships with, but IdentityTokenIdleLifetime is configurable and a server
        /// can set it to 1 (one minute). Then no renewal can ever beat idle, and
        /// nothing anywhere in the log distinguishes that from a login being
        /// refused. Naming tokenKeepAliveMinutes here turns the next report into a
        /// config answer instead of a code hunt.
        /// </summary>
        private static void WarnIfIntervalOutranTheServer(string serverUrl)
        {
            // Without a renewal recorded in this process there is no interval to compare against,
            // so nothing is logged.
            if (!TryGetTimeSinceRenewal(serverUrl, DateTimeOffset.UtcNow, out var sinceLastRenewal))
                return;

            if (!IsIntervalLikelyTooLong(sinceLastRenewal, ConfiguredIntervalMinutes))
                return;

            // A loss under one minute would print "0 minute(s)", so the figure is floored at 1.
            // For example, 0:40 elapsed prints 1 and 7:50 prints 7.
            int lostAfter = Math.Max(1, (int)sinceLastRenewal.TotalMinutes);
            Logger.LogWarning(
                $"'{serverUrl}' lost its session about {lostAfter} minute(s) after the last "
                + $"successful renewal, which is sooner than the {ConfiguredIntervalMinutes}-minute "
                + "keep-alive interval. The server's Offline Session Idle is very likely shorter "
                + "than that interval, so the keep-alive can never reach it in time — lower "
                + "tokenKeepAliveMinutes below the server's idle timeout.");
        }

        internal sealed class KeepAliveOutcome
        {
            public int Renewed { get; set; }
            public int Lost { get; set; }
            public int Unreachable { get; set; }

            /// <summary>
            /// Which hosts were lost this beat, so the caller can queue a sign-in
            /// for them rather than re-deriving it from counts.
            /// </summary>
            public List<string> LostDatasources { get; } = new List<string>();

            /// <summary>
            /// Which hosts were renewed this beat, so a caller holding refreshes
            /// for them can resume rather than discarding work the keep-alive
            /// then succeeded at.
            /// </summary>
            public List<string> RenewedDatasources { get; } = new List<string>();
        }

        internal static async Task<KeepAliveOutcome> RunOnceAsync(
            IReadOnlyList<string> datasourceUrls,
            Func<string, Task<bool>> tryRenew,
            Func<string, bool> hasLiveCredential)
        {
            var outcome = new KeepAliveOutcome();
            // A null input yields an empty outcome with all counts at zero rather than an
            // exception.
            if (datasourceUrls == null || tryRenew == null || hasLiveCredential == null)
                return outcome;

            foreach (var serverUrl in datasourceUrls)
            {
                try
                {
                    // A successful renewal skips the credential check entirely. Only a failed
                    // renewal is then split into unreachable or lost.
                    if (await tryRenew(serverUrl))
                    {
                        outcome.Renewed++;
                        outcome.RenewedDatasources.Add(serverUrl);
                        continue;
                    }

                    // A failed renewal while a live credential remains is counted as a transport
                    // problem, not as a lost session, so no sign-in is queued for it.
                    if (hasLiveCredential(serverUrl))
                    {
                        outcome.Unreachable++;
                        continue;
                    }

                    outcome.Lost++;
                    outcome.LostDatasources.Add(serverUrl);
                    // Only a genuinely lost session can show the interval outrunning the server's
                    // idle window. Unreachable hosts still have their credential.
                    WarnIfIntervalOutranTheServer(serverUrl);
                }
                catch (Exception ex)
                {
                    Logger.LogException(
                        $"SessionKeepAlive: renewal failed for '{serverUrl}'", ex);
                    outcome.Unreachable++;
                }
            }

            // Beats with only unreachable hosts are not summarised here, which keeps routine beats
            // out of the log.
            if (outcome.Renewed > 0 || outcome.Lost > 0)
            {
                Logger.LogInfo(
                    $"SessionKeepAlive: renewed {outcome.Renewed}, "
                    + $"lost {outcome.Lost}, unreachable {outcome.Unreachable}");
            }

            return outcome;
        }
    }
}
