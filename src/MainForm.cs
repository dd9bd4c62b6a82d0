/*
 * Runs one setup or undo from a single window. It either searches for the game or takes a picked
 * folder, lets the chooser decide between copying and updating in place, and hands the work to the
 * engine on background tasks. Every message, from this form or relayed from the engine, goes
 * through Say into a buffer. SaveLog appends that buffer to the log file after each interactive
 * run. The main button's action lives in the next field and is switched by SetNext as runs
 * succeed, stop or are retried; automatic runs take the same paths from the Shown handler without
 * dialogs, then close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorveNia {

    /// <summary>
    /// ExitCode starts at 1 and becomes 0 only after a setup or undo finishes without an exception;
    /// NotFound and Problem set it back to 1.
    /// </summary>
    class MainForm : Form {
        readonly Options O;
        readonly Paths P;
        readonly Engine E;
        readonly Label title, intro;
        readonly TextBox box;
        readonly Button main, undo, find, close;
        /// <summary>
        /// Holds every line passed to Say, including lines kept out of the visible box, until
        /// SaveLog writes and empties it.
        /// </summary>
        readonly StringBuilder all = new StringBuilder();
        /// <summary>
        /// The folder argument of the latest setup run; Try again reruns with it, so a null here
        /// repeats the search.
        /// </summary>
        string lastChosen;
        Next next;
        /// <summary>
        /// True while a setup or undo is in progress; it blocks the button handlers and, in
        /// interactive runs, closing the window.
        /// </summary>
        bool busy;
        public int ExitCode = 1;

        const string ChooseText = "Choose my game folder";

        public MainForm(Options o, Paths p) {
            O = o;
            P = p;
            E = new Engine(p);
            Text = "MxO Revived setup" + (p.Test ? "  [TEST MODE - fake folders]" : "");
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 12F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 640);
            BackColor = Color.White;
            // Taking the icon from the executable is optional; any failure leaves the default
            // icon.
            try {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch {
            }

            title = new Label {
                Text = O.Undo ? "Undo MxO Revived setup" : "MxO Revived setup",
                Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 110, 40),
                AutoSize = false,
                Bounds = new Rectangle(24, 16, 772, 48)
            };
            intro = new Label {
                Text = O.Undo
                    ? "This puts your PC back the way it was before the MxO Revived setup. Click the big button."
                    : "This gets your PC ready to play The Matrix Online on MxO Revived.\r\nChoose your game folder (the one with launcher.exe in it), or click \"Find it for me\".",
                AutoSize = false,
                Bounds = new Rectangle(24, 68, 772, 64),
                Font = new Font("Segoe UI", 13F)
            };
            box = new TextBox {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(245, 247, 245),
                Font = new Font("Segoe UI", 12.5F),
                Bounds = new Rectangle(24, 138, 772, 380),
                TabStop = false
            };
            main = new Button {
                Bounds = new Rectangle(24, 532, 330, 72),
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 140, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            main.FlatAppearance.BorderSize = 0;
            undo = new Button {
                Bounds = new Rectangle(560, 532, 236, 32),
                Text = "Undo (put everything back)",
                Font = new Font("Segoe UI", 10F)
            };
            close = new Button {
                Bounds = new Rectangle(560, 572, 236, 32),
                Text = "Close",
                Font = new Font("Segoe UI", 10F)
            };
            find = new Button {
                Bounds = new Rectangle(366, 532, 178, 72),
                Text = "Find it for me",
                Font = new Font("Segoe UI", 12F),
                Visible = !O.Undo
            };
            Controls.AddRange(new Control[] { title, intro, box, main, undo, close, find });
            ResumeLayout(false);

            // test runs without a picture, and idle ones, stay hidden off-screen
            if (O.Auto && (O.TestSnap == null || O.TestIdle)) {
                // Besides zero opacity, the window is moved far outside any screen and left out of
                // the taskbar, and ShowWithoutActivation uses the same condition so it also takes
                // no focus.
                Opacity = 0;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-32000, -32000);
            }

            // The main button checks busy inside MainClick, while the undo and find handlers check
            // it before starting, so a click during a run does nothing.
            main.Click += async delegate { await MainClick(); };
            undo.Click += async delegate { if (!busy) await RunUndo(); };
            close.Click += delegate { Close(); };
            find.Click += async delegate { if (!busy) await RunSetup(null); };

            // In undo mode the main button undoes; otherwise it starts in the state that opens the
            // folder browser.
            SetNext(O.Undo ? Next.Undo : Next.Setup, O.Undo ? "Undo MxO Revived setup" : ChooseText);
            // The undo button appears only when the state file exists, so there is something
            // recorded to reverse.
            undo.Visible = !O.Undo && File.Exists(P.StateFile);

            // the engine's messages land in the visible box and the log, like ours
            E.Log = delegate (string s) { Say(s); };

            Shown += async delegate {
                // Interactive runs wait for clicks; only automatic runs continue here, and each
                // path below ends with Finish, which saves the log and closes.
                if (!O.Auto) return;
                // test runs drive the real form: a picked folder, the find, or the start screen
                if (O.TestIdle) { // no folder yet - the start screen, nothing done
                    // Waits before reporting the engine's search and walk counters, so they
                    // describe the idle screen after it has been up for a while.
                    await Task.Delay(1500);
                    Say("(test: idle start screen - FindClients calls " + Engine.FindCalls + ", Walk calls " + Engine.WalkCalls + ")");
                    if (O.TestSnap != null) Snap(O.TestSnap);
                    Finish();
                    return;
                }
                // In undo mode MainClick goes straight to RunUndo because next was set to Undo; a
                // test pick of "cancel" acts like a cancelled folder browser and runs nothing.
                if (O.Undo) await MainClick();
                else if (O.TestPick == null || O.TestFind) await RunSetup(null);
                else if (O.TestPick == "cancel") Say("(test: Browse cancelled)");
                else {
                    Say("(test: picked " + O.TestPick + ")");
                    // CheckPicked returns null for a folder without the game files; otherwise its
                    // result is the folder handed to setup.
                    string c = E.CheckPicked(O.TestPick);
                    if (c == null) Say("That folder does not have the game in it (launcher.exe and client.dll).");
                    else await RunSetup(c);
                }
                if (O.TestSnap != null) Snap(O.TestSnap);
                Finish();
            };
            FormClosing += delegate (object s, FormClosingEventArgs e) {
                // Automatic runs are never blocked from closing.
                if (busy && !O.Auto) e.Cancel = true;
            };
        }

        protected override bool ShowWithoutActivation {
            // Same condition as the hidden-window branch in the constructor, so a hidden test
            // window is shown without taking focus.
            get { return O != null && O.Auto && (O.TestSnap == null || O.TestIdle); }
        }

        void SetNext(Next n, string text) {
            next = n;
            main.Text = text;
        }

        void Say(string s) {
            // Engine messages can arrive from background tasks; they are re-posted to the UI
            // thread, which runs posted calls in order.
            if (InvokeRequired) {
                BeginInvoke(new Action(delegate { Say(s); }));
                return;
            }
            // Multi-line messages are handled line by line: each line is buffered for the log, but
            // one whose first non-blank character is an opening parenthesis, such as "(test:
            // picked X)", never reaches the visible box.
            foreach (string line in s.Split(new string[] { "\r\n" }, StringSplitOptions.None)) {
                all.Append(line).Append("\r\n");
                if (!line.TrimStart().StartsWith("("))
                    box.AppendText(line + "\r\n");
            }
        }

        void SaveLog() {
            // Each saved block starts with a timestamped header naming the mode, followed by every
            // line buffered since the last save.
            string log = "=== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (O.Undo ? " undo" : " setup") + "\r\n" + all;
            try {
                // Any failure to create the directory or write the file is ignored, so logging
                // never interrupts the run.
                Directory.CreateDirectory(P.StateDir);
                File.AppendAllText(P.LogFile, log);
            } catch {
            }
            // Test runs can ask for a second copy of the same block at their own path.
            if (O.TestLog != null)
                try {
                    File.AppendAllText(O.TestLog, log);
                } catch {
                }
            // Emptied once written, so a later run's save does not append these lines again.
            all.Clear();
        }

        void Snap(string png) {
            try {
                // The bitmap covers the whole window size, border included, and is disposed after
                // saving; capture failures are ignored.
                using (var b = new Bitmap(Width, Height)) {
                    DrawToBitmap(b, new Rectangle(0, 0, Width, Height));
                    b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                }
            } catch {
            }
        }

        void Finish() {
            // Used only by automatic runs, which skip the per-run save in RunSetup and RunUndo.
            SaveLog();
            all.Clear();
            Close();
        }

        async Task MainClick() {
            // The main button's meaning comes from next: Close closes, Undo undoes, Retry repeats
            // the last setup with the same folder argument, and Setup opens the folder browser.
            if (busy) return;
            if (next == Next.Close) { Close(); return; }
            if (next == Next.Undo) { await RunUndo(); return; }
            if (next == Next.Retry) { await RunSetup(lastChosen); return; }
            await PickFolder();
        }

        void Busy(bool b) {
            // All four buttons are disabled and the wait cursor shown while a run lasts, so only
            // one run happens at a time.
            busy = b;
            main.Enabled = !b;
            undo.Enabled = !b;
            close.Enabled = !b;
            find.Enabled = !b;
            UseWaitCursor = b;
        }

        /// <summary>
        /// Runs one setup: with a null folder it searches first, then Choose decides between
        /// copying and updating in place, the engine's setup runs on a background task, and Done or
        /// Problem reports the outcome.
        /// </summary>
        async Task RunSetup(string chosen) {
            Busy(true);
            // The box is cleared; earlier attempts are already in the log, since SaveLog empties
            // the buffer.
            box.Clear();
            // Stored before anything can fail, so Try again repeats exactly this call.
            lastChosen = chosen;
            try {
                string client = chosen;
                var found = new List<string>();
                // Only a null argument triggers the search; for a picked folder found stays empty
                // here, so the picked folder becomes its only entry.
                if (client == null) {
                    Say("Looking for The Matrix Online in the usual install folders...");
                    found = await Task.Run(delegate { return E.FindClients(); });
                    if (found.Count == 0) {
                        NotFound();
                        // Returning here still runs the finally block, which re-enables the
                        // buttons and saves the log.
                        return;
                    }
                }
                if (client != null && !found.Contains(client, StringComparer.OrdinalIgnoreCase))
                    found.Insert(0, client);
                // A null plan means the folder chooser was cancelled.
                Plan plan = Choose(found, client);
                if (plan == null) {
                    Say("No game folder chosen - nothing was changed.");
                    SetNext(Next.Setup, ChooseText);
                    return;
                }
                client = plan.Folder;
                bool copied = false;
                if (plan.CopyTo != null) {
                    // separate copy: the folder the user picked is only ever read; progress in 5 % steps
                    long lastStep = -1;
                    await Task.Run(delegate {
                        E.CopyGame(plan.Folder, plan.CopyTo, delegate (long done, long total, string file) {
                            // Progress is tracked in twentieths of the total, each shown as 5 %,
                            // and printed only when the twentieth changes; for example 3 GB done
                            // of 6 GB gives 3*20/6 = 10, shown as 50 %, and a zero total counts as
                            // 20, or 100 %.
                            long step = total == 0 ? 20 : done * 20 / total;
                            if (step != lastStep) {
                                lastStep = step;
                                // Byte counts are divided by 1073741824, which is 2 to the power
                                // 30, to show GB with one decimal.
                                Say(string.Format("    copied {0} % ({1:N1} of {2:N1} GB)",
                                    step * 5, done / 1073741824.0, total / 1073741824.0));
                            }
                        });
                    });
                    // From here on setup works on the copy, and the copied flag is passed on to
                    // the engine's setup.
                    client = plan.CopyTo;
                    copied = true;
                } else if (Engine.UsedByOtherServer(client)) {
                    Say("NOTE  " + client + " is also used by " + Engine.Describe(client) + ". Setting it up for MxO Revived can stop that server from working in this folder.");
                }
                await Task.Run(delegate { E.Setup(client, null, false, copied); });
                Done(client);
                ExitCode = 0;
            } catch (PlainError e) {
                // A PlainError carries its own text and says whether retrying makes sense; any
                // other exception is always treated as retryable.
                Problem(e.Message, e.Retry, Next.Retry);
            } catch (Exception e) {
                Problem("Something unexpected went wrong: " + e.Message, true, Next.Retry);
            } finally {
                Busy(false);
                // Interactive runs save after every attempt; automatic runs save once in Finish.
                if (!O.Auto) SaveLog();
            }
        }

        // Lists every game found with its tag and picks a suggestion; test runs
        // answer directly, otherwise the folder dialog asks. Returns null when the
        // user cancelled.
        Plan Choose(List<string> found, string preferred) {
            Say("Found " + found.Count + " Matrix Online game folder" + (found.Count == 1 ? "" : "s") + ":");
            foreach (string f in found) {
                string tag = Engine.Describe(f);
                Say("    " + f + (tag != "" ? "   [" + tag + "]" : ""));
            }
            // A passed-in folder is the first entry, so it is the default pick; with none, the
            // pick is decided below.
            int pick = preferred != null ? 0 : -1;
            // A test choice overrides the pick only when it is a valid index.
            if (O.TestChoose >= 0 && O.TestChoose < found.Count) {
                Say("(test: choosing number " + O.TestChoose + ")");
                pick = O.TestChoose;
            }
            if (pick < 0) {
                // Without a pick, a folder whose tag marks it as already set up for this server
                // wins, then one whose path contains the word in the filter below in any letter
                // case, otherwise the first.
                int rev = found.FindIndex(delegate (string f) { return Engine.Describe(f).Contains("MxO Revived"); });
                if (rev < 0) rev = found.FindIndex(delegate (string f) { return f.IndexOf("revived", StringComparison.OrdinalIgnoreCase) >= 0; });
                pick = rev >= 0 ? rev : 0;
            }
            // test runs skip the dialog: a copy when --test-copy-to is given,
            // otherwise the folder itself
            if (O.Auto) {
                if (O.TestCopyTo != null) {
                    Say("(test: separate copy into " + O.TestCopyTo + ")");
                    // GetFullPath turns a relative test path into an absolute one under the
                    // current directory.
                    return new Plan { Folder = found[pick], CopyTo = Path.GetFullPath(O.TestCopyTo) };
                }
                Say("(test: using the folder itself)");
                return new Plan { Folder = found[pick] };
            }
            // Interactive runs let the chooser dialog decide; it returns null when cancelled.
            return PlanDialog.Ask(this, E, found, pick);
        }

        void NotFound() {
            Say("");
            Say("We could not find The Matrix Online game on this PC.");
            Say("");
            Say("New to The Matrix Online? You need the full game first:");
            Say("    Download \"FULL CLIENT\" (LanveTro-Installer.exe) from https://www.game-portal.example - it downloads the game and sets everything up.");
            Say("(You do not need this setup then - the full client installer does it too.)");
            Say("");
            Say("Nothing was changed on your PC.");
            Say("");
            Say("If the game IS installed, click \"" + ChooseText + "\" and show us its folder -");
            Say("the one with launcher.exe in it.");
            // The main button stays on choosing a folder, so the user can point at an install the
            // search missed.
            SetNext(Next.Setup, ChooseText);
            ExitCode = 1;
        }

        async Task PickFolder() {
            using (var d = new FolderBrowserDialog()) {
                d.Description = "Choose your Matrix Online game folder (the one with launcher.exe in it)";
                d.ShowNewFolderButton = false;
                // A cancelled browser changes nothing and leaves the buttons as they were.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // A null result means the folder lacks the game files; the user is told and no
                // setup runs.
                string picked = E.CheckPicked(d.SelectedPath);
                if (picked == null) {
                    MessageBox.Show(this, "That folder does not have the game in it (launcher.exe and client.dll).\r\nPlease choose the game folder, or install the game first.", "MxO Revived setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                await RunSetup(picked);
            }
        }

        void Problem(string msg, bool retry, Next again) {
            Say("");
            Say("STOPPED - not finished yet:");
            Say(msg);
            Say("");
            // The hint is added only when retrying makes sense and the message does not already
            // mention Try again in any letter case.
            if (retry && msg.IndexOf("Try again", StringComparison.OrdinalIgnoreCase) < 0)
                Say("When you have done that, click Try again.");
            // This line starts with a parenthesis, so Say writes it only to the log, not to the
            // box.
            Say("(A log is kept in " + P.LogFile + ")");
            // Retryable problems turn the main button into Try again for the given action; others
            // leave only Close.
            SetNext(retry ? again : Next.Close, retry ? "Try again" : "Close");
            // The undo button is refreshed from whether the state file now exists, and stays
            // hidden in undo mode.
            undo.Visible = File.Exists(P.StateFile) && !O.Undo;
            ExitCode = 1;
        }

        void Done(string client) {
            Say("");
            Say("ALL DONE!");
            Say("");
            Say("Now:");
            Say("  1. Sign up at https://signup.game-portal.example if you haven't yet.");
            Say("  2. Double-click \"MxO Revived\" on your desktop (or in the Start Menu).");
            Say("     The first start downloads a small update and restarts by itself - that is normal.");
            if (E.LauncherInstalled) {
                Say("");
                Say("New: the \"MxO Revived\" icon opens the MxO Revived launcher - sign in, server status and patch notes in one window.");
                if (E.LauncherRuntimeMissing)
                    Say("     It needs Microsoft's free .NET 10 Desktop Runtime: https://dotnet.microsoft.com/download/dotnet/10.0 (until then the icon asks, or plays as before).");
            }
            Say("");
            Say("Antivirus: " + Common.AntivirusGameNote.Replace("\r\n", " "));
            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Each special folder is checked for being empty first, because every path starts with
            // an empty string.
            if ((pf86 != "" && client.StartsWith(pf86, StringComparison.OrdinalIgnoreCase)) || (pf != "" && client.StartsWith(pf, StringComparison.OrdinalIgnoreCase))) {
                Say("");
                Say("Note: your game is inside \"Program Files\". If the game says it cannot update,");
                Say("tell the person who sent you this program.");
            }
            // Running game processes are looked up by name, but not in test mode.
            if (!P.Test && Process.GetProcessesByName("matrix").Length + Process.GetProcessesByName("mxorev").Length > 0) {
                Say("");
                Say("The game is running right now: quit it completely and start it again.");
            }
            // After success the main button closes the window, so the separate Close and Find
            // buttons are hidden and undo is offered.
            SetNext(Next.Close, "Close");
            main.BackColor = Color.FromArgb(0, 110, 40);
            undo.Visible = true;
            close.Visible = false;
            find.Visible = false;
            OfferDotnet();
        }

        // the launcher needs the .NET 10 Desktop Runtime: once the setup is done,
        // offer to open Microsoft's download page
        void OfferDotnet() {
            // The runtime question is asked only in interactive, non-test runs where the launcher
            // was installed but its runtime is missing.
            if (!E.LauncherInstalled || !E.LauncherRuntimeMissing || O.Auto || P.Test) return;
            // Posted with BeginInvoke, so the question appears only after the current run has
            // finished its remaining steps and control is back in the message loop.
            BeginInvoke(new Action(delegate {
                if (MessageBox.Show(this, Engine.DotnetQuestion, "MxO Revived setup", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
                FileLog.Write("(open Microsoft .NET download page: https://dotnet.microsoft.com/download/dotnet/10.0)");
                try {
                    // The page is first opened by starting explorer.exe from the Windows folder
                    // with the address as its argument; if that throws, the address goes to the
                    // shell directly, and a second failure is ignored.
                    Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"https://dotnet.microsoft.com/download/dotnet/10.0\"") { UseShellExecute = false });
                } catch {
                    try {
                        Process.Start(new ProcessStartInfo("https://dotnet.microsoft.com/download/dotnet/10.0") { UseShellExecute = true });
                    } catch {
                    }
                }
            }));
        }

        async Task RunUndo() {
            // Confirmation is skipped in automatic runs and in undo mode, where undoing is the
            // whole purpose of the run.
            if (!O.Auto && !O.Undo) {
                if (MessageBox.Show(this, "Put everything back the way it was before the MxO Revived setup?\r\n(The game will then no longer connect to MxO Revived.)", "MxO Revived setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            Busy(true);
            box.Clear();
            title.Text = "Undo MxO Revived setup";
            try {
                Say("Putting things back...");
                await Task.Run(delegate { E.Undo(); });
                Say("");
                Say("DONE - your PC is back the way it was before the MxO Revived setup.");
                Say("To play on MxO Revived again, just run this setup again.");
                SetNext(Next.Close, "Close");
                undo.Visible = false;
                close.Visible = false;
                find.Visible = false;
                ExitCode = 0;
            } catch (PlainError e) {
                // For a failed undo, Try again runs the undo again rather than setup.
                Problem(e.Message, e.Retry, Next.Undo);
            } catch (Exception e) {
                Problem("Something unexpected went wrong: " + e.Message, true, Next.Undo);
            } finally {
                Busy(false);
                if (!O.Auto) SaveLog();
            }
        }

        /// <summary>
        /// The action the main button performs next, as dispatched by MainClick.
        /// </summary>
        enum Next { Setup, Retry, Undo, Close }
    }
}
