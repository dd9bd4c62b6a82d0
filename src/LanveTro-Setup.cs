/*
 * Sets up a Windows PC so an older game reaches a revived server, and can take those changes back.
 * Main turns the command line into Options, builds a Paths record of every location a run may
 * touch, and passes both to MainForm. Engine finds game folders through an ordered list of
 * SearchSpots and can copy one into a new folder. Setup then rewrites the hosts file through
 * Hosts, using an address that ServerAddress fetches and signature-checks, and installs an
 * embedded launcher and shortcuts. Each change is recorded in UndoInfo so Undo can reverse it, and
 * every step reports to the shared FileLog that Main points at the state folder before the form
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO.Compression;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DorveNia
{
    /// <summary>
    /// Entry point: reads options, derives the locations to work on, checks rights and runs the
    /// form. The exit code is 2 for bad arguments or refused paths, 1 for missing administrator
    /// rights, and otherwise whatever the form reports.
    /// </summary>
    static class Program
    {
        public const string ClientLink = "Download \"FULL CLIENT\" (LanveTro-Installer.exe) from https://lanvetro.example - it downloads the game and sets everything up.";
        public const string SignupUrl = "https://signup.lanvetro.example";

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread, so Main carries
        /// STAThread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Options o;
            Paths paths;
            // Bad options and refused test paths both arrive here as exceptions, and their message
            // is shown as it is. Parsing and path building finish before any file is touched.
            try
            {
                o = Parse(args);
                paths = MakePaths(o);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MxO Revived setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
            // Only real runs need administrator rights, since the real hosts file sits under the
            // system folder. Test runs work on given folders and skip the check.
            if (!paths.Test && !Common.IsAdmin())
            {
                MessageBox.Show("This setup needs administrator rights.\r\n\r\n" +
                    "Close this box, double-click LanveTro-Setup.exe again and click Yes when Windows asks.",
                    "MxO Revived setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            // The log targets are set before the form starts, so every later FileLog.Write lands
            // in the state folder's log and, if one was given, the extra test log.
            FileLog.LogFile = paths.LogFile;
            FileLog.TestLog = o.TestLog;
            var f = new MainForm(o, paths);
            Application.Run(f);
            return f.ExitCode;
        }

        /// <summary>
        /// Matching is case-insensitive and every "/" becomes "--", so "/UNDO", "-undo" and
        /// "--undo" are the same switch. Values are read raw through next, which moves i past them
        /// so they are never parsed as switches. A switch at the end with no value, a non-number
        /// for --test-choose, or any unknown word throws ArgumentException.
        /// </summary>
        static Options Parse(string[] a)
        {
            var o = new Options();
            for (int i = 0; i < a.Length; i++)
            {
                // Example: "/Test-Hosts" becomes "--test-hosts", while the value after it is read
                // from a[++i] untouched, so its case and slashes survive.
                string v = a[i].ToLowerInvariant().Replace("/", "--");
                // next captures the loop variable i, so its increment also makes the for loop skip
                // the value.
                Func<string> next = () => { if (i + 1 >= a.Length) throw new ArgumentException("Missing value after " + a[i]); return a[++i]; };
                switch (v)
                {
                    case "--undo": case "-undo": o.Undo = true; break;
                    case "--auto": o.Auto = true; break;
                    case "--test-hosts": o.TestHosts = next(); break;
                    case "--test-localappdata": o.TestLocalAppData = next(); break;
                    case "--test-desktop": o.TestDesktop = next(); break;
                    case "--test-startmenu": o.TestStartMenu = next(); break;
                    case "--test-roots": o.TestRoots = next(); break;
                    case "--test-pick": o.TestPick = next(); break;
                    case "--test-choose": o.TestChoose = int.Parse(next()); break;
                    case "--test-log": o.TestLog = next(); break;
                    case "--test-copy-to": o.TestCopyTo = next(); break;
                    case "--test-use-folder": o.TestUseFolder = true; break;
                    case "--test-idle": o.TestIdle = true; break;
                    case "--test-find": o.TestFind = true; break;
                    case "--test-snapshot": o.TestSnap = next(); break;
                    case "--test-server-url": o.TestServerUrl = next(); break;
                    case "--test-server-pubkey": o.TestServerPubKey = next(); break;
                    case "--test-server-allow-lan": o.TestServerAllowLan = true; break;
                    case "--test-home-lan": o.TestHomeLan = next().ToLowerInvariant(); if (o.TestHomeLan != "yes" && o.TestHomeLan != "no") throw new ArgumentException("--test-home-lan needs yes or no"); break;
                    default: throw new ArgumentException("Unknown option: " + a[i]);
                }
            }
            return o;
        }

        /// <summary>
        /// Any test-related option, or --auto, switches to test paths built entirely from the given
        /// folders. Otherwise the real Windows folders are used and the real search spots are
        /// computed.
        /// </summary>
        static Paths MakePaths(Options o)
        {
            if (o.AnyTest || o.TestIdle || o.TestFind || o.TestPick != null || o.TestChoose >= 0 || o.TestLog != null || o.TestSnap != null || o.Auto)
            {
                // These four folders have no default in test mode. Only the Start Menu folder
                // falls back, to StartMenu-Programs inside the test local app data folder.
                if (o.TestHosts == null || o.TestLocalAppData == null || o.TestDesktop == null || o.TestRoots == null)
                    throw new ArgumentException("Test mode needs all of --test-hosts, --test-localappdata, --test-desktop and --test-roots.");
                var p = new Paths
                {
                    Test = true,
                    HostsFile = Path.GetFullPath(o.TestHosts),
                    LocalAppData = Path.GetFullPath(o.TestLocalAppData),
                    Desktop = Path.GetFullPath(o.TestDesktop),
                    StartMenu = Path.GetFullPath(o.TestStartMenu ?? Path.Combine(o.TestLocalAppData, "StartMenu-Programs")),
                    SearchRoots = o.TestRoots.Split(';').Where(s => s.Trim() != "").Select(s => Path.GetFullPath(s.Trim())).ToList()
                };
                p.Spots = Common.TestSearchSpots(p.SearchRoots);
                var paths = new List<string> { p.HostsFile, p.LocalAppData, p.Desktop, p.StartMenu };
                paths.AddRange(p.SearchRoots);
                // The pick value "cancel" is not treated as a path. Any other pick, and the copy
                // target, are checked along with the rest.
                if (o.TestPick != null && o.TestPick != "cancel") paths.Add(Path.GetFullPath(o.TestPick));
                if (o.TestCopyTo != null) paths.Add(Path.GetFullPath(o.TestCopyTo));
                // Every location a test run may write to passes RefuseRealPath, which throws on
                // the first real system place. Main then shows the message and exits with 2.
                foreach (var x in paths) Common.RefuseRealPath(x);
                Common.ServerOptions(p, o.TestServerUrl, o.TestServerAllowLan, o.TestServerPubKey);
                // True only for "yes"; Parse has already rejected anything other than yes or no.
                p.TestHomeLan = o.TestHomeLan == "yes";
                return p;
            }
            // In real runs the search spots are built here once, and ServerOptions ignores all
            // test values.
            var r = new Paths { HostsFile = Common.RealHosts, LocalAppData = Common.RealLocalAppData, Desktop = Common.RealDesktop, StartMenu = Common.RealStartMenu, Spots = Common.RealSearchSpots() };
            Common.ServerOptions(r, null, false, null);
            return r;
        }
    }

    /// <summary>
    /// One place to look for game folders: Dir itself when CheckSelf is set, plus those of its
    /// subfolders whose names pass ChildOk when ChildOk is not null.
    /// </summary>
    sealed class SearchSpot
    {
        public string Dir;     // folder to look in
        public bool CheckSelf; // also treat the folder itself as a candidate place
        public Func<string, bool> ChildOk; // which folder names inside may hold the game
    }

    static class Common
    {
        public const string SignupUrl = "https://signup.lanvetro.example";
        public const string WebsiteUrl = "https://lanvetro.example";
        public const string AntivirusGameNote =
            "If Windows Security, AVG or another antivirus says \"mxorev.exe\" or \"matrix.exe\" is a threat or blocks it: that is the game itself.\r\n" +
            "It starts from a temporary copy (Temp\\LanveTro.0\\mxorev.exe in the game folder; older versions: %TEMP%\\MatrixOnline.0\\matrix.exe). Choose Allow / Restore,\r\n" +
            "or add an exception for the game folder, then start the game again.";
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// These real system places serve both as real targets and as the list RefuseRealPath
        /// guards against.
        /// </summary>
        public static string RealHosts { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts"); } }
        public static string RealLocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        public static string RealDesktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        public static string RealStartMenu { get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }

        /// <summary>
        /// Treats root as a folder prefix: both sides get exactly one trailing backslash. So
        /// "C:\Games\x" and "C:\Games" itself are under "C:\Games", but "C:\Games2" is not. An
        /// empty or null root never matches.
        /// </summary>
        static bool Under(string x, string root)
        {
            return !String.IsNullOrEmpty(root) && (x.TrimEnd('\\') + @"\").StartsWith(root.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// An exact match that ignores case and trailing backslashes; a null b compares as empty.
        /// </summary>
        static bool Same(string a, string b) { return String.Equals(a.TrimEnd('\\'), (b ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Throws for any test path inside the Windows folder, the Start Menu program folders, or
        /// the game's or the setup's data folder under the real local app data. It also throws for
        /// a path equal to the real hosts file, local app data, desktop or public desktop, and for
        /// any path on drive G:. Exact matches guard folders whose subfolders may still be used: a
        /// folder inside the real local app data passes, but one inside its game data folder does
        /// not.
        /// </summary>
        public static void RefuseRealPath(string x)
        {
            x = Path.GetFullPath(x);
            if (Under(x, Environment.GetFolderPath(Environment.SpecialFolder.Windows))
                || Same(x, RealHosts) || Same(x, RealLocalAppData)
                || Under(x, Path.Combine(RealLocalAppData, "The Matrix Online"))
                || Under(x, Path.Combine(RealLocalAppData, "MxO Revived Setup"))
                || Same(x, RealDesktop) || Under(x, RealStartMenu)
                || Under(x, Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms))
                || Same(x, Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory))
                || x.StartsWith("G:", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Refusing test path (real system location): " + x);
        }

        /// <summary>
        /// Real runs always use DefaultUrls, with no LAN addresses and no test key. In a test run
        /// ServerUrls stays null unless URLs are given, which makes Lookup return the built-in
        /// address without any network call. "live" picks the real URLs, and anything else is read
        /// as a semicolon list.
        /// </summary>
        public static void ServerOptions(Paths p, string testUrls, bool allowLan, string testPubKeyFile)
        {
            if (!p.Test) { p.ServerUrls = ServerAddress.DefaultUrls.ToList(); return; }
            if (testUrls != null)
                p.ServerUrls = testUrls.Trim().Equals("live", StringComparison.OrdinalIgnoreCase) ? ServerAddress.DefaultUrls.ToList() : testUrls.Split(';').Select(s => s.Trim()).Where(s => s != "").ToList();
            p.ServerAllowLan = allowLan;
            // The key file is read here, so a missing file fails in MakePaths and shows in Main's
            // error box rather than during setup.
            if (testPubKeyFile != null) p.ServerPubKeyXml = File.ReadAllText(testPubKeyFile);
        }

        /// <summary>
        /// A case-insensitive substring match on a folder name; null counts as empty and never
        /// matches.
        /// </summary>
        public static bool GameName(string n)
        {
            n = (n ?? "").ToLowerInvariant();
            return n.Contains("matrix") || n.Contains("mxo");
        }
        /// <summary>
        /// Accepts everything GameName accepts, plus three publisher words.
        /// </summary>
        public static bool PublisherName(string n)
        {
            if (GameName(n)) return true;
            n = (n ?? "").ToLowerInvariant();
            return n.Contains("sony online") || n.Contains("warner") || n.Contains("monolith");
        }

        /// <summary>
        /// Real search order: the setup's own folder, the personal and public desktops and
        /// Downloads, the system drive's Games folder and its game-named top folders, game or
        /// publisher folders in both Program Files folders, and then Documents.
        /// </summary>
        public static List<SearchSpot> RealSearchSpots()
        {
            string drive = Path.GetPathRoot(Environment.SystemDirectory);
            return Spots(AppDomain.CurrentDomain.BaseDirectory,
                new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Downloads() },
                drive,
                new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) },
                new[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal) });
        }
        /// <summary>
        /// Builds the same layout under each fake drive root, but without the setup's own folder.
        /// Empty roots are skipped, and a null list gives no spots.
        /// </summary>
        public static List<SearchSpot> TestSearchSpots(IEnumerable<string> fakeDrives)
        {
            var list = new List<SearchSpot>();
            foreach (string root in fakeDrives ?? Enumerable.Empty<string>())
            {
                if (String.IsNullOrEmpty(root)) continue;
                list.AddRange(Spots(null, new[] { Path.Combine(root, "Desktop"), Path.Combine(root, "Public Desktop"), Path.Combine(root, "Downloads") },
                    root, new[] { Path.Combine(root, "Program Files (x86)"), Path.Combine(root, "Program Files") }, new[] { Path.Combine(root, "Documents") }));
            }
            return list;
        }
        /// <summary>
        /// Order matters, because FindClients reports folders in spot order. Subfolders of the
        /// drive root and of Program Files are listed now, when the spots are built, not later when
        /// they are searched.
        /// </summary>
        static List<SearchSpot> Spots(string exeDir, string[] personalFirst, string sys, string[] programFiles, string[] personalLast)
        {
            var list = new List<SearchSpot>();
            if (!String.IsNullOrEmpty(exeDir)) list.Add(new SearchSpot { Dir = exeDir, CheckSelf = true });
            // Desktop / Downloads: a folder named like the game
            foreach (string d in personalFirst)
                if (!String.IsNullOrEmpty(d)) list.Add(new SearchSpot { Dir = d, ChildOk = GameName });
            if (!String.IsNullOrEmpty(sys))
            {
                // a "Games" folder at the top of the drive
                list.Add(new SearchSpot { Dir = Path.Combine(sys, "Games"), CheckSelf = true, ChildOk = _ => true });
                // a top-level folder named like the game (e.g. "MxO Revived")
                foreach (string d in Subfolders(sys, GameName)) list.Add(new SearchSpot { Dir = d, CheckSelf = true, ChildOk = _ => true });
            }
            // folders named like the game or its publisher directly in Program Files / Program Files (x86)
            foreach (string pf in programFiles)
                foreach (string d in Subfolders(pf, PublisherName)) list.Add(new SearchSpot { Dir = d, CheckSelf = true, ChildOk = _ => true });
            foreach (string d in personalLast)
                if (!String.IsNullOrEmpty(d)) list.Add(new SearchSpot { Dir = d, ChildOk = GameName });
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps the first spot for each folder, CheckSelf value and presence of ChildOk,
            // because seen.Add returns false for a repeat. A later spot with the same key but a
            // different name test is therefore dropped. If both Program Files entries resolve to
            // the same folder, its publisher folders appear once.
            return list.Where(s => seen.Add(s.Dir.TrimEnd('\\') + "|" + s.CheckSelf + "|" + (s.ChildOk != null))).ToList();
        }
        /// <summary>
        /// Lists the direct subfolders whose names pass ok. Reparse points such as junctions and
        /// symbolic links are skipped, so a search never follows them. A missing folder, an
        /// unreadable folder or an unreadable entry just gives fewer results, because every error
        /// is swallowed.
        /// </summary>
        public static List<string> Subfolders(string dir, Func<string, bool> ok)
        {
            var list = new List<string>();
            try
            {
                if (String.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
                foreach (string d in Directory.GetDirectories(dir))
                    try { var di = new DirectoryInfo(d); if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue; if (ok(di.Name)) list.Add(d); } catch { }
            }
            catch { }
            return list;
        }
        /// <summary>
        /// Asks the shell for a known folder by its ID and frees the returned buffer. If the call
        /// throws or returns nonzero, it falls back to a Downloads folder in the user profile.
        /// </summary>
        public static string Downloads()
        {
            try
            {
                IntPtr p;
                if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0)
                { string r = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p); return r; }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
        /// <summary>
        /// Any failure to read the current identity counts as not administrator, so Main shows the
        /// rights message.
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// An error whose message is shown to the user as it is. Retry tells the caller whether
    /// offering to try again makes sense, and defaults to true.
    /// </summary>
    class PlainError : Exception { public bool Retry; public PlainError(string plain, bool retry = true) : base(plain) { Retry = retry; } }

    /// <summary>
    /// Every location a run reads or writes. The derived properties all sit under LocalAppData,
    /// Desktop or StartMenu, so test runs redirect them by redirecting those base folders.
    /// </summary>
    class Paths
    {
        public bool Test;
        public string HostsFile;
        public string LocalAppData;
        public string Desktop;
        public string StartMenu;
        /// <summary>
        /// Only filled in test runs.
        /// </summary>
        public List<string> SearchRoots = new List<string>();
        public List<SearchSpot> Spots;
        /// <summary>
        /// Null means there is no address server to ask; see ServerAddress.Lookup.
        /// </summary>
        public List<string> ServerUrls;
        public bool ServerAllowLan;
        public string ServerPubKeyXml;
        public bool TestHomeLan;
        public string MxoDataDir { get { return Path.Combine(LocalAppData, "The Matrix Online"); } }
        public string StateDir { get { return Path.Combine(LocalAppData, "MxO Revived Setup"); } }
        public string StateFile { get { return Path.Combine(StateDir, "undo-info.txt"); } }
        public string LogFile { get { return Path.Combine(StateDir, "setup-log.txt"); } }
        public string ShortcutFile { get { return Path.Combine(Desktop, "MxO Revived.lnk"); } }
        /// <summary>
        /// Null when StartMenu is null; Setup then skips the Start Menu shortcut.
        /// </summary>
        public string StartMenuFolder { get { return StartMenu == null ? null : Path.Combine(StartMenu, "MxO Revived"); } }
    }

    /// <summary>
    /// Appends timestamped lines to up to two files, and either target may be null and is then
    /// skipped. The lock keeps lines from different threads whole. Any write failure is ignored, so
    /// logging never stops a step.
    /// </summary>
    static class FileLog
    {
        static readonly object L = new object();
        public static string LogFile = null;
        public static string TestLog = null;
        public static void Write(string line)
        {
            // The timestamp uses local time.
            string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n";
            lock (L)
            {
                foreach (var f in new[] { LogFile, TestLog })
                {
                    if (f == null) continue;
                    try { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.AppendAllText(f, text, Encoding.UTF8); }
                    catch { }
                }
            }
        }
    }

    // remembers what THIS setup changed, so --undo knows
    class UndoInfo
    {
        /// <summary>
        /// Key/value pairs with case-insensitive keys. Setup writes client, address and hosts, and
        /// possibly launcher, desktop and startmenu; Undo reads them back.
        /// </summary>
        public Dictionary<string, string> V = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Get(string k) { string v; return V.TryGetValue(k, out v) ? v : null; }
        public bool Has(string k) { return V.ContainsKey(k); }
        /// <summary>
        /// A null value is stored as empty, which Undo's IsNullOrEmpty checks treat as absent.
        /// </summary>
        public void Set(string k, string v) { V[k] = v ?? ""; }
        public void Remove(string k) { V.Remove(k); }
        /// <summary>
        /// A missing file gives an empty set. Lines starting with "#", lines without "=", and lines
        /// whose "=" comes first are skipped. The value is everything after the first "=", so
        /// "a=b=c" gives key "a" with value "b=c", and a later line with the same key wins.
        /// </summary>
        public static UndoInfo Load(string file)
        {
            var u = new UndoInfo();
            if (!File.Exists(file)) return u;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                if (i <= 0 || line.StartsWith("#")) continue;
                u.V[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return u;
        }
        /// <summary>
        /// Rewrites the whole file and creates its folder if needed; the leading "#" line is one
        /// Load skips.
        /// </summary>
        public void Save(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var sb = new StringBuilder("# MxO Revived setup - what was changed (used by LanveTro-Setup.exe --undo)\r\n");
            foreach (var kv in V) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
        }
    }

    // edits to the Windows hosts file: our own clearly-marked block and the old
    // thematrixonline.net lines it replaced are removed, nothing else is touched
    static class Hosts
    {
        /// <summary>
        /// Lines are compared after trimming: BeginStart is matched as a prefix, End exactly.
        /// </summary>
        public const string BeginStart = "# BEGIN MXO-REVIVED";
        public const string End = "# END MXO-REVIVED";
        /// <summary>
        /// Each name gets one line in the block Setup writes.
        /// </summary>
        public static readonly string[] OldNames = new[] {
            "patch.lith.thematrixonline.net","auth.lith.thematrixonline.net","reality.lith.thematrixonline.net",
            "recursion.lith.thematrixonline.net","lpad1.lith.thematrixonline.net","lpad2.lith.thematrixonline.net",
            "lpad3.lith.thematrixonline.net","lpad4.lith.thematrixonline.net","patchnotes.lith.thematrixonline.net",
            "wdc.thematrixonline.com","thematrixonline.com","forum.lith.thematrixonline.net","account.lith.thematrixonline.net",
            "support.lith.thematrixonline.net","expired.lith.thematrixonline.net","faq.lith.thematrixonline.net",
            "vector.lith.thematrixonline.net" };

        /// <summary>
        /// A hosts file split into lines, plus what is needed to write it back in the same form:
        /// its encoding, its line ending and whether it ended with one.
        /// </summary>
        public class FileText
        {
            public Encoding Enc;
            public string Raw;            // exact text on disk
            public string Nl;             // line ending style (CRLF or LF)
            public List<string> Lines;    // lines without the endings
            public bool EndsWithNl;
        }

        /// <summary>
        /// A UTF-8 byte order mark selects UTF-8 and keeps the mark on write; otherwise the system
        /// ANSI code page is used. Lines are split on either ending. The rebuilt text uses CRLF if
        /// any line had it, LF otherwise, and CRLF for a file with no line breaks.
        /// </summary>
        public static FileText Read(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            Encoding enc = (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                ? new UTF8Encoding(true) : Encoding.Default;
            string raw = File.ReadAllText(path, enc);
            var ft = new FileText { Enc = enc, Raw = raw, EndsWithNl = raw.EndsWith("\n") };
            ft.Nl = raw.Contains("\r\n") ? "\r\n" : (raw.Contains("\n") ? "\n" : "\r\n");
            var lines = Regex.Split(raw, "\r?\n").ToList();
            // Example: "a\r\nb\r\n" splits into "a", "b" and "". The empty last item comes from
            // the final ending, so it is dropped. An empty file gives one empty line.
            if (ft.EndsWithNl) lines.RemoveAt(lines.Count - 1);
            ft.Lines = lines;
            return ft;
        }
        public static bool HasBlock(FileText f) { return f.Lines.Any(l => l.Trim().StartsWith(BeginStart)); }

        /// <summary>
        /// Matches an address made of hex digits, dots or colons, then the names up to an optional
        /// "#" comment.
        /// </summary>
        static readonly Regex LineRx = new Regex(@"^\s*([0-9A-Fa-f:.]+)\s+([^#]*?)\s*(#.*)?$");
        /// <summary>
        /// True only when the line is an address line and every name on it is in OldNames, compared
        /// case-insensitively. A line with any other name, a comment line or a blank line returns
        /// false and is kept.
        /// </summary>
        static bool OnlyOldNames(string line)
        {
            var m = LineRx.Match(line);
            if (!m.Success) return false;
            var names = m.Groups[2].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return names.Length > 0 && names.All(n => OldNames.Contains(n.ToLowerInvariant()));
        }

        // removes our block (and the old-name lines we replaced); returns the new full text
        public static string RemoveBlock(FileText f, out int removed)
        {
            var lines = f.Lines;
            var drop = new bool[lines.Count];
            removed = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines already dropped as part of an earlier block are not looked at again.
                if (drop[i]) continue;
                if (!lines[i].Trim().StartsWith(BeginStart)) continue;
                int end = -1;
                for (int j = i + 1; j < lines.Count; j++)
                {
                    string t = lines[j].Trim();
                    if (t == End) { end = j; break; }
                    if (t.StartsWith(BeginStart)) break; // unterminated block: never swallow the next one
                }
                if (end >= 0)
                { for (int k = i; k <= end; k++) drop[k] = true; }
                else
                { // unterminated: only our own lines after it are removed
                    drop[i] = true;
                    // The run of old-name lines stops at the first line that is not one, so a
                    // user's own entries after a lost end marker stay.
                    for (int k = i + 1; k < lines.Count && OnlyOldNames(lines[k]); k++) drop[k] = true;
                }
                // also drop one blank line right before a removed block, if it is a blank line
                if (i > 0 && lines[i - 1].Trim() == "" && !drop[i - 1]) drop[i - 1] = true;
            }
            // A stray end marker with no begin is dropped too, so a half-removed block leaves
            // nothing behind.
            for (int i = 0; i < lines.Count; i++) if (lines[i].Trim() == End) drop[i] = true;

            var keep = new List<string>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (drop[i]) { removed++; continue; }
                keep.Add(lines[i]);
            }
            // When nothing remains, the file becomes empty rather than a lone line ending.
            if (keep.Count == 0) return "";
            // The join restores the file's own ending style and its trailing ending.
            return String.Join(f.Nl, keep) + (f.EndsWithNl ? f.Nl : "");
        }
    }

    // does the work behind the window: finds and checks game folders, copies one, sets it up
    // for MxO Revived and puts it all back
    class Engine
    {
        /// <summary>
        /// Marks a folder as this setup's own game copy; its presence is all IsOwnRevivedFolder
        /// checks for.
        /// </summary>
        public const string Marker = "mxo-revived.txt";
        public const string LauncherFolder = "MxO Revived Launcher";
        public const string LauncherExe = "MxO Revived Launcher.exe";
        public const string DotnetQuestion = "The MxO Revived launcher needs Microsoft's free .NET 10 Desktop Runtime, which is not on this PC yet.\r\n\r\nOpen Microsoft's download page now?";
        // how often the search ran, for the idle start-screen test
        public static int FindCalls, WalkCalls;

        /// <summary>
        /// Set once; every path the engine touches comes from it.
        /// </summary>
        readonly Paths P;
        /// <summary>
        /// Defaults to the file log, and callers may replace it. IsOwnRevivedFolder always writes
        /// to FileLog directly.
        /// </summary>
        public Action<string> Log = delegate (string s) { FileLog.Write(s); };
        /// <summary>
        /// Set by Setup: true only when the embedded launcher archive was found and unpacked.
        /// </summary>
        public bool LauncherInstalled;

        public Engine(Paths p) { P = p; }

        /// <summary>
        /// True when the machine-wide desktop runtime folder under Program Files has no version
        /// folder starting with "10.". Any error reading it also counts as missing.
        /// </summary>
        public bool LauncherRuntimeMissing
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App");
                try { return !Directory.Exists(d) || Directory.GetDirectories(d, "10.*").Length == 0; }
                catch { return true; }
            }
        }

        /// <summary>
        /// A game folder is one holding both launcher.exe and client.dll; nothing else about it is
        /// checked.
        /// </summary>
        static bool IsClient(string d)
        {
            return File.Exists(Path.Combine(d, "launcher.exe")) && File.Exists(Path.Combine(d, "client.dll"));
        }
        /// <summary>
        /// Roots such as "C:\" keep their backslash (length 3), since "C:" alone would mean the
        /// drive's current folder.
        /// </summary>
        static string Full(string d)
        {
            d = Path.GetFullPath(d);
            // a trailing separator would make the same folder look like two
            return d.Length > 3 ? d.TrimEnd('\\', '/') : d;
        }

        /// <summary>
        /// Searches the spots in order and returns each game folder once, in the order found. For a
        /// spot with ChildOk, each accepted child is checked, then Walk looks two more levels down.
        /// With Desktop as the spot, Desktop\matrix\a\b is reached but Desktop\matrix\a\b\c is not.
        /// </summary>
        public List<string> FindClients()
        {
            FindCalls++;
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths are normalized before the duplicate check, so the same folder reached from two
            // spots counts once.
            Action<string> add = delegate (string d) { d = Full(d); if (IsClient(d) && seen.Add(d)) found.Add(d); };
            foreach (var s in P.Spots ?? new List<SearchSpot>())
            {
                if (!Directory.Exists(s.Dir)) continue;
                if (s.CheckSelf) add(s.Dir);
                if (s.ChildOk == null) continue;
                foreach (string d in Common.Subfolders(s.Dir, s.ChildOk)) { add(d); Walk(d, 2, add); }
            }
            return found;
        }
        /// <summary>
        /// Calls add on every subfolder and recurses while levels &gt; 1, so Walk(d, 2) covers d's
        /// children and grandchildren.
        /// </summary>
        static void Walk(string dir, int levels, Action<string> add)
        {
            WalkCalls++;
            foreach (string d in Common.Subfolders(dir, _ => true))
            {
                add(d);
                if (levels > 1) Walk(d, levels - 1, add);
            }
        }

        /// <summary>
        /// For a folder chosen by hand: returns its normalized path if it is a game folder,
        /// otherwise null, including for paths that cannot be resolved.
        /// </summary>
        public string CheckPicked(string folder)
        {
            try { string d = Full(folder); return IsClient(d) ? d : null; }
            catch { return null; }
        }

        // the other server whose file or folder stands directly in the game folder, or ""
        static string OtherServer(string f)
        {
            // Looks only at entries directly in the folder; an unreadable folder gives "".
            try { return Directory.EnumerateFileSystemEntries(f).Any(e => Path.GetFileName(e).IndexOf("rejacked", StringComparison.OrdinalIgnoreCase) >= 0) ? "ReJacked" : ""; }
            catch { return ""; }
        }
        /// <summary>
        /// A marker file wins: a folder holding both the marker and another server's entry is
        /// described as this setup's own.
        /// </summary>
        public static string Describe(string f)
        {
            return IsOwnRevivedFolder(f, false, false) ? "MxO Revived" : OtherServer(f);
        }
        /// <summary>
        /// True only for a folder that has no own marker and has another server's entry directly in
        /// it.
        /// </summary>
        public static bool UsedByOtherServer(string f)
        {
            return !IsOwnRevivedFolder(f, false, false) && OtherServer(f) != "";
        }
        /// <summary>
        /// copied means the folder was just made by CopyGame, which counts as own before any marker
        /// exists. log only adds a line to the file log.
        /// </summary>
        public static bool IsOwnRevivedFolder(string f, bool copied, bool log)
        {
            bool own = copied || File.Exists(Path.Combine(f, Marker));
            if (log) FileLog.Write("(" + f + (own ? " is" : " is not") + " MxO Revived's own folder" + (copied ? " - a fresh copy" : "") + ")");
            return own;
        }

        /// <summary>
        /// Copies every file under from into to, keeping the layout. to must be missing or empty;
        /// that check throws its own PlainError outside the try. All folders are created before any
        /// file, so empty folders are copied too.
        /// </summary>
        public void CopyGame(string from, string to, Action<long, long, string> progress)
        {
            if (Directory.Exists(to) && Directory.EnumerateFileSystemEntries(to).Any())
                throw new PlainError("The folder " + to + " is not empty. Choose a new or empty folder for the MxO Revived copy, then click Try again.");
            Log("Making the separate MxO Revived folder: copying " + from + " to " + to + " ...");
            try
            {
                // The file list and total size are taken once, up front, and the total drives the
                // progress figures.
                string[] files = Directory.GetFiles(from, "*", SearchOption.AllDirectories);
                long total = files.Sum(x => new FileInfo(x).Length), done = 0;
                var buf = new byte[1 << 20];
                Directory.CreateDirectory(to);
                foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(Path.Combine(to, d.Substring(from.Length).TrimStart('\\', '/')));
                // progress receives bytes done, total bytes and the relative file path: first 0,
                // then after each chunk of up to 1 MiB, and finally the total with an empty name.
                progress(0, total, "");
                foreach (string f in files)
                {
                    // The relative path is the file path with the source prefix cut off:
                    // "D:\Game\data\x.pak" under "D:\Game" gives "data\x.pak".
                    string rel = f.Substring(from.Length).TrimStart('\\', '/');
                    using (var i = File.OpenRead(f))
                    using (var o = File.Create(Path.Combine(to, rel)))
                    {
                        int n;
                        while ((n = i.Read(buf, 0, buf.Length)) > 0)
                        {
                            o.Write(buf, 0, n);
                            done += n;
                            progress(done, total, rel);
                        }
                    }
                }
                progress(total, total, "");
                Log("Copied " + files.Length + " files.");
            }
            catch (Exception ex)
            {
                // Any failure during the copy becomes one retryable message for the user.
                throw new PlainError("Copying the game to " + to + " failed: " + ex.Message + "\r\nMake sure there is enough free space (about 6 GB), then click Try again.");
            }
        }

        // the hosts file is rewritten whole; a protected one (antivirus) becomes a plain message
        static void WriteHosts(string file, string text, Encoding enc)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // a byte order mark only where the file had one (Mono's default encoding would add one)
                byte[] pre = enc.GetPreamble();
                // A file that began with the encoding's preamble keeps it. A new file, or one that
                // did not start with it, gets no preamble at all.
                if (!File.Exists(file) || !File.ReadAllBytes(file).Take(pre.Length).SequenceEqual(pre)) pre = new byte[0];
                File.WriteAllBytes(file, pre.Concat(enc.GetBytes(text)).ToArray());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
            {
                throw new PlainError("Windows did not let this setup change the hosts file (" + file + "): " + ex.Message + "\r\n" +
                    "Your antivirus may be protecting it: allow the change (or turn its hosts file protection off for a moment), then click Try again.");
            }
        }

        /// <summary>
        /// Points the game's old server names at the server by replacing the block in the hosts
        /// file, then records undo info. Unless hostsOnly, it also marks the folder, unpacks the
        /// launcher and writes the shortcuts. Undo info is saved right after the hosts change and
        /// again at the end, so a failure in a later step still leaves enough for Undo to take the
        /// hosts lines back.
        /// </summary>
        public void Setup(string client, string address, bool hostsOnly, bool copied)
        {
            // A null address means asking the address servers, which can throw PlainError before
            // anything is changed.
            if (address == null) address = ServerAddress.Lookup(P, Log);
            Log("MxO Revived server address: " + address);
            // A missing hosts file is created empty, so Read below always finds a file.
            if (!File.Exists(P.HostsFile)) WriteHosts(P.HostsFile, "", Encoding.Default);
            var f = Hosts.Read(P.HostsFile);
            int removed;
            // Any block from an earlier run is taken out first, so running setup twice leaves one
            // block holding the newest address.
            var sb = new StringBuilder(Hosts.RemoveBlock(f, out removed));
            // the block follows one blank line, and an earlier one is gone first, so there is only ever one
            if (sb.Length > 0 && !sb.ToString().EndsWith("\n")) sb.Append(f.Nl);
            sb.Append(f.Nl).Append(Hosts.BeginStart).Append(f.Nl);
            // Writes one "<address> <name>" line per old name, in OldNames order.
            foreach (string n in Hosts.OldNames) sb.Append(address).Append(' ').Append(n).Append(f.Nl);
            sb.Append(Hosts.End).Append(f.Nl);
            WriteHosts(P.HostsFile, sb.ToString(), f.Enc);
            Log("Hosts file: the game's old server names now point to MxO Revived (" + P.HostsFile + ").");
            // Loaded rather than created new, so keys from an earlier run, such as its launcher
            // folder, survive a hosts-only run.
            var u = UndoInfo.Load(P.StateFile);
            u.Set("client", client);
            u.Set("address", address);
            u.Set("hosts", P.HostsFile);
            u.Save(P.StateFile);
            if (!hostsOnly)
            {
                // Marks a folder that is a fresh copy or is already marked; a player's original
                // folder without the marker is never marked.
                if (IsOwnRevivedFolder(client, copied, true))
                {
                    File.WriteAllText(Path.Combine(client, Marker), "This folder is set up for MxO Revived (" + Common.WebsiteUrl + ").\r\n");
                    Log("Marked " + client + " as the MxO Revived folder.");
                }
                string target = Path.Combine(client, "launcher.exe");
                // The launcher is an embedded resource. When it is missing, the shortcuts point at
                // the game's own launcher.exe instead.
                using (var zip = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.zip"))
                {
                    LauncherInstalled = zip != null;
                    if (zip != null)
                    {
                        string dir = Path.Combine(client, LauncherFolder);
                        using (var z = new ZipArchive(zip))
                            foreach (var e in z.Entries)
                            {
                                string to = Path.Combine(dir, e.FullName);
                                Directory.CreateDirectory(Path.GetDirectoryName(to));
                                // Entries with an empty Name are folder entries: their folder is
                                // created above, and no file is written.
                                if (e.Name == "") continue;
                                using (var i = e.Open())
                                using (var o = File.Create(to))
                                    i.CopyTo(o);
                            }
                        target = Path.Combine(dir, LauncherExe);
                        u.Set("launcher", dir);
                        Log("Installed the MxO Revived launcher in " + dir + ".");
                    }
                }
                Directory.CreateDirectory(P.Desktop);
                // In both cases the shortcut's working directory is the game folder.
                WriteShortcut(P.ShortcutFile, target, client);
                u.Set("desktop", P.ShortcutFile);
                Log("Desktop shortcut: " + P.ShortcutFile);
                if (P.StartMenuFolder != null)
                {
                    Directory.CreateDirectory(P.StartMenuFolder);
                    WriteShortcut(Path.Combine(P.StartMenuFolder, "MxO Revived.lnk"), target, client);
                    u.Set("startmenu", P.StartMenuFolder);
                    Log("Start Menu shortcut: " + P.StartMenuFolder);
                }
            }
            // The second save adds the launcher, desktop and startmenu keys.
            u.Save(P.StateFile);
            Log("Undo info saved in " + P.StateFile + ".");
        }

        // a Windows shell link written byte by byte (Shell Link format: header, LinkInfo with the
        // local path, working directory), since there is no COM under Mono
        static void WriteShortcut(string lnk, string target, string workDir)
        {
            // The whole link is built in memory and written in one call at the end, so a failure
            // while building leaves no half-written file.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // BinaryWriter writes ints as four little-endian bytes, shorts as two and longs as
            // eight, so each Write here is sized by its argument's type.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x02 | 0x10 | 0x80); // HasLinkInfo, HasWorkingDir, IsUnicode
            w.Write(0x20); // archive
            w.Write(new byte[24]); // no times
            w.Write(0); // file size
            w.Write(0); // icon index
            w.Write(1); // show normal
            w.Write((short)0);
            w.Write((short)0);
            w.Write(0L);
            // The target is stored twice, once in the system code page and once as UTF-16, each
            // with a terminating zero.
            byte[] ansi = Encoding.Default.GetBytes(target + "\0"), uni = Encoding.Unicode.GetBytes(target + "\0");
            // LinkInfo: a header with the Unicode offsets, a fixed-drive VolumeID, the path, an empty suffix
            int head = 0x24, vol = 0x11, path = head + vol, suffix = path + ansi.Length, uniPath = suffix + 1, uniSuffix = uniPath + uni.Length;
            // Offsets count from the start of LinkInfo: head bytes of header, vol bytes of
            // VolumeID, then the paths. For a 10-character ASCII target: 11 code-page bytes and 22
            // UTF-16 bytes. That gives path = 53, suffix = 64, uniPath = 65 and uniSuffix = 87.
            // The size written here is then 89, the last two bytes being the empty UTF-16 suffix.
            w.Write(uniSuffix + 2);
            w.Write(head);
            w.Write(1); // VolumeIDAndLocalBasePath
            w.Write(head);
            w.Write(path);
            w.Write(0);
            w.Write(suffix);
            w.Write(uniPath);
            w.Write(uniSuffix);
            // vol matches the VolumeID bytes written from here on: four ints and one empty label
            // byte, 17 in all.
            w.Write(vol);
            w.Write(3); // fixed drive
            w.Write(0);
            // The label offset points past the four ints, at the empty label byte.
            w.Write(0x10);
            w.Write((byte)0);
            w.Write(ansi);
            w.Write((byte)0);
            w.Write(uni);
            w.Write((short)0);
            // The working directory is stored as a count of UTF-16 characters followed by the
            // characters, with no terminating zero.
            w.Write((short)workDir.Length);
            w.Write(Encoding.Unicode.GetBytes(workDir));
            w.Write(0); // no extra data
            File.WriteAllBytes(lnk, ms.ToArray());
        }

        /// <summary>
        /// Reverses the recorded changes in order: the hosts block, the desktop shortcut, the Start
        /// Menu shortcut, then the launcher folder, and finally deletes the undo info. The game
        /// folder is left alone. The hosts file named in the undo info is used when one is
        /// recorded, otherwise the current one.
        /// </summary>
        public void Undo()
        {
            var u = UndoInfo.Load(P.StateFile);
            string hosts = u.Get("hosts") ?? P.HostsFile;
            var f = File.Exists(hosts) ? Hosts.Read(hosts) : null;
            bool block = f != null && Hosts.HasBlock(f);
            // With neither undo info nor a block there is nothing to do, and the error offers no
            // retry. With a block but no undo info, the block is still removed and the later steps
            // find no keys.
            if (!File.Exists(P.StateFile) && !block)
                throw new PlainError("There is nothing to undo: the MxO Revived setup has not changed this PC (or it was already put back).", false);
            if (block)
            {
                int removed;
                WriteHosts(hosts, Hosts.RemoveBlock(f, out removed), f.Enc);
                Log("Hosts file: removed the MxO Revived lines (" + hosts + ").");
            }
            else Log("Hosts file: no MxO Revived lines in it - nothing to change.");
            string lnk = u.Get("desktop");
            if (!String.IsNullOrEmpty(lnk) && File.Exists(lnk)) { File.Delete(lnk); Log("Removed the desktop shortcut " + lnk + "."); }
            string menu = u.Get("startmenu");
            if (!String.IsNullOrEmpty(menu) && Directory.Exists(menu))
            {
                string m = Path.Combine(menu, "MxO Revived.lnk");
                if (File.Exists(m)) File.Delete(m);
                // The Start Menu folder is deleted only when nothing else is left in it.
                if (!Directory.EnumerateFileSystemEntries(menu).Any()) Directory.Delete(menu);
                Log("Removed the Start Menu shortcut in " + menu + ".");
            }
            string launcher = u.Get("launcher");
            // The launcher folder is removed with everything in it.
            if (!String.IsNullOrEmpty(launcher) && Directory.Exists(launcher)) { Directory.Delete(launcher, true); Log("Removed the MxO Revived launcher " + launcher + "."); }
            string client = u.Get("client");
            if (!String.IsNullOrEmpty(client))
                Log("Your game folder " + client + " stays as it is (your login key, settings and screenshots are in it).");
            // The undo info goes last, so a failure in an earlier step leaves it in place for
            // another try.
            File.Delete(P.StateFile);
            Log("Removed the undo info " + P.StateFile + ".");
        }
    }

    // the MxO Revived server's address, published as a signed text document (shared/design.md)
    static class ServerAddress
    {
        /// <summary>
        /// The published list for real runs; Lookup tries the URLs in order.
        /// </summary>
        public static readonly string[] DefaultUrls = { Common.WebsiteUrl + "/server-address.txt" };
        // used when a test run names no address server (documentation range: the real address is not known here)
        public const string BuiltIn = "203.0.113.7";
        // a fresh key's public half; the maker's real key is not to be had here
        const string PublicKeyXml = "<RSAKeyValue><Modulus>vJyZ32VcTpZqejNtXmn7PzFTKkcyTsnCL3QfrjP9trtnbkqs0g+6ALXDOqi/yvdM5D/8qZWGu2i7c16EgJtHcbBTQsHXC/+ZqqJA5M7BC81xm1Hj6iveejlntAskNOYcsUsCp2uG1yaWU5S9XUHSUFbF4tuDzChsFbdDhvefKR+2og2mYlXv4bzPdC2SA4SP5OXUeMHh9tKNqI81lxSes3t/kXjxnBYh0TCah/uhEqblr0222VMwqH45LKWf2P79LwrCRhoFZDslyS9ygz5Cwnj9wg6q8WVL/WJQQk2MR5hGbxhUl6CdjBe6GamlIq7oBheDPBTO+T85a2ZS5wqiOQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Returns the first address that passes TryUrl's checks, logging why each earlier URL was
        /// passed over. With no URL list it returns BuiltIn without touching the network. When
        /// every URL fails it throws a retryable PlainError.
        /// </summary>
        public static string Lookup(Paths p, Action<string> log)
        {
            if (p.ServerUrls == null) return BuiltIn;
            foreach (string url in p.ServerUrls)
            {
                string why;
                string a = TryUrl(p, url, out why);
                if (a != null) return a;
                log("(server address: passed over " + url + " - " + why + ")");
            }
            throw new PlainError("This setup could not get the MxO Revived server's address.\r\nCheck that this PC is connected to the internet (open any web page), then click Try again.");
        }

        /// <summary>
        /// Fetches the text and checks an RSA signature over everything up to the sig line, then
        /// reads key=value lines from the signed part only. Returns the LAN address when one is
        /// signed and this PC shares its /24, otherwise the public address. On failure it returns
        /// null and sets why.
        /// </summary>
        static string TryUrl(Paths p, string url, out string why)
        {
            string text;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Both connecting and reading wait at most 10 seconds.
                req.Timeout = req.ReadWriteTimeout = 10000;
                using (var r = req.GetResponse())
                using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                    text = s.ReadToEnd();
            }
            catch (Exception ex) { why = "no answer: " + ex.Message; return null; }
            // everything before the sig line is what was signed
            int at = text.IndexOf("\nsig=", StringComparison.Ordinal);
            if (at < 0) { why = "no signature"; return null; }
            string signed = text.Substring(0, at + 1);
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // A test key file replaces the built-in public key; the data is checked with
                    // SHA-256.
                    rsa.FromXmlString(p.ServerPubKeyXml ?? PublicKeyXml);
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed), "SHA256", Convert.FromBase64String(text.Substring(at + 5).Trim())))
                    { why = "the signature does not match"; return null; }
                }
            }
            catch (Exception ex) { why = "the signature cannot be checked: " + ex.Message; return null; }
            var v = new Dictionary<string, string>();
            foreach (string line in signed.Split('\n'))
            {
                int i = line.IndexOf('=');
                // Keys and values are trimmed, and a repeated key keeps its last value.
                if (i > 0) v[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            IPAddress ip, lan;
            if (!v.ContainsKey("address") || !Ipv4(v["address"], out ip)) { why = "no plain IPv4 address in the answer"; return null; }
            // A public address is required unless LAN addresses are allowed, which only a test run
            // can turn on.
            if (Private(ip) && !p.ServerAllowLan) { why = "private, loopback or link-local address " + ip + " refused"; return null; }
            why = null;
            // The LAN address is not checked with Private. It is used only when OnHomeLan says
            // this PC is on that network.
            if (v.ContainsKey("lan") && Ipv4(v["lan"], out lan) && OnHomeLan(p, lan)) return lan.ToString();
            return ip.ToString();
        }

        static bool Ipv4(string s, out IPAddress ip)
        {
            ip = null;
            return Regex.IsMatch(s, @"^\d{1,3}(\.\d{1,3}){3}$") && IPAddress.TryParse(s, out ip);
        }
        /// <summary>
        /// True for 10/8, 127/8, 172.16/12, 192.168/16 and 169.254/16.
        /// </summary>
        static bool Private(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            return b[0] == 10 || b[0] == 127 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }
        // this PC has an IPv4 address in the same /24 as the server's LAN address
        static bool OnHomeLan(Paths p, IPAddress lan)
        {
            // Test runs answer from --test-home-lan instead of reading the network interfaces.
            if (p.Test) return p.TestHomeLan;
            byte[] l = lan.GetAddressBytes();
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var a in n.GetIPProperties().UnicastAddresses)
                    {
                        byte[] b = a.Address.GetAddressBytes();
                        if (b.Length == 4 && b[0] == l[0] && b[1] == l[1] && b[2] == l[2]) return true;
                    }
            }
            catch { }
            return false;
        }
    }
}
