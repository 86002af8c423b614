using Xunit;

namespace Printa.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void ErrorsComeBackAsReplies()
        {
            using (var app = new App())
            {
                var reply = app.Call("nope");
                Assert.False((bool)reply["ok"]);
                Assert.Equal("أمر غير معروف: nope", (string)reply["error"]);
            }
        }
    }
}
