/*
 * Drives Setup's window: the constructor lays out the controls and fills the install folder, then
 * OnLoad searches for the emulator and the game folder on a background thread. A run chains jobs
 * through Follow and Drain. StartRun backs up the saves on an update and starts PortDownload; exit
 * code 0 leads to Build, and its exit code 0 leads to RunChecks. The fields job and then hold the
 * followed job and what comes after it. A 100 ms UI timer shows the job's queued lines and, once
 * it has exited, passes its exit code on. Busy and failed feed Buttons, which recomputes the main,
 * check, stop and play buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Inf2Setup
{
    // Setup's start.
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and its dialogs, such as FolderBrowserDialog, need a single-threaded
        /// apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new SetupForm());
        }
    }

    // Setup's one window: it finds the places, then runs the download, the build and the checks
    // one after another, each only after the one before it succeeded, and starts the built game.
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// The folder of the running assembly; the default install target, the link note and the
        /// emulator search all start from it.
        /// </summary>
        private readonly string exeDir = Path.GetDirectoryName(typeof(SetupForm).Assembly.Location);

        internal readonly TextBox Install = new TextBox(), Emulator = new TextBox(), Game = new TextBox();
        internal readonly Button BrowseButton = new Button(), MainButton = new Button(), CheckButton = new Button(),
            PlayButton = new Button(), StopButton = new Button();
        internal readonly Label Note = new Label(), Status = new Label();
        internal readonly ProgressBar Bar = new ProgressBar();
        internal readonly ListView Rows = new ListView();
        internal readonly TextBox Log = new TextBox();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so Drain may touch the controls directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        private IJob job;             // the download or the build that runs now
        private Action<int> then;     // what follows that job, given its exit code
        private SaveBackup backup;    // on an update, the copy taken before it
        private bool failed;          // the last run failed: the main button says "Try again"
        internal bool Busy;           // a run or the checks are going

        public SetupForm()
        {
            Text = "Setup";
            ClientSize = new Size(640, 540);
            AnchorStyles wide = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Put(new Label { Text = "Install folder" }, 12, 15, 110, 20, AnchorStyles.Top | AnchorStyles.Left);
            Put(Install, 126, 12, 502, 23, wide);
            Put(Note, 126, 38, 502, 44, wide);
            Put(new Label { Text = "Emulator folder" }, 12, 89, 110, 20, AnchorStyles.Top | AnchorStyles.Left);
            Put(Emulator, 126, 86, 502, 23, wide);
            Put(new Label { Text = "Game folder" }, 12, 119, 110, 20, AnchorStyles.Top | AnchorStyles.Left);
            Put(Game, 126, 116, 414, 23, wide);
            Put(BrowseButton, 548, 115, 80, 25, AnchorStyles.Top | AnchorStyles.Right).Text = "Browse…";
            Put(MainButton, 126, 150, 90, 27, AnchorStyles.Top | AnchorStyles.Left);
            Put(CheckButton, 222, 150, 90, 27, AnchorStyles.Top | AnchorStyles.Left).Text = "Check";
            Put(PlayButton, 318, 150, 90, 27, AnchorStyles.Top | AnchorStyles.Left).Text = "Play";
            Put(StopButton, 414, 150, 90, 27, AnchorStyles.Top | AnchorStyles.Left).Text = "Stop";
            Put(Bar, 12, 190, 616, 20, wide);
            Put(Status, 12, 216, 616, 20, wide);
            Put(Rows, 12, 240, 616, 110, wide);
            Rows.View = View.Details;
            Rows.Columns.Add("", 60);
            Rows.Columns.Add("Check", 160);
            Rows.Columns.Add("Detail", 380);
            Put(Log, 12, 358, 616, 170, wide | AnchorStyles.Bottom);
            Log.Multiline = Log.ReadOnly = true;
            Log.ScrollBars = ScrollBars.Both;
            Log.WordWrap = false;

            // An existing install wins over the default target. The note is computed only here, so
            // it does not follow later edits to Install.
            Install.Text = Util.ExistingInstall(exeDir) ?? Util.DefaultTarget(exeDir);
            Note.Text = Util.LinkNote(exeDir, Install.Text);
            // Typing only refreshes the buttons: the main button's Install or Update text and
            // Play's state follow the folder typed.
            Install.TextChanged += delegate { Buttons(); };
            BrowseButton.Click += delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                    if (d.ShowDialog(this) == DialogResult.OK) Choose(d.SelectedPath);
            };
            MainButton.Click += delegate { StartRun(); };
            // Check runs on whatever the boxes hold now, with no download or build, and normalizes
            // the game folder as a run does.
            CheckButton.Click += delegate { RunChecks(Install.Text.Trim(), Disc(), Emulator.Text.Trim()); };
            PlayButton.Click += delegate
            {
                string install = Install.Text.Trim();
                // The built exe is started directly, with the install folder as its working
                // directory; a failure to start only sets the status line.
                try { Process.Start(new ProcessStartInfo(Util.BuiltExe(install)) { WorkingDirectory = install, UseShellExecute = false }); }
                catch (Exception ex) { Status.Text = ex.Message; }
            };
            // Stop only kills the followed job. Drain then sees it exit and hands its exit code on
            // like any other ending.
            StopButton.Click += delegate { if (job != null) job.Kill(); };
            timer.Interval = 100;
            timer.Tick += delegate { Drain(); };
            Buttons();
        }

        /// <summary>
        /// Sets fixed pixel bounds and the anchor, adds the control and returns it, so a caller can
        /// set Text in the same expression.
        /// </summary>
        private T Put<T>(T c, int x, int y, int w, int h, AnchorStyles anchor) where T : Control
        {
            c.SetBounds(x, y, w, h);
            c.Anchor = anchor;
            Controls.Add(c);
            return c;
        }

        // The emulator is looked for off the UI thread, since the search may take seconds.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Read on the UI thread and captured, because the worker thread must not touch the
            // controls.
            string install = Install.Text;
            Status.Text = "looking for the emulator…";
            new Thread(delegate()
            {
                string emulator = Util.FindRpcs3(exeDir, install);
                string disc = Util.DetectDisc(emulator);
                Post(delegate
                {
                    // Boxes already filled are left alone, since the search may finish after the
                    // user has typed in them.
                    if (Emulator.Text.Length == 0) Emulator.Text = emulator ?? "";
                    if (Game.Text.Length == 0) Game.Text = disc ?? "";
                    Status.Text = emulator == null ? "the emulator was not found: type its folder" : "";
                });
            }) { IsBackground = true }.Start();
        }

        // Runs on the UI thread, unless the window has closed meanwhile.
        private void Post(MethodInvoker a)
        {
            // BeginInvoke throws InvalidOperationException once the window's handle is gone, so a
            // late result from a worker is dropped.
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        // The game folder, typed or chosen, as Setup uses it.
        private string Disc() { return Util.NormalizeDisc(Game.Text.Trim()); }

        private static string NotGame(string folder)
        {
            return folder + " is not a game folder: it has no PS3_GAME\\PARAM.SFO";
        }

        internal void Choose(string folder)
        {
            // Choosing PS3_GAME itself or a parent of the game yields the game root; a rejected
            // choice keeps the previous Game text.
            string disc = Util.NormalizeDisc(folder);
            if (Util.IsDisc(disc)) Game.Text = disc;
            else Status.Text = NotGame(folder);
        }

        private void Buttons()
        {
            string install = Install.Text.Trim();
            // A failure wins: after a failed run the button reads Try again even when the folder
            // holds the port, until StartRun clears failed.
            MainButton.Text = failed ? "Try again" : Util.HasPort(install) ? "Update" : "Install";
            MainButton.Enabled = CheckButton.Enabled = !Busy;
            // Stop is enabled only while a job is followed, not during the checks, which run on
            // their own thread.
            StopButton.Enabled = job != null;
            PlayButton.Enabled = File.Exists(Util.BuiltExe(install));
        }

        private void Say(string line) { Log.AppendText(line + Environment.NewLine); }

        // Install or update: the saves backed up on an update, then the download.
        private void StartRun()
        {
            string install = Install.Text.Trim(), game = Disc(), emulator = Emulator.Text.Trim();
            // An empty game folder goes through to the build. Only a non-empty folder that is not
            // a game stops the run, before anything is changed.
            if (game.Length > 0 && !Util.IsDisc(game)) { Status.Text = NotGame(game); return; }
            failed = false;
            Busy = true;
            Bar.Value = 0;
            Rows.Items.Clear();
            try
            {
                bool update = Util.HasPort(install);
                // The backup is taken before the download changes the folder; on a fresh install
                // backup is null and Build skips the restore.
                backup = update ? new SaveBackup(install) : null;
                if (update) Say("saves backed up: " + backup.Files + " files in " + backup.Dir);
                PortDownload download = new PortDownload(install, update);
                download.Start();
                // A nonzero download code passes null to Fail, which leaves in Status the last
                // error line that Show took from the download.
                Follow(download, delegate(int code)
                {
                    if (code == 0) Build(install, game, emulator);
                    else Fail(null);
                });
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        // The port's build script; on an update the previous game comes back when it fails, and
        // the saves are reapplied either way.
        private void Build(string install, string game, string emulator)
        {
            Status.Text = "building…";
            Bar.Value = 0;
            Util.RefreshPath();
            Job build = new Job();
            // The script runs in the install folder, with the game and emulator folders quoted by
            // Util.Arg so that paths with spaces stay one argument each.
            build.Start(Util.PowerShellExe(), Util.PowerShellFile(Path.Combine(install, "tools\\setup.ps1"), false)
                + " -Disc " + Util.Arg(game) + " -Rpcs3 " + Util.Arg(emulator), install, null);
            Follow(build, delegate(int code)
            {
                if (backup != null)
                {
                    // A good build makes the backed-up game unneeded, so DropGame discards it; a
                    // failed build puts the previous game back.
                    if (code == 0) backup.DropGame();
                    else Say(backup.RestoreGame());
                    // Saves are reapplied on either outcome: files gone since the backup return,
                    // older ones are overwritten and newer ones are kept.
                    Say(backup.Reapply());
                }
                if (code == 0) RunChecks(install, game, emulator);
                else Fail("the build failed (exit code " + code + ")");
            });
        }

        // Sets a job going; the timer shows its lines and hands its exit code on once it has ended.
        private void Follow(IJob j, Action<int> next)
        {
            // Only one job is followed at a time; each continuation starts its next job after
            // Drain has already set job to null.
            job = j;
            then = next;
            Buttons();
            timer.Start();
        }

        private void Drain()
        {
            // Exited is read first: every line is queued by then, so none is left behind.
            bool ended = job.Exited;
            string line;
            while (job.Lines.TryDequeue(out line)) Show(line);
            if (!ended) return;
            timer.Stop();
            int code = job.ExitCode;
            // Cleared before the continuation, so a continuation that calls Follow installs its
            // own job, and Buttons turns Stop off when the run ends.
            job = null;
            // An exception from the continuation, such as a build that cannot start, ends the run
            // through Fail instead of leaving the timer tick.
            try { then(code); }
            catch (Exception ex) { Fail(ex.Message); }
        }

        private void Show(string line)
        {
            // Percent gives -1 for a line with no number before a %, so p is applied only when it
            // is 0 or more.
            int p = Util.Percent(line), k, n;
            if (job is PortDownload)
            {
                // Download progress lines drive the bar and the status and are not logged.
                if (line.StartsWith("progress: "))
                {
                    if (p >= 0) Bar.Value = Math.Min(p, 100);
                    // 10 is the length of "progress: ", so the status shows the rest of the line.
                    Status.Text = line.Substring(10);
                    return;
                }
                if (line.StartsWith("error: ")) Status.Text = line.Substring(7);
            }
            else if (Util.Ninja(line, out k, out n)) Bar.Value = k * 100 / n;
            else if (p >= 0) Bar.Value = Math.Min(p, 100);
            Say(line);
        }

        private void Fail(string why)
        {
            // A null reason keeps whatever Status already shows, such as a download's error line.
            if (why != null) Status.Text = why;
            failed = true;
            Busy = false;
            Buttons();
        }

        private void RunChecks(string install, string game, string emulator)
        {
            // Busy stays true while Checker runs on a background thread; the rows and the status
            // are posted back, and Busy drops there.
            Busy = true;
            Buttons();
            Status.Text = "checking…";
            new Thread(delegate()
            {
                string error;
                List<Row> rows = Checker.Run(install, game, emulator, out error);
                Post(delegate
                {
                    Rows.Items.Clear();
                    foreach (Row r in rows)
                        Rows.Items.Add(new ListViewItem(new string[] { r.Ok == null ? "" : r.Ok.Value ? "ok" : "not ok", r.Name, r.Detail }));
                    if (Checker.Unblocked > 0) Say(Checker.Unblocked + " files unblocked");
                    Status.Text = error ?? "checks done";
                    Busy = false;
                    Buttons();
                });
            }) { IsBackground = true }.Start();
        }
    }
}
