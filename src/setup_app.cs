using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;


namespace Inf2Setup
{
    // Small helpers: running PowerShell, finding the port's files and the emulator, reading
    // defaults.
    internal static class Util
    {
        /// <summary>
        /// Title IDs matched, in this order, against the keys of the emulator's games.yml and
        /// against sub-folder names of a chosen game folder. The first ID that has a disc folder
        /// wins.
        /// </summary>
        public static readonly string[] Titles = { "BCES01143", "BCES01144", "BCES01229", "BCUS98125",
            "NPUA80638", "NPEA00318" };

        // What to tell the player when Windows refuses to run the port's downloaded PowerShell
        // scripts.
        public const string BlockedHelp =
            "Windows marked the port's files as downloaded from the internet, so PowerShell won't "
          + "run its scripts. Right-click the ZIP you downloaded, choose Properties, tick Unblock, "
          + "press OK and unpack it again (or use Setup.exe on its own: it downloads the port "
          + "itself)";

        // Deletes a file or, with a ":stream" suffix, one of its alternate data streams.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFileW(string path);

        // Removes the downloaded-from-the-internet marker (the Zone.Identifier stream) from the
        // files below a folder and returns how many markers were removed.
        public static int UnblockTree(string root)
        {
            // n counts only the markers actually removed. Files without a Zone.Identifier stream
            // make DeleteFileW fail and are not counted.
            int n = 0;
            Stack<string> todo = new Stack<string>();
            todo.Push(root);
            while (todo.Count > 0)
            {
                string dir = todo.Pop();
                // A folder that cannot be listed is skipped with everything below it, and the
                // sweep goes on with the rest of the stack.
                try
                {
                    foreach (string f in Directory.GetFiles(dir))
                        if (DeleteFileW(f + ":Zone.Identifier")) n++;
                    foreach (string d in Directory.GetDirectories(dir))
                    {
                        // The name is lower-cased so that the skip lists below match regardless of
                        // case.
                        string nm = Path.GetFileName(d).ToLowerInvariant();
                        // The player's game and the work folders are not the port and need no
                        // sweep. Reparse points (junctions, links) are never descended.
                        if (dir == root &&
                            (nm == "game" || nm == "tools-cache"
                              || nm == "work" || nm == "deps" || nm == ".git"))
                            continue;
                        // Unlike the list above, folders named build... are skipped at every
                        // depth, not only directly under root.
                        if (nm.StartsWith("build") || (File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0)
                            continue;
                        todo.Push(d);
                    }
                }
                catch (Exception) { }
            }
            return n;
        }

        // One argument quoted the way Windows reads it back as a single argument.
        public static string Arg(string s)
        {
            // Arguments without spaces, tabs or quotes pass through bare. The empty string is
            // still quoted, so it stays one argument.
            if (s.Length > 0 && s.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return s;
            // Backslashes are literal unless they come before a quote. There they are doubled,
            // plus one more to escape the quote. For example, a\"b becomes "a\\\"b".
            StringBuilder b = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in s)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') { b.Append('\\', slashes * 2 + 1); b.Append('"'); slashes = 0; continue; }
                b.Append('\\', slashes); slashes = 0; b.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\My Dir\ becomes "C:\My Dir\\".
            b.Append('\\', slashes * 2);
            b.Append('"');
            return b.ToString();
        }

        // Where Windows keeps the programs a tool is allowed to rely on being there.
        public static string WindowsPath()
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return string.Join(";", new string[] { Path.Combine(win, "System32"), win,
                Path.Combine(win, "System32\\Wbem"), Path.Combine(win, "System32\\WindowsPowerShell\\v1.0") });
        }

        // Windows PowerShell 5.1 from System32, so the search order cannot pick up another
        // powershell.exe; the plain name only when that file is missing.
        public static string PowerShellExe()
        {
            // The plain name is the fallback, so PowerShell is then found by the normal search
            // order.
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string p = Path.Combine(sys, "WindowsPowerShell\\v1.0\\powershell.exe");
            return File.Exists(p) ? p : "powershell.exe";
        }

