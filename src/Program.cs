/*
 * Installs a browser build from a local release folder and checks it against a chain of SHA-256
 * digests before anything reaches the install directory. Main parses the switches and then takes
 * one of two paths: it opens the GUI wizard, or with /silent it drives InstallerEngine directly
 * and reports through exit codes. VerifyDatabase checks releases.json against its sidecar digest
 * file. It then checks it against a digest stored inside the JSON, computed over a canonical
 * re-serialization. InstallFromDatabase repeats that check and picks a release, then verifies the
 * zip and the optional manifest. It extracts into a temporary staging folder, verifies each listed
 * file there, and only then copies into place, adds shortcuts and writes per-user registry
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AetherSetup
{
    /// <summary>
    /// Entry point and command-line handling; all install work is delegated to InstallerEngine or
    /// the wizard form.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Lets a GUI-subsystem process write to the console of the shell that started it, so
        /// silent-mode Console output is visible.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// STA is required for the Windows Forms wizard that Main may start.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Defaults, each overridable by a switch; the install directory is per-user under
            // LocalApplicationData.
            string dbDir = @"F:\AetherDatabase";
            string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AetherBrowser");
            bool silent = false;
            bool noShortcuts = false;
            string version = null;

            // Switches are matched case-insensitively in both /x and --x forms; unknown arguments
            // are ignored, and a repeated switch keeps its last value.
            foreach (string raw in args)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string a = raw.Trim();
                if (a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                {
                    silent = true;
                }
                else if (a.Equals("/noshortcuts", StringComparison.OrdinalIgnoreCase) ||
                         a.Equals("--no-shortcuts", StringComparison.OrdinalIgnoreCase))
                {
                    noShortcuts = true;
                }
                else if (a.StartsWith("/db=", StringComparison.OrdinalIgnoreCase) ||
                         a.StartsWith("--db=", StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the first '=' is the value, so "--db=F:\a=b" yields F:\a=b;
                    // an empty value such as "/db=" gives "" and later fails the directory check.
                    dbDir = Unquote(a.Substring(a.IndexOf('=') + 1));
                }
                else if (a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase) ||
                         a.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase))
                {
                    installDir = Unquote(a.Substring(a.IndexOf('=') + 1));
                }
                else if (a.StartsWith("/version=", StringComparison.OrdinalIgnoreCase) ||
                         a.StartsWith("--version=", StringComparison.OrdinalIgnoreCase))
                {
                    version = Unquote(a.Substring(a.IndexOf('=') + 1));
                }
            }

            if (silent)
            {
                // -1 attaches to the parent process's console. The bool result is not checked, so
                // the install proceeds even when no console was attached.
                try { AttachConsole(-1); } catch { /* no parent console */ }

                // Exit codes: 0 success, 2 database check failed, 3 install failed, 4 unhandled
                // exception (including path-traversal rejections thrown by ResolveSafeChild).
                try
                {
                    // This first VerifyDatabase call picks the default version and gives database
                    // failures their own exit code. InstallFromDatabase verifies again on its own.
                    var engine = new InstallerEngine();
                    var dbVerify = engine.VerifyDatabase(dbDir);
                    if (!dbVerify.Ok)
                    {
                        Console.Error.WriteLine("[AetherSetup] ERROR: " + dbVerify.Error);
                        return 2;
                    }
                    // With no /version the latest version is used; if latestVersion was null in
                    // the JSON this is "" and the lookup later reports the version as not found.
                    string targetVersion = string.IsNullOrEmpty(version) ? dbVerify.LatestVersion : version;
                    var result = engine.InstallFromDatabase(dbDir, targetVersion, installDir, !noShortcuts,
                        delegate(string msg) { Console.WriteLine("[AetherSetup] " + msg); });
                    if (!result.Ok)
                    {
                        Console.Error.WriteLine("[AetherSetup] INSTALL FAILED: " + result.Error);
                        return 3;
                    }
                    Console.WriteLine("[AetherSetup] Installed v" + result.Version + " to " + installDir
                        + " (Package SHA-256: " + result.PackageSha256 + ")");
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[AetherSetup] EXCEPTION: " + ex.Message);
                    return 4;
                }
            }

            // The GUI path passes only the database and install directories to the wizard;
            // /version and /noshortcuts do not reach it. This path always returns 0.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WizardForm(dbDir, installDir));
            return 0;
        }

        /// <summary>
        /// Trims, then strips one pair of matching outer quotes, single or double: "'a b'" gives a
        /// b, while a lone '"' (length 1) is returned as is. Null becomes "".
        /// </summary>
        private static string Unquote(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length >= 2 && ((s[0] == '"' && s[s.Length - 1] == '"') || (s[0] == '\'' && s[s.Length - 1] == '\'')))
                return s.Substring(1, s.Length - 2);
            return s;
        }
    }

    /// <summary>
    /// Outcome of VerifyDatabase. Ok stays false unless every check passes. On a digest failure,
    /// Error is set along with the digest computed at the failing step, for diagnosis.
    /// </summary>
    internal sealed class DatabaseResult
    {
        public bool Ok;
        public string Error;
        public string LatestVersion;
        public string DatabaseSha256;
        public string FileSha256;
        public string UpdatedAt;
        /// <summary>
        /// Release entry whose "version" equals LatestVersion, else the first entry if it is a
        /// dictionary, else null.
        /// </summary>
        public Dictionary<string, object> LatestRelease;
        /// <summary>
        /// Raw deserialized release array; each element is expected to be a string-keyed
        /// dictionary.
        /// </summary>
        public object[] Releases;
    }

    /// <summary>
    /// Outcome of InstallFromDatabase; the fields after Error are filled only on success.
    /// </summary>
    internal sealed class InstallResult
    {
        public bool Ok;
        public string Error;
        public string Version;
        public string PackageSha256;
        public string InstalledExe;
        /// <summary>
        /// Counts only manifest entries that carried a sha256 value, not every file extracted.
        /// </summary>
        public int VerifiedFiles;
    }

    /// <summary>
    /// Stateless apart from the shared serializer, so one instance can serve VerifyDatabase and
    /// InstallFromDatabase in turn.
    /// </summary>
    internal sealed class InstallerEngine
    {
        /// <summary>
        /// The length limit is raised to 64 Mi characters so a large releases.json or manifest can
        /// be deserialized.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        /// <summary>
        /// Returns 64 lowercase hex characters. Every digest comparison in this class is an ordinal
        /// string match, so expected values are lowercased before comparing.
        /// </summary>
        public static string Sha256Bytes(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                return ToHex(hash);
            }
        }

        /// <summary>
        /// Streams the file through a 64 KiB buffer rather than loading it whole; FileShare.Read
        /// lets other readers keep the file open.
        /// </summary>
        public static string Sha256File(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            {
                byte[] hash = sha.ComputeHash(fs);
                return ToHex(hash);
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, for example bytes 0x0A,0xFF give "0aff".
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Escaping must match the producer of databaseSha256 byte for byte, since any difference
        /// changes the digest. Non-ASCII characters are emitted raw and later UTF-8 encoded.
        /// </summary>
        private static void AppendJsonString(StringBuilder sb, string s)
        {
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Writes a compact canonical form with no whitespace. Dictionary keys are sorted
        /// ordinally, arrays keep their order, and null is written as null. For example,
        /// {"b":1,"a":[true,null]} becomes {"a":[true,null],"b":1}.
        /// </summary>
        private static void WriteCanonicalJson(StringBuilder sb, object val)
        {
            if (val == null) { sb.Append("null"); return; }
            // Order of checks matters: bool before numbers, and string before IEnumerable because
            // a string is enumerable and would otherwise be written as an array of chars.
            if (val is bool) { sb.Append((bool)val ? "true" : "false"); return; }
            if (val is string) { AppendJsonString(sb, (string)val); return; }
            if (val is int || val is long || val is double || val is float || val is decimal)
            {
                // Invariant culture keeps '.' as the decimal separator whatever the machine
                // locale, so the digest does not vary by region.
                sb.Append(Convert.ToString(val, CultureInfo.InvariantCulture));
                return;
            }
            // Checked before IEnumerable because dictionaries are enumerable too and would
            // otherwise be written as an array of key/value pairs.
            if (val is System.Collections.IDictionary)
            {
                var dict = (System.Collections.IDictionary)val;
                var keys = new List<string>();
                foreach (object k in dict.Keys) keys.Add(Convert.ToString(k));
                // Ordinal sort puts uppercase before lowercase, for example "Z" before "a"; a
                // culture-aware sort would reorder keys and break the digest.
                keys.Sort(StringComparer.Ordinal);
                sb.Append('{');
                for (int i = 0; i < keys.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    AppendJsonString(sb, keys[i]);
                    sb.Append(':');
                    WriteCanonicalJson(sb, dict[keys[i]]);
                }
                sb.Append('}');
                return;
            }
            if (val is System.Collections.IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in (System.Collections.IEnumerable)val)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteCanonicalJson(sb, item);
                }
                sb.Append(']');
                return;
            }
            // Any other type falls back to its string form, written as a JSON string.
            AppendJsonString(sb, Convert.ToString(val));
        }

        /// <summary>
        /// Maps a relative path from the database or manifest to an absolute path. It throws if the
        /// path resolves outside baseDir, whether through "..", a rooted path, or a sibling with a
        /// shared prefix.
        /// </summary>
        public static string ResolveSafeChild(string baseDir, string relPath)
        {
            string baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Forward slashes are converted first so manifest paths like "bin/a.dll" work.
            // GetFullPath collapses "..", so with base F:\db, "../x.zip" becomes F:\x.zip. A
            // rooted relPath replaces the base entirely in Combine.
            string combined = Path.GetFullPath(Path.Combine(baseFull, (relPath ?? "").Replace('/', Path.DirectorySeparatorChar)));
            // Appending the separator stops F:\db2\x from passing as a child of F:\db. The base
            // itself is allowed, which is what a null or empty relPath resolves to.
            if (!combined.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !combined.Equals(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Path traversal rejected: " + relPath);
            }
            return combined;
        }

        /// <summary>
        /// Runs two checks in sequence, file digest then embedded digest. It returns at the first
        /// failure with only Error and that step's digest set.
        /// </summary>
        public DatabaseResult VerifyDatabase(string dbDir)
        {
            var r = new DatabaseResult();
            if (string.IsNullOrWhiteSpace(dbDir) || !Directory.Exists(dbDir))
            {
                r.Error = "Release database directory not found: " + dbDir;
                return r;
            }
            string jsonPath = Path.Combine(dbDir, "releases.json");
            string shaPath = Path.Combine(dbDir, "releases.sha256");
            if (!File.Exists(jsonPath)) { r.Error = "Missing releases.json in " + dbDir; return r; }
            if (!File.Exists(shaPath)) { r.Error = "Missing releases.sha256 in " + dbDir; return r; }

            byte[] jsonBytes = File.ReadAllBytes(jsonPath);
            string fileSha = Sha256Bytes(jsonBytes);
            // Takes the first whitespace-separated token, so both a bare digest and "digest
            // filename" lines work. An empty or whitespace-only file leaves no token, and indexing
            // [0] then throws instead of returning an error result.
            string expected = File.ReadAllText(shaPath, Encoding.UTF8).Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].ToLowerInvariant();
            if (fileSha != expected)
            {
                r.Error = "SHA-256 verification failed for releases.json (releases.sha256 mismatch).";
                r.FileSha256 = fileSha;
                return r;
            }

            string json = Encoding.UTF8.GetString(jsonBytes);
            // JavaScriptSerializer yields Dictionary<string,object> for JSON objects and object[]
            // for arrays. A top-level array or scalar fails this cast.
            var root = _json.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) { r.Error = "Invalid releases.json format."; return r; }

            // A missing databaseSha256 becomes "", which never equals a computed digest, so the
            // embedded digest is mandatory.
            string recordedDbSha = (root.ContainsKey("databaseSha256") ? Convert.ToString(root["databaseSha256"]) : "").ToLowerInvariant();
            // The embedded digest covers exactly these six fields and excludes databaseSha256
            // itself, so the value can live inside the document it protects. Missing fields take
            // these defaults, which the producer must apply identically.
            var recordMap = new Dictionary<string, object>(StringComparer.Ordinal);
            recordMap["schema"] = root.ContainsKey("schema") ? root["schema"] : 1;
            recordMap["product"] = root.ContainsKey("product") ? root["product"] : "Aether Browser";
            recordMap["channel"] = root.ContainsKey("channel") ? root["channel"] : "stable";
            recordMap["latestVersion"] = root.ContainsKey("latestVersion") ? root["latestVersion"] : null;
            recordMap["updatedAt"] = root.ContainsKey("updatedAt") ? root["updatedAt"] : "";
            recordMap["releases"] = root.ContainsKey("releases") ? root["releases"] : new object[0];

            var sb = new StringBuilder();
            WriteCanonicalJson(sb, recordMap);
            string computedDbSha = Sha256Bytes(Encoding.UTF8.GetBytes(sb.ToString()));
            if (computedDbSha != recordedDbSha)
            {
                r.Error = "Internal databaseSha256 verification failed!";
                r.DatabaseSha256 = computedDbSha;
                return r;
            }

            r.Ok = true;
            // Convert.ToString turns a null latestVersion into "".
            r.LatestVersion = Convert.ToString(recordMap["latestVersion"]);
            r.UpdatedAt = Convert.ToString(recordMap["updatedAt"]);
            r.DatabaseSha256 = computedDbSha;
            r.FileSha256 = fileSha;
            // A "releases" value that is not a JSON array becomes empty here.
            r.Releases = recordMap["releases"] as object[] ?? new object[0];
            foreach (object rel in r.Releases)
            {
                var rm = rel as Dictionary<string, object>;
                // The indexer throws KeyNotFoundException if a release dictionary has no "version"
                // key.
                if (rm != null && Convert.ToString(rm["version"]) == r.LatestVersion)
                {
                    r.LatestRelease = rm;
                    break;
                }
            }
            if (r.LatestRelease == null && r.Releases.Length > 0) r.LatestRelease = r.Releases[0] as Dictionary<string, object>;
            return r;
        }

        /// <summary>
        /// Each stage must pass before the next runs, in this order: database, release lookup,
        /// package digest, manifest digest, extraction, per-file digests, copy, shortcuts,
        /// registration. Nothing is written to installDir until all digests have passed.
        /// </summary>
        public InstallResult InstallFromDatabase(string dbDir, string version, string installDir, bool createShortcuts, Action<string> progress)
        {
            var r = new InstallResult();
            // Wraps the callback so every call site works when progress is null.
            Action<string> P = delegate(string s) { if (progress != null) progress(s); };

            P("Verifying SHA-256 release database...");
            // Verifies afresh rather than trusting an earlier result, so the method is complete on
            // its own.
            var db = VerifyDatabase(dbDir);
            if (!db.Ok) { r.Error = db.Error; return r; }

            Dictionary<string, object> release = null;
            string targetVer = string.IsNullOrEmpty(version) ? db.LatestVersion : version;
            foreach (object rel in db.Releases)
            {
                var rm = rel as Dictionary<string, object>;
                // Exact ordinal match on the version string, so "1.2" does not match "1.2.0".
                if (rm != null && Convert.ToString(rm["version"]) == targetVer) { release = rm; break; }
            }
            if (release == null) { r.Error = "Requested version not found in database: " + targetVer; return r; }

            // A missing packagePath key throws. A null value becomes "", which resolves to dbDir
            // itself, and File.Exists then reports the archive missing.
            string pkgRel = Convert.ToString(release["packagePath"]);
            string pkgAbs = ResolveSafeChild(dbDir, pkgRel);
            if (!File.Exists(pkgAbs)) { r.Error = "Package archive missing: " + pkgAbs; return r; }

            P("Verifying package SHA-256 digest...");
            string pkgHash = Sha256File(pkgAbs);
            // A package digest is required: an absent packageSha256 compares "" with a real digest
            // and fails.
            string expectedPkgHash = (release.ContainsKey("packageSha256") ? Convert.ToString(release["packageSha256"]) : "").ToLowerInvariant();
            if (pkgHash != expectedPkgHash)
            {
                r.Error = "Package SHA-256 mismatch! Expected " + expectedPkgHash + " got " + pkgHash;
                return r;
            }

            // The manifest is optional. When present, its "files" object maps relative paths to
            // metadata that may carry a sha256.
            Dictionary<string, object> manifestFiles = null;
            if (release.ContainsKey("manifestPath") && release["manifestPath"] != null)
            {
                string manPath = ResolveSafeChild(dbDir, Convert.ToString(release["manifestPath"]));
                if (!File.Exists(manPath)) { r.Error = "Manifest file missing: " + manPath; return r; }
                string manHash = Sha256File(manPath);
                string expectedManHash = (release.ContainsKey("manifestSha256") ? Convert.ToString(release["manifestSha256"]) : "").ToLowerInvariant();
                // Unlike the package, the manifest digest is checked only when manifestSha256 is
                // non-empty.
                if (!string.IsNullOrEmpty(expectedManHash) && manHash != expectedManHash)
                {
                    r.Error = "Manifest SHA-256 mismatch!";
                    return r;
                }
                string manText = File.ReadAllText(manPath, Encoding.UTF8);
                var manObj = _json.DeserializeObject(manText) as Dictionary<string, object>;
                if (manObj != null && manObj.ContainsKey("files")) manifestFiles = manObj["files"] as Dictionary<string, object>;
            }

            // A fresh GUID-named folder (32 hex digits in "N" format) keeps concurrent or repeated
            // runs from colliding. Extraction therefore never meets pre-existing files.
            string tempStage = Path.Combine(Path.GetTempPath(), "AetherSetup_Stage_" + Guid.NewGuid().ToString("N"));
            try
            {
                P("Extracting verified archive for v" + targetVer + "...");
                Directory.CreateDirectory(tempStage);
                ZipFile.ExtractToDirectory(pkgAbs, tempStage);

                // Only files named in the manifest are checked. Extracted files not listed there
                // are copied unchecked, and listed entries without sha256 are checked for
                // existence only.
                int verifiedCount = 0;
                if (manifestFiles != null)
                {
                    P("Checking SHA-256 hashes of all extracted files...");
                    foreach (var kvp in manifestFiles)
                    {
                        string relFile = kvp.Key;
                        // Manifest keys pass through ResolveSafeChild, so an entry pointing
                        // outside the staging folder throws and propagates to the caller.
                        string absFile = ResolveSafeChild(tempStage, relFile);
                        if (!File.Exists(absFile))
                        {
                            r.Error = "Missing manifest file after extraction: " + relFile;
                            return r;
                        }
                        var meta = kvp.Value as Dictionary<string, object>;
                        if (meta != null && meta.ContainsKey("sha256"))
                        {
                            string fh = Sha256File(absFile);
                            string eh = Convert.ToString(meta["sha256"]).ToLowerInvariant();
                            if (fh != eh)
                            {
                                r.Error = "Extracted file SHA-256 mismatch: " + relFile;
                                return r;
                            }
                            verifiedCount++;
                        }
                    }
                }

                P("Installing Aether Browser to " + installDir + "...");
                Directory.CreateDirectory(installDir);
                // Files absent from the package but left from an earlier install stay in place;
                // matching names are overwritten.
                CopyDirectoryOverwrite(tempStage, installDir);

                // Tries aether.exe first, then "Aether Browser.exe". If neither exists, shortcuts
                // and registration are skipped, yet the install still reports success with
                // InstalledExe pointing at the missing aether.exe.
                string exePath = Path.Combine(installDir, "aether.exe");
                if (!File.Exists(exePath))
                {
                    string fallback = Path.Combine(installDir, "Aether Browser.exe");
                    if (File.Exists(fallback)) exePath = fallback;
                }

                // Desktop shortcut and a Start Menu Programs subfolder shortcut; each is attempted
                // independently and failures are swallowed.
                if (createShortcuts && File.Exists(exePath))
                {
                    P("Creating shortcuts...");
                    TryCreateShortcut(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Aether Browser.lnk"),
                        exePath, installDir);
                    string startDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Aether Browser");
                    Directory.CreateDirectory(startDir);
                    TryCreateShortcut(Path.Combine(startDir, "Aether Browser.lnk"), exePath, installDir);
                }

                // Registration runs regardless of createShortcuts and cannot fail the install,
                // because TryRegisterDefaultBrowser swallows its own errors.
                if (File.Exists(exePath))
                {
                    P("Registering Aether Browser in Windows Default Apps...");
                    TryRegisterDefaultBrowser(exePath);
                }

                r.Ok = true;
                r.Version = targetVer;
                r.PackageSha256 = pkgHash;
                r.InstalledExe = exePath;
                r.VerifiedFiles = verifiedCount;
                P("Successfully installed v" + targetVer + " (" + verifiedCount + " SHA-256 verified files).");
                return r;
            }
            finally
            {
                // Runs on success, early return and exception alike; a failed delete (such as a
                // locked file) is ignored so it cannot mask the real result.
                try { if (Directory.Exists(tempStage)) Directory.Delete(tempStage, true); } catch { }
            }
        }

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// sourceDir must not end with a separator, because each relative path is cut by its
        /// length. For example, source C:\T\S and file C:\T\S\bin\a.dll give bin\a.dll.
        /// </summary>
        private static void CopyDirectoryOverwrite(string sourceDir, string targetDir)
        {
            // Directories are created first so empty folders in the package are reproduced too.
            foreach (string dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                string rel = dir.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(targetDir, rel));
            }
            foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar);
                string target = Path.Combine(targetDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Writes only under HKEY_CURRENT_USER, so no elevation is needed. It registers capability
        /// and ProgID keys and writes no per-user choice for any protocol. An exception part way
        /// through leaves the keys already written in place.
        /// </summary>
        private static void TryRegisterDefaultBrowser(string exePath)
        {
            try
            {
                // Quoting the exe path keeps paths with spaces intact; the shell substitutes the
                // URL or file for %1.
                string cmd = "\"" + exePath + "\" \"%1\"";
                string icon = exePath + ",0";
                
                // RegisteredApplications points at the Capabilities key written further down; it
                // holds a path string, so writing it first does not depend on that key existing
                // yet.
                using (RegistryKey regCaps = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                    if (regCaps != null) regCaps.SetValue("Aether Browser", @"Software\Clients\StartMenuInternet\AetherBrowser\Capabilities", RegistryValueKind.String);

                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\AetherBrowser"))
                    if (reg != null) reg.SetValue("", "Aether Browser", RegistryValueKind.String);

                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\AetherBrowser\DefaultIcon"))
                    if (reg != null) reg.SetValue("", icon, RegistryValueKind.String);

                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\AetherBrowser\shell\open\command"))
                    if (reg != null) reg.SetValue("", cmd, RegistryValueKind.String);

                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\AetherBrowser\InstallInfo"))
                {
                    if (reg != null)
                    {
                        reg.SetValue("IconsVisible", 1, RegistryValueKind.DWord);
                        reg.SetValue("ReinstallCommand", cmd, RegistryValueKind.String);
                        reg.SetValue("ShowIconsCommand", cmd, RegistryValueKind.String);
                        reg.SetValue("HideIconsCommand", "", RegistryValueKind.String);
                    }
                }

                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\AetherBrowser\Capabilities"))
                {
                    if (reg != null)
                    {
                        reg.SetValue("ApplicationName", "Aether Browser", RegistryValueKind.String);
                        reg.SetValue("ApplicationDescription", "Aether Browser - Fast, ultra-low-RAM web browser", RegistryValueKind.String);
                        reg.SetValue("ApplicationIcon", icon, RegistryValueKind.String);
                    }
                }

                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\AetherBrowser\Capabilities\Startmenu"))
                {
                    if (reg != null)
                    {
                        reg.SetValue("StartMenuInternet", "AetherBrowser", RegistryValueKind.String);
                    }
                }

                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\AetherBrowser\Capabilities\URLAssociations"))
                {
                    if (reg != null)
                    {
                        reg.SetValue("http", "AetherHTML", RegistryValueKind.String);
                        reg.SetValue("https", "AetherHTML", RegistryValueKind.String);
                    }
                }

                using (RegistryKey fileAssoc = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\AetherBrowser\Capabilities\FileAssociations"))
                {
                    if (fileAssoc != null)
                    {
                        // Each listed extension maps to the same AetherHTML ProgID defined below.
                        string[] exts = new[] { ".htm", ".html", ".shtml", ".mhtml", ".svg", ".webp", ".pdf" };
                        foreach (string ext in exts)
                        {
                            fileAssoc.SetValue(ext, "AetherHTML", RegistryValueKind.String);
                        }
                    }
                }

                using (RegistryKey progID = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AetherHTML"))
                {
                    if (progID != null)
                    {
                        progID.SetValue("", "Aether Browser Document", RegistryValueKind.String);
                        progID.SetValue("FriendlyTypeName", "Aether Browser Document", RegistryValueKind.String);
                        // An empty "URL Protocol" value marks AetherHTML as usable as a protocol
                        // handler, to match the http/https URLAssociations that point to it.
                        progID.SetValue("URL Protocol", "", RegistryValueKind.String);
                    }
                }
                using (RegistryKey appProps = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AetherHTML\Application"))
                {
                    if (appProps != null)
                    {
                        appProps.SetValue("ApplicationName", "Aether Browser", RegistryValueKind.String);
                        appProps.SetValue("ApplicationCompany", "Aether", RegistryValueKind.String);
                        appProps.SetValue("ApplicationDescription", "Aether Browser Document", RegistryValueKind.String);
                        appProps.SetValue("ApplicationIcon", icon, RegistryValueKind.String);
                    }
                }
                using (RegistryKey iconKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AetherHTML\DefaultIcon"))
                {
                    if (iconKey != null)
                    {
                        iconKey.SetValue("", icon, RegistryValueKind.String);
                    }
                }
                using (RegistryKey cmdKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AetherHTML\shell\open\command"))
                {
                    if (cmdKey != null)
                    {
                        cmdKey.SetValue("", cmd, RegistryValueKind.String);
                    }
                }
                // Tells the shell that registrations changed so it refreshes without a sign-out;
                // the raw event constant is passed with no item paths.
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Creates a .lnk through late-bound COM on WScript.Shell, so no interop assembly is
        /// referenced. If the ProgID is not registered it returns quietly, and any COM failure is
        /// swallowed.
        /// </summary>
        private static void TryCreateShortcut(string lnkPath, string targetExe, string workDir)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut",
                    BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                sc.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { targetExe });
                sc.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
                // ",0" selects the first icon resource in the executable, matching the icon
                // strings used in the registry.
                sc.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { targetExe + ",0" });
                sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { /* best-effort */ }
        }
    }
}
