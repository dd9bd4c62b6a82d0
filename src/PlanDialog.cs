/*
 * Shows a modal chooser over the game folders found. The user either copies the selected game into
 * a fresh folder or updates a folder that already belongs to this server, and the choice comes
 * back as a Plan. The list box and the found list share indexes, and a folder added in the dialog
 * is appended to both, so the caller's list grows too. Radio defaults follow the selected folder
 * until the user clicks a radio button, and Continue checks the choice again before closing.
 * DefaultCopyFolder proposes the first copy destination.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DorveNia {
    // The game folder chooser: copy a picked game into a separate MxO Revived folder (the
    // picked one is only read), or update a folder that already is MxO Revived's own.
    class Plan {
        public string Folder;     // the game folder chosen (may be another server's - read only)
        public string CopyTo;     // null = make that folder MxO Revived's own; else copy here and set up that copy
    }

    static class PlanDialog {
        // An empty folder for the copy on the Windows drive, e.g. C:\Games\MxO Revived
        public static string DefaultCopyFolder() {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The copy goes on the drive that holds the Windows folder; if that path is unknown or
            // has no root, drive C is used.
            string drive = windows == "" ? "" : Path.GetPathRoot(windows);
            if (string.IsNullOrEmpty(drive)) drive = "C:\\";
            string d = Path.Combine(drive, "Games", "MxO Revived");
            string test = d;
            // Suffixes 2, 3 and so on are tried while the candidate exists and has entries, and a
            // missing or empty folder is accepted; if the base folder has files and the one ending
            // in 2 does not exist, that one is returned, and the search stops at suffix 49, whose
            // name is returned unchecked.
            for (int n = 2; n < 50 && Directory.Exists(test) && Directory.EnumerateFileSystemEntries(test).Any(); n++)
                test = d + " " + n; // existing but non-empty: suggest the next free name
            return test;
        }

        // found/pick: every game found, with the suggested one; returns null if cancelled
        public static Plan Ask(IWin32Window owner, Engine e, List<string> found, int pick) {
            // Tags come from Engine.Describe and are cached per path ignoring case, so each folder
            // is described once; show adds the tag in brackets only when it is not empty.
            var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Func<string, string> show = delegate (string p) {
                if (!tags.ContainsKey(p)) tags[p] = Engine.Describe(p);
                return p + (tags[p] != "" ? "     [" + tags[p] + "]" : "");
            };
            using (var f = new Form()) {
                f.Text = "MxO Revived - which game folder?";
                f.Font = new Font("Segoe UI", 11F);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.BackColor = Color.White;
                f.AutoScaleDimensions = new SizeF(96F, 96F);
                f.AutoScaleMode = AutoScaleMode.Dpi;
                f.ClientSize = new Size(780, 560);
                var label = new Label { Bounds = new Rectangle(16, 10, 750, 64), Text = "Which Matrix Online game should MxO Revived be copied from?\r\nMxO Revived gets its own folder, so it never interferes with ReJacked or other servers. The game you pick is only read, never changed." };
                var list = new ListBox { Bounds = new Rectangle(16, 80, 600, 180), IntegralHeight = false, HorizontalScrollbar = true };
                // Items are added in the order of found, so a list index is also an index into
                // found.
                foreach (string g in found) list.Items.Add(show(g));
                var other = new Button { Text = "Another folder...", Bounds = new Rectangle(626, 80, 140, 36) };
                var copy = new RadioButton { Bounds = new Rectangle(16, 274, 750, 28), Text = "Make the separate MxO Revived folder from it:", Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
                var dest = new TextBox { Bounds = new Rectangle(40, 306, 576, 30), Text = DefaultCopyFolder() };
                var browse = new Button { Text = "Change...", Bounds = new Rectangle(626, 304, 140, 34) };
                var note1 = new Label { Bounds = new Rectangle(40, 340, 726, 44), ForeColor = Color.DimGray, Text = "Needs about 6 GB free. The folder you picked is only read, never changed. The copy keeps its own login key, settings and screenshots." };
                var use = new RadioButton { Bounds = new Rectangle(16, 392, 750, 28), Text = "Update this folder - it already is a separate MxO Revived folder" };
                var note2 = new Label { Bounds = new Rectangle(40, 422, 726, 44), ForeColor = Color.DimGray, Text = "Only offered for a folder this setup or the installer made for MxO Revived (no other server uses it)." };
                var ok = new Button { Text = "Continue", Bounds = new Rectangle(16, 490, 220, 48), Font = new Font("Segoe UI", 13F, FontStyle.Bold), BackColor = Color.FromArgb(0, 140, 50), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                var cancel = new Button { Text = "Cancel", Bounds = new Rectangle(252, 490, 140, 48), DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { label, list, other, copy, dest, browse, note1, use, note2, ok, cancel });
                // Escape and the Cancel button both end the dialog with Cancel, leaving result
                // null.
                f.CancelButton = cancel;

                // default selection: a folder MxO Revived already owns gets update-in-place, anything else gets copying
                bool userTouched = false;
                // userTouched becomes true only through a click on a radio button, so the checks
                // set in code never stop later defaults.
                Action pickDefault = delegate {
                    if (userTouched || list.SelectedIndex < 0) return;
                    bool own = Engine.IsOwnRevivedFolder(found[list.SelectedIndex], false, false);
                    use.Checked = own;
                    copy.Checked = !own;
                };
                list.SelectedIndexChanged += delegate {
                    // Updating in place is enabled only for a folder this server owns; for any
                    // other folder copying is forced, even if the user had chosen update.
                    bool own = list.SelectedIndex >= 0 && Engine.IsOwnRevivedFolder(found[list.SelectedIndex], false, false);
                    use.Enabled = own;
                    if (!own) copy.Checked = true;
                    // The default is then applied, unless the user has already clicked a radio
                    // button.
                    pickDefault();
                };
                copy.Click += delegate { userTouched = true; };
                use.Click += delegate { userTouched = true; };
                // The destination box and its Change button are usable only while copying is
                // selected.
                Action sync = delegate { dest.Enabled = browse.Enabled = copy.Checked; };
                copy.CheckedChanged += delegate { sync(); };
                use.CheckedChanged += delegate { sync(); };
                other.Click += delegate {
                    using (var d = new FolderBrowserDialog {
                        Description = "Choose a Matrix Online game folder (the one with launcher.exe in it)",
                        ShowNewFolderButton = false
                    }) {
                        if (d.ShowDialog(f) != DialogResult.OK) return;
                        // A browsed folder is checked the same way as in the main form; null means
                        // it lacks the game files.
                        string c = e.CheckPicked(d.SelectedPath);
                        if (c == null) { MessageBox.Show(f, "That folder does not have the game in it (launcher.exe and client.dll).", "MxO Revived setup", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        // A folder already listed, compared ignoring case, is just selected; a new
                        // one is appended to both found and the list to keep their indexes
                        // aligned, and selecting it refreshes the radio buttons.
                        int at = found.FindIndex(delegate (string x) { return string.Equals(x, c, StringComparison.OrdinalIgnoreCase); });
                        if (at < 0) { found.Add(c); list.Items.Add(show(c)); at = found.Count - 1; }
                        list.SelectedIndex = at;
                    }
                };
                browse.Click += delegate {
                    using (var d = new FolderBrowserDialog {
                        Description = "Where should the MxO Revived copy go? (a new or empty folder)",
                        ShowNewFolderButton = true
                    }) {
                        if (d.ShowDialog(f) != DialogResult.OK) return;
                        string c = d.SelectedPath;
                        // a folder that is not empty: put the copy in a subfolder of it
                        if (Directory.Exists(c) && Directory.EnumerateFileSystemEntries(c).Any()) c = Path.Combine(c, "MxO Revived");
                        dest.Text = c;
                    }
                };

                Plan result = null;
                ok.Click += delegate {
                    // Continue closes the dialog only after every check passes; each failed check
                    // shows a message and keeps the dialog open.
                    if (list.SelectedIndex < 0) { MessageBox.Show(f, "Choose a game folder first.", "MxO Revived setup"); return; }
                    string folder = found[list.SelectedIndex];
                    if (copy.Checked) {
                        string d = (dest.Text ?? "").Trim();
                        // The copy destination must be a non-blank rooted path; relative text is
                        // rejected, not resolved.
                        if (d == "" || !Path.IsPathRooted(d)) { MessageBox.Show(f, "Type or choose a full folder path for the copy, e.g. C:\\Games\\MxO Revived.", "MxO Revived setup"); return; }
                        result = new Plan { Folder = folder, CopyTo = d };
                    } else {
                        // Updating in place is checked again here, and the tag for the message is
                        // always cached, because show ran for every listed folder.
                        if (!Engine.IsOwnRevivedFolder(folder, false, false)) { MessageBox.Show(f, folder + " is not a separate MxO Revived folder" + (tags[folder] != "" ? " (" + tags[folder] + ")" : "") + ".\r\n\r\nMxO Revived gets its own folder, so it never interferes with ReJacked or other servers. Choose \"Make the separate MxO Revived folder\".", "MxO Revived setup", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        result = new Plan { Folder = folder };
                    }
                    // Setting DialogResult ends the modal ShowDialog with OK, with result set just
                    // before.
                    f.DialogResult = DialogResult.OK;
                };
                // The suggested pick is clamped into the list's range; with an empty list this
                // gives -1, meaning no selection, and Continue then asks for one.
                list.SelectedIndex = Math.Min(Math.Max(0, pick), found.Count - 1);
                pickDefault();
                // Applies the default radio and enabled states for the first selection before the
                // dialog opens.
                sync();
                // Only a Continue that passed its checks yields a Plan; closing or cancelling
                // returns null.
                return f.ShowDialog(owner) == DialogResult.OK ? result : null;
            }
        }
    }
}
