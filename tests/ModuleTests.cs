/*
 * Checks module, collection, volume and feature calls on connected target 1. The constructor adds
 * fs and sys folders on the device and a PC package folder holding game.mif, whose first line is
 * the version, and game.mod. Sizes and strings are read through the base class's size-then-fill
 * helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using static CalveVia.Interop.CalFunctions;
using Xunit;

namespace CalveVia.Interop.Tests
{
    public class ModuleTests : DeviceTest
    {
        private readonly string package = Path.GetFullPath(Path.Combine("pc", "game"));

        public ModuleTests() : base(connect: true)
        {
            Directory.CreateDirectory(OnAlpha("fs"));
            Directory.CreateDirectory(OnAlpha("sys"));
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "game.mif"), "2.1\nname=game\n");
            File.WriteAllText(Path.Combine(package, "game.mod"), "code");
        }

        [Fact]
        public void InstallsRegistersAndUninstallsModules()
        {
            bool exists = false;
            uint count = 0, last = 0;
            var volumes = Entries((IntPtr b, ref uint s) => GetVolumes(Alpha, b, ref count, ref s));
            // The two device folders come back as volumes, with the type field holding 0 and 1.
            Assert.Equal(new[] { (0u, "fs"), (1u, "sys") }, volumes.Select(e => (e.Type, Text(e.Value))));

            CalveVia_ProgressCallback progress = (t, u, percent, m) => { last = percent; return 0; };
            // Installs into the collection games; the callback keeps only the latest percent,
            // which must end at 100.
            Assert.Equal(Success, InstallPackage(Alpha, package, 1, "games", progress, IntPtr.Zero));
            Assert.Equal(100u, last);
            Assert.Equal(Success, ModuleExists(Alpha, "game", "games", ref exists));
            Assert.True(exists);
            // The version is the mif's first line, 2.1, without the rest of the file.
            Assert.Equal("2.1", Text((IntPtr b, ref uint s) => GetModVersion(Alpha, "game", "games", b, ref s)));

            File.WriteAllText(OnAlpha("fs/tool.mif"), "0.9");
            File.WriteAllText(OnAlpha("fs/tool.mod"), "tool");
            // A module registered with no collection is found with a null collection and is listed
            // under default beside games.
            Assert.Equal(Success, RegisterMod(Alpha, "/fs/tool.mif", "/fs/tool.mod", null));
            Assert.Equal("0.9", Text((IntPtr b, ref uint s) => GetModVersion(Alpha, "tool", null, b, ref s)));
            var collections = Entries((IntPtr b, ref uint s) => GetCollections(Alpha, b, ref count, ref s));
            Assert.Equal(new[] { "default", "games" }, collections.Select(e => Text(e.Value)));

            Assert.Equal(Success, UninstallModule(Alpha, "game", 1, "games", null, IntPtr.Zero));
            Assert.Equal(Success, ModuleExists(Alpha, "game", "games", ref exists));
            Assert.False(exists);
        }

        [Fact]
        public void InstallsAndUninstallsFeatures()
        {
            bool installed = false;
            uint size = 16;
            // The ref string overload gets a 15-space string and capacity 16; its result must
            // match the file written to features/default/remote and the IntPtr overload's result.
            string version = new string(' ', 15);
            Assert.Equal(Success, InstallFeature(Alpha, "remote", null));
            Assert.Equal(Success, IsFeatureInstalled(Alpha, "remote", ref installed, null));
            Assert.True(installed);
            Assert.Equal(Success, GetFeatureVersion(Alpha, "remote", ref version, ref size, null));
            Assert.Equal(File.ReadAllText(OnAlpha("features/default/remote")), version);
            Assert.Equal(version, Text((IntPtr b, ref uint s) => GetFeatureVersion(Alpha, "remote", b, ref s, null)));
            Assert.Equal(Success, UninstallFeature(Alpha, "remote", null));
            Assert.Equal(Success, IsFeatureInstalled(Alpha, "remote", ref installed, null));
            Assert.False(installed);
        }

        [Fact]
        public void ModuleAndFeatureErrors()
        {
            uint size = 0;
            // Package errors are a missing folder and a 2 where 1 succeeds elsewhere; then lookups
            // of a module that was never installed.
            Assert.Equal(CALVEVIA_BAD_PCFILEORFOLDERPATH, InstallPackage(Alpha, package + "x", 0, null, null, IntPtr.Zero));
            Assert.Equal(CALVEVIA_STATUS_INVALID_ARG, InstallPackage(Alpha, package, 2, null, null, IntPtr.Zero));
            Assert.Equal(CALVEVIA_MODULE_MODULENOTFOUND, UninstallModule(Alpha, "game", 0, null, null, IntPtr.Zero));
            Assert.Equal(CALVEVIA_MODULE_MODULENOTFOUND, GetModVersion(Alpha, "game", null, IntPtr.Zero, ref size));
            Assert.Equal(CALVEVIA_FILE_BAD_TARGETFILETPATH, RegisterMod(Alpha, "/fs/x.mif", "/fs/x.mod", null));
            // Feature names that are empty or contain a slash are rejected, and a feature never
            // installed has no version.
            Assert.Equal(CALVEVIA_INVALID_FEATURE_NAME, InstallFeature(Alpha, "a/b", null));
            Assert.Equal(CALVEVIA_INVALID_FEATURE_NAME, InstallFeature(Alpha, "", null));
            Assert.Equal(CALVEVIA_FEATURE_NOT_INSTALLED, GetFeatureVersion(Alpha, "remote", IntPtr.Zero, ref size, null));
        }
    }
}
