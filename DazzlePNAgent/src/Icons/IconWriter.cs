/*
 * Turns raw icon pixels sent as base64 into bitmaps and packs several of them into one .ico
 * stream. SaveMultipleIcons encodes every icon to PNG first, so the image sizes needed for the
 * directory offsets are known before any byte is written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dazzle.PNAgent.Icons
{
    /// <summary>
    /// Turns PNAgent "raw" icons, base64 of the pixels as 32-bit BGRA rows from the top, into
    /// bitmaps and into one multi-size .ico file.
    /// </summary>
    public static class IconWriter
    {
        public class IconInfo
        {
            public IconInfo(string encoding, int size, int bpp, string format)
            {
                Encoding = encoding;
                Size = size;
                Bpp = bpp;
                Format = format;
            }

            public string Encoding { get; }
            public int Size { get; }
            public int Bpp { get; }
            public string Format { get; }
        }

        public static Bitmap GenBitmap(string encoding, int size, int bpp)
        {
            byte[] pixels = Convert.FromBase64String(encoding);
            // Accepts only 32-bit pixels at four bytes each: a 32-pixel icon must decode to
            // 32*32*4 = 4096 bytes. Invalid base64 has already thrown FormatException in
            // FromBase64String.
            if (bpp != 32 || pixels.Length != size * size * 4)
                throw new FormatException("A raw icon of " + size + " pixels at " + bpp + " bits has " + pixels.Length + " bytes");
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int row = 0; row < size; row++)
                Marshal.Copy(pixels, row * size * 4, data.Scan0 + row * data.Stride, size * 4);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>Writes an .ico file holding each icon as a PNG image.</summary>
        public static void SaveMultipleIcons(Stream output, IList<IconInfo> icons)
        {
            // ToList runs every conversion up front, so a bad icon throws before anything is
            // written to output.
            List<byte[]> images = icons.Select(icon =>
            {
                using (Bitmap bitmap = GenBitmap(icon.Encoding, icon.Size, icon.Bpp))
                using (var png = new MemoryStream())
                {
                    bitmap.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }).ToList();
            var writer = new BinaryWriter(output);
            // Writes the ICONDIR header: reserved 0, type 1 for an icon, then the image count.
            // BinaryWriter writes little-endian, as the format requires.
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)icons.Count);
            // Images start after the 6-byte header and one 16-byte entry per icon, so with three
            // icons the first image begins at offset 54.
            int offset = 6 + 16 * icons.Count;
            for (int i = 0; i < icons.Count; i++)
            {
                // Width and height take one byte each, and 0 stands for 256.
                writer.Write((byte)(icons[i].Size >= 256 ? 0 : icons[i].Size));
                writer.Write((byte)(icons[i].Size >= 256 ? 0 : icons[i].Size));
                // Writes the colour-count and reserved bytes, both zero, followed by one plane.
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)icons[i].Bpp);
                writer.Write(images[i].Length);
                writer.Write(offset);
                offset += images[i].Length;
            }
            foreach (byte[] image in images)
                writer.Write(image);
            // The writer is flushed but not disposed, so the caller's stream stays open.
            writer.Flush();
        }
    }
}
