using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Festplattenwarner
{
    /// <summary>
    /// Draws the tray icon for the current state: grey with a pause sign while paused, grey with a
    /// question mark before the first check, red with an exclamation mark when anything warns,
    /// green with the fill level of the fullest counted drive otherwise. The icon is built from an
    /// ICO stream, so it holds no native handle that would leak on every scan; the caller owns it.
    /// </summary>
    internal static class TrayIconFactory
    {
        private const int Size = 32;

        public static Icon Create(ScanResult result, bool active)
        {
            using (var bitmap = new Bitmap(Size, Size, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    bool warning = active && result != null && result.Warnings.Count > 0;
                    var color = !active || result == null ? Color.FromArgb(165, 172, 180) : warning ? Color.FromArgb(212, 75, 60) : Color.FromArgb(45, 125, 92);
                    using (var brush = new SolidBrush(color))
                    {
                        g.FillEllipse(brush, 1, 1, Size - 2, Size - 2);
                    }
                    if (active && result != null && !warning)
                    {
                        // The white bar shows how full the fullest counted drive is.
                        double used = result.Records.Where(r => !r.IsExcludedFromCalculations).Select(r => r.UsedPercent).DefaultIfEmpty(0).Max();
                        g.FillRectangle(Brushes.White, 8, 20, 16, 4);
                        using (var dark = new SolidBrush(Color.FromArgb(35, 43, 53)))
                        {
                            g.FillRectangle(dark, 8, 20, (int)Math.Round(16 * Compat.Clamp(used, 0, 100) / 100), 4);
                        }
                        g.FillRectangle(Brushes.White, 8, 9, 16, 8);
                    }
                    else
                    {
                        var glyph = !active ? "II" : result == null ? "?" : "!";
                        using (var font = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        {
                            g.DrawString(glyph, font, Brushes.White, new RectangleF(0, 0, Size, Size), format);
                        }
                    }
                }
                return FromBitmap(bitmap);
            }
        }

        /// <summary>
        /// Writes one 32x32 image as an ICO file with a 32-bit bottom-up DIB and an empty AND
        /// mask, then loads it.
        /// </summary>
        private static Icon FromBitmap(Bitmap bitmap)
        {
            const int maskBytes = Size * Size / 8;
            const int imageBytes = 40 + Size * Size * 4 + maskBytes;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write((byte)Size);
            writer.Write((byte)Size);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(imageBytes);
            writer.Write(22);
            writer.Write(40);
            writer.Write(Size);
            writer.Write(Size * 2);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(0);
            writer.Write(Size * Size * 4 + maskBytes);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            for (int y = Size - 1; y >= 0; y--)
            {
                for (int x = 0; x < Size; x++)
                {
                    writer.Write(bitmap.GetPixel(x, y).ToArgb());
                }
            }
            writer.Write(new byte[maskBytes]);
            writer.Flush();
            stream.Position = 0;
            return new Icon(stream);
        }
    }
}
