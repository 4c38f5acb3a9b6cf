/*
 * Checks transfers between the PC and target 1, work on the device's own files, and the error
 * codes for bad paths and clashes. Each test starts from a fresh pc folder holding a.txt,
 * folder/b.txt and folder/c.txt and a connected Alpha whose files live under targets/alpha.
 * Progress callbacks append each reported percent to a shared list so tests can check what was
 * reported.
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
    public class FileTests : DeviceTest
    {
        /// <summary>
        /// Filled by progress and cleared by tests between steps whose reports they check.
        /// </summary>
        private readonly List<uint> percents = new List<uint>();
        private readonly CalveVia_ProgressCallback progress;
        private readonly string pc = Path.GetFullPath("pc");

        public FileTests() : base(connect: true)
        {
            progress = (target, user, percent, name) => { percents.Add(percent); return 0; };
            // The pc folder is rebuilt each time because a test leaves back.txt and back/ in it.
            if (Directory.Exists(pc)) Directory.Delete(pc, true);
            Directory.CreateDirectory(Path.Combine(pc, "folder"));
            File.WriteAllText(Path.Combine(pc, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(pc, "folder", "b.txt"), "bb");
            File.WriteAllText(Path.Combine(pc, "folder", "c.txt"), "ccc");
        }

        [Fact]
        public void MovesFilesToFromAndWithinTheDevice()
        {
            Assert.Equal(Success, CopyFileToTarget(Alpha, Path.Combine(pc, "a.txt"), "/a.txt", false, progress, IntPtr.Zero));
            // The last reported percent of a finished copy is 100.
            Assert.Equal(100u, percents.Last());
            Assert.Equal(Success, CopyFileWithInTarget(Alpha, "/a.txt", "/a2.txt", false, progress, IntPtr.Zero));
            // The source has no leading slash yet resolves to /a2.txt, which the later check
            // confirms is gone after the move.
            Assert.Equal(Success, MoveFile(Alpha, "a2.txt", "/a3.txt", false, null, IntPtr.Zero));
            Assert.Equal(Success, CopyFileFromTarget(Alpha, "/a3.txt", Path.Combine(pc, "back.txt"), false, null, IntPtr.Zero));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(pc, "back.txt")));
            Assert.False(File.Exists(OnAlpha("a2.txt")));

            percents.Clear();
            Assert.Equal(Success, CopyDirToTarget(Alpha, Path.Combine(pc, "folder"), "/folder", false, progress, IntPtr.Zero));
            // Copying a folder of two files reports 100 once per file.
            Assert.Equal(new uint[] { 100, 100 }, percents);
            Assert.Equal(Success, CopyDirWithInTarget(Alpha, "/folder", "/folder2", false, null, IntPtr.Zero));
            Assert.Equal(Success, MoveDir(Alpha, "/folder2", "/folder3", false, null, IntPtr.Zero));
            Assert.Equal(Success, CopyDirFromTarget(Alpha, "/folder3", Path.Combine(pc, "back"), false, null, IntPtr.Zero));
            Assert.Equal("ccc", File.ReadAllText(Path.Combine(pc, "back", "c.txt")));
            // folder2 must be gone, showing MoveDir moved rather than copied.
            Assert.False(Directory.Exists(OnAlpha("folder2")));
        }

        [Fact]
        public void WorksOnTheDevicesFiles()
        {
            bool exists = false;
            uint size = 0, count = 0;
            Assert.Equal(Success, CreateDir(Alpha, "/docs"));
            File.WriteAllText(OnAlpha("docs/x.txt"), "12345");
            Directory.CreateDirectory(OnAlpha("docs/sub"));
            File.WriteAllText(OnAlpha("docs/sub/y.txt"), "123");

            // GetDirList also fills count; type 2 marks the folder sub and type 1 the file x.txt.
            var list = Entries((IntPtr b, ref uint s) => GetDirList(Alpha, "/docs", b, ref s, ref count));
            Assert.Equal(new[] { (2u, "sub"), (1u, "x.txt") }, list.Select(e => (e.Type, Text(e.Value))));
            Assert.Equal(2u, count);
            Assert.Equal(Success, GetDirSize(Alpha, "/docs", ref size));
            // 8 is x.txt's 5 bytes plus sub/y.txt's 3, so the size includes subfolders.
            Assert.Equal(8u, size);
            Assert.Equal(Success, GetFileSize(Alpha, "/docs/x.txt", ref size));
            Assert.Equal(5u, size);

            IntPtr memory = Marshal.AllocHGlobal(Marshal.SizeOf<CalveVia_FileAttributes>());
            Assert.Equal(Success, GetFileAttributes(Alpha, "/docs", memory));
            var attributes = Marshal.PtrToStructure<CalveVia_FileAttributes>(memory);
            Marshal.FreeHGlobal(memory);
            // For the folder the flags are 1 and CreateTime equals the directory's last write time
            // in Unix seconds.
            Assert.Equal(1ul, attributes.Flags);
            Assert.Equal((ulong)new DateTimeOffset(Directory.GetLastWriteTimeUtc(OnAlpha("docs"))).ToUnixTimeSeconds(), attributes.CreateTime);
            var space = Entries((IntPtr b, ref uint s) => GetEFSInfo(Alpha, "/docs", b, ref s, ref count));
            // Two entries of types 1 and 2, each starting with a 64-bit value; the first must be
            // at least the second.
            Assert.Equal(new[] { 1u, 2u }, space.Select(e => e.Type));
            Assert.True(BitConverter.ToUInt64(space[0].Value) >= BitConverter.ToUInt64(space[1].Value));

            Assert.Equal(Success, RenameDir(Alpha, "/docs", "/papers"));
            Assert.Equal(Success, RenameFile(Alpha, "/papers/x.txt", "/papers/z.txt"));
            Assert.Equal(Success, FileExists(Alpha, "/papers/z.txt", ref exists));
            Assert.True(exists);
            Assert.Equal(Success, DeleteFile(Alpha, "/papers/z.txt"));
            // Deleting with true removes /papers even though sub/y.txt is still inside.
            Assert.Equal(Success, DeleteDir(Alpha, "/papers", true));
            Assert.Equal(Success, DirExists(Alpha, "/papers", ref exists));
            Assert.False(exists);
        }

        [Fact]
        public void FileErrors()
        {
            // Beta is never connected, so CreateDir on it fails.
            Assert.Equal(CALVEVIA_TARGET_NOT_CONNECTED, CreateDir(Beta, "/docs"));
            Assert.Equal(CALVEVIA_FILE_BAD_PCFILETPATH, CopyFileToTarget(Alpha, Path.Combine(pc, "none"), "/a", false, null, IntPtr.Zero));
            // A file given where a folder is expected counts as a bad PC folder path.
            Assert.Equal(CALVEVIA_FILE_BAD_PCFOLDERPATH, CopyDirToTarget(Alpha, Path.Combine(pc, "a.txt"), "/f", false, null, IntPtr.Zero));
            Assert.Equal(CALVEVIA_FILE_BAD_TARGETFILETPATH, CopyFileFromTarget(Alpha, "/none", Path.Combine(pc, "n"), false, null, IntPtr.Zero));
            Assert.Equal(CALVEVIA_FILE_BAD_TARGETFOLDERTPATH, MoveDir(Alpha, "/none", "/n", false, null, IntPtr.Zero));

            File.WriteAllText(OnAlpha("a.txt"), "old");
            // With overwrite false an existing target file is refused; with true the PC copy
            // replaces it.
            Assert.Equal(CALVEVIA_FILE_TARGETFILE_ALREADYEXIST, CopyFileToTarget(Alpha, Path.Combine(pc, "a.txt"), "/a.txt", false, null, IntPtr.Zero));
            Assert.Equal(Success, CopyFileToTarget(Alpha, Path.Combine(pc, "a.txt"), "/a.txt", true, null, IntPtr.Zero));
            Assert.Equal("hello", File.ReadAllText(OnAlpha("a.txt")));
            Directory.CreateDirectory(OnAlpha("folder"));
            Assert.Equal(CALVEVIA_FILE_TARGETFOLDER_ALREADYEXIST, CopyDirToTarget(Alpha, Path.Combine(pc, "folder"), "/folder", false, null, IntPtr.Zero));

            File.WriteAllText(OnAlpha("folder/f.txt"), "f");
            // Without the recursive flag a non-empty folder is not deleted and its file survives.
            Assert.Equal(CALVEVIA_FAILURE, DeleteDir(Alpha, "/folder", false));
            Assert.True(File.Exists(OnAlpha("folder/f.txt")));
        }
    }
}
