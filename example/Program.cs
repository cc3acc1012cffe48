/*
 * Runs a command-line demo of Session that takes the caller's side of its memory contract. "write
 * TEXT" copies the text's UTF-8 bytes into unmanaged memory and prints whether Session.Write
 * accepted them. "read" copies the returned block out, frees it and prints its length and text.
 * "clear" calls Session.Clear.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Splice.Helper.Core;

namespace Security.Example
{
    /// <summary>
    /// Plays the caller's part: hands Session raw memory and takes it back.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            // Any other argument count, such as "write" with no text, falls through to the usage
            // message.
            if (command == "write" && args.Length == 2) {
                byte[] bytes = Encoding.UTF8.GetBytes(args[1]);
                IntPtr mem = Marshal.AllocHGlobal(bytes.Length);
                try {
                    Marshal.Copy(bytes, 0, mem, bytes.Length);
                    Console.WriteLine(Session.Write(mem, bytes.Length));
                }
                finally {
                    // Runs in finally, so the buffer is released even if Session.Write throws.
                    Marshal.FreeHGlobal(mem);
                }
                return 0;
            }
            if (command == "read") {
                int length;
                IntPtr mem = Session.Read(out length);
                byte[] bytes = new byte[length];
                // A zero pointer means nothing was returned, so the copy and Free are skipped and
                // the empty array prints as blank text.
                if (mem != IntPtr.Zero) {
                    Marshal.Copy(mem, bytes, 0, length);
                    // Freed only after Marshal.Copy has finished reading the block.
                    Session.Free(mem);
                }
                Console.WriteLine(length);
                Console.WriteLine(Encoding.UTF8.GetString(bytes));
                return 0;
            }
            if (command == "clear") {
                Session.Clear();
                return 0;
            }
            Console.Error.WriteLine("usage: Example.exe write TEXT | read | clear");
            // Exit code 2 marks bad arguments, as opposed to 0 for every recognised command.
            return 2;
        }
    }
}
