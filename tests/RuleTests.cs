/*
 * Tests, on a fresh temporary folder each, the rules an update and the game folder rest on: what a
 * SaveBackup holds and how many are kept, how Reapply and RestoreGame bring files back, how a game
 * folder is found from a path or from the emulator's games.yml, which emulator folder is chosen,
 * which port-version.txt lines count, and which paths an update must leave alone.
 */
using System;
using System.IO;
using Xunit;

namespace Inf2Setup.Tests {
    // The rules that the update and the game folder rest on.
    public class RuleTests : Temp {
        /// <summary>
        /// Both paths are relative to Dir, and Repo is the install folder they sit in.
        /// </summary>
        private const string Saves = @"repo\game\gamedata\dev_hdd0\home\00000001\savedata\";
        private const string Build = @"repo\work\port\build\";
        private string Repo { get { return Path.Combine(Dir, "repo"); } }

        [Fact]
        public void SaveBackupCopiesTheSavesAndKeepsThreeCopies() {
            Make(Saves + @"A\DATA", "a");
            Make(@"repo\input.toml", "keys");
            Make(@"repo\config.local.json", "{}");
            Make(Build + "Infamous2Recomp.exe", "game");
            Make(Build + "SDL2.dll", "sdl");
            Make(Build + "other.obj", "not the game's");
            var first = new SaveBackup(Repo);
            // Files is 3: the save and the two settings files. The game files copied alongside are
            // not counted.
            Assert.Equal(3, first.Files);
            Assert.Equal("a", File.ReadAllText(Path.Combine(first.Dir, @"savedata\A\DATA")));
            Assert.True(File.Exists(Path.Combine(first.Dir, "input.toml")));
            Assert.True(File.Exists(Path.Combine(first.Dir, "config.local.json")));
            Assert.Equal("game", File.ReadAllText(Path.Combine(first.Dir, @"game\Infamous2Recomp.exe")));
            // Only the exe and SDL2.dll go into game; other build outputs, such as other.obj, are
            // left out.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(first.Dir, "game")).Length);

            SaveBackup last = null;
            // Three more backups make four in all, and the oldest goes, leaving three.
            for (int i = 0; i < 3; i++) last = new SaveBackup(Repo);
            Assert.Equal(3, Directory.GetDirectories(SaveBackup.Root()).Length);
            Assert.False(Directory.Exists(first.Dir));
            Assert.True(Directory.Exists(last.Dir));
        }

        [Fact]
        public void ReapplyKeepsNewerSavesAndSettings() {
            // After the backup, GONE and input.toml are deleted, NEWER is rewritten with a later
            // time and OLDER with an earlier one; the message then counts 2 added, 1 overwritten
            // and 1 newer kept.
            string gone = Make(Saves + "GONE", "1"), newer = Make(Saves + "NEWER", "2"), older = Make(Saves + "OLDER", "3");
            string keys = Make(@"repo\input.toml", "keys"), config = Make(@"repo\config.local.json", "{}");
            var backup = new SaveBackup(Repo);
            File.Delete(gone);
            File.Delete(keys);
            File.WriteAllText(newer, "played since");
            // Times a minute either side of now make NEWER clearly newer and OLDER clearly older
            // than their backed-up copies.
            File.SetLastWriteTimeUtc(newer, DateTime.UtcNow.AddMinutes(1));
            File.WriteAllText(older, "broken by the update");
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddMinutes(-1));
            File.WriteAllText(config, "{\"changed\": true}");

            Assert.Equal("saves reapplied from " + backup.Dir + ": 2 added, 1 overwritten, 1 newer kept", backup.Reapply());
            Assert.Equal("1", File.ReadAllText(gone));
            Assert.Equal("played since", File.ReadAllText(newer));
            Assert.Equal("3", File.ReadAllText(older));
            Assert.Equal("keys", File.ReadAllText(keys));
            Assert.Equal("{\"changed\": true}", File.ReadAllText(config));
        }

        [Fact]
        public void RestoreGameCopiesBackOnlyWhatDiffers() {
            string exe = Make(Build + "Infamous2Recomp.exe", "good game"), sdl = Make(Build + "SDL2.dll", "sdl");
            var backup = new SaveBackup(Repo);
            File.WriteAllText(exe, "half-built");
            DateTime sdlTime = File.GetLastWriteTimeUtc(sdl);
            // Only the exe differs from the backup, so 1 file is copied back and SDL2.dll keeps
            // its write time.
            Assert.Equal("the previous game is back (1 file(s) from " + Path.Combine(backup.Dir, "game") + ")", backup.RestoreGame());
            Assert.Equal("good game", File.ReadAllText(exe));
            Assert.Equal(sdlTime, File.GetLastWriteTimeUtc(sdl));

            File.WriteAllText(exe, "new game");
            // After DropGame there is no game to put back, so RestoreGame leaves the current exe
            // in place.
            backup.DropGame();
            Assert.Equal("the previous game was not touched", backup.RestoreGame());
            Assert.Equal("new game", File.ReadAllText(exe));
        }

