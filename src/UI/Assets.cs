/*
 * Loads the window's art from the PNGs embedded in the executable, once per name, and keeps
 * copies resampled to the sizes and colour factors that painting asks for, so a paint never
 * rescales. The resampled copies are dropped when the window's size changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace VelnoLin.UI
{
    internal static class Assets
    {
        /// <summary>Key colour that the drawn window must never hold.</summary>
        private static readonly Color ReservedColor = Color.FromArgb(255, 0, 255);

        private static readonly Dictionary<string, Image> Loaded = new Dictionary<string, Image>();
        private static readonly Dictionary<(string, Size, float), Bitmap> Scaled = new Dictionary<(string, Size, float), Bitmap>();

        /// <summary>The embedded PNG of that name, loaded on first use.</summary>
        public static Image Get(string name)
        {
            if (!Loaded.TryGetValue(name, out Image image))
            {
                using (var stream = typeof(Assets).Assembly.GetManifestResourceStream(name))
                {
                    if (stream == null)
                        throw new ArgumentException("Missing asset: " + name, nameof(name));
                    // Copied into a Bitmap so the image no longer needs its stream.
                    using (var decoded = Image.FromStream(stream))
                        image = new Bitmap(decoded);
                }
                Loaded[name] = image;
            }
            return image;
        }

        /// <summary>The asset resampled to size with its colours multiplied by factor, cached.</summary>
        public static Bitmap GetScaled(string name, Size size, float factor)
        {
            var key = (name, size, factor);
            if (!Scaled.TryGetValue(key, out Bitmap bitmap))
            {
                bitmap = Resample(Get(name), size, factor);
                Scaled[key] = bitmap;
            }
            return bitmap;
        }

        public static void ClearScaled()
        {
            foreach (Bitmap bitmap in Scaled.Values)
                bitmap.Dispose();
            Scaled.Clear();
        }

        /// <summary>
        /// A new bitmap (the caller disposes it) drawn with high-quality bicubic interpolation;
        /// a factor below 1 darkens the colours and above 1 lightens them.
        /// </summary>
        public static Bitmap Resample(Image source, Size size, float factor)
        {
            var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bitmap))
            using (var attributes = new ImageAttributes())
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                if (factor != 1f)
                {
                    attributes.SetColorMatrix(new ColorMatrix(new[]
                    {
                        new[] { factor, 0, 0, 0, 0 },
                        new[] { 0, factor, 0, 0, 0 },
                        new[] { 0, 0, factor, 0, 0 },
                        new[] { 0f, 0, 0, 1, 0 },
                        new[] { 0f, 0, 0, 0, 1 }
                    }));
                }
                g.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            }
            return bitmap;
        }

        /// <summary>Moves every pixel that equals the reserved colour one step away from it.</summary>
        public static void AvoidReservedColor(Bitmap bitmap)
        {
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color pixel = bitmap.GetPixel(x, y);
                    if (pixel.R == ReservedColor.R && pixel.G == ReservedColor.G && pixel.B == ReservedColor.B)
                        bitmap.SetPixel(x, y, Color.FromArgb(pixel.A, pixel.R, pixel.G + 1, pixel.B));
                }
            }
        }
    }
}
