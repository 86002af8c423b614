using System.Linq;
using Xunit;

namespace Printa.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void DiagReportsTheCupsQueue()
        {
            using (var app = new App())
            {
                var reply = app.Call("diag");
                Assert.True((bool)reply["ok"]);
                var data = reply["data"];
                Assert.Contains("HP_Laser_MFP_135", data["queues"].AsArray().Select(q => (string)q));
                Assert.Equal("HP_Laser_MFP_135", (string)data["defaultQueue"]);
                Assert.True((bool)data["hasQueue"]);
            }
        }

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