        // The arguments that make powershell.exe run a local script.
        public static string PowerShellFile(string ps1, bool interactive)
        {
            // -NonInteractive makes a prompt fail at once instead of waiting for input that never
            // comes from a redirected run.
            return "-NoProfile " + (interactive ? "" : "-NonInteractive ")
                + "-ExecutionPolicy RemoteSigned -File " + Arg(ps1);
        }

        // Rebuilds the process Path from the machine, user and process values, without
        // duplicates.
        public static void RefreshPath()
        {
            try
            {
                // Machine entries come first, then user, then process, and the first occurrence of
                // a folder is the one kept.
                string mach = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? "";
                string user = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? "";
                string proc = Environment.GetEnvironmentVariable("Path") ?? "";
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<string> kept = new List<string>();
                foreach (string d in (mach + ";" + user + ";" + proc).Split(';'))
                {
                    // Entries are expanded before the duplicate test, so %SystemRoot%\System32 and
                    // C:\Windows\System32 count as one folder.
                    string x = Environment.ExpandEnvironmentVariables(d.Trim());
                    if (x.Length == 0) continue;
                    // A trailing backslash is ignored when comparing, but the entry is kept as
                    // written.
                    if (seen.Add(x.TrimEnd('\\'))) kept.Add(x);
                }
                Environment.SetEnvironmentVariable("Path", string.Join(";", kept));
            }
            catch (Exception) { }
        }

        // True when PowerShell's error output says it refused to run a script.
        public static bool ScriptBlocked(string stderr)
        {
            return stderr != null
                && (stderr.Contains("PSSecurityException") || stderr.Contains("UnauthorizedAccess"));
        }

