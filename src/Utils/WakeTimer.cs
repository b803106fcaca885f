/*
 * Keeps one process-wide Win32 waitable timer, under a single lock, to wake the machine at a
 * scheduled local time. Arm creates the timer handle on demand, sets it for a one-shot absolute
 * due time with resume enabled, and records that time. Cancel stops the timer, disposes the handle
 * and clears the record, so the next Arm creates a fresh handle. Failures are logged, and Arm
 * reports them as false.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace LoginToCalmeRel.Utils
{
    /// <summary>
    /// Wakes the machine for the scheduled refresh: a waitable timer armed with the
    /// resume flag brings a sleeping PC back up at the scheduled time.
    /// </summary>
    internal static class WakeTimer
    {
        /// <summary>
        /// Guards _handle and _armedFor together; Arm, Cancel and ArmedFor all take it.
        /// </summary>
        private static readonly object _lock = new object();

        private static SafeWaitHandle _handle;

        // The local time the timer is currently armed for; null when disarmed.
        private static DateTime? _armedFor;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeWaitHandle CreateWaitableTimerW(
            IntPtr lpTimerAttributes, bool bManualReset, string lpTimerName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(
            SafeWaitHandle hTimer,
            [In] ref long pDueTime,
            int lPeriod,
            IntPtr pfnCompletionRoutine,
            IntPtr lpArgToCompletionRoutine,
            bool fResume);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelWaitableTimer(SafeWaitHandle hTimer);

        internal static DateTime? ArmedFor
        {
            get { lock (_lock) return _armedFor; }
        }

        /// <summary>
        /// Arms the wake for <paramref name="localWhen"/> (local time, as the picker is).
        /// Returns whether the request was accepted; logs and returns false otherwise
        /// rather than throwing, because a refused wake must not stop the timer from
        /// working.
        /// </summary>
        internal static bool Arm(DateTime localWhen)
        {
            lock (_lock)
            {
                // The same time is already armed on a live handle, so there is nothing to do.
                if (_armedFor == localWhen && _handle != null && !_handle.IsInvalid)
                    return true;

                try
                {
                    // After Cancel or a failed creation the handle is null, so a new one is made
                    // here.
                    if (_handle == null || _handle.IsInvalid || _handle.IsClosed)
                    {
                        // Auto-reset, unnamed timer with default security.
                        _handle = CreateWaitableTimerW(IntPtr.Zero, bManualReset: false, lpTimerName: null);
                        if (_handle == null || _handle.IsInvalid)
                        {
                            Logger.LogWarning($"WakeTimer: CreateWaitableTimer failed (win32={Marshal.GetLastWin32Error()}); " +
                                "the machine will not be woken for the scheduled refresh");
                            // Dropped so the next Arm tries creating the timer again.
                            _handle = null;
                            return false;
                        }
                    }

                    // A positive due time is absolute, in 100-nanosecond FILETIME units since 1601
                    // UTC. ToUniversalTime treats a DateTime of Unspecified kind as local.
                    long due = localWhen.ToUniversalTime().ToFileTimeUtc();
                    // A period of 0 fires the timer once; fResume asks Windows to wake a sleeping
                    // system when it fires.
                    if (!SetWaitableTimer(_handle, ref due, 0, IntPtr.Zero, IntPtr.Zero, fResume: true))
                    {
                        Logger.LogWarning($"WakeTimer: SetWaitableTimer failed (win32={Marshal.GetLastWin32Error()}); " +
                            "the machine will not be woken for the scheduled refresh");
                        return false;
                    }

                    // Recorded only after the timer accepted the time, so ArmedFor matches an
                    // actual arming.
                    _armedFor = localWhen;
                    Logger.LogInfo($"WakeTimer: armed to wake the machine at {localWhen:g}");
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogException("WakeTimer.Arm failed", ex);
                    return false;
                }
            }
        }

        internal static void Cancel()
        {
            lock (_lock)
            {
                try
                {
                    if (_handle != null && !_handle.IsInvalid && !_handle.IsClosed)
                    {
                        CancelWaitableTimer(_handle);
                        _handle.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("WakeTimer.Cancel failed", ex);
                }
                finally
                {
                    // Cleared even if cancelling threw, so the next Arm always starts with a new
                    // handle.
                    _handle = null;
                    if (_armedFor.HasValue)
                    {
                        Logger.LogDebug("WakeTimer: disarmed");
                        _armedFor = null;
                    }
                }
            }
        }
    }
}
