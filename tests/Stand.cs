using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the process's environment (LocalApplicationData, the GitHub settings), so they
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Inf2Setup.Tests {
    // A fresh folder for each test, with LocalApplicationData (XDG_DATA_HOME under Mono) inside
    // it, so nothing of the person running the tests is touched.
    public abstract class Temp : IDisposable {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "setup-tests", Guid.NewGuid().ToString("N"));
        protected readonly string Local;

        protected Temp() {
            Local = Path.Combine(Dir, "local");
            Directory.CreateDirectory(Local);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Local);
        }

        public virtual void Dispose() {
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        // Writes a file below Dir, with its folders, and returns its path.
        protected string Make(string rel, string text = "") {
            string path = Path.Combine(Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // A game folder and an emulator folder below Dir.
        protected string Game(string rel = "disc") { return Path.GetDirectoryName(Path.GetDirectoryName(Make(rel + "/PS3_GAME/PARAM.SFO"))); }
        protected string Emulator(string rel = "emu") { return Path.GetDirectoryName(Make(rel + "/rpcs3.exe")); }

        protected static void Until(Func<bool> done, int seconds = 90) {
            var sw = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    // The GitHub stand-in (stubs/github.py) serving a copy of stubs/port that a test may change,
    // with PORT_SETUP_API and PORT_SETUP_CODELOAD pointing at it.
    public abstract class WithGitHub : Temp {
        protected readonly string Port;
        private readonly Process server;

        protected WithGitHub() {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            stubs = Path.Combine(stubs, "stubs");
            Port = Path.Combine(Dir, "port");
            Util.CopyTree(Path.Combine(stubs, "port"), Port);
            server = Process.Start(new ProcessStartInfo("python3", Util.Arg(Path.Combine(stubs, "github.py")) + " " + Util.Arg(Port) + " 0") {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            string url = server.StandardOutput.ReadLine().Split(' ')[2];
            Environment.SetEnvironmentVariable("PORT_SETUP_API", url);
            Environment.SetEnvironmentVariable("PORT_SETUP_CODELOAD", url);
        }

        public override void Dispose() {
            try { server.Kill(); } catch (Exception) { }
            base.Dispose();
        }
    }
}
