using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace NUtility.EXIF
{
    /// <summary>
    /// The EXIF tags of a picture, by name.
    /// </summary>
    public class EXIFextractor
    {
        private static Dictionary<string, int> tagIds = new Dictionary<string, int>
        {
            { "Make", 0x010F }, { "Model", 0x0110 }, { "Orientation", 0x0112 }, { "DateTime", 0x0132 }
        };

        private Dictionary<string, string> tags = new Dictionary<string, string>();

        /// <summary>
        /// Text values are split at the separator and their parts joined with joiner.
        /// </summary>
        public EXIFextractor(string file, string separator, string joiner)
        {
            using (Image image = Image.FromFile(file))
            {
                bool motorola = Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(file)).Contains("Exif\0\0MM");
                foreach (KeyValuePair<string, int> tag in tagIds)
                {
                    if (Array.IndexOf(image.PropertyIdList, tag.Value) < 0)
                        continue;
                    PropertyItem item = image.GetPropertyItem(tag.Value);
                    if (item.Type == 3)
                        tags[tag.Key] = (motorola ? item.Value[0] << 8 | item.Value[1] : BitConverter.ToUInt16(item.Value, 0)).ToString();
                    else if (item.Type == 2)
                        tags[tag.Key] = string.Join(joiner, Encoding.ASCII.GetString(item.Value).TrimEnd('\0').Split(new string[] { separator }, StringSplitOptions.None));
                }
            }
        }

        /// <summary>
        /// The tag's value as text; null when the picture lacks it.
        /// </summary>
        public object this[string tagName]
        {
            get
            {
                string value;
                return tags.TryGetValue(tagName, out value) ? value : null;
            }
        }
    }
}
