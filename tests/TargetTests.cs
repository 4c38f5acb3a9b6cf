using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CalveVia.Interop;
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
            Assert.Equal(Success, CalFunctions.GetTargets(ref ids, ref count));
            Assert.Equal(Success, CalFunctions.Uninitialize());
            Assert.Equal(CalFunctions.CALVEVIA_STATUS_NOT_INITIALIZED, CalFunctions.GetTargets(ref ids, ref count));
            Assert.Equal(Success, CalFunctions.Initialize());
        }

        [Fact]
        public void FindsTargets()
        {
            IntPtr ids = IntPtr.Zero;
            uint count = 0;
            Assert.Equal(Success, CalFunctions.GetTargets(ref ids, ref count));
            Assert.Equal(2u, count);
            Assert.Equal(new[] { 1, 2 }, new[] { Marshal.ReadInt32(ids), Marshal.ReadInt32(ids, 4) });

            var all = Entries((IntPtr b, ref uint s) => CalFunctions.GetTargetsInfo(b, ref s));
            Assert.Equal(new[] { (1u, "alpha"), (2u, "beta") }, all.Select(e => (e.Type, Text(e.Value))));
            var one = Entries((IntPtr b, ref uint s) => CalFunctions.GetTargetInfo(Beta, b, ref s));
            Assert.Equal((2u, "beta"), (one.Single().Type, Text(one.Single().Value)));

            Assert.Equal("beta", Text((IntPtr b, ref uint s) => CalFunctions.GetTargetName(Beta, b, ref s)));
            string uid = Text((IntPtr b, ref uint s) => CalFunctions.GetTargetUniqueIdentifier(Beta, b, ref s));
            uint handle = 0;
            Assert.Equal(Success, CalFunctions.CalveVia_GetTargetHandleFromUniqueId(uid, ref handle));
            Assert.Equal(Beta, handle);
            Assert.Equal(Success, CalFunctions.CalveVia_GetTargetHandleFromName("alpha", ref handle));
            Assert.Equal(Alpha, handle);
            Assert.Equal(CalFunctions.CALVEVIA_BADTARGETID, CalFunctions.CalveVia_GetTargetHandleFromName("gamma", ref handle));

            IntPtr memory = Marshal.AllocHGlobal(64);
            try
            {
                Marshal.WriteInt32(memory, 64);
                Assert.Equal(Success, CalFunctions.GetTargetName(Alpha, memory + 4, (UIntPtr)(ulong)memory));
                Assert.Equal("alpha", Marshal.PtrToStringUTF8(memory + 4));
                Assert.Equal(Success, CalFunctions.GetTargets(ref ids, (UIntPtr)(ulong)memory));
                Assert.Equal(2, Marshal.ReadInt32(memory));
            }
            finally { Marshal.FreeHGlobal(memory); }
        }

        [Fact]
        public void ConnectsReleasesAndResets()
        {
            var reported = new List<uint>();
            CalFunctions.CalveVia_TargetStatusCallback callback = reported.Add;
            uint lastReported = 0, handle = 0, count = 0;
            IntPtr ids = IntPtr.Zero;
            Assert.Equal(Success, CalFunctions.RegisterTargetStatusCallback(callback, ref lastReported));

            Assert.Equal(Success, CalFunctions.EstablishConnection(Beta));
            Assert.Equal(Beta, lastReported);
            Assert.Equal(Success, CalFunctions.GetConnectedTargets(ref ids, ref count));
            Assert.Equal((1u, 2), (count, Marshal.ReadInt32(ids)));
            Assert.Equal(Success, CalFunctions.GetGatewayHandle(Beta, ref handle));
            Assert.NotEqual(0u, handle);
            Assert.Equal(Success, CalFunctions.GetBtilHandle(Beta, ref handle));
            Assert.NotEqual(0u, handle);

            Assert.Equal(Success, CalFunctions.UnregisterTargetStatusCallback(Alpha));
            Assert.Equal(Success, CalFunctions.EstablishConnection(Alpha));
            Assert.Equal(Success, CalFunctions.ReleaseTarget(Beta));
            Assert.Equal(new[] { Beta, Beta }, reported);

            IntPtr memory = Marshal.AllocHGlobal(4);
            try
            {
                Assert.Equal(Success, CalFunctions.RegisterTargetStatusCallback(callback, memory));
                Assert.Equal(Success, CalFunctions.ResetTarget(Alpha));
                Assert.Equal((int)Alpha, Marshal.ReadInt32(memory));
                Assert.Equal(new[] { Beta, Beta, Alpha }, reported);
                Assert.Equal(Success, CalFunctions.GetConnectedTargets(ref ids, ref count));
                Assert.Equal(0u, count);
                Assert.Equal(Success, CalFunctions.RegisterTargetStatusCallback(callback, IntPtr.Zero));
            }
            finally { Marshal.FreeHGlobal(memory); }
        }

        [Fact]
        public void LoadsTheLibraryFromAPath()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "CalveVia.dll.so");
            Assert.NotEqual(IntPtr.Zero, Kernel32.LoadLibrary(path));
            Assert.Equal(IntPtr.Zero, Kernel32.LoadLibrary(Path.Combine(AppContext.BaseDirectory, "missing.so")));
        }

        [Fact]
        public void RulesOnEveryCall()
        {
            uint handle = 0, size = 3;
            Assert.Equal(Success, CalFunctions.Uninitialize());
            Assert.Equal(CalFunctions.CALVEVIA_STATUS_NOT_INITIALIZED, CalFunctions.EstablishConnection(Alpha));
            Assert.Equal(CalFunctions.CALVEVIA_STATUS_NOT_INITIALIZED, CalFunctions.Uninitialize());
            Assert.Equal(Success, CalFunctions.Initialize());

            Assert.Equal(CalFunctions.CALVEVIA_BADTARGETID, CalFunctions.EstablishConnection(3));
            Assert.Equal(CalFunctions.CALVEVIA_BADTARGETID, CalFunctions.GetTargetName(0, IntPtr.Zero, ref size));

            IntPtr buffer = Marshal.AllocHGlobal(3);
            try
            {
                Assert.Equal(CalFunctions.CALVEVIA_STATUS_INVALID_ARG, CalFunctions.GetTargetName(Alpha, buffer, ref size));
                Assert.Equal(6u, size);
                Assert.Equal(CalFunctions.CALVEVIA_STATUS_NULL_ARG, CalFunctions.GetTargetName(Alpha, buffer, UIntPtr.Zero));
            }
            finally { Marshal.FreeHGlobal(buffer); }

            Assert.Equal(CalFunctions.CALVEVIA_BAD_GW_CONNECTION, CalFunctions.GetGatewayHandle(Alpha, ref handle));
            Assert.Equal(CalFunctions.CALVEVIA_BAD_BTIL_CONNECTION, CalFunctions.GetBtilHandle(Alpha, ref handle));
        }
    }
}
