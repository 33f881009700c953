using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ESCore
{
    /// <summary>Thumbnails of case pictures.</summary>
    public static class ESThumbnail
    {
        /// <summary>
        /// Writes a JPEG of the picture srcFile scaled to fit in width x height (aspect kept, never
        /// enlarged) to destFile. Throws when srcFile is not a picture.
        /// </summary>
        public static void MakeThnumbnail(string srcFile, string destFile, int width, int height)
        {
            using (Image src = Image.FromFile(srcFile))
            {
                double scale = Math.Min(1.0, Math.Min((double)width / src.Width, (double)height / src.Height));
                int w = Math.Max(1, (int)Math.Round(src.Width * scale)), h = Math.Max(1, (int)Math.Round(src.Height * scale));
                using (var thumb = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(thumb))
                    {
                        g.Clear(Color.White);
                        g.DrawImage(src, 0, 0, w, h);
                    }
                    string dir = Path.GetDirectoryName(destFile);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    thumb.Save(destFile, ImageFormat.Jpeg);
                }
            }
        }
    }
}
