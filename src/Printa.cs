/*
 * Hosts a WebView2 page inside a WinForms window and answers the JSON commands the page posts.
 * MainForm creates the view, maps a local folder to a virtual host and passes every web message to
 * Bridge.OnMessage. OnMessage parses {id, cmd, args} and runs the command either on the UI thread
 * or on a new STA thread. The result goes back as {id, ok, data, error} through MainForm.Post.
 * DeviceProbe reads USB Plug and Play entries from WMI and the installed print queues, and its
 * Signature string is shared with a three-second MainForm timer that posts a devices-changed event
 * when the string changes. A second timer runs the update check, and it skips its turn while
 * Bridge counts a scan, print or save job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Printa
{
    /// <summary>
    /// The webview talks to the host through this object. Dialogs and the
    /// clipboard run on the UI thread; every other command runs on its own
    /// STA worker thread.
    /// </summary>
    internal sealed class Bridge
    {
        /// <summary>
        /// Window that owns the webview; used for dialogs, Invoke/BeginInvoke marshalling and
        /// posting replies.
        /// </summary>
        private readonly MainForm form;
        private readonly string webView2Version;
        /// <summary>
        /// Baseline for device change detection: set once in the constructor, then overwritten by
        /// MainForm.WatchTick from a timer thread whenever the probe string differs.
        /// </summary>
        public string LastSignature = "";

        // Counts running scan/print/save jobs; the background update check
        // skips its turn while any of them runs.
        private int busy;
        /// <summary>
        /// Version value remembered from the last StageUpdate in this process; static, so it
        /// outlives the Bridge instance. 0 means nothing was staged yet, and InstallUpdate then
        /// falls back to a fixed value.
        /// </summary>
        private static int lastStagedVc;
        public bool Busy => Volatile.Read(ref busy) > 0;

        /// <summary>
        /// OpenUrl accepts a link only when its host equals one of these entries exactly, so a
        /// subdomain not listed here is rejected.
        /// </summary>
        private static readonly string[] AllowedHosts = {
            "support.hp.com", "www.hp.com", "go.microsoft.com",
            "h10032.www1.hp.com", "downloads.example"
        };

        public Bridge(MainForm form, string webView2Version)
        {
            this.form = form;
            this.webView2Version = webView2Version;
            // Seeds the baseline so the first watcher tick reports a change only if devices
            // actually moved since startup; a failed probe leaves it empty.
            try { LastSignature = DeviceProbe.Signature(); } catch { }
        }

        // ---------------------------------------------------------------
        // Transport
        // ---------------------------------------------------------------

        public void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            // The whole message as JSON text; if it can't be read, the message is dropped with no
            // reply.
            try { json = e.WebMessageAsJson; } catch { return; }

            string id = null, cmd = null;
            JsonObject args = null;
            try
            {
                if (JsonNode.Parse(json) is JsonObject root)
                {
                    // GetValue<string> throws if "id" or "cmd" is not a JSON string, e.g. a
                    // numeric id; the catch below then drops the message silently, so the page
                    // never gets a reply.
                    id = root["id"]?.GetValue<string>();
                    cmd = root["cmd"]?.GetValue<string>();
                    args = root["args"] as JsonObject;
                }
            }
            catch { return; }
            // A message without a command gets no reply at all; a missing "args" becomes an empty
            // object so every helper can index it without null checks.
            if (string.IsNullOrEmpty(cmd)) return;
            var a = args ?? new JsonObject();

            // UI-bound commands run synchronously here; when called on the UI thread,
            // Control.Invoke runs the delegate inline, so the reply is posted before this handler
            // returns.
            if (NeedsUi(cmd))
            {
                // Dialogs and the clipboard want the UI thread.
                try { form.Post(Reply(id, true, RunOnUi(() => Dispatch(cmd, a)), null)); }
                catch (Exception ex) { form.Post(Reply(id, false, null, Describe(ex))); }
                return;
            }

            // Every other command gets its own thread, so a slow WIA scan or print job never
            // blocks the window's message loop; STA is set because COM-based APIs such as WIA
            // expect it.
            var worker = new Thread(() =>
            {
                string reply;
                try { reply = Reply(id, true, Dispatch(cmd, a), null); }
                catch (Exception ex) { reply = Reply(id, false, null, Describe(ex)); }
                // The reply is marshalled back to the UI thread; if the form is already closed,
                // BeginInvoke throws and the reply is discarded.
                try { form.BeginInvoke(new Action(() => form.Post(reply))); } catch { }
            });
            worker.SetApartmentState(ApartmentState.STA);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// These five commands show dialogs, use the clipboard or start shell processes, which is
        /// why they go through RunOnUi.
        /// </summary>
        private static bool NeedsUi(string cmd) =>
            cmd is "save" or "open" or "openUrl" or "copy" or "reveal";

        /// <summary>
        /// Runs work on the UI thread and rethrows its exception on the calling thread, so
        /// OnMessage can turn it into an error reply.
        /// </summary>
        private object RunOnUi(Func<object> work)
        {
            object result = null;
            Exception error = null;
            form.Invoke(new Action(() =>
            {
                try { result = work(); }
                catch (Exception ex) { error = ex; }
            }));
            if (error != null) throw error;
            return result;
        }

        /// <summary>
        /// Maps a command name to its handler; an unknown name throws, and the caller sends that
        /// back as an error reply carrying the message.
        /// </summary>
        private object Dispatch(string cmd, JsonObject a) => cmd switch
        {
            "diag" => Diag(),
            "scan" => BusyWork(() => Scan(a)),
            "print" => BusyWork(() => Print(a)),
            "save" => BusyWork(() => Save(a)),
            "updateCheck" => Updater.Check(),
            "updateStage" => StageUpdate(),
            "updateRecover" => StartRecover(),
            "updateInstall" => InstallUpdate(a),
            "updateLog" => new { log = Updater.LastLogLines(40), appDir = Updater.AppDir,
                                 writable = Updater.AppFolderWritable() },
            "open" => OpenImage(),
            "openUrl" => OpenUrl(a),
            "copy" => Copy(a),
            "reveal" => Reveal(a),
            _ => throw new InvalidOperationException("أمر غير معروف: " + cmd)
        };

        /// <summary>
        /// Only scan, print and save are counted; the counter returns to its previous value even
        /// when the work throws, so Busy never stays stuck above zero.
        /// </summary>
        private object BusyWork(Func<object> work)
        {
            Interlocked.Increment(ref busy);
            try { return work(); }
            finally { Interlocked.Decrement(ref busy); }
        }

        // Check and download as one step.
        private object StageUpdate()
        {
            // Fetch and Download run back to back on the worker thread; the version value is
            // stored only after the download succeeds, so a failed download leaves the previous
            // one in place.
            var r = Updater.Fetch();
            var dl = Updater.Download(r);
            lastStagedVc = r.Vc;
            return dl;
        }

        // Start the repair, then close the window.
        private object StartRecover()
        {
            // If StartRecover throws, the exception propagates before the close timer is queued.
            var res = Updater.StartRecover();
            // Close only once the repair has started; if it throws, the
            // window stays open and the error goes back to the webview.
            form.BeginInvoke(new Action(() =>
            {
                // A WinForms timer needs the UI message loop, so it is created inside BeginInvoke
                // rather than on this worker thread; the 700 ms delay lets the reply be posted
                // first.
                var closer = new System.Windows.Forms.Timer { Interval = 700 };
                closer.Tick += (s2, e2) => { closer.Stop(); form.Close(); };
                closer.Start();
            }));
            return res;
        }

        private object InstallUpdate(JsonObject a)
        {
            string staged = Str(a, "staged");
            if (string.IsNullOrEmpty(staged))
                throw new InvalidOperationException("مفيش نسخة جاهزة.");
            // The folder must lie inside our own staging root - never an
            // arbitrary path from the UI.
            string root = Path.GetFullPath(Updater.StagingRoot);
            // GetFullPath collapses ".." segments before the prefix test, and the appended
            // separator stops a sibling folder from matching: with root C:\s, the path C:\s2\x
            // fails, and so does the root itself.
            if (!Path.GetFullPath(staged).StartsWith(root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("مسار النسخة الجديدة غير متوقع.");
            // Uses the value stored by StageUpdate in this process; if nothing was staged since
            // start, the fixed fallback 4 is passed instead.
            var res = Updater.BeginInstall(staged, lastStagedVc > 0 ? lastStagedVc : 4);
            // Close the window shortly after. The timer lets the reply reach
            // the webview before the window goes away.
            form.BeginInvoke(new Action(() =>
            {
                // Same deferred close as in StartRecover: the timer runs on the UI thread and
                // fires once after 700 ms.
                var closer = new System.Windows.Forms.Timer { Interval = 700 };
                closer.Tick += (s2, e2) => { closer.Stop(); form.Close(); };
                closer.Start();
            }));
            return res;
        }

        /// <summary>
        /// Single reply shape for every command: ok=true carries data with error null, ok=false
        /// carries the message with data null; id is echoed, even when it is null.
        /// </summary>
        private static string Reply(string id, bool ok, object data, string error) =>
            JsonSerializer.Serialize(new { id, ok, data, error });

        // ---------------------------------------------------------------
        // Commands
        // ---------------------------------------------------------------

        private object Diag()
        {
            // Collects WMI and WIA failures so the page can show them, instead of failing the
            // whole diagnostic.
            var log = new List<string>();
            var devices = DeviceProbe.UsbPrinters(log);
            var queues = DeviceProbe.Queues();
            string deflt = DeviceProbe.DefaultQueue();

            var scanners = new List<object>();
            try
            {
                foreach (var s in Wia.ListScanners())
                    scanners.Add(new { id = s.Id, name = s.Name, port = s.Port, description = s.Description });
            }
            catch (Exception ex) { log.Add("WIA: " + Describe(ex)); }

            // Model preference: the first named USBPRINT node, otherwise the first device whose
            // name contains the literal below; empty when neither exists.
            string model = "";
            foreach (var d in devices)
                if (d.IsPrinterNode && d.Name.Length > 0) { model = d.Name; break; }
            if (model.Length == 0)
                foreach (var d in devices)
                    if (d.Name.IndexOf("HP", StringComparison.OrdinalIgnoreCase) >= 0) { model = d.Name; break; }

            // Whether a print queue for the printer is installed at all.
            bool hasQueue = false;
            // A queue counts when its name contains "135", or contains both literals in the second
            // test; the first match ends the loop.
            foreach (var q in queues)
                if (q.IndexOf("135", StringComparison.OrdinalIgnoreCase) >= 0
                    || (q.IndexOf("HP", StringComparison.OrdinalIgnoreCase) >= 0
                        && q.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0)) { hasQueue = true; break; }

            var printerDevices = new List<object>();
            foreach (var d in devices)
                printerDevices.Add(new
                {
                    name = d.Name,
                    pnpId = d.PnpId,
                    vid = d.Vid,
                    pid = d.Pid,
                    status = d.Status,
                    problem = d.Problem,
                    printerNode = d.IsPrinterNode
                });

            return new
            {
                app = Updater.CurrentVersion,
                webview2 = webView2Version,
                os = Environment.OSVersion.VersionString,
                dotnet = Environment.Version.ToString(),
                arch = RuntimeInformation.OSArchitecture.ToString(),

                plugged = devices.Count > 0,
                model = model,
                queues = queues,
                defaultQueue = deflt,
                hasQueue = hasQueue,

                scannerCount = scanners.Count,
                scanners = scanners,
                devices = printerDevices,
                log = log,
                driverUrl = "https://support.hp.com/us-en/drivers/hp-laser-mfp-135-printer-series/model/24494379"
            };
        }

        private object Scan(JsonObject a)
        {
            string scanner = Str(a, "scanner");
            // Defaults: 300 dpi and "color" when the page omits or mistypes them, because Int and
            // Str fall back instead of throwing.
            int dpi = Int(a, "dpi", 300);
            string mode = Str(a, "mode") ?? "color";

            // Times only the WIA call; the base64 encoding below is not included in ms.
            var timer = Stopwatch.StartNew();
            ScanResult res = Wia.Scan(scanner, dpi, mode);
            timer.Stop();

            return new
            {
                image = Convert.ToBase64String(res.Bytes),
                mime = "image/jpeg",
                w = res.Width,
                h = res.Height,
                ms = timer.ElapsedMilliseconds,
                dpi,
                mode,
                log = res.Log
            };
        }

        private object Print(JsonObject a)
        {
            string printer = Str(a, "printer");
            string paper = Str(a, "paper") ?? "A4";
            int copies = Int(a, "copies", 1);
            // A missing image arrives as an empty array rather than null; malformed base64 throws
            // and becomes an error reply.
            byte[] image = FromBase64(Str(a, "image"));
            var strokes = ParseStrokes(a);

            return PrintService.Print(printer, paper, copies, image, strokes);
        }

        private object Save(JsonObject a)
        {
            byte[] image = FromBase64(Str(a, "image"));
            var strokes = ParseStrokes(a);

            // Composition happens before the dialog opens, so a cancelled dialog still pays for
            // it; the composed bitmap is disposed when the using block ends.
            using (var composed = PrintService.Compose(image, strokes))
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "حفظ الصفحة";
                dialog.Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg";
                // Default name stamps the current local time to the minute, e.g. a save at 14:05
                // ends in "-1405.png".
                dialog.FileName = "مسح-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".png";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;

                if (dialog.ShowDialog(form) != DialogResult.OK)
                    return new { saved = false };

                string path = dialog.FileName;
                // The format follows the final extension, not the selected filter: ".jpg" or
                // ".jpeg" writes JPEG, and any other extension, including one the user typed,
                // writes PNG.
                bool jpeg = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                         || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
                composed.Save(path, jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
                return new { saved = true, path };
            }
        }

        private object OpenImage()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "افتح صورة";
                dialog.Filter = "صور (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp";
                dialog.CheckFileExists = true;

                if (dialog.ShowDialog(form) != DialogResult.OK)
                    return new { opened = false };

                string path = dialog.FileName;
                // The whole file goes into memory and then into the base64 reply, so a large image
                // makes a large message.
                byte[] data = File.ReadAllBytes(path);

                // The MIME type is chosen from the extension only: ".png" and ".bmp" map directly,
                // and everything else, including ".jpeg", is reported as JPEG.
                string mime = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" :
                              path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) ? "image/bmp" : "image/jpeg";

                int w = 0, h = 0;
                // If the bytes can't be decoded, width and height stay 0 and the image is still
                // returned.
                try
                {
                    using (var ms = new MemoryStream(data))
                    using (var im = Image.FromStream(ms))
                    {
                        w = im.Width;
                        h = im.Height;
                    }
                }
                catch { }

                return new
                {
                    opened = true,
                    path,
                    name = Path.GetFileName(path),
                    image = Convert.ToBase64String(data),
                    mime,
                    w,
                    h,
                    dpi = 300
                };
            }
        }

        private object OpenUrl(JsonObject a)
        {
            string raw = Str(a, "url");
            // Only absolute https links pass; a relative URL, http or any other scheme is rejected
            // before the host check.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != "https")
                throw new InvalidOperationException("رابط غير صالح.");
            if (Array.IndexOf(AllowedHosts, uri.Host) < 0)
                throw new InvalidOperationException("الرابط مش من صفحات HP أو مايكروسوفت.");
            // Shell execute hands the URL to the system's default handler.
            var psi = new ProcessStartInfo(uri.ToString()) { UseShellExecute = true };
            Process.Start(psi);
            return new { opened = uri.ToString() };
        }

        private object Copy(JsonObject a)
        {
            string text = Str(a, "text") ?? "";
            // An empty or missing text leaves the clipboard untouched and reports copied=false.
            if (text.Length > 0) Clipboard.SetText(text);
            return new { copied = text.Length > 0 };
        }

        private object Reveal(JsonObject a)
        {
            string path = Str(a, "path");
            // A missing or nonexistent path does nothing, but the reply still says ok=true.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var psi = new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                { UseShellExecute = true };
                Process.Start(psi);
            }
            return new { ok = true };
        }

        // ---------------------------------------------------------------
        // JSON helpers - every argument is optional.
        // ---------------------------------------------------------------

        private static List<Stroke> ParseStrokes(JsonObject a)
        {
            var list = new List<Stroke>();
            // Missing or non-array "strokes" yields an empty list.
            if (a["strokes"] is not JsonArray arr) return list;
            foreach (var node in arr)
            {
                if (node is not JsonObject so) continue;
                var s = new Stroke
                {
                    Color = so["color"]?.GetValue<string>() ?? "#e23b3b",
                    Width = so["width"]?.GetValue<double>() ?? 4
                };
                if (so["pts"] is JsonArray pts)
                    foreach (var pn in pts)
                        if (pn is JsonArray xy && xy.Count >= 2)
                            s.Points.Add(new PointF((float)xy[0].GetValue<double>(), (float)xy[1].GetValue<double>()));
                // Strokes with no usable points are dropped, so Compose and Print never receive an
                // empty stroke.
                if (s.Points.Count > 0) list.Add(s);
            }
            return list;
        }

        private static byte[] FromBase64(string value)
        {
            if (string.IsNullOrEmpty(value)) return Array.Empty<byte>();
            // Accepts either plain base64 or a data URL: "data:image/png;base64,AAAA" becomes
            // "AAAA"; a value without the "data:" prefix is decoded whole.
            int comma = value.IndexOf(",", StringComparison.Ordinal);
            if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
                value = value.Substring(comma + 1);
            return Convert.FromBase64String(value);
        }

        private static string Str(JsonObject a, string key)
        {
            // A value of the wrong JSON type, e.g. a number, reads as null instead of throwing.
            try { return a[key]?.GetValue<string>(); } catch { return null; }
        }

        private static int Int(JsonObject a, string key, int fallback)
        {
            try
            {
                var node = a[key];
                if (node == null) return fallback;
                // Numbers are read as double and rounded, so 299.6 gives 300; Math.Round defaults
                // to rounding half to even, so 2.5 gives 2. A string such as "300" throws and
                // yields the fallback.
                return (int)Math.Round(node.GetValue<double>());
            }
            catch { return fallback; }
        }

        private static string Describe(Exception ex)
        {
            string msg = ex.Message;
            var inner = ex.InnerException;
            // Appends at most four inner messages: the counter test passes for i = 0 to 3. An
            // exception "A" wrapping "B" gives "A / B".
            for (int i = 0; inner != null && i++ < 4; inner = inner.InnerException)
                msg += " / " + inner.Message;
            return msg;
        }
    }

    // -------------------------------------------------------------------
    // One row of the WMI listing.
    // -------------------------------------------------------------------
    internal sealed class PnpDevice
    {
        /// <summary>
        /// All fields default to empty strings so serialization and the name checks in Diag never
        /// meet null.
        /// </summary>
        public string Name = "";
        public string PnpId = "";
        public string Vid = "";
        public string Pid = "";
        public string Status = "";
        /// <summary>
        /// The WMI ConfigManagerErrorCode as text.
        /// </summary>
        public string Problem = "";
        /// <summary>
        /// True when the PnP id starts with USBPRINT, meaning the print-class entry rather than the
        /// generic USB one.
        /// </summary>
        public bool IsPrinterNode;
    }

    // -------------------------------------------------------------------
    // Device detection through WMI and the installed print queues.
    // -------------------------------------------------------------------
    internal static class DeviceProbe
    {
        /// <summary>
        /// Pulls the four-hex-digit vendor and product ids out of a PnP id, e.g.
        /// "USB\VID_03F0&amp;PID_1234\..." gives groups "03F0" and "1234".
        /// </summary>
        private static readonly Regex VidPid = new Regex(
            @"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})",
            RegexOptions.Compiled);

        /// <summary>
        /// Case-insensitive keyword filter for generic USB entries; "hp" must end at a word
        /// boundary, so a word that merely starts with those letters does not match.
        /// </summary>
        private static readonly Regex LooksLikeHp = new Regex(
            @"(?i)(laser|mfp|print|scan|hewlett|hp\b)",
            RegexOptions.Compiled);

        public static List<PnpDevice> UsbPrinters(List<string> log)
        {
            var rows = new List<PnpDevice>();
            try
            {
                const string query =
                    "SELECT Name, PNPDeviceID, Status, ConfigManagerErrorCode " +
                    "FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%'";
                // The LIKE clause admits every id starting with USB; the checks below narrow that
                // further.
                using (var s = new ManagementObjectSearcher(query))
                using (var col = s.Get())
                {
                    foreach (ManagementObject m in col)
                    {
                        string pnp = Convert.ToString(m["PNPDeviceID"]);
                        if (string.IsNullOrEmpty(pnp)) continue;

                        bool printNode = pnp.StartsWith("USBPRINT", StringComparison.OrdinalIgnoreCase);
                        bool genericUsb = pnp.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase);
                        // Ids like "USBSTOR\..." match the query but are neither USBPRINT nor
                        // "USB\", so they are skipped here.
                        if (!printNode && !genericUsb) continue;

                        string name = Convert.ToString(m["Name"]);
                        // Print nodes are kept unconditionally; generic USB entries are kept only
                        // when their name matches the keyword filter.
                        if (!printNode && !LooksLikeHp.IsMatch(name ?? "")) continue;

                        var row = new PnpDevice
                        {
                            Name = name ?? "",
                            PnpId = pnp,
                            Status = Convert.ToString(m["Status"]) ?? "",
                            Problem = Convert.ToString(m["ConfigManagerErrorCode"]) ?? "",
                            IsPrinterNode = printNode
                        };
                        var ids = VidPid.Match(pnp);
                        if (ids.Success)
                        {
                            // Upper-cased so the same device always yields the same text
                            // regardless of how WMI cased it.
                            row.Vid = ids.Groups[1].Value.ToUpperInvariant();
                            row.Pid = ids.Groups[2].Value.ToUpperInvariant();
                        }
                        rows.Add(row);
                    }
                }
            }
            catch (Exception ex) { log.Add("WMI: " + ex.Message); }
            return rows;
        }

        public static List<string> Queues()
        {
            var list = new List<string>();
            try
            {
                foreach (string q in PrinterSettings.InstalledPrinters)
                    list.Add(q);
            }
            catch { }
            // Sorted so Signature does not change merely because the spooler listed the queues in
            // another order.
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }

        public static string DefaultQueue()
        {
            // A new PrinterSettings starts on the system default printer; any failure yields an
            // empty string.
            try { return new PrinterSettings().PrinterName ?? ""; } catch { return ""; }
        }

        // Cheap change detector for the background watcher.
        public static string Signature()
        {
            // Layout is queues joined by '|', then '#', then PnP ids each followed by ';': queues
            // A and B plus device X give "A|B|#X;". Adding or removing a queue or device changes
            // the string.
            var sb = new StringBuilder();
            foreach (string q in Queues()) sb.Append(q).Append('|');
            sb.Append('#');
            // A throwaway log is passed, so WMI errors are swallowed and simply shrink the device
            // part.
            foreach (var d in UsbPrinters(new List<string>())) sb.Append(d.PnpId).Append(';');
            return sb.ToString();
        }
    }

    // -------------------------------------------------------------------
    internal sealed class MainForm : Form
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
        private readonly string webView2Version;
        private readonly Bridge bridge;
        /// <summary>
        /// Device watcher; created in StartAsync and disposed when the form closes.
        /// </summary>
        private System.Threading.Timer watch;
        private System.Threading.Timer updateWatch;
        /// <summary>
        /// 1 while a WatchTick probe is running; thread-pool timer callbacks can overlap when WMI
        /// is slow.
        /// </summary>
        private int watchBusy;

        public MainForm(string wv2Version)
        {
            webView2Version = wv2Version;
            Text = "Printa - مسح وطباعة";
            Width = 1180;
            Height = 840;
            MinimumSize = new Size(980, 700);
            StartPosition = FormStartPosition.CenterScreen;
            // The same color is given to the webview below so no different background shows while
            // the page loads.
            BackColor = Color.FromArgb(0x0a, 0x0e, 0x13);
            DoubleBuffered = true;

            view = new Microsoft.Web.WebView2.WinForms.WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(0x0a, 0x0e, 0x13)
            };
            Controls.Add(view);

            // Constructing the bridge runs the first device probe synchronously here, before the
            // window loads.
            bridge = new Bridge(this, webView2Version);
            // Startup is async so the form can paint while WebView2 initializes.
            Load += async (s, e) => await StartAsync();
            FormClosed += (s, e) =>
            {
                // The timers may be null if StartAsync failed before creating them.
                if (watch != null) watch.Dispose();
                if (updateWatch != null) updateWatch.Dispose();
            };
        }

        private async Task StartAsync()
        {
            try
            {
                // The folder returned here is what the virtual host serves as the page.
                string uiDir = UiExtractor.Ensure();
                string wv2 = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Printa", "wv2");
                Directory.CreateDirectory(wv2);

                // The user data folder sits under the user's local application data, so the
                // browser profile persists between runs.
                var env = await CoreWebView2Environment.CreateAsync(null, wv2, null);
                await view.EnsureCoreWebView2Async(env);

                var w = view.CoreWebView2;
                w.Settings.AreDefaultContextMenusEnabled = false;
                w.Settings.IsStatusBarEnabled = false;
                w.Settings.AreDevToolsEnabled = false;
                w.Settings.IsZoomControlEnabled = false;
                w.SetVirtualHostNameToFolderMapping(
                    "printa.local", uiDir, CoreWebView2HostResourceAccessKind.DenyCors);
                // Subscribed before Navigate so messages sent during the page's first load are not
                // missed.
                w.WebMessageReceived += bridge.OnMessage;
                w.Navigate("https://printa.local/index.html");

                // Watchers start only after the webview is ready; if any step above throws, the
                // error box is shown and no timer starts.
                StartWatch();
                StartUpdateWatch();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "الواجهة ما فتحتش:\n\n" + ex.Message, "برينتا",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Notice that a printer or scanner appeared/disappeared while the
        // window sat open, and tell the webview.
        private void StartWatch()
        {
            // First probe after 3 s, then every 3 s on a thread-pool thread.
            watch = new System.Threading.Timer(_ => WatchTick(), null, 3000, 3000);
        }

        private void WatchTick()
        {
            // If the previous tick is still probing, this one is skipped instead of queueing
            // another WMI query.
            if (Interlocked.Exchange(ref watchBusy, 1) == 1) return;
            try
            {
                string cur = Task.Run(() => DeviceProbe.Signature()).GetAwaiter().GetResult();
                if (cur != bridge.LastSignature)
                {
                    bridge.LastSignature = cur;
                    // The event carries no device data, only the fact that the signature changed.
                    Post("{\"type\":\"devices-changed\"}");
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref watchBusy, 0); }
        }

        // Background version check: first after five seconds, then every
        // four hours. The result is posted to the webview each time.
        private void StartUpdateWatch()
        {
            updateWatch = new System.Threading.Timer(
                _ => UpdateTick(), null, 5000, (int)TimeSpan.FromHours(4).TotalMilliseconds);
        }

        private void UpdateTick()
        {
            if (bridge.Busy) return;   // a job is running; try again on the next tick
            try
            {
                // A failed check posts nothing; the next attempt comes four hours later.
                var res = Updater.Check();
                Post(JsonSerializer.Serialize(new { type = "update", data = res }));
            }
            catch { }
        }

        // Marshal to the UI thread before touching the webview.
        public void Post(string json)
        {
            if (InvokeRequired)
            {
                // Called from worker or timer threads, Post reschedules itself on the UI thread;
                // if the window handle is gone, the message is dropped.
                try { BeginInvoke(new Action(() => Post(json))); } catch { }
                return;
            }
            // Null until WebView2 finishes initializing, so anything posted earlier is dropped.
            try { view.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
        }
    }

    // -------------------------------------------------------------------
    // One pen stroke drawn over the page in the webview.
    // -------------------------------------------------------------------
    internal sealed class Stroke
    {
        /// <summary>
        /// Defaults match the ones ParseStrokes applies when a stroke omits color or width.
        /// </summary>
        public string Color = "#e23b3b";
        public double Width = 4;
        public List<PointF> Points = new List<PointF>();
    }
}
