/*
 * Keeps refresh tokens in Credential Manager as Generic credentials, one per key, each stored
 * under a target name made by prepending this store's prefix to the key. Save encodes the token as
 * UTF-8 into an unmanaged buffer and writes it, TryLoad reads it back and decodes it, Delete
 * removes one target, and DeleteAll enumerates every target under the prefix and deletes each one.
 * Buffers returned by the native API are released with CredFree, and token bytes are zeroed after
 * use. Failures are logged and swallowed, and a not-found result is treated as the ordinary empty
 * case.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LoginToCalmeRel.Auth
{
    // Windows Credential Manager (Generic credential) store, one refresh token per key, persisted
    // for the local machine. A token over Credential Manager's 2560-byte limit is skipped with a
    // warning rather than written truncated.
    internal sealed class CredentialManagerTokenStore : IRefreshTokenStore
    {
        /// <summary>
        /// The trailing slash keeps targets readable as prefix plus key, and DeleteAll's wildcard
        /// filter matches on this same prefix.
        /// </summary>
        internal const string DefaultTargetPrefix = "CalmeRelExcelAddin/";
        private readonly string _targetPrefix;

        public CredentialManagerTokenStore() : this(DefaultTargetPrefix) { }

        /// <summary>
        /// Lets a caller choose another prefix, which changes both the targets written and the set
        /// that DeleteAll removes.
        /// </summary>
        internal CredentialManagerTokenStore(string targetPrefix)
        {
            _targetPrefix = targetPrefix;
        }

        /// <summary>
        /// With prefix "P/" and key "k" the target is "P/k"; Save, TryLoad and Delete all go
        /// through here, so they always agree on the name.
        /// </summary>
        private string TargetFor(string key)
        {
            return _targetPrefix + key;
        }

        /// <summary>
        /// Measured in encoded bytes, not characters, so a token of multi-byte UTF-8 characters
        /// reaches the limit with fewer characters.
        /// </summary>
        private const int MaxBlobBytes = 2560;
        private const uint CredTypeGeneric = 0x1;
        private const uint CredPersistLocalMachine = 0x2;
        private const int ErrorNotFound = 1168; // ERROR_NOT_FOUND

        /// <summary>
        /// An empty key or token is ignored, so an existing entry is neither written nor cleared by
        /// such a call.
        /// </summary>
        public void Save(string key, string refreshToken)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(refreshToken)) return;
            byte[] blob = Encoding.UTF8.GetBytes(refreshToken);
            // A 3000-byte token takes this branch, and any previously stored value for the key
            // stays unchanged.
            if (blob.Length > MaxBlobBytes)
            {
                Logger.LogWarning("CredentialManagerTokenStore: refresh token for '" + key + "' is "
                                  + blob.Length + " bytes, over Credential Manager's " + MaxBlobBytes + "; sign-in will not be remembered");
                Array.Clear(blob, 0, blob.Length);
                return;
            }
            // The blob is copied into unmanaged memory because the Credential struct carries the
            // secret as a raw pointer plus a size.
            IntPtr ptr = Marshal.AllocHGlobal(blob.Length);
            try
            {
                Marshal.Copy(blob, 0, ptr, blob.Length);
                var cred = new NativeMethods.Credential
                {
                    Type = CredTypeGeneric,
                    TargetName = TargetFor(key),
                    CredentialBlobSize = (uint)blob.Length,
                    CredentialBlob = ptr,
                    Persist = CredPersistLocalMachine,
                    UserName = "CalmeRel Excel Add-in"
                };
                // The flags argument is 0, so an existing credential with the same target is
                // replaced. The Win32 error is read immediately after the failing call, which
                // SetLastError on the import makes reliable.
                if (NativeMethods.CredWrite(ref cred, 0))
                    Logger.LogDebug("CredentialManagerTokenStore: saved refresh token for '" + key + "'");
                else
                    Logger.LogWarning("CredentialManagerTokenStore: could not save the refresh token for '" + key
                                      + "' (Win32 error " + Marshal.GetLastWin32Error() + ")");
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing it, then clears the managed array, so
                // no plain token bytes remain in either place.
                Marshal.Copy(new byte[blob.Length], 0, ptr, blob.Length);
                Marshal.FreeHGlobal(ptr);
                Array.Clear(blob, 0, blob.Length);
            }
        }

        public bool TryLoad(string key, out string refreshToken)
        {
            refreshToken = null;
            if (string.IsNullOrEmpty(key)) return false;
            IntPtr ptr;
            // On success CredRead allocates the returned structure; every path after this point
            // frees it in the finally block, including the early return for an empty blob.
            if (!NativeMethods.CredRead(TargetFor(key), CredTypeGeneric, 0, out ptr))
            {
                int error = Marshal.GetLastWin32Error();
                // A missing target is the normal state before the first sign-in, so only other
                // errors are logged.
                if (error != ErrorNotFound)
                    Logger.LogWarning("CredentialManagerTokenStore: could not read the refresh token for '" + key + "' (Win32 error " + error + ")");
                return false;
            }
            try
            {
                // PtrToStructure turns the string fields into managed strings, while
                // CredentialBlob remains a pointer into the native buffer, so it has to be copied
                // out before CredFree.
                var cred = Marshal.PtrToStructure<NativeMethods.Credential>(ptr);
                if (cred.CredentialBlobSize == 0) return false;
                byte[] blob = new byte[cred.CredentialBlobSize];
                Marshal.Copy(cred.CredentialBlob, blob, 0, blob.Length);
                refreshToken = Encoding.UTF8.GetString(blob);
                Array.Clear(blob, 0, blob.Length);
                // A blob that decodes to an empty string counts as not found, even though
                // refreshToken is set.
                return !string.IsNullOrEmpty(refreshToken);
            }
            finally
            {
                NativeMethods.CredFree(ptr);
            }
        }

        // Deletes every credential under this store's prefix and logs how many were removed.
        public void DeleteAll()
        {
            uint count;
            IntPtr found;
            // The trailing asterisk is a wildcard, so the filter matches every target that begins
            // with this store's prefix. A not-found error means nothing is stored and the call
            // ends quietly.
            if (!NativeMethods.CredEnumerate(_targetPrefix + "*", 0, out count, out found))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorNotFound)
                    Logger.LogWarning("CredentialManagerTokenStore: could not list the stored refresh tokens (Win32 error " + error + ")");
                return;
            }
            int removed = 0;
            try
            {
                for (int i = 0; i < (long)count; i++)
                {
                    // found points to an array of pointers to credentials, so entry i is read at
                    // byte offset i times the pointer size.
                    var cred = Marshal.PtrToStructure<NativeMethods.Credential>(Marshal.ReadIntPtr(found, i * IntPtr.Size));
                    // A failed delete is skipped without logging, and only successful deletes are
                    // counted.
                    if (NativeMethods.CredDelete(cred.TargetName, CredTypeGeneric, 0)) removed++;
                }
            }
            finally
            {
                NativeMethods.CredFree(found);
            }
            // Nothing is logged when no entry was removed.
            if (removed > 0) Logger.LogInfo("CredentialManagerTokenStore: persistence is off, deleted " + removed + " stored refresh token(s)");
        }

        public void Delete(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // Deleting a key that was never stored fails with not found, which stays silent below.
            if (NativeMethods.CredDelete(TargetFor(key), CredTypeGeneric, 0))
                Logger.LogDebug("CredentialManagerTokenStore: deleted refresh token for '" + key + "'");
            else
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorNotFound) // deleting an absent entry is the normal steady state
                    Logger.LogDebug("CredentialManagerTokenStore: could not delete refresh token for '" + key + "' (Win32 error " + error + ")");
            }
        }

        private static class NativeMethods
        {
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool CredWrite(ref Credential credential, uint flags);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool CredEnumerate(string filter, uint flags, out uint count, out IntPtr credentials);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool CredDelete(string target, uint type, uint flags);

            [DllImport("advapi32.dll")]
            internal static extern void CredFree(IntPtr buffer);

            /// <summary>
            /// Sequential layout must match the native credential structure field for field. With
            /// the Unicode CharSet, the string fields marshal as wide-character pointers to match
            /// the entry points.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct Credential
            {
                public uint Flags;
                public uint Type;
                public string TargetName;
                public string Comment;
                public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
                public uint CredentialBlobSize;
                public IntPtr CredentialBlob;
                public uint Persist;
                public uint AttributeCount;
                public IntPtr Attributes;
                public string TargetAlias;
                public string UserName;
            }
        }
    }
}
