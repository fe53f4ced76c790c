/*
 * Runs long work in the background as jobs that report through a queue of text lines, an Exited
 * flag and an ExitCode, which a caller polls. Job runs an external process and queues its output,
 * while PortDownload asks the GitHub API for the newest commit of main, downloads that commit's
 * ZIP, unpacks it next to the target and then moves, swaps or merges it in. In both job classes
 * ExitCode is written before Exited turns true, so a poller that sees Exited can read the final
 * code. Kill ends a Job's process tree, but for a PortDownload it only sets a flag that the loops
 * check. SaveBackup copies saves, settings and the built game into a folder of its own when
 * constructed, and RestoreGame, DropGame and Reapply later work from that copy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace Inf2Setup {
    // Runs a process and collects its output line by line; a bare \r starts the current line over.
    internal sealed class Job : IJob {
        /// <summary>
        /// Filled by both pump threads, so stdout and stderr lines interleave in the order they
        /// arrive.
        /// </summary>
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        /// <summary>
        /// Set only after both pumps have finished and the exit code is stored, so a poller that
        /// sees true already has every line queued.
        /// </summary>
        private volatile bool exited;
        /// <summary>
        /// Stays -1 until the process exits, and is set back to -1 if reading the exit code throws.
        /// </summary>
        private int exitCode = -1;
        private Process proc;

        public ConcurrentQueue<string> Lines { get { return lines; } }
        public bool Exited { get { return exited; } }
        public int ExitCode { get { return exitCode; } }

        /// <summary>
        /// Entries in env add to or override the inherited environment, and a null or missing dir
        /// leaves the working directory as the current one. If Process.Start throws, the exception
        /// leaves this method before any thread starts, so Exited stays false.
        /// </summary>
        public void Start(string file, string args, string dir, IDictionary<string, string> env) {
            var psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
            psi.StandardErrorEncoding = System.Text.Encoding.UTF8;
            if (dir != null && Directory.Exists(dir)) psi.WorkingDirectory = dir;
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            proc = Process.Start(psi);
            // Closing the redirected input gives the child end-of-input at once, so it cannot sit
            // waiting for something typed.
            try { proc.StandardInput.Close(); } catch (Exception) { }

            // Each stream gets its own reader, because a child blocked on a full pipe it writes to
            // would otherwise stall while the other stream is being read.
            var a = Pump(proc.StandardOutput);
            var b = Pump(proc.StandardError);
            // Joining both pumps before setting exited guarantees that all output is queued by the
            // time Exited reads true.
            new Thread(() => {
                a.Join(); b.Join();
                try { proc.WaitForExit(); exitCode = proc.ExitCode; } catch (Exception) { exitCode = -1; }
                exited = true;
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Splits the stream into lines: \n or \r\n ends a line, and a \r followed by other text
        /// throws away the text before it. For example, "a\rb\r\nc" queues "b", then "c" at end of
        /// stream.
        /// </summary>
        private Thread Pump(StreamReader r) {
            var t = new Thread(() => {
                var buffer = new char[8192];
                var sb = new System.Text.StringBuilder();
                // Kept across Read calls, so a \r at the end of one buffer and a \n at the start
                // of the next still count as a single line end.
                bool pendingCr = false;
                try {
                    int n;
                    while ((n = r.Read(buffer, 0, buffer.Length)) > 0) {
                        for (int i = 0; i < n; i++) {
                            char c = buffer[i];
                            if (pendingCr) {
                                pendingCr = false;
                                if (c == '\n') { lines.Enqueue(sb.ToString()); sb.Length = 0; continue; }
                                sb.Length = 0; // \r then more text: keep only the last, like a carriage return does
                            }
                            if (c == '\r') pendingCr = true;
                            else if (c == '\n') { lines.Enqueue(sb.ToString()); sb.Length = 0; }
                            else sb.Append(c);
                        }
                    }
                } catch (Exception) { }
                // Text with no final newline is still queued when the stream ends or a read fails.
                // A trailing "50%\r" queues "50%", because the text is only cleared once the next
                // character arrives.
                if (sb.Length > 0) lines.Enqueue(sb.ToString());
            });
            t.IsBackground = true;
            t.Start();
            return t;
        }

        /// <summary>
        /// Does nothing before Start or after the process has exited, and errors are swallowed. The
        /// exit watcher thread then records whatever code the killed process leaves.
        /// </summary>
        public void Kill() {
            try { if (proc != null && !proc.HasExited) Util.KillTree(proc.Id); } catch (Exception) { }
        }
    }

    // Fetch the newest commit of the port as GitHub's ZIP of it and put it in place: into an empty folder as it is, or over an install
    // by replacing its top folders whole and merging the rest file by file.
    internal sealed class PortDownload : IJob {
        /// <summary>
        /// Used in the API query, the ZIP URL, the .zip-source markers and port-version.txt, so the
        /// marker comparison in Part depends on it staying the same.
        /// </summary>
        internal const string Repo = "TelsaBex/infamous2-port";

        // Only for the progress bar.
        private const long TotalGuess = 40L * 1024 * 1024;

        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private volatile bool exited;
        /// <summary>
        /// Set by Kill and checked in the download, unpack, merge and retime loops, each of which
        /// throws OperationCanceledException. A blocking network call is not interrupted and only
        /// notices the flag after it returns or times out.
        /// </summary>
        private volatile bool cancel;
        private readonly string target;
        /// <summary>
        /// True lets Part write into a non-empty target, either by replacing top folders and
        /// merging, or by swapping.
        /// </summary>
        private readonly bool update;
        private int exitCode = -1;
        /// <summary>
        /// Bytes fetched so far, used only by Pct. Download winds it back when it retries.
        /// </summary>
        private long doneBytes;

        public PortDownload(string target, bool update) { this.target = target; this.update = update; }

        public ConcurrentQueue<string> Lines { get { return lines; } }
        public bool Exited { get { return exited; } }
        public int ExitCode { get { return exitCode; } }

        public void Kill() { cancel = true; }

        public void Start() { new Thread(Run) { IsBackground = true }.Start(); }

        private void Say(string s) { lines.Enqueue(s); }

        /// <summary>
        /// Any exception ends the job with exitCode 1. Its message, or "stopped" when Kill was
        /// called, is queued as an "error:" line.
        /// </summary>
        private void Run() {
            try {
                Say("== [1/2] asking GitHub for the newest version");
                string port = Sha(Api("repos/" + Repo + "/commits/main"));
                Say("  port " + port + " (with its engine and port base)");
                // For a fresh install had is null, which never equals the commit sha, so the
                // download always runs.
                string had = update ? Util.ReadPortVersion(target) : null;
                bool keep = update && Util.HadPins(target);
                // Skips the download only when the recorded commit matches and Util.PortComplete
                // also agrees.
                if (had == port && Util.PortComplete(target)) {
                    // Already the newest and complete: only the old layout may still need to go.
                    if (keep) DropOldLayout(true);
                    Say("  already the newest version: nothing to download");
                    Say("progress: 100% up to date");
                    exitCode = 0;
                    exited = true;
                    return;
                }
                // A fixed folder under the system temp path that only holds the ZIP, and it is
                // removed at the end.
                string temp = Path.Combine(Path.GetTempPath(), "inFAMOUS2-setup-download");
                Directory.CreateDirectory(temp);
                Part(2, "the port", Repo, port, target, temp);
                // The version the install now holds, read back by the next update.
                File.WriteAllText(Path.Combine(target, "port-version.txt"),
                                  "Downloaded by Setup.exe " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n"
                                  + Repo + " " + port + "\r\n");
                // Runs after the new version is recorded, so a failure while deleting old folders
                // is reported but does not undo the update.
                DropOldLayout(keep);
                // Failing to delete the temp folder does not fail the job.
                try { Util.DeleteTree(temp); } catch (Exception) { }
                Say("progress: 100% downloaded");
                exitCode = 0;
            } catch (Exception ex) {
                Say("error: " + (cancel ? "stopped" : ex.Message));
                exitCode = 1;
            }
            exited = true;
        }

        // Downloads one repository at one commit into dest, unless dest already says it holds exactly that.
        private void Part(int step, string what, string repo, string sha, string dest, string temp) {
            Say("== [" + step + "/2] downloading " + what);
            string marker = Path.Combine(dest, ".zip-source");
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == repo + " " + sha) {
                Say("  " + what + ": already there");
                return;
            }

            string zip = Path.Combine(temp, repo.Replace('/', '-') + ".zip");
            Download(Site("PORT_SETUP_CODELOAD", "https://codeload.github.com") + "/" + repo + "/zip/" + sha, zip, what);

            Say("progress: " + Pct() + "% unpacking " + what);
            // A sibling of dest, so the later Directory.Move stays on the same volume, which
            // Directory.Move needs.
            string tmp = dest.TrimEnd('\\') + ".unzip";
            Util.DeleteTree(tmp);
            // The trailing separator stops a sibling such as "x.unzipX" from passing the prefix
            // test below.
            string root = Path.GetFullPath(tmp).TrimEnd('\\') + Path.DirectorySeparatorChar;
            // GitHub wraps every entry in one top folder, and the first path segment is dropped.
            // For example "name-sha/engine/a.c" becomes "engine\a.c", while the wrapper's own
            // entry becomes empty and files directly at the ZIP root are skipped.
            using (var zipFile = ZipFile.OpenRead(zip))
                foreach (var entry in zipFile.Entries) {
                    if (cancel) throw new OperationCanceledException();
                    string rel = entry.FullName.Replace('/', '\\');
                    int slash = rel.IndexOf('\\');
                    if (slash < 0) continue;              // GitHub's one wrapping folder
                    rel = rel.Substring(slash + 1);
                    if (rel.Length == 0) continue;
                    // GetFullPath resolves ".." segments, so an entry that climbs out of tmp fails
                    // the prefix test and the whole unpack stops.
                    string path = Path.GetFullPath(Path.Combine(tmp, rel));
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("a bad path in the ZIP file: " + entry.FullName);
                    // Entry names ending in a separator are folders.
                    if (rel.EndsWith("\\")) Directory.CreateDirectory(path);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(path)); entry.ExtractToFile(path, true); }
                }
            // Marks what this folder was unpacked from, so the same download is skipped next time.
            File.WriteAllText(Path.Combine(tmp, ".zip-source"), repo + " " + sha);

            // An empty dest is treated as absent.
            bool exists = Directory.Exists(dest) && !Util.EmptyDir(dest);
            // A fresh install never writes into a folder that already has content.
            if (exists && !update) throw new IOException(dest + " is not empty");
            if (exists) {
                // The top-folder replacement and merge happen only when dest is the install
                // itself. Any other existing dest is swapped whole.
                if (update && Util.SamePath(dest, target)) {
                    // Into the install itself: each top folder the download carries is replaced whole, the rest is merged file by file.
                    foreach (string d in Util.SwapTop) {
                        string from = Path.Combine(tmp, d), have = Path.Combine(dest, d);
                        if (Directory.Exists(from)) {
                            // Swap is used only for a non-empty folder. A missing or empty one is
                            // deleted if present, and the new folder is renamed into its place.
                            if (Directory.Exists(have) && !Util.EmptyDir(have)) Swap(from, have);
                            else { if (Directory.Exists(have)) Directory.Delete(have); Directory.Move(from, have); }
                            Say("  " + d + "\\: replaced whole");
                        }
                    }
                    // The top folders have already been moved out of tmp, so the merge only sees
                    // the remaining files.
                    MergeInto(tmp, dest);
                }
                else Swap(tmp, dest);
                File.Delete(zip);
                // Sha ensures at least seven characters, so this Substring cannot throw.
                Say("  " + what + ": " + repo + " " + sha.Substring(0, 7));
            } else {
                // Only an empty folder can reach here. It is removed and its parent is created, so
                // tmp can be renamed to dest.
                if (Directory.Exists(dest)) Directory.Delete(dest);
                Directory.CreateDirectory(Path.GetDirectoryName(dest.TrimEnd('\\')));
                Directory.Move(tmp, dest);
                File.Delete(zip);
                Say("  " + what + ": " + repo + " " + sha.Substring(0, 7));
            }
        }

        // Update in place: each new or changed file is copied over the old one and stamped with the time now; nothing is deleted,
        // and protected files and those behind a link are left alone.
        private void MergeInto(string tmp, string dest) {
            string src = Path.GetFullPath(tmp).TrimEnd('\\');
            // The same dictionary goes to every Util.NoLinkBetween call in this merge.
            var done = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            int copied = 0, kept = 0, unchanged = 0;
            DateTime now = DateTime.UtcNow;
            foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) {
                if (cancel) throw new OperationCanceledException();
                // src has no trailing separator, so the +1 skips the separator that follows it.
                string rel = file.Substring(src.Length + 1);
                // Files that Util.Protected accepts are never written and count as kept.
                if (Util.Protected(rel)) { kept++; continue; }
                string to = Path.Combine(dest, rel);
                string toDir = Path.GetDirectoryName(to);
                if (!Util.NoLinkBetween(dest, toDir, done)) {
                    kept++;
                    Say("  kept as is (a link on the way): " + rel);
                    continue;
                }
                Directory.CreateDirectory(toDir);
                if (File.Exists(to)) {
                    var was = File.GetAttributes(to);
                    // A destination file that is itself a reparse point is not overwritten.
                    if ((was & FileAttributes.ReparsePoint) != 0) { kept++; continue; }
                    // Identical files are not copied, so they keep their old time.
                    if (Util.SameFile(file, to)) { unchanged++; continue; }
                    // File.Copy with overwrite fails on a read-only target, so that attribute is
                    // cleared first.
                    if ((was & FileAttributes.ReadOnly) != 0) File.SetAttributes(to, was & ~FileAttributes.ReadOnly);
                }
                File.Copy(file, to, true);
                File.SetLastWriteTimeUtc(to, now);
                copied++;
            }
            // The marker is copied only after every file, so a merge cut short by cancel or an
            // error leaves no marker claiming the new commit, and the next run merges again.
            File.Copy(Path.Combine(src, ".zip-source"), Path.Combine(dest, ".zip-source"), true);
            Util.DeleteTree(src);
            Say("  " + copied + " files updated in place, " + unchanged + " unchanged, nothing deleted"
                + (kept > 1 ? " (" + (kept - 1) + " left alone)" : ""));
        }

        // Replaces dest whole: the old folder is moved aside before the new one moves in, then deleted.
        private void Swap(string tmp, string dest) {
            // Nothing that holds a link is replaced whole.
            var old = Util.FindLink(dest);
            // FindLink is checked before anything moves, so a refusal leaves dest untouched.
            if (old != null)
                throw new IOException("Setup will not replace " + dest + ": it contains a link (" + old + ")");
            // Runs while the old folder is still at dest, because its files are the ones compared
            // against.
            Retime(tmp, dest);
            string backup = dest.TrimEnd('\\') + ".old";
            // A leftover backup is cleared first, since Directory.Move fails when its target
            // exists.
            Util.DeleteTree(backup);
            // Between these two moves dest does not exist. If the second move fails, the old
            // content is left in the ".old" folder.
            Directory.Move(dest, backup);
            Directory.Move(tmp, dest);
            // If the old folder cannot be deleted now (something in it still in use), it stays behind next to dest.
            try { Util.DeleteTree(backup); }
            catch (Exception e) { Say("  could not delete " + backup + ": " + e.Message); }
        }

        // Folders of the layout from before v0.5.0, which the port no longer uses. Deleted when empty, when pinned, or when Setup made them;
        // otherwise kept.
        private void DropOldLayout(bool pinned) {
            // Each folder is handled on its own, and a failure on one is reported without stopping
            // the other.
            foreach (string relative in new[] { "toolkit", @"community\calnodex-infamous2-recomp" }) {
                string path = Path.Combine(target, relative);
                if (!Directory.Exists(path)) continue;
                try {
                    if (Util.EmptyDir(path)) { Directory.Delete(path); continue; }
                    // Without pins, a folder that has content but no Setup marker is left in
                    // place.
                    if (!pinned && !File.Exists(Path.Combine(path, ".zip-source"))) {
                        Say("  " + relative + "\\ kept (not made by Setup): the port no longer uses it");
                        continue;
                    }
                    Util.DeleteTree(path);
                    Say("  " + relative + "\\ (before v0.5.0; the port now builds from engine\\ and base\\): deleted");
                } catch (Exception e) {
                    Say("  could not delete " + path + " (" + e.Message + "): the port no longer uses it");
                }
            }
            // 'community\' itself only when nothing is left in it.
            string left = Path.Combine(target, "community");
            // Errors are ignored here, because the folder is only tidied away.
            try { if (Directory.Exists(left) && Util.EmptyDir(left)) Directory.Delete(left); } catch (Exception) { }
        }

        // Before a swap: a file that is the same as the one it replaces keeps that one's time, everything new or changed gets the time now.
        private void Retime(string fresh, string old) {
            string src = Path.GetFullPath(fresh).TrimEnd('\\');
            DateTime now = DateTime.UtcNow;
            int changed = 0, kept = 0;
            foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) {
                if (cancel) throw new OperationCanceledException();
                // Relative paths match because both trees come from the same layout.
                string counterpart = Path.Combine(old, file.Substring(src.Length + 1));
                try {
                    // Any error, such as a counterpart that cannot be read, leaves that file's
                    // extracted time unchanged and uncounted.
                    if (Util.SameFile(file, counterpart)) { File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(counterpart)); kept++; }
                    else { File.SetLastWriteTimeUtc(file, now); changed++; }
                } catch (Exception) { }
            }
            Say("  " + changed + " files new or changed, " + kept + " unchanged");
        }

        /// <summary>
        /// Capped at 99 so that only the final message shows 100. For example, 20 MiB of the 40 MiB
        /// guess gives 50, and 60 MiB would give 150, which is capped to 99.
        /// </summary>
        private int Pct() { return (int)Math.Min(99L, 100L * doneBytes / TotalGuess); }

        // An environment variable can point these somewhere else.
        private static string Site(string env, string github) {
            string s = Environment.GetEnvironmentVariable(env);
            return string.IsNullOrEmpty(s) ? github : s.TrimEnd('/');
        }

        /// <summary>
        /// Allows 60 s to get a response and 120 s for each read or write on the stream.
        /// </summary>
        private HttpWebRequest Request(string url) {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "inFAMOUS2-port-setup";
            req.Timeout = 60000;
            req.ReadWriteTimeout = 120000;
            return req;
        }

        /// <summary>
        /// Makes at most two tries, 3 s apart. A 403 fails at once without a retry, as does cancel,
        /// and errors that are not WebException pass straight through.
        /// </summary>
        private string Api(string path) {
            for (int tries = 1; ; tries++) {
                try {
                    var req = Request(Site("PORT_SETUP_API", "https://api.github.com") + "/" + path);
                    req.Accept = "application/vnd.github+json";
                    using (WebResponse resp = req.GetResponse())
                    using (var r = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                        return r.ReadToEnd();
                } catch (WebException e) {
                    var http = e.Response as HttpWebResponse;
                    if (http != null && http.StatusCode == HttpStatusCode.Forbidden)   // the unauthenticated limit
                        throw new IOException("GitHub is limiting questions from this network right now. Wait a few minutes, then press Try again.");
                    if (tries == 2 || cancel) throw new IOException("could not reach GitHub (" + e.Message + "). Check the internet connection.");
                    Say("  GitHub: " + e.Message + " -- trying once more");
                    Thread.Sleep(3000);
                }
            }
        }

        /// <summary>
        /// Needs a top-level JSON object whose "sha" is a string of at least seven characters,
        /// which Part later cuts to seven.
        /// </summary>
        private static string Sha(string json) {
            var o = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            object sha;
            if (o == null || !o.TryGetValue("sha", out sha) || !(sha is string) || ((string)sha).Length < 7)
                throw new IOException("GitHub's answer has no commit");
            return (string)sha;
        }

        /// <summary>
        /// Makes at most two tries, each rewriting the file from the start. Cancellation is
        /// rethrown unchanged, so it is never retried or wrapped.
        /// </summary>
        private void Download(string url, string path, string what) {
            long baseBytes = doneBytes;
            for (int tries = 1; ; tries++) {
                try {
                    doneBytes = baseBytes;        // a retry starts the file over
                    var req = Request(url);
                    using (WebResponse resp = req.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    using (var f = File.Create(path)) {
                        var buf = new byte[65536];
                        int n; long got = 0; DateTime next = DateTime.MinValue;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                            if (cancel) throw new OperationCanceledException();
                            f.Write(buf, 0, n); got += n; doneBytes += n;
                            // next starts at MinValue, so the first chunk reports at once, and
                            // after that a progress line goes out at most every 400 ms.
                            if ((DateTime.Now - next).TotalMilliseconds > 400) {
                                next = DateTime.Now;
                                Say(string.Format("progress: {0}% downloading {1} ({2:0.0} MB)", Pct(), what, got / 1048576.0));
                            }
                        }
                    }
                    return;
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception e) {
                    if (tries == 2 || cancel) throw new IOException("downloading " + what + " failed (" + e.Message + "). Check the internet connection.");
                    Say("  " + what + ": " + e.Message + " -- trying once more");
                    Thread.Sleep(3000);
                }
            }
        }
    }

    // A copy of the saves, the local settings and the built game's own files, taken before an update and put back after it.
    // It lives outside the install, and only the three newest copies are kept.
    internal sealed class SaveBackup {
        public readonly string Dir;       // its own folder, under Root
        public readonly int Files;        // how many files this one holds
        private readonly string repo;
        /// <summary>
        /// Reapply compares against this time, so saves written after the backup are not replaced.
        /// </summary>
        private readonly DateTime takenUtc;

        /// <summary>
        /// Copied from the build folder on construction and restored by RestoreGame.
        /// </summary>
        private static readonly string[] GameFiles = { "Infamous2Recomp.exe", "SDL2.dll" };

        private static string SaveDir(string repo) {
            return Path.Combine(repo, @"game\gamedata\dev_hdd0\home\00000001\savedata");
        }

        private static string BuildDir(string repo) {
            return Path.Combine(repo, @"work\port\build");
        }

        public static string Root() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"inFAMOUS2-port\save-backups");
        }

        /// <summary>
        /// Does the whole copy when constructed, and the folder exists once the constructor
        /// returns. Files counts the save files CopyTree reports plus the settings copied, but not
        /// the game files.
        /// </summary>
        public SaveBackup(string repo) {
            this.repo = repo;
            takenUtc = DateTime.UtcNow;
            string root = Root();
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            Dir = Path.Combine(root, stamp);
            int n = 2;
            while (Directory.Exists(Dir)) Dir = Path.Combine(root, stamp + "-" + n++);
            Directory.CreateDirectory(Dir);
            Files = Util.CopyTree(SaveDir(repo), Path.Combine(Dir, "savedata"));
            foreach (string name in new[] { "input.toml", "config.local.json" }) {
                string from = Path.Combine(repo, name);
                if (File.Exists(from)) {
                    File.Copy(from, Path.Combine(Dir, name), true);
                    Files++;
                }
            }
            foreach (string name in GameFiles) {
                string from = Path.Combine(BuildDir(repo), name);
                if (File.Exists(from)) {
                    Directory.CreateDirectory(Path.Combine(Dir, "game"));
                    File.Copy(from, Path.Combine(Dir, "game\\" + name), true);
                }
            }

            // The list includes the folder just made. With five folders, the first two after
            // sorting are deleted.
            var dirs = new List<string>(Directory.GetDirectories(root));
            dirs.Sort(StringComparer.OrdinalIgnoreCase);   // yyyyMMdd-HHmmss names: this is chronological
            for (int i = 0; i < dirs.Count - 3; i++)       // keep the three most recent
                try { Util.DeleteTree(dirs[i]); } catch (Exception) { }
        }

        // Puts the game's own files back where they differ from the copy.
        public string RestoreGame() {
            int restored = 0;
            foreach (string name in GameFiles) {
                string saved = Path.Combine(Dir, "game\\" + name);
                string live = Path.Combine(BuildDir(repo), name);
                if (!File.Exists(saved)) continue;
                var was = new FileInfo(saved);
                var now = new FileInfo(live);
                if (now.Exists && now.Length == was.Length && now.LastWriteTimeUtc == was.LastWriteTimeUtc) continue;
                Directory.CreateDirectory(BuildDir(repo));
                File.Copy(saved, live, true);
                restored++;
            }
            if (restored <= 0) return "the previous game was not touched";
            return "the previous game is back (" + restored + " file(s) from " + Path.Combine(Dir, "game") + ")";
        }

        /// <summary>
        /// Afterwards RestoreGame finds no copies and reports that the game was not touched.
        /// </summary>
        public void DropGame() {
            try { Util.DeleteTree(Path.Combine(Dir, "game")); } catch (Exception) { }
        }

        // Copies the saves back, except those written after the copy was taken, and the settings only where they are missing.
        public string Reapply() {
            string from = Path.Combine(Dir, "savedata");
            string to = SaveDir(repo);
            int added = 0, overwritten = 0, newer = 0;
            if (Directory.Exists(from)) {
                foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
                    // from is built by Path.Combine without a trailing separator, so the +1 skips
                    // the separator.
                    string dest = Path.Combine(to, file.Substring(from.Length + 1));
                    var have = new FileInfo(dest);
                    if (have.Exists && have.LastWriteTimeUtc > takenUtc) { newer++; continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // The read-only attribute is cleared so the overwriting copy below does not
                    // fail.
                    if (have.Exists && (have.Attributes & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(dest, have.Attributes & ~FileAttributes.ReadOnly);
                    File.Copy(file, dest, true);
                    if (have.Exists) overwritten++;
                    else added++;
                }
            }
            foreach (string name in new[] { "input.toml", "config.local.json" }) {
                string saved = Path.Combine(Dir, name);
                string live = Path.Combine(repo, name);
                if (File.Exists(saved) && !File.Exists(live)) {
                    // No overwrite is requested, because this path is taken only when the live
                    // file is missing.
                    File.Copy(saved, live);
                    added++;
                }
            }
            return "saves reapplied from " + Dir + ": " + added + " added, " + overwritten + " overwritten"
                + (newer > 0 ? ", " + newer + " newer kept" : "");
        }
    }
}
