using System;
using System.Collections;
using System.Collections.Generic;

namespace NUtility.Controls
{
    /// <summary>
    /// The menu bar of a screen: buttons in a row, the first where the element is. It shows while
    /// Visible is set, while it has focus, or until VisibleUntil.
    /// </summary>
    public class UiButtonStrip : UiButtonList
    {
        public interface IUiButtonStripCallback
        {
            void ButtonStripCallback(string button);
        }

        private IUiButtonStripCallback stripCallback;
        private bool visible = true;
        private DateTime visibleUntil = DateTime.MinValue;
        private bool shown;

        public UiButtonStrip(string element, string[] buttons, IUiButtonStripCallback callback, Hashtable args, SkinHelper skinHelper)
            : base(element, element, new List<string>(buttons), skinHelper, null, true)
        {
            stripCallback = callback;
        }

        public bool Visible
        {
            get { return visible || Selected || DateTime.Now < visibleUntil; }
            set
            {
                visible = value;
                // Hiding also drops any pending VisibleUntil, so the strip hides at once unless it
                // has focus.
                if (!value)
                    visibleUntil = DateTime.MinValue;
                dirty = true;
            }
        }

        public DateTime VisibleUntil
        {
            get { return visibleUntil; }
            set { visibleUntil = value; dirty = true; }
        }

        public override bool NeedsRendering()
        {
            // Visible goes false on its own once VisibleUntil passes, without dirty being set, so
            // compare it with what the last Render showed.
            return base.NeedsRendering() || shown != Visible;
        }

        protected override void ButtonCommand(string buttonName)
        {
            stripCallback.ButtonStripCallback(buttonName);
        }

        protected override List<UiElement> Render()
        {
            // Recorded before drawing, so NeedsRendering stays false until Visible changes again.
            shown = Visible;
            return shown ? base.Render() : new List<UiElement>();
        }
    }
}
