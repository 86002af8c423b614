/*
 * Exercises print, save, open, reveal and copy through the running program, checking the files,
 * clipboard text and stub output they produce.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Printa.Tests
{
    public class PageJobTests
    {
        /// <summary>
        /// A blue 8-pixel line along y = 20 from x = 10 to 50; on a 60 by 40 page it covers (30,20)
        /// and leaves (30,5) white.
        /// </summary>
        private static readonly object[] Stroke = { new { color = "#0000ff", width = 8, pts = new[] { new[] { 10, 20 }, new[] { 50, 20 } } } };

        [Fact]
        public void PrintWritesAPdfThroughCups()
        {
            string pdfs = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            // Success is judged by a new file in HOME/PDF, so the count is taken before the job;
            // afterwards the test polls up to 40 times 500 ms.
            int before = Directory.Exists(pdfs) ? Directory.GetFiles(pdfs).Length : 0;
            using (var app = new App())
            {
                var reply = app.Call("print", new { printer = "HP_Laser_MFP_135", paper = "A4", copies = 1, image = App.Png(60, 40), strokes = Stroke });
                Assert.True((bool)reply["ok"], (string)reply["error"]);
                Assert.Equal("A4", (string)reply["data"]["paper"]);
                for (int i = 0; i < 40 && (!Directory.Exists(pdfs) || Directory.GetFiles(pdfs).Length == before); i++)
                    Thread.Sleep(500);
                Assert.True(Directory.GetFiles(pdfs).Length > before, "no new PDF in " + pdfs);
            }
        }

        [Fact]
        public void SaveWritesTheMarkedPageAndRevealShowsIt()
        {
            string path = Path.Combine(App.Temp(), "page.jpg");
            using (var app = new App())
            {
                // Send, not Call: the reply only comes after AnswerFileDialog has filled in the
                // dialog.
                string id = app.Send("save", new { image = App.Png(60, 40), strokes = Stroke });
                App.AnswerFileDialog(path);
                var reply = app.Reply(id);
                Assert.True((bool)reply["data"]["saved"]);
                // FF D8 is the JPEG start marker, so the page was saved as JPEG.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(path).Take(2));
                using (var saved = new Bitmap(path))
                {
                    Color drawn = saved.GetPixel(30, 20), blank = saved.GetPixel(30, 5);
                    // JPEG is lossy, so colours are checked against thresholds rather than exact
                    // values.
                    Assert.True(drawn.B > 200 && drawn.R < 80, "stroke pixel " + drawn);
                    Assert.True(blank.R > 200 && blank.G > 200, "blank pixel " + blank);
                }

                Assert.True((bool)app.Call("reveal", new { path })["ok"]);
                // The explorer command from stubs/bin writes to standard error, which is polled up
                // to 20 times 250 ms.
                for (int i = 0; i < 20 && !app.Errors.Contains("explorer stand-in: show " + path); i++) Thread.Sleep(250);
                Assert.Contains("explorer stand-in: show " + path, app.Errors);
            }
        }

        [Fact]
        public void OpenReturnsTheChosenImage()
        {
            string path = Path.Combine(App.Temp(), "page.png");
            File.WriteAllBytes(path, Convert.FromBase64String(App.Png(30, 20)));
            using (var app = new App())
            {
                string id = app.Send("open");
                App.AnswerFileDialog(path);
                var data = app.Reply(id)["data"];
                Assert.Equal((30, 20, "image/png"), ((int)data["w"], (int)data["h"], (string)data["mime"]));
                // The image comes back byte for byte, base64 encoded.
                Assert.Equal(File.ReadAllBytes(path), Convert.FromBase64String((string)data["image"]));
            }
        }

        [Fact]
        public void CopyPutsTheTextOnTheClipboard()
        {
            using (var app = new App())
            {
                Assert.True((bool)app.Call("copy", new { text = "برينتا جاهزة" })["data"]["copied"]);
                Assert.Equal("برينتا جاهزة", App.Run("xclip", "-o -selection clipboard"));
                // Empty text gives copied false.
                Assert.False((bool)app.Call("copy", new { text = "" })["data"]["copied"]);
            }
        }
    }
}
