/*
 * Drives SetupForm as a user would, against the local port server from WithGitHub. Click presses a
 * button and waits for Busy to drop, and the asserts read the boxes, the status, the log, the bar
 * and the rows. The tests cover finding the folders on load, an install that is refused, retried
 * and then built, checked and played, an update that keeps a save and survives a failed build, and
 * a build stopped midway.
 */
using System;
using System.IO;
using Xunit;

namespace Inf2Setup.Tests {
    // Each job through Setup's window as Main builds it.
    public class WindowTests : WithGitHub {
        [Fact]
        public void FindsThePlacesAndNormalizesAChosenFolder() {
            string emulator = Emulator(), game = Game();
            // With no install found, the default target lies under Local, where Temp points
            // LocalApplicationData.
            string install = Path.Combine(Local, "inFAMOUS2-port");
            Make("local/inFAMOUS2-port/config.local.json", "{\"rpcs3\": \"" + emulator + "\"}");
            // The games.yml entry leads from the emulator folder through $(EmulatorDir)../ to the
            // disc folder next to it.
            Make("emu/config/games.yml", "BCES01143: $(EmulatorDir)../disc/\n");
            using (var form = new SetupForm()) {
                form.Show();
                // OnLoad's search runs on its own thread, so the test waits for the posted result.
                Until(() => form.Emulator.Text.Length > 0);
                Assert.Equal(install, form.Install.Text);
                Assert.Contains("installing into " + install, form.Note.Text);
                Assert.Equal(emulator, form.Emulator.Text);
                Assert.Equal(game, Path.GetFullPath(form.Game.Text));
                Assert.Equal("Install", form.MainButton.Text);

                // Choosing PS3_GAME yields the game root; choosing a folder that is not a game
                // keeps it and explains why in Status.
                form.Choose(Path.Combine(game, "PS3_GAME"));
                Assert.Equal(game, form.Game.Text);
                form.Choose(emulator);
                Assert.Equal(game, form.Game.Text);
                Assert.Contains(emulator + " is not a game folder", form.Status.Text);
            }
        }

        // A window with its folders filled in, shown.
        private SetupForm Window(string install, string game) {
            var form = new SetupForm();
            form.Install.Text = install;
            form.Emulator.Text = Emulator();
            form.Game.Text = game;
            form.Show();
            return form;
        }

        /// <summary>
        /// PerformClick runs the handler on this thread; Until pumps messages, so the timer and the
        /// posted results run while Busy is true.
        /// </summary>
        private static void Click(SetupForm form, System.Windows.Forms.Button button) {
            button.PerformClick();
            Until(() => !form.Busy);
        }

        [Fact]
        public void InstallsBuildsChecksAndPlays() {
            string install = Path.Combine(Dir, "install"), game = Game();
            // The game box holds the emulator folder, which is not a game, so the first click
            // stops before install is created.
            using (var form = Window(install, Path.Combine(Dir, "emu"))) {
                Click(form, form.MainButton);
                Assert.Contains("is not a game folder", form.Status.Text);
                Assert.False(Directory.Exists(install));

                form.Game.Text = game;
                Make("install/mine.txt");
                Click(form, form.MainButton);
                // The download's error line reaches Status, Fail(null) keeps it, and the button
                // turns to Try again.
                Assert.Equal(install + " is not empty", form.Status.Text);
                Assert.Equal("Try again", form.MainButton.Text);

                File.Delete(Path.Combine(install, "mine.txt"));
                // With the folder empty the whole chain runs: the download, the build up to
                // [12/12], which fills the bar to 100, and then three passing checks.
                Click(form, form.MainButton);
                Assert.Equal("checks done", form.Status.Text);
                Assert.Equal("Update", form.MainButton.Text);
                Assert.Contains("[12/12] building part 12 of 12", form.Log.Text);
                Assert.Equal(100, form.Bar.Value);
                Assert.Equal(3, form.Rows.Items.Count);
                foreach (System.Windows.Forms.ListViewItem row in form.Rows.Items) Assert.Equal("ok", row.Text);

                Assert.True(form.PlayButton.Enabled);
                form.PlayButton.PerformClick();
                string played = Path.Combine(install, "work/port/build/played.txt");
                // The built program writes played.txt, which holds the game folder it was run
                // with.
                Until(() => File.Exists(played));
                Assert.Equal(game, File.ReadAllText(played).Trim());
            }
        }
    
        [Fact]
        public void UpdatesKeepingTheSaves() {
            string install = Path.Combine(Dir, "install");
            string save = Path.Combine(install, @"game\gamedata\dev_hdd0\home\00000001\savedata\SAVE1\DATA.BIN");
            using (var form = Window(install, Game())) {
                Click(form, form.MainButton);
                Directory.CreateDirectory(Path.GetDirectoryName(save));
                File.WriteAllText(save, "level 3");
                // Changing the port after writing a save makes the second click a real update,
                // with a backup to take and reapply.
                File.AppendAllText(Path.Combine(Port, "tools/setup.ps1"), "# a newer port\n");

                Click(form, form.MainButton);
                Assert.Equal("checks done", form.Status.Text);
                Assert.Contains("saves backed up: 1 files in ", form.Log.Text);
                Assert.EndsWith("# a newer port\n", File.ReadAllText(Path.Combine(install, "tools/setup.ps1")));
                // The save is reapplied over the updated folder, and level 3 remains.
                Assert.Contains(": 0 added, 1 overwritten", form.Log.Text);
                Assert.Equal("level 3", File.ReadAllText(save));
                string copy = Assert.Single(Directory.GetDirectories(SaveBackup.Root()));
                // One backup remains, and its game copy was dropped because the build succeeded.
                Assert.False(Directory.Exists(Path.Combine(copy, "game")));

                // An empty game folder passes StartRun but fails the build; the exe is as it was,
                // so RestoreGame puts nothing back and the save survives.
                form.Game.Text = "";
                Click(form, form.MainButton);
                Assert.Equal("the build failed (exit code 1)", form.Status.Text);
                Assert.Contains("the previous game was not touched", form.Log.Text);
                Assert.Equal("Try again", form.MainButton.Text);
                Assert.Equal("level 3", File.ReadAllText(save));
            }
        }

        [Fact]
        public void StopEndsARunningBuild() {
            string install = Path.Combine(Dir, "install");
            using (var form = Window(install, Game())) {
                form.MainButton.PerformClick();
                // Waiting for [2/12] means the build is the job being followed when Stop is
                // clicked.
                Until(() => form.Log.Text.Contains("[2/12]"));
                Click(form, form.StopButton);
                Assert.StartsWith("the build failed", form.Status.Text);
                Assert.DoesNotContain("[12/12]", form.Log.Text);
                // The stopped build leaves no exe, so Play stays off, and Stop is off once Drain
                // has cleared the job.
                Assert.False(File.Exists(Util.BuiltExe(install)));
                Assert.False(form.StopButton.Enabled);
                Assert.False(form.PlayButton.Enabled);
            }
        }
    }
}