        [Fact]
        public void NormalizeDiscFindsTheGameRoot() {
            string disc = Game("d");
            // A PS3_GAME folder or a trailing backslash maps to the game root.
            Assert.Equal(disc, Util.NormalizeDisc(Path.Combine(disc, "PS3_GAME")));
            Assert.Equal(disc, Util.NormalizeDisc(disc + "\\"));
            Make(@"dump\AAA\PS3_GAME\PARAM.SFO");
            Make(@"dump\BCES01144\PS3_GAME\PARAM.SFO");
            // In a folder holding several games, the BCES01144 one is picked over AAA; a folder
            // holding one game gets it whatever its name.
            Assert.Equal(Path.Combine(Dir, "dump", "BCES01144"), Util.NormalizeDisc(Path.Combine(Dir, "dump")));
            Make(@"any\Game Copy\PS3_GAME\PARAM.SFO");
            Assert.Equal(Path.Combine(Dir, "any", "Game Copy"), Util.NormalizeDisc(Path.Combine(Dir, "any")));
            // A folder with no game only loses its trailing backslashes.
            Assert.Equal(Path.Combine(Dir, "none"), Util.NormalizeDisc(Path.Combine(Dir, "none") + "\\\\"));
        }

        [Fact]
        public void DetectDiscReadsTheEmulatorsGameList() {
            string emu = Path.Combine(Dir, "emu");
            string eu = Game("eu");
            Make(@"emu\games\us\PS3_GAME\PARAM.SFO");
            Make(@"emu\rel\psn\PS3_GAME\PARAM.SFO");
            // Four entries: a relative path, one under $(EmulatorDir), a quoted absolute one and
            // one that does not exist, which is never chosen.
            Make(@"emu\config\games.yml", "NPUA80638: rel/psn\nBCUS98125: $(EmulatorDir)games/us/\n"
                + "\"BCES01144\": \"" + eu + "\"\nBCES01143: " + Path.Combine(Dir, "missing") + "\n");
            // GetFullPath folds the / and ../ forms, so the result compares equal to the expected
            // paths.
            Func<string> found = () => Path.GetFullPath(Util.DetectDisc(emu));
            Assert.Equal(eu, found());
            Directory.Delete(eu, true);
            // Deleting folders in turn shows the order of choice: BCES01144 first, then BCUS98125
            // under $(EmulatorDir), then the relative entry.
            Assert.Equal(Path.Combine(emu, "games/us"), found());
            Directory.Delete(Path.Combine(emu, "games"), true);
            Assert.Equal(Path.Combine(emu, "rel/psn"), found());
        }

        [Fact]
        public void FindRpcs3TakesTheConfiguredFolderOnlyWithTheEmulator() {
            string emu = Emulator(), other = Emulator("other");
            Make(@"repo\config.local.json", "{\"rpcs3\": \"" + emu + "\"}");
            // The folder named in config.local.json wins over Setup's own folder while it holds
            // rpcs3.exe; without that exe FindRpcs3 falls back to Setup's folder.
            Assert.Equal(emu, Util.FindRpcs3(other, Repo));
            File.Delete(Path.Combine(emu, "rpcs3.exe"));
            Assert.Equal(other, Util.FindRpcs3(other, Repo));
        }

        [Fact]
        public void PortVersionAndPinsReadOnlyTheirLines() {
            // Without port-version.txt there is no version and no pins.
            Assert.Null(Util.ReadPortVersion(Repo));
            Assert.False(Util.HadPins(Repo));
            string version = Make(@"repo\port-version.txt", "Downloaded by Setup.exe 2026-01-01 10:00\r\n"
                + PortDownload.Repo + " abc\r\nother/repo def\r\n" + PortDownload.Repo + " ghi more\r\n"
                + PortDownload.Repo + " jkl\r\ntoolkit one\r\nxtoolkit one two\r\n");
            // The version comes from the last line naming PortDownload.Repo: jkl, not abc.
            Assert.Equal("jkl", Util.ReadPortVersion(Repo));
            Assert.False(Util.HadPins(Repo));
            // A pin is toolkit followed by two words, spaces around them allowed; toolkit with one
            // word, or xtoolkit, does not count.
            File.AppendAllText(version, " toolkit one two \r\n");
            Assert.True(Util.HadPins(Repo));
        }

        [Fact]
        public void ProtectedKeepsTheTopFoldersAndThePlayersFiles() {
            // Matching ignores case and covers whole top folders such as game, engine and toolkit,
            // the player's settings and Setup.exe; the same names below tools, or games, do not
            // count.
            foreach (string rel in new[] { @"game\x.bin", @"ENGINE\a.c", "toolkit", "input.toml", "Config.Local.Json", "Setup.exe" })
                Assert.True(Util.Protected(rel), rel);
            foreach (string rel in new[] { @"tools\a.ps1", @"tools\input.toml", "games", "README.md" })
                Assert.False(Util.Protected(rel), rel);
        }
    }
}
