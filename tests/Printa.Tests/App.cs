/*
 * Runs Printa.exe under mono with its own data folder, update URL and USB tree, and talks to it in
 * JSON lines. Standard output feeds a blocking queue that Next, Reply and Call read, and standard
 * error collects in Errors. Next discards every message it takes that does not match, so a pushed
 * event that arrives while a reply is awaited is gone for later waits.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Printa.Tests
{
    /// <summary>
    /// Printa.exe started as the README starts it, spoken to through the WebView2 stand-in:
    /// one message a line on its standard input, one a line back on its standard output.
    /// </summary>
    internal sealed class App : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Data = Temp();
        public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
        private readonly BlockingCollection<JsonNode> messages = new BlockingCollection<JsonNode>();
        private readonly Process process;
        private int lastId;

        public App(string exe = null, string updateUrl = "http://127.0.0.1:9/update.json", string usb = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + (exe ?? Path.Combine(Root, "src/bin/Debug/net48/Printa.exe")) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // stubs/bin comes first on PATH, so its commands are found before any installed ones.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs/bin") + ":" + psi.EnvironmentVariables["PATH"];
            // Mono places LocalApplicationData under XDG_DATA_HOME, so Printa's update log and
            // staging go into Data.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Data;
            // The default URL is one the tests expect to fail; BridgeTests checks the resulting
            // message.
            psi.EnvironmentVariables["PRINTA_UPDATE_URL"] = updateUrl;
            // Without a USB tree an empty temporary folder is given, so the System.Management stub
            // lists no devices.
            psi.EnvironmentVariables["PRINTA_USB_DEVICES"] = usb ?? Temp();
            process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) messages.Add(JsonNode.Parse(e.Data)); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Errors.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public bool Exited => process.WaitForExit(0);

        public JsonNode Call(string cmd, object args = null, int seconds = 30) => Reply(Send(cmd, args), seconds);

        public string Send(string cmd, object args = null)
        {
            string id = (++lastId).ToString();
            // Ids count up from 1, and args is never null in the message: a missing one is sent as
            // an empty object.
            process.StandardInput.WriteLine(JsonSerializer.Serialize(new { id, cmd, args = args ?? new { } }));
            process.StandardInput.Flush();
            return id;
        }

        public JsonNode Reply(string id, int seconds = 30) =>
            Next(m => (string)m["id"] == id, seconds) ?? throw new TimeoutException("no reply to " + id);

        /// <summary>Answers the file dialog that the program opens on the Xvfb display.</summary>
        public static void AnswerFileDialog(string path)
        {
            // timeout limits the wait for a window titled exactly "File name:" to 20 seconds;
            // search --sync blocks until that window appears.
            Run("timeout", "20 xdotool search --sync --name \"^File name:$\"");
            Run("xdotool", "type --delay 10 \"" + path + "\"");
            Run("xdotool", "key Return");
        }

        /// <summary>A white PNG of that size, as base64.</summary>
        public static string Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
                bitmap.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>The next message that matches, or null when none comes in time.</summary>
        public JsonNode Next(Func<JsonNode, bool> match, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // The remaining time is clamped at zero because TryTake treats -1 as waiting forever;
            // once the deadline passes, only messages already queued are taken.
            while (messages.TryTake(out var m, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                if (match(m)) return m;
            return null;
        }

        public static string Temp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "printa-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child while this method waits.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static string FindRoot()
        {
            // Walks up from the test output until src/Printa.csproj is found; if none is found,
            // the null parent makes Path.Combine throw.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src/Printa.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public void Dispose()
        {
            // Kill can throw once the process has already exited, as after an install, so errors
            // are ignored.
            try { process.Kill(); } catch { }
        }
    }
}
