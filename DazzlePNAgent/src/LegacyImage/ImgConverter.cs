using System;
using System.Drawing;
using System.IO;

namespace Dazzle.PNAgent.LegacyImage
{
    public static class ImgConverter
    {
        /// <summary>Decodes an old-style icon: base64 of an image file (ICO, BMP, PNG).</summary>
        public static Bitmap ConvertImage(string legacyEncoding)
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(legacyEncoding)))
            using (Image image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }
    }
}