        /// <summary>
        /// Only the presence of tools\setup_common.ps1 is tested. Null, empty or unreadable paths
        /// give false.
        /// </summary>
        public static bool HasPort(string dir)
        {
            try { return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "tools\\setup_common.ps1")); }
            catch (Exception) { return false; }
        }

        // Not just any folder with a Setup script: the engine that runs the game and the game
        // data it runs against must be there too.
        public static bool PortComplete(string dir)
        {
            try { return HasPort(dir) && File.Exists(Path.Combine(dir, "engine\\CMakeLists.txt")) && File.Exists(Path.Combine(dir, "base\\infamous2-lle\\CMakeLists.txt")); }
            catch (Exception) { return false; }
        }

        // Where a source build leaves the finished program, relative to the repository folder.
        public static string BuiltExe(string repo) { return Path.Combine(repo, "work\\port\\build\\Infamous2Recomp.exe"); }

        // A port folder that already exists in one of the usual places, on a drive that can
        // hold links.
        public static string ExistingInstall(string exeDir)
        {
            // The candidates and their order are the same as the first three roots in
            // DefaultTarget.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows), sys = win.Length > 0 ? Path.GetPathRoot(win) : null;
            // C:\ is used when the Windows folder yields no root.
            if (string.IsNullOrEmpty(sys)) sys = "C:\\";
            foreach (string d in new string[] { Path.Combine(exeDir, "inFAMOUS2-port"),
                Path.Combine(local, "inFAMOUS2-port"), Path.Combine(sys, "inFAMOUS2-port") })
                if (HasPort(d) && CanLink(d)) return d;
            return null;
        }

        // Which port version a folder holds: the tag line of port-version.txt, nothing else.
        public static string ReadPortVersion(string root)
        {
            try
            {
                string f = Path.Combine(root, "port-version.txt");
                if (!File.Exists(f)) return null;
                string v = null;
                // Every line is read, so the last matching tag line wins. Lines that do not have
                // exactly two space-separated words are ignored.
                foreach (string ln in File.ReadAllLines(f))
                {
                    string[] w = ln.Trim().Split(' ');
                    if (w.Length == 2 && w[0] == PortDownload.Repo) v = w[1];
                }
                return v;
            }
            catch (Exception) { return null; }
        }

        // Whether the port folder carries any pinned revision (a "toolkit" line in
        // port-version.txt).
        public static bool HadPins(string root)
        {
            try
            {
                string f = Path.Combine(root, "port-version.txt");
                if (!File.Exists(f)) return false;
                foreach (string ln in File.ReadAllLines(f))
                {
                    string[] w = ln.Trim().Split(' ');
                    // Only a line of exactly three space-separated words that starts with toolkit
                    // counts.
                    if (w.Length == 3 && w[0] == "toolkit") return true;
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        // Files the port installer must leave alone when it swaps its files over this port -
        // the player's own settings among them.
        private static readonly string[] KeepTop = { "game", "work", "play", "saves-backup",
            "tools-cache", "deps", "build", "eboot", "engine", "base", "toolkit", "community" };
        private static readonly string[] KeepFiles = { "input.toml", "config.local.json",
            "Setup.exe", "port-version.txt", ".zip-source" };
        /// <summary>
        /// SwapTop names the top-level folders replaced as a whole. Both of them also appear in
        /// KeepTop.
        /// </summary>
        public static readonly string[] SwapTop = { "engine", "base" };

        /// <summary>
        /// rel is a path relative to the port root with backslash separators. Its first segment is
        /// checked against KeepTop, and the whole path against KeepFiles, both ignoring case.
        /// </summary>
        public static bool Protected(string rel)
        {
            string top = rel.Split('\\')[0];
            foreach (string t in KeepTop)
                if (string.Equals(top, t, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string t in KeepFiles)
                if (string.Equals(rel, t, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // A symlink or junction: writing must never follow one into outside data.
        private static bool IsLink(FileSystemInfo i)
        {
            return (i.Attributes & FileAttributes.ReparsePoint) != 0;
        }

        // Is a folder safe to WRITE below - no reparse point anywhere between it and the port root?
        // Answers are remembered in seen for every folder walked.
        public static bool NoLinkBetween(string root, string dir, Dictionary<string, bool> seen)
        {
            // Both paths are made full and lose their trailing backslash, so the prefix test and
            // the cache keys compare alike.
            string top = Path.GetFullPath(root).TrimEnd('\\');
            string cur = Path.GetFullPath(dir).TrimEnd('\\');
            List<string> fresh = new List<string>();
            bool clean = true;
            // The walk goes upward from dir and stops before root. root itself is never examined,
            // and a dir outside root returns true with nothing cached.
            while (cur.Length > top.Length && cur.StartsWith(top + "\\", StringComparison.OrdinalIgnoreCase))
            {
                bool cached;
                // A cached ancestor answers for everything below it. The folders walked so far
                // take over its verdict.
                if (seen.TryGetValue(cur, out cached)) { clean = cached; break; }
                fresh.Add(cur);
                DirectoryInfo cd = new DirectoryInfo(cur);
                // a missing folder has no link yet
                if (cd.Exists && IsLink(cd)) { clean = false; break; }
                cur = Path.GetDirectoryName(cur);
            }
            // Every folder on the walked chain gets the same verdict, including folders that lie
            // below the link.
            foreach (string f in fresh) seen[f] = clean;
            return clean;
        }

        // The path of any link under (or at) this folder, or null.
        public static string FindLink(string dir)
        {
            DirectoryInfo root = new DirectoryInfo(dir);
            if (!root.Exists) return null;
            if (IsLink(root)) return root.FullName;
            Stack<DirectoryInfo> todo = new Stack<DirectoryInfo>();
            todo.Push(root);
            while (todo.Count > 0)
            {
                // Enumeration errors are not caught here. They reach the caller, which for
                // DeleteTree means no deletion happens.
                foreach (FileSystemInfo i in todo.Pop().GetFileSystemInfos())
                {
                    if (IsLink(i)) return i.FullName;
                    DirectoryInfo d = i as DirectoryInfo;
                    if (d != null) todo.Push(d);
                }
            }
            return null;
        }

        // Delete a whole folder, read-only attributes included. Refuses (throws) if any link
        // would be followed into outside data.
        public static void DeleteTree(string dir)
        {
            // The link check runs before anything is changed, so a refused delete leaves the tree
            // untouched.
            if (!Directory.Exists(dir)) return;
            string link = FindLink(dir);
            if (link != null) throw new IOException("Setup will not delete " + dir + ": it contains a link (" + link + ")");
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                FileAttributes a = File.GetAttributes(f);
                // Read-only files are cleared first because Directory.Delete with recursion fails
                // on them.
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(f, a & ~FileAttributes.ReadOnly);
            }
            Directory.Delete(dir, true);
        }

        // Copy everything in a folder over another, skipping links; returns how many files were
        // copied.
        public static int CopyTree(string src, string dst)
        {
            int n = 0;
            DirectoryInfo root = new DirectoryInfo(src);
            // A missing or linked source copies nothing and creates no destination folder.
            if (!root.Exists || IsLink(root)) return 0;
            Directory.CreateDirectory(dst);
            foreach (FileSystemInfo i in root.GetFileSystemInfos())
            {
                if (IsLink(i)) continue; // never write through a link into outside data
                if (i is DirectoryInfo)
                    n += CopyTree(i.FullName, Path.Combine(dst, i.Name));
                else
                {
                    // Existing destination files are overwritten. Files in dst that are absent
                    // from src are left in place.
                    File.Copy(i.FullName, Path.Combine(dst, i.Name), true);
                    n++;
                }
            }
            return n;
        }

        // Compares two files byte by byte.
        public static bool SameFile(string a, string b)
        {
            try
            {
                FileInfo ia = new FileInfo(a), ib = new FileInfo(b);
                // Equal lengths are checked first, so the byte loop only needs to compare.
                if (!ia.Exists || !ib.Exists || ia.Length != ib.Length) return false;
                byte[] ba = new byte[65536], bb = new byte[65536];
                using (FileStream fa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                using (FileStream fb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                {
                    while (true)
                    {
                        int n = fa.Read(ba, 0, ba.Length);
                        if (n <= 0) return true;
                        // Reads may return fewer bytes than asked for. This loop fills bb up to
                        // the n bytes just read from fa, and a file that ends early counts as
                        // different.
                        int m = 0;
                        while (m < n)
                        {
                            int r = fb.Read(bb, m, n - m);
                            if (r <= 0) return false;
                            m += r;
                        }
                        for (int i = 0; i < n; i++) if (ba[i] != bb[i]) return false;
                    }
                }
            }
            catch (Exception) { return false; }
        }

        // Links need a local NTFS or ReFS drive.
        public static bool CanLink(string path)
        {
            return DriveProblem(path) == null;
        }

        // Plain words for an unusable drive, or null for a drive Setup can build on. A drive that
        // cannot even be queried is a drive Setup cannot build on either.
        public static string DriveProblem(string path)
        {
            try
            {
                // The path is made full first, so a relative path is judged by the drive of the
                // current folder. UNC roots are treated as network drives without querying them.
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return "a network drive";
                DriveInfo di = new DriveInfo(root);
                if (di.DriveType == DriveType.Network) return "a network drive";
                if (!di.IsReady) return "a drive that is not ready";
                string fmt = di.DriveFormat;
                // NTFS and ReFS are the only formats accepted. Any other format is named back in
                // the message, for example "a FAT32 drive".
                if (string.Equals(fmt, "NTFS", StringComparison.OrdinalIgnoreCase) || string.Equals(fmt, "ReFS", StringComparison.OrdinalIgnoreCase)) return null;
                return "a " + fmt + " drive";
            }
            catch (Exception) { return "a drive Setup could not read"; }
        }

        // What to say when the launcher sits somewhere that cannot hold an install: nothing when
        // its drive is fine or the install goes beside it, otherwise where the install really goes.
        public static string LinkNote(string exeDir, string target)
        {
            string p = DriveProblem(exeDir);
            // No note is given when the target is exactly the folder beside the launcher, even if
            // that drive has a problem.
            if (p == null || string.Equals(Path.GetFullPath(target), Path.GetFullPath(Path.Combine(exeDir, "inFAMOUS2-port")), StringComparison.OrdinalIgnoreCase)) return null;
            return "Setup.exe is on " + p + ", which cannot hold the link to your game folder (that needs a local NTFS drive): installing into " + target + " instead.";
        }

        // Where a new install should go: beside the launcher first, then %LOCALAPPDATA%, then
        // the system drive's root.
        public static string DefaultTarget(string exeDir)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows), sys = win.Length > 0 ? Path.GetPathRoot(win) : null;
            if (string.IsNullOrEmpty(sys)) sys = "C:\\";
            string[] roots = { Path.Combine(exeDir, "inFAMOUS2-port"),
                Path.Combine(local, "inFAMOUS2-port"), Path.Combine(sys, "inFAMOUS2-port") };
            // A port already here wins over everything.
            foreach (string r in roots) if (HasPort(r) && CanLink(r)) return r;
            // A new install needs an ASCII path on a drive that can hold links, an empty folder
            // and at least 15 GB free.
            const long NEEDED = 15L * 1024 * 1024 * 1024;
            foreach (string r in roots)
            {
                try
                {
                    // The ASCII test looks only at characters above 126, so control characters
                    // pass.
                    if (!IsAscii(r)) continue;
                    if (!CanLink(r)) continue;
                    if (Directory.Exists(r) && !EmptyDir(r)) continue;
                    DriveInfo di = new DriveInfo(Path.GetPathRoot(r));
                    if (!di.IsReady || di.AvailableFreeSpace < NEEDED) continue;
                    // the account must be able to create a file beside the candidate and
                    // remove it again
                    string anc = Path.GetDirectoryName(r);
                    Directory.CreateDirectory(anc);
                    string probe = Path.Combine(anc, ".inf2-setup-probe");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    // Any exception in the checks above moves on to the next candidate rather than
                    // failing.
                    return r;
                }
                catch (Exception) { continue; }
            }
            // Nowhere suitable was found: the folder under %LOCALAPPDATA%.
            return roots[1];
        }

        // A value from config.local.json, or null.
        public static string ReadConfig(string repo, string key)
        {
            try
            {
                string cfg = Path.Combine(repo, "config.local.json");
                if (!File.Exists(cfg)) return null;
                Dictionary<string, object> d =
                    new JavaScriptSerializer().DeserializeObject(File.ReadAllText(cfg)) as Dictionary<string, object>;
                object v;
                // Only top-level string values are returned. Numbers, booleans and nested objects
                // give null, as do unreadable or malformed files.
                if (d != null && d.TryGetValue(key, out v) && v is string) return (string)v;
            }
            catch (Exception) { }
            return null;
        }


        // Where the emulator is: a config.local.json value, a running rpcs3.exe, then a search
        // of the usual install places that is bounded in depth and in time (Look below).
        private static bool IsRpcs3(string d)
        {
            try { return !string.IsNullOrEmpty(d) && File.Exists(Path.Combine(d, "rpcs3.exe")); }
            catch (Exception) { return false; }
        }

        // Depth-and-time-bounded: a player's root drive holds the whole Windows tree and none of
        // it is an emulator install.
        private static string Look(string dir, int depth, Stopwatch sw)
        {
            // The 6-second budget is shared through sw by every Look call of one FindRpcs3 search.
            // Once it is spent, each further call returns null at once.
            if (sw.ElapsedMilliseconds > 6000 || string.IsNullOrEmpty(dir)) return null;
            try
            {
                if (!Directory.Exists(dir)) return null;
                if (IsRpcs3(dir)) return dir;
                if (depth == 0) return null;
                foreach (string d in Directory.GetDirectories(dir))
                {
                    string nm = Path.GetFileName(d);
                    // Names starting with $ and the Windows, System Volume Information,
                    // ProgramData and Users folders are skipped at every depth. They are skipped
                    // by name only, not only at a drive root.
                    if (nm.StartsWith("$") || nm.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("Users", StringComparison.OrdinalIgnoreCase)) continue;
                    string f = Look(d, depth - 1, sw);
                    if (f != null) return f;
                }
            }
            catch (Exception) { }
            return null;
        }

        public static string FindRpcs3(string exeDir, string repo)
        {
            if (repo != null)
            {
                // The configured path is used only if rpcs3.exe really exists there. Otherwise the
                // search continues.
                string cfg = ReadConfig(repo, "rpcs3");
                if (IsRpcs3(cfg)) return cfg;
            }
            try
            {
                foreach (Process p in Process.GetProcessesByName("rpcs3"))
                {
                    try
                    {
                        // MainModule can throw for processes of another bitness or owner. Such a
                        // process is skipped.
                        string d = Path.GetDirectoryName(p.MainModule.FileName);
                        if (IsRpcs3(d)) return d;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            Stopwatch sw = Stopwatch.StartNew();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            List<string> places = new List<string>();
            places.Add(exeDir);
            try { places.Add(Path.GetDirectoryName(exeDir)); } catch (Exception) { }
            // The empty entry adds the profile folder itself, searched one level deep.
            foreach (string d in new string[] { "Desktop", "Downloads", "Documents", "" })
                places.Add(Path.Combine(home, d));
            places.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            places.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            foreach (string p in places)
            {
                string f = Look(p, 1, sw);
                if (f != null) return f;
            }
            List<string> drives = new List<string>();
            try
            {
                foreach (DriveInfo di in DriveInfo.GetDrives()) if (di.DriveType == DriveType.Fixed && di.IsReady) drives.Add(di.RootDirectory.FullName);
            }
            catch (Exception) { }
            // Drives are searched in letter order, each two levels deep, after the common places
            // have used their share of the time.
            drives.Sort(delegate(string a, string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); });
            foreach (string d in drives)
            {
                string f = Look(d, 2, sw);
                if (f != null) return f;
            }
            return null;
        }

        // A folder that holds a disc game: PS3_GAME\PARAM.SFO under it.
        public static bool IsDisc(string d)
        {
            try { return !string.IsNullOrEmpty(d) && File.Exists(Path.Combine(d, "PS3_GAME\\PARAM.SFO")); }
            catch (Exception) { return false; }
        }

        // A game folder the emulator knows, read from its own game list in config/games.yml.
        public static string DetectDisc(string rpcs3)
        {
            try
            {
            if (string.IsNullOrEmpty(rpcs3)) return null;
            string yml = Path.Combine(rpcs3, "config\\games.yml");
            if (!File.Exists(yml)) return null;
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string ln in File.ReadAllLines(yml))
            {
                int i = ln.IndexOf(':');
                // A line is read as key: value, split at the first colon, so a drive letter in the
                // value stays intact. Lines that start with a colon, or have none, are skipped.
                if (i <= 0) continue;
                string key = ln.Substring(0, i).Trim().Trim('"', '\'');
                string val = ln.Substring(i + 1).Trim().Trim('"', '\'');
                if (val.Length == 0) continue;
                if (val.StartsWith("$(EmulatorDir)", StringComparison.OrdinalIgnoreCase))
                    val = Path.Combine(rpcs3, val.Substring(14).TrimStart('/', '\\'));
                val = val.Replace('/', '\\').TrimEnd('\\');
                if (!Path.IsPathRooted(val)) val = Path.Combine(rpcs3, val);
                // A key seen more than once keeps its last value.
                paths[key] = val;
            }
            foreach (string t in Titles)
            {
                string p;
                if (paths.TryGetValue(t, out p) && IsDisc(p)) return p;
            }
            }
            catch (Exception) { }
            return null;
        }

        // Only plain ASCII characters.
        public static bool IsAscii(string s)
        {
            // 127 (DEL) counts as non-ASCII here together with everything above it.
            foreach (char c in s) if (c > 126) return false;
            return true;
        }

        public static bool SamePath(string a, string b)
        {
            // Unparseable paths compare as different instead of throwing.
            try { return Path.GetFullPath(a).TrimEnd('\\').Equals(Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        // An existing, empty folder.
        public static bool EmptyDir(string d)
        {
            // A missing or unreadable folder is reported as not empty.
            try { using (var e = Directory.EnumerateFileSystemEntries(d).GetEnumerator()) return !e.MoveNext(); }
            catch (Exception) { return false; }
        }

        // Normalized to the game root: a PS3_GAME folder (or its path) collapses to the root
        // just above it, the other accepted forms (base/game, a disc folder) pass through.
        public static string NormalizeDisc(string p)
        {
            if (string.IsNullOrEmpty(p)) return p;
            try
            {
                // The order matters. A path ending in PS3_GAME is collapsed before the disc test,
                // then the folder itself is tried, then a sub-folder named by a title ID, then any
                // sub-folder.
                p = p.TrimEnd('\\');
                if (string.Equals(Path.GetFileName(p), "PS3_GAME", StringComparison.OrdinalIgnoreCase))
                    return Path.GetDirectoryName(p);
                if (IsDisc(p)) return p;
                foreach (string t in Titles) if (IsDisc(Path.Combine(p, t))) return Path.Combine(p, t);
                foreach (string d in Directory.GetDirectories(p)) if (IsDisc(d)) return d;
            }
            catch (Exception) { }
            // When nothing matches, the path comes back with its trailing backslashes removed.
            return p;
        }

        // Open a web page the way the Windows shell would.
        public static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        // End a whole tree of processes: downloads or builds may have grandchildren.
        public static void KillTree(int pid)
        {
            try
            {
                // /T ends the whole tree and /F forces it. The wait is at most 15 s, and failures
                // are ignored.
                using (Process k = Process.Start(new ProcessStartInfo("taskkill.exe", "/T /F /PID " + pid) { UseShellExecute = false, CreateNoWindow = true }))
                    k.WaitForExit(15000);
            }
            catch (Exception) { }
        }

        // A short fingerprint of a string (FNV-1a 32-bit).
        public static string Hash(string s)
        {
            // FNV-1a over UTF-16 code units. The multiply wraps modulo 2³², and the result is
            // always eight lowercase hex digits.
            uint h = 2166136261u;
            foreach (char c in s) { h ^= c; h *= 16777619u; }
            return h.ToString("x8");
        }

        // True for a Ninja status line [done/total], which only a build emits.
        public static bool Ninja(string t, out int k, out int n)
        {
            k = n = 0;
            // For example, "[3/120] cc x" gives k=3 and n=120.
            if (t.Length < 5 || t[0] != '[') return false;
            int i = 1;
            while (i < t.Length && char.IsDigit(t[i])) k = k * 10 + (t[i++] - '0');
            if (i == 1 || i >= t.Length || t[i] != '/') return false;
            int j = ++i;
            while (i < t.Length && char.IsDigit(t[i])) n = n * 10 + (t[i++] - '0');
            // Totals of 10 or fewer are rejected, so "[3/8]" is not treated as a build line. k may
            // not exceed n.
            return i > j && i < t.Length && t[i] == ']' && n > 10 && k <= n;
        }
        public static int Percent(string t)
        {
            // Uses the digits directly before the first %. "downloading 42%" gives 42. A % at the
            // start, or with no digit before it, gives -1.
            int i = t.IndexOf('%');
            if (i < 1) return -1;
            int j = i; while (j > 0 && char.IsDigit(t[j - 1])) j--;
            int p;
            return i > j && int.TryParse(t.Substring(j, i - j), out p) ? p : -1;
        }

        // At most timeoutMs milliseconds, else the whole process tree is killed.
        public static int Capture(string file, string args, string dir, int timeoutMs, out string stdout, out string stderr)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // stdin is redirected and closed at once, so a child that reads input gets end of file
            // instead of waiting.
            psi.RedirectStandardOutput = psi.RedirectStandardError = psi.RedirectStandardInput = true;
            psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
            if (dir != null && Directory.Exists(dir)) psi.WorkingDirectory = dir;
            using (Process p = Process.Start(psi))
            {
                try { p.StandardInput.Close(); } catch (Exception) { }
                string o = "", e = "";
                // Both pipes are drained on their own threads. Otherwise a child that fills one
                // pipe would block and never exit before the timeout.
                Thread to = new Thread(delegate() { try { o = p.StandardOutput.ReadToEnd(); } catch (Exception) { } });
                Thread te = new Thread(delegate() { try { e = p.StandardError.ReadToEnd(); } catch (Exception) { } });
                to.IsBackground = te.IsBackground = true;
                to.Start(); te.Start();
                if (!p.WaitForExit(timeoutMs))
                {
                    // On timeout the whole tree is ended, and whatever stdout was read so far is
                    // kept. stderr is replaced by the timeout message, and -1 is returned.
                    KillTree(p.Id);
                    to.Join(3000); te.Join(3000);
                    stdout = o; stderr = "it did not answer within " + (timeoutMs / 1000) + " seconds";
                    return -1;
                }
                // After exit, the readers get up to 10 s each to reach the end of the streams.
                to.Join(10000); te.Join(10000);
                stdout = o; stderr = e;
                return p.ExitCode;
            }
        }
    }

    /// <summary>
    /// Ok stays null when the checker gave no boolean Ok for that row.
    /// </summary>
    internal sealed class Row { public bool? Ok; public string Name = "", Detail = ""; }

    internal static class Checker
    {
        // Whether Windows refused to run the downloaded script in the last run, and how many
        // files have been unblocked so far.
        public static volatile bool Blocked;
        /// <summary>
        /// Blocked describes only the most recent RunOnce. Unblocked keeps growing across runs.
        /// </summary>
        public static volatile int Unblocked;

        // Runs the port's checks; when Windows refused the downloaded script, the port's files
        // are unblocked and the checks run once more.
        public static List<Row> Run(string repo, string disc, string rpcs3, out string error)
        {
            List<Row> rows = RunOnce(repo, disc, rpcs3, out error);
            if (Blocked)
            {
                // The retry happens only when at least one marker was actually removed, so a block
                // with another cause is not retried.
                int n = Util.UnblockTree(repo);
                if (n > 0) { Unblocked += n; rows = RunOnce(repo, disc, rpcs3, out error); }
            }
            return rows;
        }

        private static List<Row> RunOnce(string repo, string disc, string rpcs3, out string error)
        {
            // Blocked is reset at the start of every run, so Run sees only this run's outcome.
            error = null; Blocked = false;
            List<Row> rows = new List<Row>();
            try
            {
                string script = Path.Combine(repo, "tools\\setup_checks.ps1");
                if (!File.Exists(script)) { error = "tools\\setup_checks.ps1 is missing in " + repo; return rows; }
                string o, e;
                // The checks get 180000 ms (3 minutes). An empty disc or emulator path is passed
                // as "" so that the parameter still gets a value.
                int code = Util.Capture(Util.PowerShellExe(), Util.PowerShellFile(script, false) + " -Disc " + Util.Arg(disc ?? "") + " -Rpcs3 " + Util.Arg(rpcs3 ?? ""), repo, 180000, out o, out e);
                // Any text the script prints before its JSON is skipped. Parsing starts at
                // whichever of [ or { comes first.
                int bracket = o.IndexOf('['), obj = o.IndexOf('{');
                int start = bracket >= 0 && (obj < 0 || bracket < obj) ? bracket : obj;
                if (start < 0)
                {
                    // The blocked test runs only when no JSON appeared at all.
                    if (Util.ScriptBlocked(e)) { Blocked = true; error = Util.BlockedHelp; return rows; }
                    string m = (e ?? "").Trim();
                    int nl = m.IndexOf('\n');
                    // Only the first line of stderr is shown as the error.
                    if (nl > 0) m = m.Substring(0, nl).Trim();
                    error = m.Length > 0 ? m : "PowerShell gave no answer (exit code " + code + ")";
                    return rows;
                }
                object data = new JavaScriptSerializer().DeserializeObject(o.Substring(start));
                object[] objs = data as object[];
                // A single object is accepted as a one-row list.
                if (objs == null && data is Dictionary<string, object>) objs = new object[] { data };
                if (objs == null) { error = "the checker's answer could not be read"; return rows; }
                foreach (object item in objs)
                {
                    Dictionary<string, object> d = item as Dictionary<string, object>;
                    if (d == null) continue;
                    Row r = new Row();
                    object ok; if (d.TryGetValue("Ok", out ok) && ok is bool) r.Ok = (bool)ok;
                    r.Name = Str(d, "Name"); r.Detail = Str(d, "Detail");
                    rows.Add(r);
                }
            }
            catch (Exception ex) { error = ex.Message; }
            return rows;
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object v; if (!d.TryGetValue(k, out v) || v == null) return "";
            object[] ar = v as object[];
            // An array value becomes its items joined by single spaces.
            if (ar != null) { var parts = new List<string>(); foreach (object x in ar) parts.Add(Convert.ToString(x)); return string.Join(" ", parts); }
            return Convert.ToString(v);
        }
    }
}
