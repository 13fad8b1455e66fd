using System;
using System.Drawing;
using System.IO;

namespace NUtility
{
    /// <summary>
    /// Loads an image without keeping its file open.
    /// </summary>
    public static class QuickImageLoader
    {
        /// <summary>
        /// Null when the file is missing or is no image.
        /// </summary>
        public static Image FromFile(string file)
        {
            try
            {
                if (file == null || !File.Exists(file))
                    return null;
                return Image.FromStream(new MemoryStream(File.ReadAllBytes(file)));
            }
            catch (Exception e)
            {
                Logger.Error("Unable to load image " + file + ": " + e.Message);
                return null;
            }
        }
    }
}
