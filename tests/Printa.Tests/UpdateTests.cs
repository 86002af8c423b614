/*
 * Installs an update end to end: each test runs Printa from a fresh copy of the build while a
 * server script offers a second copy, marked with new-version.txt. After updateInstall or
 * updateRecover, the old process must exit. The marker must then appear in the program folder, and
 * an install line for vc 4 in the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Printa.Tests
{
    public class UpdateTests : IDisposable
    {
        private static readonly string Build = Path.Combine(App.Root, "src/bin/Debug/net48");
        private readonly string program = Copy(Build);
        private readonly Process server;
        private readonly string url;

        // The stand-in server serves a copy of the build, marked, as version 1.0.3.
        public UpdateTests()
        {
            string next = Copy(Build);
            File.WriteAllText(Path.Combine(next, "new-version.txt"), "1.0.3");
            // Port 0 makes the system pick a free port, which is released again so the server
            // script can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            url = "http://127.0.0.1:" + port + "/update.json";
            server = Process.Start(new ProcessStartInfo("bash",
                Path.Combine(App.Root, "stubs/update-server.sh") + " " + next + " " + port) { UseShellExecute = false });
            // Up to 50 retries 200 ms apart; after that the filter fails and the WebException ends
            // the constructor.
            for (int i = 0; ; i++)
                try { new WebClient().DownloadString(url); break; }
                catch (WebException) when (i < 50) { Thread.Sleep(200); }
        }

        private static string Copy(string from)
        {
            // Only top-level files are copied; subfolders of the build are not.
            string to = App.Temp();
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            return to;
        }

        // The old window closes, the new files land in the program folder, and the program starts again.
        private void AssertInstalled(App app)
        {
            string log = Path.Combine(app.Data, "Printa/update.log");
            // Polls up to 60 times 500 ms for the line that FinishInstall writes.
            for (int i = 0; i < 60 && !(File.Exists(log) && File.ReadAllText(log).Contains("installed vc 4")); i++)
                Thread.Sleep(500);
            Assert.True(app.Exited);
            Assert.True(File.Exists(Path.Combine(program, "new-version.txt")));
            Assert.Contains("installed vc 4 into " + program, File.ReadAllText(log));
        }

        [Fact]
        public void CheckStageAndInstall()
        {
            using (var app = new App(Path.Combine(program, "Printa.exe"), url))
            {
                var check = app.Call("updateCheck")["data"];
                // The served vc 4 is above CurrentVc 3, so available is true.
                Assert.Equal(("1.0.3", true), ((string)check["latest"], (bool)check["available"]));
                // An update message pushed by the program is awaited as well.
                var pushed = app.Next(m => (string)m["type"] == "update", 15);
                Assert.True((bool)pushed["data"]["available"]);

                string staged = (string)app.Call("updateStage")["data"]["staged"];
                Assert.StartsWith(Path.Combine(app.Data, "Printa/updates") + "/", staged);
                Assert.True(File.Exists(Path.Combine(staged, "new-version.txt")));
                var log = app.Call("updateLog")["data"];
                Assert.Contains(log["log"].AsArray(), l => ((string)l).Contains("download "));
                // The reply names the program folder and reports it writable.
                Assert.Equal((program, true), ((string)log["appDir"], (bool)log["writable"]));

                Assert.True((bool)app.Call("updateInstall", new { staged })["data"]["started"]);
                AssertInstalled(app);
            }
        }

        [Fact]
        public void RecoverInstallsTheNewestVersionAgain()
        {
            using (var app = new App(Path.Combine(program, "Printa.exe"), url))
            {
                Assert.True((bool)app.Call("updateRecover")["data"]["started"]);
                AssertInstalled(app);
                Assert.Contains(" repair", File.ReadAllText(Path.Combine(app.Data, "Printa/update.log")));
            }
        }

        public void Dispose()
        {
            // pkill -f matches the program folder in command lines, reaching the relaunched
            // Printa.exe that App does not own.
            App.Run("pkill", "-f " + program);
            server.Kill();
        }
    }
}
