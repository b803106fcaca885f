/*
 * Holds scheduled-refresh outcomes. ScheduledRefreshRunResult is the immutable result of one run.
 * ScheduledRefreshRecord is a mutable record of one attempt that also tracks whether the user has
 * acknowledged it, and it turns its outcome into notification text. Describe picks its wording
 * from Outcome, using CompletedAt only for success and ScheduledFor for every other case.
 */
using System;

namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// Result of one scheduled-refresh run on one workbook: the outcome, the
    /// number of connections refreshed and an optional message.
    /// </summary>
    public sealed class ScheduledRefreshRunResult
    {
        /// <summary>
        /// The connection count defaults to 0 and the message to null, so a caller that reports
        /// only an outcome passes just that.
        /// </summary>
        public ScheduledRefreshRunResult(ScheduledRefreshOutcome outcome,
                                         int connectionsRefreshed = 0,
                                         string message = null)
        {
            Outcome = outcome;
            ConnectionsRefreshed = connectionsRefreshed;
            Message = message;
        }

        public ScheduledRefreshOutcome Outcome { get; }
        public int ConnectionsRefreshed { get; }
        public string Message { get; }
    }

    /// <summary>
    /// One attempted scheduled refresh and its outcome, kept until the user
    /// acknowledges it.
    /// </summary>
    public class ScheduledRefreshRecord
    {
        public string WorkbookKey { get; set; }
        public string WorkbookName { get; set; }
        public DateTime ScheduledFor { get; set; }
        /// <summary>
        /// Only the success wording reads this time; every other outcome reports ScheduledFor
        /// instead.
        /// </summary>
        public DateTime CompletedAt { get; set; }
        public ScheduledRefreshOutcome Outcome { get; set; }
        public string Message { get; set; }
        public int ConnectionsRefreshed { get; set; }
        public bool Acknowledged { get; set; }

        /// <summary>
        /// Success and NothingToRefresh are the two non-failure outcomes. Every other value counts
        /// as a failure, including any value not named in Describe.
        /// </summary>
        public bool IsFailure => Outcome != ScheduledRefreshOutcome.Success
                                 && Outcome != ScheduledRefreshOutcome.NothingToRefresh;

        /// <summary>
        /// Notification wording for this record's outcome.
        /// </summary>
        public string Describe()
        {
            // Times use the 'g' format, which is the current culture's short date followed by its
            // short time.
            switch (Outcome)
            {
                case ScheduledRefreshOutcome.Success:
                    // Plural suffix: 1 gives '1 connection refreshed', while 0 or 3 give '0
                    // connections' or '3 connections'.
                    return $"Scheduled refresh completed at {CompletedAt:g} "
                           + $"({ConnectionsRefreshed} connection{(ConnectionsRefreshed == 1 ? "" : "s")} refreshed). "
                           + "Remember to save the workbook to keep the refreshed data.";
                case ScheduledRefreshOutcome.AuthFailed:
                    return $"Scheduled refresh on {ScheduledFor:g} could not sign in to CalmeRel automatically. "
                           + "Open the CalmeRel plugin and sign in again to re-enable scheduled refresh.";
                case ScheduledRefreshOutcome.NetworkFailed:
                    return $"Scheduled refresh on {ScheduledFor:g} could not reach the CalmeRel server. "
                           + "Check your network or VPN connection.";
                case ScheduledRefreshOutcome.ExcelBusy:
                    return $"Scheduled refresh on {ScheduledFor:g} was skipped because Excel was busy "
                           + "(a dialog was open, or a cell was being edited). Close any dialogs and finish editing before leaving Excel overnight.";
                case ScheduledRefreshOutcome.MissedWindow:
                    return $"Scheduled refresh on {ScheduledFor:g} did not run — the computer was asleep "
                           + "or Excel was closed at that time. Keep the computer plugged in and set it never to sleep, and leave Excel open.";
                case ScheduledRefreshOutcome.NothingToRefresh:
                    // Not a failure: IsFailure is false for this outcome.
                    return $"Scheduled refresh on {ScheduledFor:g} found nothing to refresh — this workbook "
                           + "has no CalmeRel PivotTables. Remove the schedule if you no longer need it.";
                // Any outcome not listed above lands here. A Message with non-whitespace text
                // replaces the generic wording.
                default:
                    if (!string.IsNullOrWhiteSpace(Message))
                        return $"Scheduled refresh on {ScheduledFor:g} failed: {Message}";
                    return $"Scheduled refresh on {ScheduledFor:g} failed for an unknown reason. "
                           + "The plugin log has the detail: My Documents\\ExcelPluginSSO\\Logs.";
            }
        }
    }
}
