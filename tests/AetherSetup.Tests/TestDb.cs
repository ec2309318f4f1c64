using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AetherSetup.Tests
{
    /// <summary>
    /// Writes a release database into a fresh temp folder: one zip package and one manifest per
    /// version, releases.json and releases.sha256. The canonical JSON record is written out by
    /// hand here, so the databaseSha256 rule is not checked against the code under test.
    /// </summary>
    internal static class TestDb
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "AetherSetupTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The last version is the latest. Each package holds aether.exe and bin/core.dll, and
        /// editManifest may change the manifest text before its digest is taken.
        /// </summary>
        public static string Create(string[] versions, Func<string, string> editManifest = null)
        {
            string db = NewFolder();
            Directory.CreateDirectory(Path.Combine(db, "packages"));
            Directory.CreateDirectory(Path.Combine(db, "manifests"));
            var releases = new StringBuilder();
            foreach (string v in versions)
            {
                byte[] exe = Encoding.UTF8.GetBytes("aether " + v);
                byte[] core = Encoding.UTF8.GetBytes("core " + v);
                string pkgRel = "packages/aether-" + v + ".zip";
                using (var zip = ZipFile.Open(Path.Combine(db, pkgRel), ZipArchiveMode.Create))
                {
                    using (var s = zip.CreateEntry("aether.exe").Open()) s.Write(exe, 0, exe.Length);
                    using (var s = zip.CreateEntry("bin/core.dll").Open()) s.Write(core, 0, core.Length);
                }
                string manifest = "{\"files\":{\"aether.exe\":{\"sha256\":\"" + Sha(exe) + "\"},\"bin/core.dll\":{\"sha256\":\"" + Sha(core) + "\"}}}";
                if (editManifest != null) manifest = editManifest(manifest);
                string manRel = "manifests/" + v + ".json";
                File.WriteAllText(Path.Combine(db, manRel), manifest);

                if (releases.Length > 0) releases.Append(',');
                releases.Append("{\"manifestPath\":\"" + manRel + "\",\"manifestSha256\":\"" + Sha(File.ReadAllBytes(Path.Combine(db, manRel)))
                    + "\",\"packagePath\":\"" + pkgRel + "\",\"packageSha256\":\"" + Sha(File.ReadAllBytes(Path.Combine(db, pkgRel)))
                    + "\",\"version\":\"" + v + "\"}");
            }
            string canonical = "{\"channel\":\"stable\",\"latestVersion\":\"" + versions.Last() + "\",\"product\":\"Aether Browser\",\"releases\":["
                + releases + "],\"schema\":1,\"updatedAt\":\"2026-12-01T00:00:00Z\"}";
            string json = canonical.Substring(0, canonical.Length - 1) + ",\"databaseSha256\":\"" + Sha(Encoding.UTF8.GetBytes(canonical)) + "\"}";
            File.WriteAllText(Path.Combine(db, "releases.json"), json);
            Seal(db);
            return db;
        }

        /// <summary>Writes releases.sha256 for the current bytes of releases.json.</summary>
        public static void Seal(string db)
        {
            File.WriteAllText(Path.Combine(db, "releases.sha256"), Sha(File.ReadAllBytes(Path.Combine(db, "releases.json"))) + "  releases.json\n");
        }

        public static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Runs the built AetherSetup.exe, under mono off Windows, with HOME in a temp folder so
        /// its registry writes stay there. Returns the exit code, standard output and error.
        /// </summary>
        public static Tuple<int, string, string> RunSetup(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AetherSetup.exe");
            string argText = string.Join(" ", args.Select(a => "\"" + a + "\""));
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + argText : argText)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["HOME"] = NewFolder();
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, output, err.Result);
            }
        }
    }
}
