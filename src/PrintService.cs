/*
 * Turns an encoded page image and its pen strokes into one bitmap, then prints that bitmap on a
 * named queue without any dialog. Print calls Compose first, so a missing or unreadable image
 * fails before the printer is checked. It then validates the queue, picks a paper size and draws
 * the bitmap from its PrintPage handler. Bad input surfaces as InvalidOperationException with a
 * message meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace Printa
{
    // -------------------------------------------------------------------
    // The page with the pen strokes on top, and its printing without a
    // dialog.
    // -------------------------------------------------------------------
    internal static class PrintService
    {
        /// <summary>The page drawn at its own size with each stroke over it. The caller disposes it.</summary>
        public static Bitmap Compose(byte[] image, List<Stroke> strokes)
        {
            if (image == null || image.Length == 0)
                throw new InvalidOperationException("مفيش صورة. امسح أو افتح صورة الأول.");
            // GDI+ needs the stream open while the Image lives, so source is disposed inside this
            // block and only page, a separate bitmap, leaves it.
            using (var ms = new MemoryStream(image))
            {
                Image source;
                // Bytes that are not a decodable image make FromStream throw ArgumentException,
                // which is rethrown here with a readable message.
                try { source = Image.FromStream(ms); }
                catch (ArgumentException) { throw new InvalidOperationException("الملف ده مش صورة أو بايظ."); }

                using (source)
                {
                    var page = new Bitmap(source.Width, source.Height);
                    using (var g = Graphics.FromImage(page))
                    {
                        // A new Bitmap starts transparent; clearing to white keeps transparent
                        // parts of the source white on paper.
                        g.Clear(Color.White);
                        // The explicit size draws the image pixel for pixel, ignoring its stored
                        // resolution.
                        g.DrawImage(source, 0, 0, source.Width, source.Height);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        foreach (var s in strokes)
                            using (var pen = new Pen(ColorTranslator.FromHtml(s.Color), (float)s.Width))
                            {
                                pen.StartCap = pen.EndCap = LineCap.Round;
                                pen.LineJoin = LineJoin.Round;
                                // DrawCurve needs two points or more, so a lone point becomes a
                                // filled circle of pen width, e.g. width 8 at (10,20) fills 6..14
                                // by 16..24.
                                if (s.Points.Count > 1)
                                    g.DrawCurve(pen, s.Points.ToArray());
                                else
                                    using (var dot = new SolidBrush(pen.Color))
                                        g.FillEllipse(dot, s.Points[0].X - pen.Width / 2, s.Points[0].Y - pen.Width / 2,
                                            pen.Width, pen.Width);
                            }
                    }
                    return page;
                }
            }
        }

        /// <summary>Prints the composed page once, on one sheet, with no dialog.</summary>
        public static object Print(string printer, string paper, int copies, byte[] image, List<Stroke> strokes)
        {
            using (var page = Compose(image, strokes))
            using (var doc = new PrintDocument())
            {
                // An empty name takes DeviceProbe.DefaultQueue; either way the name must be among
                // DeviceProbe.Queues, compared ignoring case.
                if (string.IsNullOrEmpty(printer)) printer = DeviceProbe.DefaultQueue();
                if (!DeviceProbe.Queues().Contains(printer, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException("الطابعة \"" + printer + "\" مش متسطّبة على الجهاز.");
                doc.PrinterSettings.PrinterName = printer;

                // StandardPrintController prints without the progress window that PrintDocument
                // shows by default.
                doc.PrintController = new StandardPrintController();
                doc.DocumentName = "Printa";
                // Zero or negative copies become one.
                doc.PrinterSettings.Copies = (short)Math.Max(1, copies);
                // The first size whose PaperName or PaperKind name equals paper, ignoring case,
                // wins; with no match the default size stays, and that is what the reply reports.
                foreach (PaperSize size in doc.PrinterSettings.PaperSizes)
                    if (string.Equals(size.PaperName, paper, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(size.Kind.ToString(), paper, StringComparison.OrdinalIgnoreCase))
                    {
                        doc.DefaultPageSettings.PaperSize = size;
                        break;
                    }

                doc.PrintPage += (s, e) =>
                {
                    // Scaled to fit the printable area, proportions kept, centred.
                    RectangleF area = e.PageSettings.PrintableArea;
                    // Mono reports no printable area; the whole page stands in for it there.
                    if (area.Width <= 0 || area.Height <= 0) area = e.PageBounds;
                    // Example: a 60 by 40 page in an 800 by 1100 area gives scale min(13.3, 27.5)
                    // = 13.3, drawn 800 by 533 at offset (0, 283).
                    float scale = Math.Min(area.Width / page.Width, area.Height / page.Height);
                    float w = page.Width * scale, h = page.Height * scale;
                    e.Graphics.DrawImage(page, (area.Width - w) / 2, (area.Height - h) / 2, w, h);
                    e.HasMorePages = false;
                };
                doc.Print();

                return new
                {
                    printed = true,
                    printer = doc.PrinterSettings.PrinterName,
                    paper = doc.DefaultPageSettings.PaperSize.PaperName,
                    copies = (int)doc.PrinterSettings.Copies
                };
            }
        }
    }
}
