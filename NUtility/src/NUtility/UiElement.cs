using System;
using System.Drawing;

namespace NUtility
{
    /// <summary>
    /// One bitmap and where it goes on the screen, in 0..100 screen units.
    /// </summary>
    public class UiElement : IDisposable
    {
        public string name;
        public RectangleF relativeRect;
        public Bitmap image;
        /// <summary>
        /// Opacity 0..255.
        /// </summary>
        public int alpha = 255;
        /// <summary>
        /// Set when the bitmap was drawn again in place, so the renderer takes it anew.
        /// </summary>
        public bool forceRefresh;
        /// <summary>
        /// Per-frame alpha and rect that replace the element's own while set.
        /// </summary>
        public ElementOverrides overrides;

        public UiElement(string name, RectangleF relativeRect, Bitmap image)
        {
            this.name = name;
            this.relativeRect = relativeRect;
            this.image = image;
        }

        public RectangleF rect
        {
            get { return relativeRect; }
        }

        public void Dispose()
        {
            if (image != null)
                image.Dispose();
            image = null;
        }
    }

    public class ElementOverrides
    {
        public int alpha = 255;
        /// <summary>
        /// Empty: the element's own rect.
        /// </summary>
        public RectangleF relativeRect = RectangleF.Empty;
    }
}
