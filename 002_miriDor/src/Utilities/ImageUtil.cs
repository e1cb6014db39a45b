using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using miriDor.Settings;

namespace miriDor.Utilities
{
    static class ImageUtil
    {
        /// <summary>
        /// Stores the avatar of a contact from a base64 encoded image as
        /// AvatarFolder\&lt;appNamespace&gt;\&lt;contactId&gt;.png (square) and as
        /// &lt;contactId&gt;_round.png (circle with transparent corners, used by notifications).
        /// </summary>
        public static void CreateAvatars(string appNamespace, string contactId, string base64)
        {
            string folder = Path.Combine(Constants.AvatarFolder, appNamespace);
            Directory.CreateDirectory(folder);

            using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
            using (var source = Image.FromStream(stream))
            {
                int size = Math.Min(source.Width, source.Height);
                // Centered square section of the source
                Rectangle section = new Rectangle((source.Width - size) / 2, (source.Height - size) / 2, size, size);

                using (var square = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(square))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(source, new Rectangle(0, 0, size, size), section, GraphicsUnit.Pixel);
                    }
                    SavePng(square, Path.Combine(folder, contactId + ".png"));

                    using (var round = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(round))
                        using (var path = new GraphicsPath())
                        using (var brush = new TextureBrush(square))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.Clear(Color.Transparent);
                            path.AddEllipse(0, 0, size - 1, size - 1);
                            g.FillPath(brush, path);
                        }
                        SavePng(round, Path.Combine(folder, contactId + "_round.png"));
                    }
                }
            }
        }

        /// <summary>
        /// Written through a managed file stream, so the path is handled like every other file
        /// path of the add-in.
        /// </summary>
        private static void SavePng(Image image, string path)
        {
            using (var file = File.Create(path))
            {
                image.Save(file, ImageFormat.Png);
            }
        }
    }
}
