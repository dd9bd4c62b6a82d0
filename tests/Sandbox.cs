/*
 * Sets up a throwaway folder tree under the temp directory for one test and fills it with fake
 * game folders. It then runs the setup program as a mono process in --auto mode, pointing each
 * system location at that tree. Paths rebuilds the same locations in process, and LinkTarget reads
 * where a created shortcut points.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using DorveNia;

namespace DorveNia.Tests
{
    // fake folders for one test, and the real program run on them with --auto
    class Sandbox
    {
        public readonly string Root, Drive, Hosts, LocalAppData, Desktop, Log;

        public Sandbox()
        {
            // a fresh GUID without dashes gives each sandbox its own root, so tests never share
            // files.
            Root = Path.Combine(Path.GetTempPath(), "lanvetro-" + Guid.NewGuid().ToString("N"));
            Drive = Path.Combine(Root, "drive");
            Hosts = Path.Combine(Root, "etc", "hosts");
            LocalAppData = Path.Combine(Root, "lad");
            Desktop = Path.Combine(Root, "desktop");
            Log = Path.Combine(Root, "log.txt");
            // only the drive folder is made here; hosts, app data, desktop and log are left for
            // the program to create.
            Directory.CreateDirectory(Drive);
        }

        // a game folder (launcher.exe, client.dll) plus the given extra files
        public string Game(string rel, params string[] extra)
        {
            string d = Path.Combine(Drive, rel);
            Directory.CreateDirectory(d);
            foreach (string f in new[] { "launcher.exe", "client.dll" }) File.WriteAllText(Path.Combine(d, f), f);
            foreach (string f in extra) File.WriteAllText(Path.Combine(d, f), f);
            return d;
        }

        public int Run(params string[] extra)
        {
            // each argument is wrapped in quotes so temp paths with spaces stay whole.
            var args = new StringBuilder("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanveTro-Setup.exe") + "\" --auto");
            foreach (string a in new[] { "--test-hosts", Hosts, "--test-localappdata", LocalAppData, "--test-desktop", Desktop, "--test-roots", Drive, "--test-log", Log })
                args.Append(" \"").Append(a).Append('"');
            foreach (string a in extra) args.Append(" \"").Append(a).Append('"');
            var p = Process.Start(new ProcessStartInfo("mono", args.ToString()) { UseShellExecute = false });
            // waits at most 60 seconds, then kills the process and throws instead of hanging the
            // test run.
            if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("setup did not end"); }
            return p.ExitCode;
        }

        public string LogText { get { return File.Exists(Log) ? File.ReadAllText(Log) : ""; } }

        public Paths Paths()
        {
            return new Paths { Test = true, HostsFile = Hosts, LocalAppData = LocalAppData, Desktop = Desktop, StartMenu = Path.Combine(LocalAppData, "StartMenu-Programs"), Spots = Common.TestSearchSpots(new[] { Drive }) };
        }

        // the local path in a shell link's LinkInfo
        public static string LinkTarget(string lnk)
        {
            byte[] b = File.ReadAllBytes(lnk);
            // 0x4C is the shell link header size; the int 16 bytes into LinkInfo is its local base
            // path offset, read this way only when no ID list comes between them.
            int at = 0x4C + BitConverter.ToInt32(b, 0x4C + 16);
            return Encoding.UTF8.GetString(b, at, Array.IndexOf(b, (byte)0, at) - at);
        }
    }
}
