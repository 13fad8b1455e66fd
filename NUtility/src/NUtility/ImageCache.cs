using System;
using System.Collections.Generic;
using System.Drawing;

namespace NUtility
{
    /// <summary>
    /// Images loaded once and kept, by file name. The cache is emptied when it holds 200.
    /// </summary>
    public static class ImageCache
    {
        private static Dictionary<string, Image> cache = new Dictionary<string, Image>();

        /// <summary>
        /// Null when the file is missing or is no image.
        /// </summary>
        public static Image FromFile(string file)
        {
            if (file == null)
                return null;
            lock (cache)
            {
                Image image;
                if (cache.TryGetValue(file, out image))
                    return image;
                image = QuickImageLoader.FromFile(file);
                if (image != null)
                {
                    if (cache.Count >= 200)
                        cache.Clear();
                    cache[file] = image;
                }
                return image;
            }
        }
    }
}
