using System;
using System.Runtime.InteropServices;

namespace LoginToCalmeRel.Utils
{
    /// <summary>
    /// Keeps the computer from sleeping while a scheduled refresh waits or runs. The display may
    /// still turn off. The request belongs to the calling thread, so call from one thread.
    /// </summary>
    internal static class PowerManagement
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Whether this add-in currently holds a keep-awake request.
        /// </summary>
        internal static bool IsSleepPrevented { get; private set; }

        /// <summary>
        /// Asks Windows to keep the system awake until AllowSleep. Returns whether it was
        /// granted; logs and returns false rather than throwing.
        /// </summary>
        internal static bool PreventSleep()
        {
            try
            {
                if (SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED) == 0)
                {
                    Logger.LogWarning("PowerManagement: SetThreadExecutionState refused to keep the computer awake");
                    return false;
                }
                IsSleepPrevented = true;
                Logger.LogInfo("PowerManagement: keeping the computer awake");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("PowerManagement.PreventSleep failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Gives up the keep-awake request; harmless when none is held.
        /// </summary>
        internal static void AllowSleep()
        {
            try
            {
                SetThreadExecutionState(ES_CONTINUOUS);
                if (IsSleepPrevented) Logger.LogInfo("PowerManagement: the computer may sleep again");
            }
            catch (Exception ex)
            {
                Logger.LogException("PowerManagement.AllowSleep failed", ex);
            }
            finally
            {
                IsSleepPrevented = false;
            }
        }
    }
}
