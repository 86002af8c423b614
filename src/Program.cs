/*
 * Starts either the install step of an update or the normal window, and writes the page files
 * embedded in the assembly out to a per-user folder for the webview.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Printa
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Exactly four arguments beginning with --install mean Updater.BeginInstall launched
            // this copy; it installs and exits without showing a window.
            if (args.Length == 4 && args[0] == "--install")
            {
                Updater.FinishInstall(args);
                return;
            }
            Application.Run(new MainForm(CoreWebView2Environment.GetAvailableBrowserVersionString()));
        }
    }

    // -------------------------------------------------------------------
    // The page files ship inside Printa.exe (from src/ui/) and are written
    // out per user, where the webview serves them from.
    // -------------------------------------------------------------------
    internal static class UiExtractor
    {
        public static string Ensure()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Printa", "ui");
            Directory.CreateDirectory(dir);
            var assembly = typeof(UiExtractor).Assembly;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                // Only resources named with the ui/ prefix are page files; the prefix is cut, so
                // ui/index.html becomes index.html, and File.Create overwrites any earlier copy on
                // every call.
                if (!name.StartsWith("ui/", StringComparison.Ordinal)) continue;
                using (var source = assembly.GetManifestResourceStream(name))
                using (var target = File.Create(Path.Combine(dir, name.Substring(3))))
                    source.CopyTo(target);
            }
            return dir;
        }
    }
}
