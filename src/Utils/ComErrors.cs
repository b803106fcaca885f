using System.Runtime.InteropServices;

namespace LoginToCalmeRel.Utils
{
    internal static class ComErrors
    {
        private const int VBA_E_IGNORE = unchecked((int)0x800AC472);
        private const int RPC_E_CALL_REJECTED = unchecked((int)0x80010001);
        private const int RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);

        /// <summary>
        /// True when Excel refused the call only because it is busy (a modal dialog, a cell being
        /// edited), so the same call can succeed later.
        /// </summary>
        internal static bool IsTransientBusy(COMException ex)
        {
            if (ex == null) return false;
            return ex.HResult == VBA_E_IGNORE
                   || ex.HResult == RPC_E_CALL_REJECTED
                   || ex.HResult == RPC_E_SERVERCALL_RETRYLATER;
        }
    }
}
