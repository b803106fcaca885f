using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LoginToCalmeRel.Models;
using LoginToCalmeRel.Utils;

namespace LoginToCalmeRel.Services
{
    internal static class RefreshFailureClassifier
    {
        /// <summary>
        /// Maps a failed scheduled refresh to its outcome: a refused sign-in is AuthFailed, an
        /// unreachable or timed-out server NetworkFailed, a busy Excel ExcelBusy, anything else
        /// Error. Wrapped and aggregated exceptions are looked through.
        /// </summary>
        internal static ScheduledRefreshOutcome Classify(Exception ex)
        {
            switch (ex)
            {
                case null:
                    return ScheduledRefreshOutcome.Error;
                case CalmeRelAuthenticationException _:
                    return ScheduledRefreshOutcome.AuthFailed;
                // HttpClient reports its own timeout as a cancelled task.
                case HttpRequestException _:
                case WebException _:
                case SocketException _:
                case TaskCanceledException _:
                    return ScheduledRefreshOutcome.NetworkFailed;
                case COMException com when ComErrors.IsTransientBusy(com):
                    return ScheduledRefreshOutcome.ExcelBusy;
                case AggregateException aggregate:
                    foreach (var inner in aggregate.Flatten().InnerExceptions)
                    {
                        var outcome = Classify(inner);
                        if (outcome != ScheduledRefreshOutcome.Error) return outcome;
                    }
                    return ScheduledRefreshOutcome.Error;
                default:
                    return Classify(ex.InnerException);
            }
        }
    }
}
