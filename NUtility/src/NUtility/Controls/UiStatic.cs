using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace NUtility.Controls
{
    /// <summary>
    /// One skin element drawn with its args.
    /// </summary>
    public class UiStatic : UiControl
    {
        private string elementName;
        private Hashtable args;
        private RectangleF location;
        private uint alpha = 255;

        public UiStatic(string elementName, Hashtable args, SkinHelper skinHelper)
        {
            this.elementName = elementName;
            // The table is kept as given; changing it in place does not set dirty, so assign Args
            // again to redraw.
            this.args = args;
            this.skinHelper = skinHelper;
            // Read once here; after this only the Location setter moves it.
            location = skinHelper.GetRelativeElementRectangle(elementName);
        }

        public Hashtable Args
        {
            get { return args; }
            set { args = value; dirty = true; }
        }

        /// <summary>
        /// Where it is drawn, in 0..100 screen units; at first the element's rect.
        /// </summary>
        public RectangleF Location
        {
            get { return location; }
            set { location = value; dirty = true; }
        }

        /// <summary>
        /// Opacity 0..255.
        /// </summary>
        public uint Alpha
        {
            get { return alpha; }
            set { alpha = value; dirty = true; }
        }

        protected override List<UiElement> Render()
        {
            // Drawn as not selected.
            UiElement element = new UiElement(elementName, location, skinHelper.RenderElement(elementName, args, false));
            // Stored as uint, but the element takes an int.
            element.alpha = (int)alpha;
            return new List<UiElement> { element };
        }
    }
}
