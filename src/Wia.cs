/*
 * Enumerates scanners and runs a single flatbed scan through Windows Image Acquisition, using
 * late-bound COM calls via dynamic. ListScanners and Scan each create a fresh device manager with
 * Manager and walk its DeviceInfos collection, keeping only scanner-type entries. Scan connects to
 * the chosen device and applies the source, intent, resolution and area settings, each in its own
 * try block so a rejected setting is logged rather than fatal. It then transfers the first item,
 * reads its bytes through ReadBytes, and measures the image. Each step appends a short entry to a
 * local log that ends up in ScanResult.Log, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Printa
{
    /// <summary>مسح ضوئي عن طريق خدمة الويندوز WIA مباشرة.
    /// بنفتح مدير الأجهزة (من غير أي اسم جهاز) وبناخد أول عنصر مسح في الماسح المختار.</summary>
    internal static class Wia
    {
        /// <summary>
        /// Compared with each device's Type so that every other kind of device is skipped, both
        /// when listing and when choosing a scan target.
        /// </summary>
        private const int DeviceTypeScanner = 1;
        private const int DpsDocumentHandlingSelect = 3088;
        private const int IpsCurrentIntent = 6146;            // 1 لون، 2 رمادي، 4 أبيض وأسود
        private const int IpsXResolution = 6147;
        private const int IpsYResolution = 6148;
        private const int IpsXPosition = 6149;
        private const int IpsYPosition = 6150;
        private const int IpsXExtent = 6151;
        private const int IpsYExtent = 6152;

        private const string FormatJpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
        private const string FormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

        private static dynamic Manager()
        {
            // GetTypeFromProgID returns null when the ProgID is not registered, so that case
            // becomes a readable error instead of a failure inside Activator.CreateInstance.
            Type t = Type.GetTypeFromProgID("WIA.DeviceManager");
            if (t == null)
                throw new InvalidOperationException("خدمة المسح في ويندوز (WIA) مش موجودة على الجهاز.");
            return Activator.CreateInstance(t);
        }

        /// <summary>قائمة الماسحات الظاهرة عند WIA. مفيهاش تفتيش عن بورت.</summary>
        public static List<ScannerInfo> ListScanners()
        {
            var list = new List<ScannerInfo>();
            dynamic mgr = Manager();
            dynamic infos = mgr.DeviceInfos;
            int count = (int)infos.Count;
            // The collection is indexed from 1 through Count inclusive, matching the items[1]
            // access in Scan.
            for (int i = 1; i <= count; i++)
            {
                dynamic info = infos[i];
                if ((int)info.Type != DeviceTypeScanner) continue;
                list.Add(new ScannerInfo
                {
                    Id = SafeStr(() => (string)info.DeviceID),
                    Name = PropStr(info.Properties, "Name"),
                    Description = PropStr(info.Properties, "Description"),
                    Port = PropStr(info.Properties, "Port"),
                });
            }
            return list;
        }

        /// <summary>المسح الفعلي. إذا deviceId اتحدد بنطلب الماسح بالهوية،
        /// وإلا بناخد أول ماسح موجود.</summary>
        public static ScanResult Scan(string deviceId, int dpi, string mode)
        {
            var log = new List<string>();
            dynamic manager = Manager();
            dynamic infos = manager.DeviceInfos;
            int count = (int)infos.Count;

            dynamic target = null;
            for (int i = 1; i <= count; i++)
            {
                dynamic info = infos[i];
                if ((int)info.Type != DeviceTypeScanner) continue;
                string id = SafeStr(() => (string)info.DeviceID);
                // A null or empty deviceId takes the first scanner found. Otherwise only an exact
                // DeviceID match is accepted, and an unknown id leaves target null and reaches the
                // same error as having no scanner at all.
                if (string.IsNullOrEmpty(deviceId) || id == deviceId) { target = info; break; }
            }
            if (target == null)
                throw new InvalidOperationException("مفيش ماسح ظاهر في ويندوز. لو الطابعة متوصلة بالكابل، يبقى تعريف HP لسه مش متسطّب.");
            log.Add("device " + SafeStr(() => (string)target.DeviceID));

            dynamic device = target.Connect();
            log.Add("connected");

            // مصدر التسطيح (الزجاج).
            try
            {
                SetProp(device.Properties, DpsDocumentHandlingSelect, 2);
                log.Add("source flatbed");
            }
            catch (Exception ex) { log.Add("flatbed " + Short(ex)); }

            dynamic items = device.Items;
            int itemCount = (int)items.Count;
            log.Add("items " + itemCount);
            if (itemCount < 1)
                throw new InvalidOperationException("الماسح ما رجّعش أي عنصر مسح.");

            // Only the first scan item is configured and transferred, even when the device reports
            // several.
            dynamic scanItem = items[1];
            dynamic props = scanItem.Properties;

            // النية: الوضع من اللي اختاره المستخدم.
            int intent = (mode == "color") ? 1 : (mode == "gray") ? 2 : 4;
            try
            {
                SetProp(props, IpsCurrentIntent, intent);
                log.Add("intent " + intent);
            }
            catch (Exception ex) { log.Add("intent " + Short(ex)); }

            // الدقة: بنديله الـ DPI اللي اتطلب. لو رفض، بنكمل من غيرها.
            try
            {
                SetProp(props, IpsXResolution, dpi);
                SetProp(props, IpsYResolution, dpi);
                log.Add("dpi " + dpi);
            }
            catch (Exception ex) { log.Add("dpi " + Short(ex)); }

            // المساحة: A4 بالبوصة * DPI.
            int extentX = (int)Math.Round(8.27 * dpi);
            int extentY = (int)Math.Round(11.69 * dpi);
            // A failure to reset the origin is swallowed without a log entry, unlike the other
            // settings.
            try
            {
                SetProp(props, IpsXPosition, 0);
                SetProp(props, IpsYPosition, 0);
            }
            catch { }
            try
            {
                SetProp(props, IpsXExtent, extentX);
                SetProp(props, IpsYExtent, extentY);
                log.Add("extent " + extentX + "x" + extentY);
            }
            catch (Exception ex) { log.Add("extent " + Short(ex)); }

            // الصيغة: JPEG أولاً. احتياطي BMP من غير ما نعتبره فشل.
            dynamic image;
            try
            {
                image = scanItem.Transfer(FormatJpeg);
                log.Add("transfer jpeg");
            }
            catch (Exception ex)
            {
                log.Add("jpeg " + Short(ex));
                // If the BMP transfer also throws, the exception leaves Scan uncaught and the
                // collected log is discarded.
                image = scanItem.Transfer(FormatBmp);
                log.Add("transfer bmp");
            }

            byte[] bytes = ReadBytes(image, log);
            // A null result or anything under 1024 bytes is treated as a blank page, not returned.
            if (bytes == null || bytes.Length < 1024)
                throw new InvalidOperationException("المسح رجع صفحة فاضية. حطّ الورقة على الزجاج وجرّب تاني.");

            var result = new ScanResult { Bytes = bytes };
            try
            {
                // Both the stream and the image are disposed in the same block because
                // Image.FromStream reads from the stream for as long as the image exists. If
                // decoding fails, Width and Height stay 0 but the bytes are still returned.
                using (var ms = new MemoryStream(bytes))
                using (var img = Image.FromStream(ms))
                {
                    result.Width = img.Width;
                    result.Height = img.Height;
                }
            }
            catch (Exception ex) { log.Add("decode " + Short(ex)); }

            result.Log = string.Join(" · ", log);
            return result;
        }

        /// <summary>نقرأ بايتات الصورة بطريقتين: من الذاكرة، وإلا عن طريق ملف مؤقت.</summary>
        private static byte[] ReadBytes(dynamic image, List<string> log)
        {
            try
            {
                // An empty array is treated like a failure and falls through to the temp-file
                // route.
                byte[] direct = (byte[])image.FileData.BinaryData;
                if (direct != null && direct.Length > 0) return direct;
            }
            catch (Exception ex) { log.Add("binarydata " + Short(ex)); }

            // The "N" Guid format adds 32 hex digits without hyphens, so concurrent scans never
            // share a file name.
            string tmp = Path.Combine(Path.GetTempPath(), "printa-scan-" + Guid.NewGuid().ToString("N") + ".img");
            try
            {
                image.SaveFile(tmp);
                if (File.Exists(tmp))
                {
                    byte[] bytes = File.ReadAllBytes(tmp);
                    // A failed delete is ignored so that the bytes already read are still
                    // returned.
                    try { File.Delete(tmp); } catch { }
                    return bytes;
                }
            }
            catch (Exception ex) { log.Add("savefile " + Short(ex)); }

            return null;
        }

        /// <summary>خاصيّة قابلة للفشل، ما بتفشلش المسح كله.</summary>
        private static void SetProp(dynamic props, int id, object value)
        {
            // Properties are looked up by their numeric id turned into a string, for example
            // "6147" for IpsXResolution.
            dynamic prop = props.Item(id.ToString());
            // Throwing here lets each caller's catch log the missing property in the same way as a
            // rejected value.
            if (prop == null) throw new InvalidOperationException("الخاصية " + id + " مش موجودة.");
            prop.Value = value;
        }

        private static string PropStr(dynamic props, string name)
        {
            try
            {
                // The Item lookup is tried first, then the indexer. A null property or a failure
                // in both gives "", so a listing never fails on a missing property.
                dynamic p = props.Item(name);
                return p == null ? "" : Convert.ToString(p.Value);
            }
            catch { }
            try
            {
                dynamic p = props[name];
                return p == null ? "" : Convert.ToString(p.Value);
            }
            catch { return ""; }
        }

        private static string SafeStr(Func<string> f)
        {
            // Turns both an exception and a null result into "", so one unreadable DeviceID
            // doesn't abort listing or logging.
            try { return f() ?? ""; } catch { return ""; }
        }

        private static string Short(Exception ex)
        {
            // Falls back to the exception type name when there is no message. Line breaks are
            // flattened and the text is cut to 120 characters, so each log entry stays on one
            // short line.
            string m = ex.Message ?? ex.GetType().Name;
            m = m.Replace("\r", " ").Replace("\n", " ");
            return m.Length > 120 ? m.Substring(0, 120) : m;
        }
    }

    /// <summary>ماسح ظاهر عند WIA.</summary>
    internal sealed class ScannerInfo
    {
        /// <summary>
        /// Every field defaults to "", so consumers see empty strings rather than null for anything
        /// WIA didn't report.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Description = "";
        public string Port = "";
    }

    /// <summary>نتيجة المسح: بايتات الصورة ومقاسها وسجل الخطوات.</summary>
    internal sealed class ScanResult
    {
        /// <summary>
        /// Never null in a result returned by Scan, which throws instead. Width and Height stay 0
        /// when decoding failed.
        /// </summary>
        public byte[] Bytes;
        public int Width;
        public int Height;
        public string Log = "";
    }
}
