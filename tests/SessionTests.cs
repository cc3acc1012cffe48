/*
 * Checks Session's behaviour through its unmanaged-memory API and by inspecting the isolated
 * storage files behind it. Helpers wrap Write and Read in the same allocate, copy and free pattern
 * a caller would use. PutFile and FileBytes reach the stored files directly, so tests can plant
 * corrupt data or confirm the plain text is absent. Each test starts from a cleared session. The
 * staging test changes a process-wide environment variable, so these tests must not run alongside
 * others.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using Splice.Helper.Core;
using Xunit;

namespace Security.Tests
{
    // One class: every test shares the store of the library's assembly, so none may run in parallel.
    public class SessionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this Clear gives every test an empty
        /// session to start from.
        /// </summary>
        public SessionTests()
        {
            Session.Clear();
        }

        static IsolatedStorageFile Store()
        {
            // Uses user and assembly scope, with evidence built from the library assembly's
            // location, so that the store matches the one the session.dat checks expect Session to
            // use.
            return IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly,
                null, new Url(typeof(Session).Assembly.CodeBase));
        }

        static bool Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            IntPtr mem = Marshal.AllocHGlobal(bytes.Length);
            try {
                Marshal.Copy(bytes, 0, mem, bytes.Length);
                return Session.Write(mem, bytes.Length);
            }
            finally {
                Marshal.FreeHGlobal(mem);
            }
        }

        static string Read()
        {
            int length;
            IntPtr mem = Session.Read(out length);
            // No session is reported as a zero pointer, and the helper also asserts the length is
            // 0 in that case before returning null.
            if (mem == IntPtr.Zero) {
                Assert.Equal(0, length);
                return null;
            }
            byte[] bytes = new byte[length];
            Marshal.Copy(mem, bytes, 0, length);
            // Released through Session.Free only after the bytes have been copied out.
            Session.Free(mem);
            return Encoding.UTF8.GetString(bytes);
        }

        static void PutFile(string name, byte[] content)
        {
            // FileMode.Create overwrites any existing file, so planted content fully replaces what
            // Session wrote.
            using (var stream = Store().OpenFile(name, FileMode.Create)) {
                stream.Write(content, 0, content.Length);
            }
        }

        static byte[] FileBytes(string name)
        {
            using (var stream = Store().OpenFile(name, FileMode.Open))
            using (var copy = new MemoryStream()) {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void WriteStoresEncryptedAndReadGivesItBack()
        {
            Assert.True(Write("signed-in user session"));
            string stored = Encoding.UTF8.GetString(FileBytes("session.dat"));
            // Compares the raw file decoded as text against the input, showing the text is not
            // stored in plain form.
            Assert.DoesNotContain("signed-in user session", stored);
            Assert.Equal("signed-in user session", Read());
        }

        [Fact]
        public void ShorterWriteReplacesEarlierSession()
        {
            // Writing a 27-byte session then a 6-byte one checks that no tail of the longer value
            // is left over.
            Assert.True(Write("a much longer first session"));
            Assert.True(Write("second"));
            Assert.Equal("second", Read());
        }

        [Fact]
        public void WriteThatCannotBeDoneReturnsFalse()
        {
            // A null pointer with a negative length must return false rather than throw.
            Assert.False(Session.Write(IntPtr.Zero, -1));
        }

        [Fact]
        public void ClearRemovesSessionAndIsHarmlessTwice()
        {
            Assert.True(Write("to be cleared"));
            Session.Clear();
            Assert.Null(Read());
            Session.Clear();
            Assert.Null(Read());
        }

        [Fact]
        public void EmptyOrCorruptSessionReadsAsNone()
        {
            // An empty file and a file of arbitrary unprotected bytes must both read as no
            // session.
            PutFile("session.dat", new byte[0]);
            Assert.Null(Read());
            PutFile("session.dat", Encoding.UTF8.GetBytes("not protected data"));
            Assert.Null(Read());
        }

        [Fact]
        public void StagingSessionIsKeptApart()
        {
            Assert.True(Write("production"));
            string before = Environment.GetEnvironmentVariable("SPLICE_ENV");
            Environment.SetEnvironmentVariable("SPLICE_ENV", "staging");
            // Statics are per AppDomain, so a fresh domain created after the variable is set sees
            // it anew. The result crosses back through SetData and GetData.
            AppDomain domain = AppDomain.CreateDomain("staging", null, AppDomain.CurrentDomain.SetupInformation);
            try {
                domain.DoCallBack(WriteAndReadInStaging);
                Assert.Equal("staging", domain.GetData("read"));
            }
            finally {
                // Unloading and restoring the variable in finally keeps later tests on the default
                // environment.
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("SPLICE_ENV", before);
            }
            Assert.True(Store().FileExists("session.staging.dat"));
            Assert.Equal("production", Read());
            // The staging file is deleted here because nothing else in these tests removes it.
            Store().DeleteFile("session.staging.dat");
        }

        static void WriteAndReadInStaging()
        {
            Write("staging");
            AppDomain.CurrentDomain.SetData("read", Read());
        }
    }
}
