/*
 * Checks session, discovery, connection and status-callback calls, plus the argument rules the
 * library applies on each call. Tests start initialized but not connected, with alpha as target 1
 * and beta as target 2, so discovery finds those two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using static CalveVia.Interop.CalFunctions;
using Xunit;

namespace CalveVia.Interop.Tests
{
    public class TargetTests : DeviceTest
    {
        [Fact]
        public void SessionStartsAndEnds()
        {
            IntPtr ids = IntPtr.Zero;
            uint count = 0;
            // After Uninitialize each call shown returns NOT_INITIALIZED, including a second
            // Uninitialize.
            Assert.Equal(Success, Uninitialize());
            Assert.Equal(CALVEVIA_STATUS_NOT_INITIALIZED, GetTargets(ref ids, ref count));
            Assert.Equal(CALVEVIA_STATUS_NOT_INITIALIZED, EstablishConnection(Alpha));
            Assert.Equal(CALVEVIA_STATUS_NOT_INITIALIZED, Uninitialize());
            Assert.Equal(Success, Initialize());
        }

        [Fact]
        public void FindsTargets()
        {
            IntPtr ids = IntPtr.Zero;
            uint count = 0;
            Assert.Equal(Success, GetTargets(ref ids, ref count));
            Assert.Equal(2u, count);
            // ids points to a packed array of 32-bit ids, read at offsets 0 and 4.
            Assert.Equal(new[] { 1, 2 }, new[] { Marshal.ReadInt32(ids), Marshal.ReadInt32(ids, 4) });

            // Each entry holds a target id in the type field and the target's name as its value.
            var all = Entries((IntPtr b, ref uint s) => GetTargetsInfo(b, ref s));
            Assert.Equal(new[] { (1u, "alpha"), (2u, "beta") }, all.Select(e => (e.Type, Text(e.Value))));
            var one = Entries((IntPtr b, ref uint s) => GetTargetInfo(Beta, b, ref s));
            Assert.Equal((2u, "beta"), (one.Single().Type, Text(one.Single().Value)));

            Assert.Equal("beta", Text((IntPtr b, ref uint s) => GetTargetName(Beta, b, ref s)));
            // The unique id read from beta maps back to handle 2 and the name alpha to 1; an
            // unknown name is a bad target id.
            string uid = Text((IntPtr b, ref uint s) => GetTargetUniqueIdentifier(Beta, b, ref s));
            uint handle = 0;
            Assert.Equal(Success, CalveVia_GetTargetHandleFromUniqueId(uid, ref handle));
            Assert.Equal(Beta, handle);
            Assert.Equal(Success, CalveVia_GetTargetHandleFromName("alpha", ref handle));
            Assert.Equal(Alpha, handle);
            Assert.Equal(CALVEVIA_BADTARGETID, CalveVia_GetTargetHandleFromName("gamma", ref handle));
        }

        [Fact]
        public void ConnectsReleasesAndResets()
        {
            var reported = new List<uint>();
            CalveVia_TargetStatusCallback callback = reported.Add;
            uint lastReported = 0, handle = 0, count = 0;
            IntPtr ids = IntPtr.Zero;
            // The ref overload stores the last reported target in lastReported, so connecting Beta
            // sets it to 2.
            Assert.Equal(Success, RegisterTargetStatusCallback(callback, ref lastReported));

            Assert.Equal(Success, EstablishConnection(Beta));
            Assert.Equal(Beta, lastReported);
            Assert.Equal(Success, GetConnectedTargets(ref ids, ref count));
            Assert.Equal((1u, 2), (count, Marshal.ReadInt32(ids)));
            Assert.Equal(Success, GetGatewayHandle(Beta, ref handle));
            Assert.NotEqual(0u, handle);
            Assert.Equal(Success, GetBtilHandle(Beta, ref handle));
            Assert.NotEqual(0u, handle);

            // After unregistering for Alpha, connecting Alpha adds no report while releasing Beta
            // adds one, giving two reports of 2.
            Assert.Equal(Success, UnregisterTargetStatusCallback(Alpha));
            Assert.Equal(Success, EstablishConnection(Alpha));
            Assert.Equal(Success, ReleaseTarget(Beta));
            Assert.Equal(new[] { Beta, Beta }, reported);

            IntPtr memory = Marshal.AllocHGlobal(4);
            // The IntPtr overload writes the last reported id into the 4-byte block, which is
            // re-registered as IntPtr.Zero before the block is freed.
            Assert.Equal(Success, RegisterTargetStatusCallback(callback, memory));
            Assert.Equal(Success, ResetTarget(Alpha));
            Assert.Equal((int)Alpha, Marshal.ReadInt32(memory));
            Assert.Equal(Success, RegisterTargetStatusCallback(callback, IntPtr.Zero));
            Marshal.FreeHGlobal(memory);
            Assert.Equal(new[] { Beta, Beta, Alpha }, reported);
            Assert.Equal(Success, GetConnectedTargets(ref ids, ref count));
            // Resetting Alpha and releasing Beta leave no connected targets.
            Assert.Equal(0u, count);
        }

        [Fact]
        public void LoadsTheLibraryFromAPath()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "CalveVia.dll.so");
            // LoadLibrary returns a non-zero handle for the library file beside the test binaries
            // and zero for a path that does not exist.
            Assert.NotEqual(IntPtr.Zero, Kernel32.LoadLibrary(path));
            Assert.Equal(IntPtr.Zero, Kernel32.LoadLibrary(Path.Combine(AppContext.BaseDirectory, "missing.so")));
        }

        [Fact]
        public void RulesOnEveryCall()
        {
            uint handle = 0, size = 3;
            // Ids 3 and 0 lie outside the two targets.
            Assert.Equal(CALVEVIA_BADTARGETID, EstablishConnection(3));
            Assert.Equal(CALVEVIA_BADTARGETID, GetTargetName(0, IntPtr.Zero, ref size));

            IntPtr buffer = Marshal.AllocHGlobal(3);
            // The 3-byte buffer cannot hold alpha plus its terminator, so the call fails and sets
            // size to the 6 bytes needed.
            Assert.Equal(CALVEVIA_STATUS_INVALID_ARG, GetTargetName(Alpha, buffer, ref size));
            Assert.Equal(6u, size);
            // A null size pointer gives NULL_ARG rather than INVALID_ARG.
            Assert.Equal(CALVEVIA_STATUS_NULL_ARG, GetTargetName(Alpha, buffer, UIntPtr.Zero));
            Marshal.FreeHGlobal(buffer);

            // Alpha is not connected in this test, and each handle call fails with its own code.
            Assert.Equal(CALVEVIA_BAD_GW_CONNECTION, GetGatewayHandle(Alpha, ref handle));
            Assert.Equal(CALVEVIA_BAD_BTIL_CONNECTION, GetBtilHandle(Alpha, ref handle));
        }
    }
}
