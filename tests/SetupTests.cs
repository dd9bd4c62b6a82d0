/*
 * Runs setup and undo inside a Sandbox and checks what they leave behind: the hosts file, the
 * shortcuts, the launcher, the state file and the copied game. The hosts tests pin down the marked
 * block. It is written once, even over an earlier block, and goes after the user's lines following
 * one blank line. It keeps the line ending the file already has. Undo removes it byte for byte,
 * even when its END line is missing.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DorveNia;
using Xunit;

namespace DorveNia.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// These are user lines with a comment and uneven spacing, and every test expects them kept
        /// unchanged.
        /// </summary>
        const string OtherLines = "# hosts of this PC\r\n127.0.0.1 localhost\r\n10.0.0.5 nas.home   # my NAS\r\n";

        [Fact]
        public void SetupTwiceLeavesOneBlockShortcutsAndTheLauncher()
        {
            var s = new Sandbox();
            string game = s.Game(Path.Combine("Games", "The Matrix Online"));
            Directory.CreateDirectory(Path.GetDirectoryName(s.Hosts));
            File.WriteAllText(s.Hosts, OtherLines);
            Assert.Equal(0, s.Run());
            // The second run must replace the block, not add a second one, which the single BEGIN
            // match below checks.
            Assert.Equal(0, s.Run());
            string hosts = File.ReadAllText(s.Hosts);
            Assert.StartsWith(OtherLines + "\r\n# BEGIN MXO-REVIVED\r\n", hosts);
            Assert.Single(Regex.Matches(hosts, "BEGIN"));
            // Past the blank \r\n after the user lines, the rest splits into 19 non-empty lines,
            // counted here as 17 entries plus the BEGIN and END lines.
            Assert.Equal(17 + 2, hosts.Substring(OtherLines.Length + 2).Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries).Length);
            string log = s.LogText;
            Assert.Contains("ALL DONE!", log);
            Assert.Contains("New: the \"MxO Revived\" icon opens the MxO Revived launcher", log);
            Assert.Contains(".NET 10 Desktop Runtime", log);
            string exe = Path.Combine(game, Engine.LauncherFolder, Engine.LauncherExe);
            Assert.True(File.Exists(exe));
            var p = s.Paths();
            Assert.Equal(exe, Sandbox.LinkTarget(p.ShortcutFile));
            Assert.Equal(exe, Sandbox.LinkTarget(Path.Combine(p.StartMenuFolder, "MxO Revived.lnk")));
            var u = UndoInfo.Load(p.StateFile);
            // UndoInfo must hold each of these six keys, one for every kind of change that setup
            // made.
            Assert.True(new[] { "client", "address", "hosts", "desktop", "startmenu", "launcher" }.All(u.Has));
        }

        [Fact]
        public void CopyNeedsAnEmptyTargetAndSetsUpTheCopy()
        {
            var s = new Sandbox();
            string game = s.Game(Path.Combine("Games", "The Matrix Online"));
            // A 5000-byte file in a nested folder checks that the copy walks subfolders and keeps
            // file contents whole.
            Directory.CreateDirectory(Path.Combine(game, "data", "maps"));
            File.WriteAllText(Path.Combine(game, "data", "maps", "richland.map"), new string('m', 5000));
            string full = Path.Combine(s.Root, "full");
            Directory.CreateDirectory(full);
            File.WriteAllText(Path.Combine(full, "keep.txt"), "x");
            // A target that already holds a file is refused with exit code 1, and the log is
            // expected to give a reason.
            Assert.Equal(1, s.Run("--test-copy-to", full));
            Assert.Contains("is not empty", s.LogText);
            Assert.Contains("Try again", s.LogText);

            string copy = Path.Combine(s.Root, "MxO Revived");
            // A target that does not exist yet is accepted.
            Assert.Equal(0, s.Run("--test-copy-to", copy));
            Assert.Contains("copied 100 %", s.LogText);
            Assert.Equal(new string('m', 5000), File.ReadAllText(Path.Combine(copy, "data", "maps", "richland.map")));
            Assert.True(File.Exists(Path.Combine(copy, Engine.Marker)));
            // The source must keep only its three entries, so neither the marker nor the launcher
            // went into it.
            Assert.Equal(new[] { "client.dll", "data", "launcher.exe" }, Directory.GetFileSystemEntries(game).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void UndoPutsTheHostsFileBackByteForByte()
        {
            var s = new Sandbox();
            string game = s.Game(Path.Combine("Desktop", "MxO Revived"), Engine.Marker);
            Directory.CreateDirectory(Path.GetDirectoryName(s.Hosts));
            File.WriteAllText(s.Hosts, OtherLines);
            // Raw bytes are compared, so line endings and the inline comment must come back
            // exactly.
            byte[] before = File.ReadAllBytes(s.Hosts);
            Assert.Equal(0, s.Run());
            Assert.Equal(0, s.Run("--undo"));
            Assert.Contains("DONE - your PC is back", s.LogText);
            Assert.Equal(before, File.ReadAllBytes(s.Hosts));
            var p = s.Paths();
            Assert.False(File.Exists(p.ShortcutFile) || Directory.Exists(p.StartMenuFolder) || File.Exists(p.StateFile));
            Assert.False(Directory.Exists(Path.Combine(game, Engine.LauncherFolder)));
            // Undo removes the launcher folder but leaves the game's own files.
            Assert.True(File.Exists(Path.Combine(game, "client.dll")));
            // The first undo deleted the state file, so a second one is expected to end with 1.
            Assert.Equal(1, s.Run("--undo"));
            Assert.Contains("There is nothing to undo", s.LogText);
        }

        [Fact]
        public void BlockIsWrittenOnceOverAnEarlierOneInTheFilesLineEnding()
        {
            var s = new Sandbox();
            Directory.CreateDirectory(Path.GetDirectoryName(s.Hosts));
            // The file uses \n line endings and has an earlier block with a user line after it.
            File.WriteAllText(s.Hosts, "127.0.0.1 localhost\n\n# BEGIN MXO-REVIVED\n198.51.100.1 auth.lith.thematrixonline.net\n# END MXO-REVIVED\n10.0.0.5 nas.home\n");
            new Engine(s.Paths()).Setup(s.Game("g"), "203.0.113.9", true, false);
            string hosts = File.ReadAllText(s.Hosts);
            // The old block is dropped, the line that followed it moves up, and the new block is
            // appended after one blank line, all still in \n.
            Assert.StartsWith("127.0.0.1 localhost\n10.0.0.5 nas.home\n\n# BEGIN MXO-REVIVED\n203.0.113.9 patch.lith.thematrixonline.net\n", hosts);
            Assert.DoesNotContain("\r", hosts);
            Assert.DoesNotContain("198.51.100.1", hosts);
            Assert.Single(Regex.Matches(hosts, "BEGIN"));
        }

        [Fact]
        public void UndoTakesOutABlockWithoutItsEndMarker()
        {
            var s = new Sandbox();
            Directory.CreateDirectory(Path.GetDirectoryName(s.Hosts));
            // This block has BEGIN but no END. Undo is expected to remove only the BEGIN line and
            // the patch line, and to keep the user line after them.
            File.WriteAllText(s.Hosts, "127.0.0.1 localhost\r\n# BEGIN MXO-REVIVED\r\n203.0.113.7 patch.lith.thematrixonline.net\r\n10.0.0.5 nas.home\r\n");
            new Engine(s.Paths()).Undo();
            Assert.Equal("127.0.0.1 localhost\r\n10.0.0.5 nas.home\r\n", File.ReadAllText(s.Hosts));
        }
    }
}
