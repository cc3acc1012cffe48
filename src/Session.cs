using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;

namespace Splice.Helper.Core
{
    /// <summary>
    /// Responsible for reading and writing session data to the local store.
    /// </summary>
    public class Session
    {
        static string SessionFile
        {
            get
            {
                // The comparison is case-sensitive, and an unset variable (null) selects
                // "session.dat".
                return EnvMode == "staging" ? "session.staging.dat" : "session.dat";
            }
        }

        // Read this once since SPLICE_ENV is unlikely to change while we are running.
        static readonly string EnvMode = Environment.GetEnvironmentVariable("SPLICE_ENV");
        const DataProtectionScope EncryptionScope = DataProtectionScope.CurrentUser;
        const int MaxAttempts = 10;
        const int MillisecondsTimeout = 100; // Wait if needed between Retry calls

        /// <summary>
        /// Writes the binary_representation to the local store (overwriting
        /// any extant data).
        /// </summary>
        /// <returns><c>true</c> on success, <c>false</c> otherwise.</returns>
        /// <param name="mem">Pointer to the session representation in memory.</param>
        /// <param name="length">Length in bytes of the session representation.</param>
        public static bool Write(IntPtr mem, int length)
        {
            try {
                return Retry<bool>(() => {
                    byte[] binary_representation = new byte [length];
                    // The copy happens inside the retry, so mem must stay valid for up to all ten
                    // attempts.
                    Marshal.Copy(mem, binary_representation, 0, length);
                    // FileMode.Create truncates an existing file, so a retry after a partial write
                    // starts from empty.
                    using (var store = IsolatedStorageFile.GetUserStoreForAssembly ())
                    using (var stream = store.OpenFile(SessionFile, FileMode.Create)) {
                        // CurrentUser scope means only the same Windows user can unprotect this
                        // data.
                        var protectedData = ProtectedData.Protect(binary_representation, null, EncryptionScope);
                        stream.Write(protectedData, 0, protectedData.Length);
                    }
                    return true;
                });
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Retrieves a session from the local store.
        /// </summary>
        /// <returns>The session.</returns>
        public static IntPtr Read(out int length)
        {
            // length stays 0 whenever IntPtr.Zero is returned.
            length = 0;
            byte[] sessionRepresentation = null;
            try {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly()) {
                    // The file can vanish between this check and the open. The open then throws inside
                    // Retry, and the read gives null.
                    if (store.FileExists(SessionFile)) {
                        sessionRepresentation = ReadSession(store);
                    }
                }
            }
            catch (IsolatedStorageException) { // Store doesn't exist probably, fail reading.
            }
            if (sessionRepresentation != null) {
                // The caller owns this unmanaged block and must release it through Free.
                IntPtr mem = Marshal.AllocHGlobal(sessionRepresentation.Length);
                Marshal.Copy(sessionRepresentation, 0, mem, sessionRepresentation.Length);
                length = sessionRepresentation.Length;
                return mem;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Clears the session from the local store.
        /// </summary>
        public static void Clear()
        {
            try {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly()) {
                    if (store.FileExists(SessionFile)) {
                        // A missing file is not an error, so clearing twice is harmless.
                        store.DeleteFile(SessionFile);
                    }
                }
            }
            catch (IsolatedStorageException) {
                // If this fails, then we didn't have a session. (i.e. Logged out w/o loggin in)
            }
        }

        /// <summary>
        /// Frees a session from memory.
        /// </summary>
        /// <param name="mem">Session to free.</param>
        public static void Free (IntPtr mem)
        {
            Marshal.FreeHGlobal (mem);
        }

        static byte[] ReadSession(IsolatedStorageFile store)
        {
            try {
                return Retry<byte[]>(() => {
                    using (var stream = store.OpenFile(SessionFile, FileMode.Open)) {
                        if (stream.Length == 0) {
                            // A null returned here counts as success and is not retried, so an
                            // empty file reads as no session.
                            return null; // Fail to read if session is empty
                        }
                        byte[] buffer = new byte[stream.Length];
                        int totalBytesRead = 0;
                        while (totalBytesRead < stream.Length) {
                            int bytesRead = stream.Read(buffer, totalBytesRead, (int)stream.Length - totalBytesRead);
                            totalBytesRead += bytesRead;
                            if (bytesRead == 0) {
                                break; // Reached end of file
                            }
                        }
                        // A failed Unprotect throws, so the read is retried and then gives null.
                        return ProtectedData.Unprotect(buffer, null, EncryptionScope);
                    }
                });
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// On Windows especially, session operations may fail intermittently. This is
        /// particularly true when attempting to retrieve a session later in the session
        /// permission, right as they begin clearing or vice versa. We attempt to overcome this by
        /// utilizing simple retry logic. The default behavior is to retry up to ten times before
        /// throwing the last exception encountered.
        /// </summary>
        static T Retry<T>(Func<T> callback)
        {
            // Every attempt runs the whole callback again, so side effects before a throw repeat.
            // Ten attempts with 100 ms pauses wait at most 9 × 100 = 900 ms in total.
            for (int attempt = 0; attempt < MaxAttempts; attempt++) {
                try {
                    return callback.Invoke ();
                }
                catch (Exception e) {
                    // On the last attempt the exception goes out to the caller instead of
                    // sleeping. Write and ReadSession turn it into false or null.
                    if (attempt == MaxAttempts - 1) {
                        throw e;
                    }
                    // Wait if necessary before attempting to process again.
                    Thread.Sleep(MillisecondsTimeout);
                }
            }
            // Reached only if MaxAttempts is zero or less, since otherwise the loop either returns
            // or throws.
            return default(T);
        }
    }
}
