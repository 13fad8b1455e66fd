using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NUtility.Controls;

namespace NUtility.Base
{
    /// <summary>
    /// A message ("@message") with two buttons (Popups\MessageBox.xml). Pressing one closes the
    /// box and calls back with the button's text as the command.
    /// </summary>
    public class SimpleMessageBox : SimplePopup, UiButtonStrip.IUiButtonStripCallback
    {
        private UiButtonStrip buttons;

        /// <summary>
        /// Always exactly two buttons, and the strip starts with focus.
        /// </summary>
        public SimpleMessageBox(Hashtable args, string button1, string button2, IPluginCallback callback)
            : base(new SkinHelper("Popups\\MessageBox.xml"), "MessageBox", args, callback)
        {
            buttons = new UiButtonStrip("MessageBoxButton", new string[] { button1, button2 }, this, new Hashtable(), skinHelper);
            buttons.Selected = true;
        }

        public void ButtonStripCallback(string button)
        {
            // The box is closed before the callback runs, so a popup the callback opens is not
            // closed straight after.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            // With no callback, pressing a button only closes the box.
            if (callback != null)
                callback.PluginCallback(this, button, null);
        }

        public override bool NeedsRendering()
        {
            return base.NeedsRendering() || buttons.NeedsRendering();
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> list = base.GetRenderList();
            list.AddRange(buttons.GetRenderList());
            return list;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // The buttons see keys first. Escape reaches the base only if the strip leaves it
            // unhandled, and then closes the box without a callback.
            return buttons.OnKeyDown(e) || base.OnKeyDown(e);
        }

        public override bool OnClick(PointF location)
        {
            // Clicks outside the buttons are ignored and do not close the box.
            return buttons.OnClick(location);
        }

        public override void Dispose()
        {
            base.Dispose();
            buttons.Dispose();
        }
    }
}
