using System.Drawing;
using System.IO;

namespace miriDor.Properties
{
    /// <summary>
    /// Images of the navigation strip, embedded from the PNG files next to this file.
    /// </summary>
    internal static class Resources
    {
        internal static Image loader24
        {
            get { return LoadImage("loader24.png"); }
        }

        internal static Image logo24
        {
            get { return LoadImage("logo24.png"); }
        }

        internal static Image outlookSeparatorNoBg
        {
            get { return LoadImage("outlookSeparatorNoBg.png"); }
        }

        /// <summary>
        /// A new image on every call, as the designer's resource properties give.
        /// </summary>
        private static Image LoadImage(string fileName)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("miriDor.Properties." + fileName))
            using (Image image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }
    }
}
