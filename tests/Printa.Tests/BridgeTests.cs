/*
 * Checks that failing commands come back as replies with ok false and a message, not as a crash.
 */
using Xunit;

namespace Printa.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// Calls the command, asserts that it failed, and returns the error text for exact
        /// comparison.
        /// </summary>
        private static string Error(App app, string cmd, object args = null)
        {
            var reply = app.Call(cmd, args);
            Assert.False((bool)reply["ok"], cmd + " should fail");
            return (string)reply["error"];
        }

        [Fact]
        public void ErrorsComeBackAsReplies()
        {
            using (var app = new App())
            {
                Assert.Equal("أمر غير معروف: nope", Error(app, "nope"));
                Assert.Equal("الطابعة \"Missing_Queue\" مش متسطّبة على الجهاز.",
                    Error(app, "print", new { printer = "Missing_Queue", image = App.Png(4, 4) }));
                // A base64 payload that is not an image reaches the ArgumentException branch of
                // PrintService.Compose.
                Assert.Equal("الملف ده مش صورة أو بايظ.", Error(app, "print", new { image = "aGVsbG8=" }));
                Assert.Equal("الرابط مش من صفحات HP أو مايكروسوفت.", Error(app, "openUrl", new { url = "https://example.com/" }));
                Assert.Contains("activation", Error(app, "scan", new { dpi = 300, mode = "gray" }));
                Assert.Equal("مسار النسخة الجديدة غير متوقع.", Error(app, "updateInstall", new { staged = App.Temp() }));
                // The App default update URL makes Updater.Fetch fail, and the message carries
                // that URL.
                Assert.StartsWith("مش قادر أعرف فيه تحديث ولا لأ: http://127.0.0.1:9/", Error(app, "updateCheck"));
            }
        }
    }
}
