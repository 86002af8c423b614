/*
 * Decides whether a newer build exists, downloads it beside the user data, and hands the install
 * to a second process. The order is Fetch, Stage, then BeginInstall, which starts the staged
 * Printa.exe with --install. That copy waits until the starting process is gone, copies its own
 * folder over the program folder and launches the result. Every step appends a line to update.log,
 * whose reads and writes share one lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Text.Json.Nodes;

namespace Printa
{
    // -------------------------------------------------------------------
    // What the update manifest offers.
    // -------------------------------------------------------------------
    internal sealed class UpdateInfo
    {
        public int Vc;
        public string Version = "";
        public string Url = "";
        public string Notes = "";
    }

    // -------------------------------------------------------------------
    // Updates: the manifest, a staged copy of the new program folder, and
    // the install that a second Printa.exe runs once this one has closed.
    // -------------------------------------------------------------------
    internal static class Updater
    {
        public const string CurrentVersion = "1.0.2";
        /// <summary>
        /// The manifest's vc, not its version string, decides availability: vc 4 against 3 offers
        /// an update.
        /// </summary>
        public const int CurrentVc = 3;

        /// <summary>
        /// One client serves both the manifest and the zip; two minutes bounds each request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        private static readonly object LogLock = new object();

        private static string ManifestUrl =>
            Environment.GetEnvironmentVariable("PRINTA_UPDATE_URL") ?? "https://downloads.example/printa/update.json";

        private static string DataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Printa");

        private static string LogFile => Path.Combine(DataDir, "update.log");

        public static string StagingRoot => Path.Combine(DataDir, "updates");

        /// <summary>
        /// The folder of the running assembly; in FinishInstall that is the staged folder, not the
        /// program folder.
        /// </summary>
        public static string AppDir => Path.GetDirectoryName(typeof(Updater).Assembly.Location);

        public static bool AppFolderWritable()
        {
            try
            {
                // DeleteOnClose removes the probe file at once; any exception, such as denied
                // access, means not writable.
                using (File.Create(Path.Combine(AppDir, ".printa-write-test"), 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch { return false; }
        }

        public static UpdateInfo Fetch()
        {
            string url = ManifestUrl;
            try
            {
                var m = JsonNode.Parse(Http.GetStringAsync(url).GetAwaiter().GetResult());
                // vc is required: when it is absent the null access throws and lands in the catch
                // below, while the other fields default to empty.
                var r = new UpdateInfo
                {
                    Vc = m["vc"].GetValue<int>(),
                    Version = m["version"]?.GetValue<string>() ?? "",
                    Url = m["url"]?.GetValue<string>() ?? "",
                    Notes = m["notes"]?.GetValue<string>() ?? ""
                };
                Log("fetch " + url + ": " + r.Version + " (vc " + r.Vc + ")");
                return r;
            }
            catch (Exception ex)
            {
                Log("fetch " + url + " failed: " + ex.Message);
                // Every failure, whether network, JSON or a missing vc, is logged and rethrown
                // with the URL, so the user sees which manifest failed.
                throw new InvalidOperationException("مش قادر أعرف فيه تحديث ولا لأ: " + url, ex);
            }
        }

        public static object Check()
        {
            var r = Fetch();
            return new
            {
                current = CurrentVersion,
                latest = r.Version,
                vc = r.Vc,
                notes = r.Notes,
                available = r.Vc > CurrentVc
            };
        }

        public static object Download(UpdateInfo r)
        {
            return new { staged = Stage(r), version = r.Version, vc = r.Vc };
        }

        // Downloads the zip and unpacks it into StagingRoot\vc<N>, replacing an older copy.
        private static string Stage(UpdateInfo r)
        {
            string dir = Path.Combine(StagingRoot, "vc" + r.Vc);
            string zip = dir + ".zip";
            Directory.CreateDirectory(StagingRoot);
            File.WriteAllBytes(zip, Http.GetByteArrayAsync(r.Url).GetAwaiter().GetResult());
            // An older copy of the same vc is removed first, since ExtractToDirectory will not
            // overwrite existing files.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            ZipFile.ExtractToDirectory(zip, dir);
            File.Delete(zip);
            Log("download " + r.Url + " -> " + dir);
            return dir;
        }

        // Starts the staged Printa.exe to copy itself over AppDir once this process has ended.
        public static object BeginInstall(string staged, int vc)
        {
            string exe = Path.Combine(staged, "Printa.exe");
            if (!File.Exists(exe))
                throw new InvalidOperationException("النسخة الجديدة ناقصة: مفيهاش Printa.exe.");
            // The four arguments match Main's --install check; AppDir is quoted because it may
            // hold spaces, and the pid lets the new copy wait for this one.
            string args = "--install \"" + AppDir + "\" " + Process.GetCurrentProcess().Id + " " + vc;
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
            Log("install begun: vc " + vc + " from " + staged);
            return new { started = true, vc };
        }

        // The repair: the newest version downloaded again and installed over the whole folder.
        public static object StartRecover()
        {
            Log("repair");
            var r = Fetch();
            // Staging happens here without comparing vc, so the current version can be installed
            // again.
            return BeginInstall(Stage(r), r.Vc);
        }

        // Printa.exe --install <app folder> <pid> <vc>, run from the staged folder.
        public static void FinishInstall(string[] args)
        {
            string target = args[1];
            // Polled: Mono's WaitForExit returns at once for a process that isn't its own child.
            for (int pid = int.Parse(args[2]); ; Thread.Sleep(200))
            {
                try { using (Process.GetProcessById(pid)) { } }
                catch (ArgumentException) { break; }
            }
            foreach (string file in Directory.GetFiles(AppDir, "*", SearchOption.AllDirectories))
            {
                // Relative path example: with AppDir /s/vc4, /s/vc4/lib/a.dll lands at
                // target/lib/a.dll; files found only in target are left in place.
                string dest = Path.Combine(target, file.Substring(AppDir.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, true);
            }
            Log("installed vc " + args[3] + " into " + target);
            Process.Start(new ProcessStartInfo(Path.Combine(target, "Printa.exe")) { UseShellExecute = false });
        }

        public static string[] LastLogLines(int n)
        {
            lock (LogLock)
            {
                if (!File.Exists(LogFile)) return new string[0];
                var lines = File.ReadAllLines(LogFile);
                // Keeps the last n lines: for 10 lines and n = 3 it skips 7; n at or below zero
                // gives none, and n above the count gives all.
                return lines.Skip(Math.Max(0, lines.Length - n)).ToArray();
            }
        }

        private static void Log(string line)
        {
            lock (LogLock)
            {
                // The folder is created first because AppendAllText fails when it is missing.
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
        }
    }
}
