using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Utils
{
    /// <summary>
    /// A signature as the pen strokes the terminal captured.
    /// </summary>
    public class Signature
    {
        /// <summary>
        /// The terminal's 3-byte ASCII format marks the lift of the pen with this character.
        /// </summary>
        private const char PenUp = 'p';

        private readonly List<List<Point>> _strokes = new List<List<Point>>();

        /// <summary>
        /// In the 3-byte ASCII format a coordinate group is three characters from 0x20 to 0x5F,
        /// each carrying six bits (the character less 0x20), b0, b1, b2: X is (b0 &lt;&lt; 3) with
        /// the bits 3-5 of b2 and Y is (b1 &lt;&lt; 3) with the bits 0-2 of b2, nine bits each.
        /// A character from 0x60 to 0x6F starts a stroke at the absolute point of the group that
        /// follows, its low four bits giving the high bits of X (bits 2-3) and Y (bits 0-1). Any
        /// other group is a move by signed nine-bit steps from the last point. A pen lift ends
        /// the stroke, and other characters are skipped.
        /// </summary>
        public static Signature Decode3ByteAsciiSignature(string ascii)
        {
            var signature = new Signature();
            var stroke = new List<Point>();
            var last = Point.Empty;
            for (var i = 0; i < ascii.Length; i++)
            {
                var c = ascii[i];
                if (c == PenUp)
                {
                    signature.EndStroke(ref stroke);
                    continue;
                }
                var start = c >= 0x60 && c <= 0x6F;
                if (start)
                {
                    signature.EndStroke(ref stroke);
                    i++;
                }
                else if (c < 0x20 || c > 0x5F)
                {
                    continue;
                }
                if (i + 3 > ascii.Length)
                    break;
                int b0 = ascii[i] - 0x20, b1 = ascii[i + 1] - 0x20, b2 = ascii[i + 2] - 0x20;
                var x = (b0 << 3) | ((b2 >> 3) & 7);
                var y = (b1 << 3) | (b2 & 7);
                i += 2;
                if (start)
                    last = new Point(((c - 0x60) & 0x0C) << 7 | x, ((c - 0x60) & 0x03) << 9 | y);
                else
                    last.Offset(x < 0x100 ? x : x - 0x200, y < 0x100 ? y : y - 0x200);
                stroke.Add(last);
            }
            signature.EndStroke(ref stroke);
            return signature;
        }

        /// <summary>
        /// Draws the strokes black on white, scaled to fit width x height with their proportions
        /// kept, and returns the image as PNG file bytes; null when there is nothing to draw.
        /// </summary>
        public byte[] GetNormalizedImage(int width, int height)
        {
            var points = _strokes.SelectMany(s => s).ToList();
            if (points.Count == 0)
                return null;

            var left = points.Min(p => p.X);
            var top = points.Min(p => p.Y);
            var scale = Math.Min((width - 1f) / Math.Max(1, points.Max(p => p.X) - left),
                (height - 1f) / Math.Max(1, points.Max(p => p.Y) - top));

            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black, 2))
            using (var image = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                foreach (var stroke in _strokes)
                {
                    var scaled = stroke.Select(p => new PointF((p.X - left) * scale, (p.Y - top) * scale)).ToArray();
                    if (scaled.Length == 1)
                        graphics.FillRectangle(Brushes.Black, scaled[0].X, scaled[0].Y, 1, 1);
                    else
                        graphics.DrawLines(pen, scaled);
                }
                bitmap.Save(image, ImageFormat.Png);
                return image.ToArray();
            }
        }

        private void EndStroke(ref List<Point> stroke)
        {
            if (stroke.Count > 0)
            {
                _strokes.Add(stroke);
                stroke = new List<Point>();
            }
        }
    }
}
