/*
 * Runs the built setup as a separate process in silent mode and checks its exit codes, installed
 * files and output, then calls InstallerEngine directly to check the default-browser registry
 * entry. RunSetup returns the exit code, standard output and standard error as Item1, Item2 and
 * Item3.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace AetherSetup.Tests
{
    public class SilentInstallTests
    {
        [Fact]
        public void SilentInstallGivesExitCodes()
        {
            string db = TestDb.Create(new[] { "1.0.0", "1.1.0" });
            string dir = Path.Combine(TestDb.NewFolder(), "Aether");

            // These tests use both the -- and / option prefixes, and both /noshortcuts and
            // --no-shortcuts.
            var ok = TestDb.RunSetup("--silent", "--db=" + db, "--dir=" + dir, "/noshortcuts");
            Assert.Equal(0, ok.Item1);
            Assert.Equal("aether 1.1.0", File.ReadAllText(Path.Combine(dir, "aether.exe")));
            Assert.Equal("core 1.1.0", File.ReadAllText(Path.Combine(dir, "bin", "core.dll")));
            string[] lines = ok.Item2.Trim().Split('\n');
            Assert.StartsWith("[AetherSetup] Installed v1.1.0 to " + dir, lines[lines.Length - 1]);

            // An empty folder as database gives exit code 2, while the corrupted package below
            // gives 3, so database failures and install failures are told apart.
            var badDb = TestDb.RunSetup("/silent", "/db=" + TestDb.NewFolder(), "/dir=" + dir);
            Assert.Equal(2, badDb.Item1);
            Assert.Contains("Missing releases.json", badDb.Item3);

            File.AppendAllText(Path.Combine(db, "packages", "aether-1.1.0.zip"), "x");
            var badPkg = TestDb.RunSetup("--silent", "--db=" + db, "--dir=" + dir, "/noshortcuts");
            Assert.Equal(3, badPkg.Item1);
            Assert.Contains("Package SHA-256 mismatch!", badPkg.Item3);
        }

        [Fact]
        public void VersionFlagChoosesRelease()
        {
            string db = TestDb.Create(new[] { "1.0.0", "1.1.0" });
            string dir = Path.Combine(TestDb.NewFolder(), "Aether");

            var older = TestDb.RunSetup("--silent", "--db=" + db, "--dir=" + dir, "/version=1.0.0", "--no-shortcuts");
            Assert.Equal(0, older.Item1);
            Assert.Equal("aether 1.0.0", File.ReadAllText(Path.Combine(dir, "aether.exe")));

            // 1.0 is not taken as a prefix of 1.0.0: the version must match exactly.
            var missing = TestDb.RunSetup("--silent", "--db=" + db, "--dir=" + dir, "--version=1.0", "--no-shortcuts");
            Assert.Equal(3, missing.Item1);
            Assert.Contains("Requested version not found in database: 1.0", missing.Item3);
        }

        [Fact]
        public void InstallRegistersDefaultBrowser()
        {
            string db = TestDb.Create(new[] { "1.1.0" });
            string dir = Path.Combine(TestDb.NewFolder(), "Aether Browser");

            var result = new InstallerEngine().InstallFromDatabase(db, null, dir, false, null);

            Assert.True(result.Ok, result.Error);
            // The key name has no space though the install folder does, and the command quotes
            // both the executable path and %1.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Clients\StartMenuInternet\AetherBrowser\shell\open\command"))
                Assert.Equal("\"" + Path.Combine(dir, "aether.exe") + "\" \"%1\"", key.GetValue(""));
        }
    }
}
