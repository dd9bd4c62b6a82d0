/*
 * Tests the search for game folders and the checks on a picked folder, each inside a fresh
 * Sandbox. Each test makes folders through Sandbox.Game, sometimes with tag files such as
 * Engine.Marker or rejacked.ini, and then either runs the whole program or calls Engine directly.
 * It then checks the log, the state file, the hosts file or the returned paths. The last test
 * opens the chooser dialog and closes it from a timer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DorveNia;
using Xunit;

namespace DorveNia.Tests
{
    public class FindTests
    {
        [Fact]
        public void AutoRunFindsTagsAndChoosesTheRevivedFolder()
        {
            var s = new Sandbox();
            string plain = s.Game(Path.Combine("Games", "The Matrix Online"));
            // The Engine.Marker file makes this the own folder, so the run is expected to record
            // it as client= in the state file even though it finds three folders.
            string own = s.Game(Path.Combine("Desktop", "MxO Revived"), Engine.Marker);
            string other = s.Game(Path.Combine("Program Files (x86)", "Sony Online Entertainment", "Matrix ReJacked"), "rejacked.ini");
            // This folder has matrix in its name but no game files, so the count in the log must
            // stay at 3.
            Directory.CreateDirectory(Path.Combine(s.Drive, "Documents", "matrix notes"));
            Assert.Equal(0, s.Run());
            string log = s.LogText;
            Assert.Contains("Found 3 Matrix Online game folders:", log);
            Assert.Contains(own + "   [MxO Revived]", log);
            Assert.Contains(other + "   [ReJacked]", log);
            // An untagged folder is expected to end its log line at once, with no tag after the
            // path.
            Assert.Contains(plain + "\r\n", log);
            Assert.Contains("client=" + own + "\r\n", File.ReadAllText(s.Paths().StateFile));
        }

        [Fact]
        public void PickedFolderWithoutTheGameAndEmptyDriveChangeNothing()
        {
            var s = new Sandbox();
            string notes = Path.Combine(s.Drive, "Documents", "matrix notes");
            Directory.CreateDirectory(notes);
            // The exit code of this run is not checked; only its log message about the picked
            // folder matters.
            s.Run("--test-pick", notes);
            Assert.Contains("That folder does not have the game in it", s.LogText);
            // With no game folder on the drive, the run is expected to end with 1 and to write no
            // hosts file.
            Assert.Equal(1, s.Run());
            Assert.Contains("We could not find The Matrix Online game on this PC.", s.LogText);
            Assert.False(File.Exists(s.Hosts));
        }

        [Fact]
        public void TagsAndOwnFolderRules()
        {
            var s = new Sandbox();
            string plain = s.Game("plain");
            string other = s.Game("other");
            // A ReJacked-Launcher subfolder on its own is expected to tag the folder ReJacked, as
            // the rejacked.ini file does in the first test.
            Directory.CreateDirectory(Path.Combine(other, "ReJacked-Launcher"));
            // When both tags are present, the own marker wins in Describe, and UsedByOtherServer
            // turns false.
            string both = s.Game("both", Engine.Marker, "rejacked.ini");
            Assert.Equal("", Engine.Describe(plain));
            Assert.Equal("ReJacked", Engine.Describe(other));
            Assert.True(Engine.UsedByOtherServer(other));
            Assert.Equal("MxO Revived", Engine.Describe(both));
            Assert.False(Engine.UsedByOtherServer(both));
            // In these two calls on an untagged folder, IsOwnRevivedFolder returns whatever its
            // second argument is.
            Assert.False(Engine.IsOwnRevivedFolder(plain, false, false));
            Assert.True(Engine.IsOwnRevivedFolder(plain, true, false));
        }

        [Fact]
        public void NonGameFolderAndWalkDepth()
        {
            var s = new Sandbox();
            string half = Path.Combine(s.Drive, "Downloads", "matrix half");
            Directory.CreateDirectory(half);
            // A folder holding only launcher.exe is not accepted, so CheckPicked returns null.
            File.WriteAllText(Path.Combine(half, "launcher.exe"), "x");
            string deep = s.Game(Path.Combine("Documents", "matrix", "a", "b"));
            // Neither this folder, nested one level below deep, nor the one under a folder not
            // named like the game is expected in FindClients, which must return deep alone.
            s.Game(Path.Combine("Documents", "matrix", "a", "b", "c"));
            s.Game(Path.Combine("Documents", "not named like the game", "x"));
            var e = new Engine(s.Paths());
            Assert.Null(e.CheckPicked(half));
            // The trailing separator is expected to be gone from the path that CheckPicked
            // returns.
            Assert.Equal(deep, e.CheckPicked(deep + Path.DirectorySeparatorChar));
            Assert.Equal(new[] { deep }, e.FindClients().ToArray());
        }

        [Fact]
        public void ChooserOpensOnAnEmptyListAndCancels()
        {
            // Ask blocks in a modal loop on this thread, so a WinForms timer fires inside that
            // loop after 300 ms. It stops itself so it runs once, and presses Cancel on every open
            // form, which makes Ask return null.
            var t = new Timer { Interval = 300 };
            t.Tick += delegate { t.Stop(); foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.CancelButton.PerformClick(); };
            t.Start();
            Assert.Null(PlanDialog.Ask(null, new Engine(new Sandbox().Paths()), new List<string>(), 0));
        }
    }
}
