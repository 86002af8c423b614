/*
 * Builds fake USB device folders for the System.Management stub and checks what the diag command
 * and the device watcher report.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Printa.Tests
{
    public class DeviceTests
    {
        // A device folder as Linux lists it under /sys/bus/usb/devices, with one interface.
        private static void Plug(string root, string folder, string vid, string pid, string product, string interfaceClass)
        {
            // The interface folder is named device:1.0 to match the stub's folder-colon pattern;
            // each value ends in a newline, which the stub trims.
            string iface = Path.Combine(root, folder, folder + ":1.0");
            Directory.CreateDirectory(iface);
            File.WriteAllText(Path.Combine(root, folder, "idVendor"), vid + "\n");
            File.WriteAllText(Path.Combine(root, folder, "idProduct"), pid + "\n");
            File.WriteAllText(Path.Combine(root, folder, "product"), product + "\n");
            File.WriteAllText(Path.Combine(root, folder, "manufacturer"), "HP\n");
            File.WriteAllText(Path.Combine(iface, "bInterfaceClass"), interfaceClass + "\n");
        }

        [Fact]
        public void DiagListsThePrinterItsQueueAndNotTheMouse()
        {
            string usb = App.Temp();
            // Class 07 marks a printer interface, so this device yields both a USB row and a
            // USBPRINT row; the mouse's class 03 does not.
            Plug(usb, "1-1", "03f0", "3c2a", "HP Laser MFP 135", "07");
            Plug(usb, "1-2", "046d", "c077", "USB Optical Mouse", "03");
            using (var app = new App(usb: usb))
            {
                var reply = app.Call("diag");
                Assert.True((bool)reply["ok"]);
                var data = reply["data"];
                Assert.Contains("HP_Laser_MFP_135", data["queues"].AsArray().Select(q => (string)q));
                Assert.Equal("HP_Laser_MFP_135", (string)data["defaultQueue"]);
                Assert.True((bool)data["hasQueue"]);
                Assert.True((bool)data["plugged"]);
                Assert.Equal("HP Laser MFP 135", (string)data["model"]);
                var devices = data["devices"].AsArray();
                // Two rows: the printer's USB and USBPRINT entries, with the mouse left out of the
                // reply.
                Assert.Equal(2, devices.Count);
                var usbRow = devices.Single(d => ((string)d["pnpId"]).StartsWith("USB\\"));
                // The files hold lowercase ids, and the reply gives them in upper case.
                Assert.Equal(("03F0", "3C2A", false), ((string)usbRow["vid"], (string)usbRow["pid"], (bool)usbRow["printerNode"]));
                Assert.True((bool)devices.Single(d => ((string)d["pnpId"]).StartsWith("USBPRINT\\"))["printerNode"]);
            }
        }

        [Fact]
        public void WatcherReportsDevicesThatComeAndGo()
        {
            string usb = App.Temp();
            Plug(usb, "1-1", "03f0", "3c2a", "HP Laser MFP 135", "07");
            using (var app = new App(usb: usb))
            {
                app.Call("diag");
                // No devices-changed message may arrive within 8 seconds while nothing changes;
                // Next drops any other messages it sees meanwhile.
                Assert.Null(app.Next(m => (string)m["type"] == "devices-changed", 8));
                // Adding a device, and then removing the first one, must each raise a further
                // devices-changed within 10 seconds.
                Plug(usb, "1-3", "03f0", "3d2a", "HP Scanner", "ff");
                Assert.NotNull(app.Next(m => (string)m["type"] == "devices-changed", 10));
                Directory.Delete(Path.Combine(usb, "1-1"), true);
                Assert.NotNull(app.Next(m => (string)m["type"] == "devices-changed", 10));
            }
        }
    }
}
