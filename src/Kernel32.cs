/*
 * Exposes the Win32 LoadLibrary call to managed code through P/Invoke.
 */
using System.Runtime.InteropServices;

namespace CalveVia.Interop
{
    public class Kernel32 {
        /// <summary>
        /// Default marshalling applies: the file name goes as ANSI, and SetLastError stays false.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern System.IntPtr LoadLibrary(string fileName);
    }
}
