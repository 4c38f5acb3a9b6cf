/*
 * Gives each test fresh device folders and an initialized library, plus helpers for the library's
 * size-then-fill buffer calls. The constructor wipes and recreates targets/alpha and targets/beta,
 * initializes and optionally connects target 1; Dispose uninitializes and deletes the folder.
 * Fetch, Text and Entries build on one another to turn such a call into bytes, a string or a list
 * of typed entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using static CalveVia.Interop.CalFunctions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalveVia.Interop.Tests
{
    /// <summary>
    /// Makes two devices, "alpha" (target 1) and "beta" (target 2), in the current directory's
    /// targets folder, and initializes the stand-in on them.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected const uint Alpha = 1, Beta = 2;
        protected const int Success = CALVEVIA_SUCCESS;
        protected readonly string Root = Path.GetFullPath("targets");

        protected delegate int Fill(IntPtr buffer, ref uint size);

        protected DeviceTest(bool connect = false)
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(Path.Combine(Root, "alpha"));
            Directory.CreateDirectory(Path.Combine(Root, "beta"));
            Assert.Equal(Success, Initialize());
            if (connect) Assert.Equal(Success, EstablishConnection(Alpha));
        }

        public void Dispose()
        {
            Uninitialize();
            Directory.Delete(Root, true);
        }

        protected string OnAlpha(string path) => Path.Combine(Root, "alpha", path);

        /// <summary>Asks for the size with a null buffer, then fills a buffer of that size.</summary>
        protected static byte[] Fetch(Fill fill)
        {
            uint size = 0;
            // A null buffer must be rejected with INVALID_ARG while size is set; the extra
            // allocated byte leaves room past the reported size.
            Assert.Equal(CALVEVIA_STATUS_INVALID_ARG, fill(IntPtr.Zero, ref size));
            IntPtr buffer = Marshal.AllocHGlobal((int)size + 1);
            Assert.Equal(Success, fill(buffer, ref size));
            var bytes = new byte[size];
            Marshal.Copy(buffer, bytes, 0, (int)size);
            Marshal.FreeHGlobal(buffer);
            return bytes;
        }

        /// <summary>
        /// Trailing zero bytes are trimmed, so a terminated "beta\0" becomes "beta".
        /// </summary>
        protected static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes).TrimEnd('\0');

        protected static string Text(Fill fill) => Text(Fetch(fill));

        protected static List<(uint Type, byte[] Value)> Entries(Fill fill)
        {
            byte[] bytes = Fetch(fill);
            var entries = new List<(uint, byte[])>();
            // Each entry is a 4-byte type, a 4-byte length and that many value bytes; a length of
            // 5 advances at by 13.
            for (int at = 0; at < bytes.Length; at += 8 + BitConverter.ToInt32(bytes, at + 4))
                entries.Add((BitConverter.ToUInt32(bytes, at), bytes[(at + 8)..(at + 8 + BitConverter.ToInt32(bytes, at + 4))]));
            return entries;
        }
    }
}
