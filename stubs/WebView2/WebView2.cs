// Stand-in for the Microsoft.Web.WebView2 package (WebView2 runs only on Windows with the Edge
// runtime). It shows no page: Navigate resolves the address through the host-name mapping and
// writes to standard error the file it found, or that it is missing. Then it plays the page's side
// of the message channel: each line on standard input is one message the page posts, raised as
// WebMessageReceived on the UI thread, and each message posted to the page is one line on
// standard output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        Deny,
        Allow,
        DenyCors
    }

    public sealed class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString() => "stand-in (stubs/WebView2, no browser)";

        public static Task<CoreWebView2Environment> CreateAsync(
            string browserExecutableFolder = null, string userDataFolder = null, object options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2
    {
        private readonly Control host;
        private readonly Dictionary<string, string> folders =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Thread reader;

        internal CoreWebView2(Control host)
        {
            this.host = host;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(
            string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            var address = new Uri(uri);
            if (!folders.TryGetValue(address.Host, out string folder))
                Console.Error.WriteLine("webview2 stand-in: no folder mapped for " + address.Host);
            else
            {
                string file = Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
                Console.Error.WriteLine("webview2 stand-in: " + (File.Exists(file) ? "page " : "missing ") + file);
            }
            if (reader != null) return;
            reader = new Thread(ReadMessages) { IsBackground = true };
            reader.Start();
        }

        private void ReadMessages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                var e = new CoreWebView2WebMessageReceivedEventArgs(line);
                try { host.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, e))); }
                catch (InvalidOperationException) { return; }
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
