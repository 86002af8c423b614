// Stand-in for System.Management (WMI), which Mono lacks. It answers the one query that
// DeviceProbe makes, the USB entries of Win32_PnPEntity, from Linux's own list of USB devices:
// the folder in PRINTA_USB_DEVICES, by default /sys/bus/usb/devices, read anew at each Get().
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public sealed class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// The query text is ignored: every Get returns the USB rows, whereas the real searcher
        /// runs the WQL it is given.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            string root = Environment.GetEnvironmentVariable("PRINTA_USB_DEVICES") ?? "/sys/bus/usb/devices";
            var rows = new List<ManagementObject>();
            foreach (string device in Directory.GetDirectories(root))
            {
                string vid = Read(device, "idVendor"), pid = Read(device, "idProduct");
                if (vid == null || pid == null) continue;
                string folder = Path.GetFileName(device);
                string product = Read(device, "product");
                rows.Add(new ManagementObject(product ?? "USB Device",
                    "USB\\VID_" + vid + "&PID_" + pid + "\\" + (Read(device, "serial") ?? folder)));
                // A printer-class interface (07) gets the USBPRINT node that Windows lists beside it.
                foreach (string iface in Directory.GetDirectories(device, folder + ":*"))
                    if (Read(iface, "bInterfaceClass") == "07")
                    {
                        string model = (Read(device, "manufacturer") ?? "") + (product ?? "");
                        rows.Add(new ManagementObject(product ?? "USB Printer",
                            "USBPRINT\\" + model.Replace(' ', '_') + "\\" + folder));
                        break;
                    }
            }
            return new ManagementObjectCollection(rows);
        }

        private static string Read(string folder, string file)
        {
            string path = Path.Combine(folder, file);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        public void Dispose()
        {
        }
    }

    public sealed class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> rows;

        internal ManagementObjectCollection(List<ManagementObject> rows)
        {
            this.rows = rows;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public sealed class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementObject(string name, string pnpDeviceId)
        {
            properties["Name"] = name;
            properties["PNPDeviceID"] = pnpDeviceId;
            // Status and ConfigManagerErrorCode are fixed at OK and 0 here, whereas WMI reports
            // each device's actual state.
            properties["Status"] = "OK";
            properties["ConfigManagerErrorCode"] = 0u;
        }

        /// <summary>
        /// An unknown property name throws KeyNotFoundException here; the real indexer throws
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => properties[propertyName];
    }
}
