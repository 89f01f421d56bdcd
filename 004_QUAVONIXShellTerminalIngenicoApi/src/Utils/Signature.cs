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
        /// In the 3-byte ASCII format each point is three characters from 0x20 to 0x5F, each
        /// carrying six bits (the character less 0x20): the 18 bits hold X in the high nine bits
        /// and Y in the low nine. A pen lift ends the stroke, and other characters are skipped.
        /// </summary>
        public static Signature Decode3ByteAsciiSignature(string ascii)
        {
            var signature = new Signature();
            var stroke = new List<Point>();
            var bits = new List<int>();
            foreach (var c in ascii)
            {
                if (c == PenUp)
                {
                    signature.EndStroke(ref stroke);
                    bits.Clear();
                    continue;
                }
                if (c < 0x20 || c > 0x5F)
                {
                    continue;
                }
                bits.Add(c - 0x20);
                if (bits.Count == 3)
                {
                    var value = (bits[0] << 12) | (bits[1] << 6) | bits[2];
                    stroke.Add(new Point(value >> 9, value & 0x1FF));
                    bits.Clear();
                }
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
