using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using NUtility;

namespace LandaRia.Utility
{
    /// <summary>
    /// The renderer: paints render lists into a frame with GDI+, each element scaled from its
    /// 0..100 screen units to the frame, with its overrides in place of its own rect and alpha.
    /// </summary>
    public class Direct3DHelper
    {
        public class ElementOverrides : NUtility.ElementOverrides
        {
        }

        public void Render(Bitmap frame, List<UiElement> elements)
        {
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.Clear(Color.Black);
                g.InterpolationMode = InterpolationMode.Bilinear;
                foreach (UiElement element in elements)
                {
                    if (element == null || element.image == null)
                        continue;
                    // An override rect is used only when it isn't Empty, but an override alpha
                    // always wins, so overrides with alpha 0 hide the element.
                    RectangleF rect = element.overrides != null && element.overrides.relativeRect != RectangleF.Empty ? element.overrides.relativeRect : element.relativeRect;
                    int alpha = element.overrides != null ? element.overrides.alpha : element.alpha;
                    // Cleared for every non-null element that has an image, including those
                    // skipped as invisible or empty.
                    element.forceRefresh = false;
                    if (alpha <= 0 || rect.Width <= 0 || rect.Height <= 0)
                        continue;
                    // Units are percent of the frame, truncated to pixels: (10, 20, 50, 25) on
                    // 1920x1080 gives (192, 216, 960, 270).
                    Rectangle target = new Rectangle((int)(rect.X * frame.Width / 100), (int)(rect.Y * frame.Height / 100), (int)(rect.Width * frame.Width / 100), (int)(rect.Height * frame.Height / 100));
                    using (ImageAttributes attributes = new ImageAttributes())
                    {
                        ColorMatrix matrix = new ColorMatrix();
                        // Alpha above 255 is capped; 128 gives an opacity of about 0.5.
                        matrix.Matrix33 = System.Math.Min(alpha, 255) / 255f;
                        attributes.SetColorMatrix(matrix);
                        g.DrawImage(element.image, target, 0, 0, element.image.Width, element.image.Height, GraphicsUnit.Pixel, attributes);
                    }
                }
            }
        }
    }
}
