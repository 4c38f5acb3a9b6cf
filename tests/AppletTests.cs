/*
 * Drives applet, event, logging and screen calls against target 1 and checks each status and
 * result. The constructor connects Alpha, so each test starts on a connected device. Logging and
 * screen tests register delegates that collect what the library calls back with, then read the
 * data by id or index. The last test checks the codes returned for calls made in the wrong state.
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
    public class AppletTests : DeviceTest
    {
        private const uint Tester = AEECLSID_EVENTTESTER, Sicp = AEECLSID_SICPAPPLET;

        public AppletTests() : base(connect: true) { }

        [Fact]
        public void StartsSuspendsAndResumesAppletsAndPrograms()
        {
            uint cls = 0, program = 0;
            bool running = false;
            Assert.Equal(Success, StartApplet(Alpha, Tester, "", 0));
            Assert.Equal(Success, StartApplet(Alpha, Sicp, "", 7));
            // Sicp was started second and is in front, so suspend reports Sicp in cls and leaves
            // Tester in front; resume brings Sicp back.
            Assert.Equal(Success, SuspendApplet(Alpha, ref cls));
            Assert.Equal(Sicp, cls);
            Assert.Equal(Success, GetForegroundAppId(Alpha, ref cls));
            Assert.Equal(Tester, cls);
            Assert.Equal(Success, ResumeApplet(Alpha));
            Assert.Equal(Success, GetForegroundAppId(Alpha, ref cls));
            Assert.Equal(Sicp, cls);

            IntPtr memory = Marshal.AllocHGlobal(Marshal.SizeOf<CalveVia_RunningAppInfo>());
            Assert.Equal(Success, GetRunningAppletInfo(Alpha, Sicp, memory));
            var info = Marshal.PtrToStructure<CalveVia_RunningAppInfo>(memory);
            Marshal.FreeHGlobal(memory);
            // nAppItemAppInfo must equal the 7 passed when Sicp was started, and the start time in
            // Unix seconds must lie 0 to 60 seconds before now.
            Assert.Equal((1u, 7u, Sicp), (info.nAppItemState, info.nAppItemAppInfo, info.nAppItemCurrentRunningAppCLSID));
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - info.nAppItemStartTime, 0, 60);
            Assert.Equal(Success, StopApplet(Alpha, Sicp));
            Assert.Equal(Success, IsAppletRunning(Alpha, Sicp, ref running));
            Assert.False(running);

            // An empty file is written into alpha's folder so that the device path /tool.exe
            // exists.
            File.WriteAllText(OnAlpha("tool.exe"), "");
            Assert.Equal(Success, StartCSProgram(Alpha, "/tool.exe", "-v", ref program));
            Assert.NotEqual(0u, program);
            // Resetting drops the connection, so it is re-established before asking again; both
            // the program and Tester must have stopped across the reset.
            Assert.Equal(Success, ResetTarget(Alpha));
            Assert.Equal(Success, EstablishConnection(Alpha));
            Assert.Equal(Success, IsCSProgramRunning(Alpha, program, ref running));
            Assert.False(running);
            Assert.Equal(Success, IsAppletRunning(Alpha, Tester, ref running));
            Assert.False(running);
            Assert.Equal(Success, StartCSProgram(Alpha, "/tool.exe", "", ref program));
            Assert.Equal(Success, StopCSProgram(Alpha, program));
            Assert.Equal(Success, IsCSProgramRunning(Alpha, program, ref running));
            Assert.False(running);
        }

        [Fact]
        public void LogsTheKeysAndEventsSent()
        {
            // The callback records only id, size and user value; the text is pulled afterward with
            // GetLogData.
            var messages = new List<(uint Id, uint Size, uint User)>();
            OnLogDataAvailable log = (target, id, size, user) => messages.Add((id, size, user));
            Assert.Equal(Success, EnableLogging(Alpha, log, 42));
            Assert.Equal(Success, StartApplet(Alpha, Tester, "", 0));
            Assert.Equal(Success, SendKeyPress(Alpha, AVK_SELECT, WAITTIME));
            Assert.Equal(Success, SendBrewStringEvent(Alpha, Tester, EVT_USER, "hi there", 8));

            var lines = messages.Select(m =>
            {
                IntPtr buffer = Marshal.AllocHGlobal((int)m.Size);
                Assert.Equal(Success, GetLogData(Alpha, m.Id, buffer));
                string line = Marshal.PtrToStringUTF8(buffer);
                Marshal.FreeHGlobal(buffer);
                // Each size counts the text plus its terminating zero, so a 12-character line has
                // size 13; every message carries the 42 given at registration.
                Assert.Equal((42u, m.Size), (m.User, (uint)line.Length + 1));
                return line;
            }).ToList();
            Assert.Equal(2, lines.Count);
            Assert.Contains("0033645C", lines[0]);
            Assert.Contains("E135", lines[0]);
            Assert.EndsWith("hi there", lines[1]);

            // After StopLogging a posted event adds no message; deregistering needs the delegate
            // that was registered, so a fresh lambda is rejected.
            Assert.Equal(Success, StopLogging(Alpha));
            Assert.Equal(Success, PostEvent(Alpha, Tester, EVT_USER, 1, 2));
            Assert.Equal(2, messages.Count);
            Assert.Equal(CALVEVIA_STATUS_INVALID_ARG, DeRegisterLogging(Alpha, (t, i, s, u) => { }));
            Assert.Equal(Success, DeRegisterLogging(Alpha, log));
        }

        [Fact]
        public void SendsScreenUpdates()
        {
            int calls = 0;
            OnScreenUpdateAvailable update = (user, target, screen, info) => calls++;
            // The buffer is 352*220 = 77440 bytes; only indexes 0 through 352*219 = 77088 go into
            // the screen file, with marker values at both ends.
            var pixels = new byte[352 * 220];
            pixels[0] = 7;
            pixels[352 * 219] = 9;
            File.WriteAllBytes(OnAlpha("screen"), pixels[..(352 * 219 + 1)]);
            Assert.Equal(Success, EnableScreenUpdate(Alpha, update, IntPtr.Zero));
            Assert.Equal(Success, SendKeyPress(Alpha, AVK_1, 0));
            // One key press leads to two screen-update callbacks.
            Assert.Equal(2, calls);

            // Prefilled with 1s so that matching pixels afterward shows the call overwrote the
            // whole buffer, including zeros past the file's last byte.
            var read = Enumerable.Repeat((byte)1, pixels.Length).ToArray();
            IntPtr buffer = Marshal.AllocHGlobal(pixels.Length), memory = Marshal.AllocHGlobal(28);
            Marshal.Copy(read, 0, buffer, read.Length);
            Assert.Equal(Success, GetScreenUpdate(Alpha, 0, buffer, memory));
            var info = Marshal.PtrToStructure<CalveVia_BitmapInfo>(memory);
            Marshal.Copy(buffer, read, 0, read.Length);
            Marshal.FreeHGlobal(buffer);
            Marshal.FreeHGlobal(memory);
            // Width 176 at 2 bytes per pixel gives the pitch of 352 bytes per row.
            Assert.Equal((176u, 220u, 352u, 2u), (info.width, info.height, info.pitch, info.byteperpixel));
            Assert.Equal(pixels, read);
            Assert.Equal(Success, CancelScreenUpdate(Alpha, 0));
            // Once update 0 is cancelled, another key press adds no callback.
            Assert.Equal(Success, SendKeyPress(Alpha, AVK_1, 0));
            Assert.Equal(2, calls);
        }

        [Fact]
        public void EventLogAndScreenErrors()
        {
            uint cls = 0;
            // No applet is running here, log id 1 and screen index 1 were never produced, and Beta
            // was never connected.
            Assert.Equal(SYSTEMEXTENSION_STATUS_APPNOTRUNNING, SendBrewEvent(Alpha, Tester, EVT_USER, 0, 0));
            Assert.Equal(SYSTEMEXTENSION_STATUS_APPNOTRUNNING, SuspendApplet(Alpha, ref cls));
            Assert.Equal(CALVEVIA_LOG_DATANOTAVAILABLE, GetLogData(Alpha, 1, IntPtr.Zero));
            Assert.Equal(CALVEVIA_STATUS_INVALID_ARG, GetScreenUpdate(Alpha, 1, IntPtr.Zero, IntPtr.Zero));
            Assert.Equal(CALVEVIA_TARGET_NOT_CONNECTED, StartApplet(Beta, Tester, "", 0));
        }
    }
}
