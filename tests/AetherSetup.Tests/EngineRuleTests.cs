/*
 * Checks the engine's rules on a release database built by TestDb. VerifyDatabase reports the
 * first missing piece or digest mismatch. InstallFromDatabase rejects manifests and extracted
 * files that disagree with their recorded SHA-256 digests. ResolveSafeChild refuses paths that
 * leave the base folder. The tests edit database files in place, and TestDb.Seal reseals
 * releases.sha256 when only the inner databaseSha256 check should fail.
 */
using System;
using System.IO;
using Xunit;

namespace AetherSetup.Tests
{
    public class EngineRuleTests
    {
        private readonly InstallerEngine _engine = new InstallerEngine();

        /// <summary>
        /// Rewrites releases.json without resealing it. The Contains assertion stops a mistyped
        /// from text from turning the edit into a no-op that lets later asserts pass for the wrong
        /// reason.
        /// </summary>
        private static void EditReleases(string db, string from, string to)
        {
            string path = Path.Combine(db, "releases.json");
            string json = File.ReadAllText(path);
            Assert.Contains(from, json);
            File.WriteAllText(path, json.Replace(from, to));
        }

        [Fact]
        public void VerifyDatabaseChecksBothDigestsAndFiles()
        {
            string db = TestDb.Create(new[] { "1.1.0" });
            Assert.True(_engine.VerifyDatabase(db).Ok);

            // Only the six covered fields feed databaseSha256: another top-level key changes nothing.
            EditReleases(db, "{\"channel\"", "{\"notes\":\"hand edited\",\"channel\"");
            // The file's bytes changed but releases.sha256 still holds the old digest, so the
            // outer check fails before databaseSha256 is looked at.
            Assert.Equal("SHA-256 verification failed for releases.json (releases.sha256 mismatch).", _engine.VerifyDatabase(db).Error);
            TestDb.Seal(db);
            Assert.True(_engine.VerifyDatabase(db).Ok);

            // channel is a covered field, so after resealing only the embedded databaseSha256
            // disagrees.
            EditReleases(db, "\"channel\":\"stable\"", "\"channel\":\"beta\"");
            TestDb.Seal(db);
            Assert.Equal("Internal databaseSha256 verification failed!", _engine.VerifyDatabase(db).Error);

            // Deleting releases.sha256 and then releases.json shows the check order: the directory
            // first, then releases.json, then releases.sha256.
            File.Delete(Path.Combine(db, "releases.sha256"));
            Assert.Equal("Missing releases.sha256 in " + db, _engine.VerifyDatabase(db).Error);
            File.Delete(Path.Combine(db, "releases.json"));
            Assert.Equal("Missing releases.json in " + db, _engine.VerifyDatabase(db).Error);
            Directory.Delete(db, true);
            Assert.Equal("Release database directory not found: " + db, _engine.VerifyDatabase(db).Error);
        }

        [Fact]
        public void InstallRejectsManifestAndFileMismatches()
        {
            string dir = Path.Combine(TestDb.NewFolder(), "Aether");

            string db = TestDb.Create(new[] { "1.1.0" });
            File.AppendAllText(Path.Combine(db, "manifests", "1.1.0.json"), " ");
            Assert.Equal("Manifest SHA-256 mismatch!", _engine.InstallFromDatabase(db, null, dir, false, null).Error);

            // Replace hits every digest, so both entries gain a leading 0. The error names
            // aether.exe, the first manifest entry, and the manifest's own digest still matches
            // because TestDb hashes it after the edit.
            db = TestDb.Create(new[] { "1.1.0" }, m => m.Replace("\"sha256\":\"", "\"sha256\":\"0"));
            Assert.Equal("Extracted file SHA-256 mismatch: aether.exe", _engine.InstallFromDatabase(db, null, dir, false, null).Error);

            db = TestDb.Create(new[] { "1.1.0" }, m => m.Replace("{\"aether.exe\"", "{\"readme.txt\":{},\"aether.exe\""));
            Assert.Equal("Missing manifest file after extraction: readme.txt", _engine.InstallFromDatabase(db, null, dir, false, null).Error);

            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void ResolveSafeChildKeepsPathsInsideBase()
        {
            string root = TestDb.NewFolder();
            string baseDir = Path.Combine(root, "base");

            Assert.Equal(Path.Combine(baseDir, "bin", "aether.exe"), InstallerEngine.ResolveSafeChild(baseDir, "bin/aether.exe"));
            Assert.Throws<InvalidOperationException>(() => InstallerEngine.ResolveSafeChild(baseDir, "../outside.txt"));
            Assert.Throws<InvalidOperationException>(() => InstallerEngine.ResolveSafeChild(baseDir, Path.Combine(root, "other.txt")));
            // base2 begins with the same text as base, so a plain string prefix test on the full
            // path would accept it.
            Assert.Throws<InvalidOperationException>(() => InstallerEngine.ResolveSafeChild(baseDir, "../base2/x.txt"));
        }
    }
}
