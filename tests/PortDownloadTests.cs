/*
 * Runs PortDownload to its end against a local server that the WithGitHub base starts over a copy
 * of the port, which each test may edit first. The asserts read the exit code, the queued lines
 * and the install folder. The tests cover a fresh install and a rerun that finds it up to date, an
 * update that replaces engine whole while merging the rest and keeping the player's files, the
 * refusal of a non-empty folder, a stop, and the removal of old folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Inf2Setup.Tests {
    // PortDownload against the GitHub stand-in.
    public class PortDownloadTests : WithGitHub {
        private readonly string install;

        /// <summary>
        /// Each test installs into Dir\install, which exists and is empty.
        /// </summary>
        public PortDownloadTests() { install = Path.Combine(Dir, "install"); Directory.CreateDirectory(install); }

        // Runs a download to its end; the exit code comes first, then the lines.
        private static List<string> Run(PortDownload d, bool stop = false) {
            // With stop set, Kill follows Start at once, before the download gets far.
            d.Start();
            if (stop) d.Kill();
            Until(() => d.Exited);
            // The exit code goes first, as text, so that lines[0] holds it.
            var lines = new List<string> { d.ExitCode.ToString() };
            string line;
            while (d.Lines.TryDequeue(out line)) lines.Add(line);
            return lines;
        }

        private string At(string rel) { return Path.Combine(install, rel); }

        [Fact]
        public void InstallsIntoAnEmptyFolderThenFindsItUpToDate() {
            // A fresh install writes port-version.txt with the repo and a 40-character commit sha,
            // and PortComplete then holds.
            List<string> lines = Run(new PortDownload(install, false));
            Assert.Equal("0", lines[0]);
            Assert.True(Util.PortComplete(install));
            string sha = Util.ReadPortVersion(install);
            Assert.Equal(40, sha.Length);
            Assert.Contains(PortDownload.Repo + " " + sha, File.ReadAllText(At("port-version.txt")));

            // Run as an update with the port unchanged, it finds the same sha and downloads
            // nothing.
            lines = Run(new PortDownload(install, true));
            Assert.Equal("0", lines[0]);
            Assert.Contains("  already the newest version: nothing to download", lines);
        }

        [Fact]
        public void UpdateReplacesEngineWholeAndMergesTheRest() {
            // The port carries these two files, so the update has its own copies of them to bring,
            // which must not replace the player's.
            File.WriteAllText(Path.Combine(Port, "input.toml"), "port's keys");
            File.WriteAllText(Path.Combine(Port, "config.local.json"), "{}");
            Run(new PortDownload(install, false));
            File.WriteAllText(At("input.toml"), "player's keys");
            File.WriteAllText(At("config.local.json"), "{\"rpcs3\": \"x\"}");
            // A file added under engine goes because engine is replaced whole, while one added
            // under tools survives the merge.
            File.WriteAllText(At("engine/mine.txt"), "gone with the old engine");
            File.WriteAllText(At("tools/mine.txt"), "kept");
            File.WriteAllText(Path.Combine(Port, "engine/new.txt"), "new engine file");
            // Changing setup.ps1 in the port gives the update something new, so the replace and
            // the merge actually run.
            File.AppendAllText(Path.Combine(Port, "tools/setup.ps1"), "# changed\n");

            List<string> lines = Run(new PortDownload(install, true));
            Assert.Equal("0", lines[0]);
            Assert.Contains("  engine\\: replaced whole", lines);
            Assert.False(File.Exists(At("engine/mine.txt")));
            Assert.True(File.Exists(At("engine/new.txt")));
            // Port files outside engine overwrite the installed copies, while input.toml and
            // config.local.json keep the player's text.
            Assert.Equal(File.ReadAllText(Path.Combine(Port, "tools/setup.ps1")), File.ReadAllText(At("tools/setup.ps1")));
            Assert.Equal("kept", File.ReadAllText(At("tools/mine.txt")));
            Assert.Equal("player's keys", File.ReadAllText(At("input.toml")));
            Assert.Equal("{\"rpcs3\": \"x\"}", File.ReadAllText(At("config.local.json")));
        }

        [Fact]
        public void FreshInstallRefusesAFolderThatIsNotEmptyAndStops() {
            // Any file in the target makes a fresh install end with exit code 1 and an error line
            // naming the folder.
            File.WriteAllText(At("mine.txt"), "");
            List<string> lines = Run(new PortDownload(install, false));
            Assert.Equal("1", lines[0]);
            Assert.Equal("error: " + install + " is not empty", lines[lines.Count - 1]);

            // A stopped fresh install into a folder that did not exist leaves no folder behind.
            lines = Run(new PortDownload(Path.Combine(Dir, "other"), false), true);
            Assert.Equal("1", lines[0]);
            Assert.Equal("error: stopped", lines[lines.Count - 1]);
            Assert.False(Directory.Exists(Path.Combine(Dir, "other")));
        }

        [Fact]
        public void OldLayoutGoesWhenSetupMadeItOrItIsPinned() {
            Run(new PortDownload(install, false));
            // This toolkit folder is made by hand, so the update keeps it and says so, while the
            // community folder with a .zip-source file is removed.
            Directory.CreateDirectory(At("toolkit"));
            File.WriteAllText(At("toolkit/mine.txt"), "");
            Directory.CreateDirectory(At(@"community\calnodex-infamous2-recomp"));
            File.WriteAllText(At(@"community\calnodex-infamous2-recomp\.zip-source"), "");
            File.AppendAllText(Path.Combine(Port, "tools/setup.ps1"), "# changed\n");

            List<string> lines = Run(new PortDownload(install, true));
            Assert.Contains("  toolkit\\ kept (not made by Setup): the port no longer uses it", lines);
            Assert.True(File.Exists(At("toolkit/mine.txt")));
            Assert.False(Directory.Exists(At("community")));

            // A toolkit line with two words after it counts as a pin, so the next update removes
            // toolkit even though nothing new is downloaded.
            File.AppendAllText(At("port-version.txt"), "toolkit abc1234 def5678\r\n");
            lines = Run(new PortDownload(install, true));
            Assert.Contains("  already the newest version: nothing to download", lines);
            Assert.False(Directory.Exists(At("toolkit")));
        }
    }
}
