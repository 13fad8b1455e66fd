using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NUtility.Controls;

namespace NUtility.Base
{
    /// <summary>
    /// A popup drawn over the screen from one skin element, its backdrop. Escape closes it.
    /// </summary>
    public class SimplePopup : IScreenPlugin
    {
        protected SkinHelper skinHelper;
        protected UiStatic backgroundUiStatic;
        protected IPluginCallback callback;
        private string popupName;

        public SimplePopup(SkinHelper skinHelper, string popupName, Hashtable args, IPluginCallback callback)
        {
            this.skinHelper = skinHelper;
            this.popupName = popupName;
            this.callback = callback;
            // popupName names the skin element and is also the popup's name and description.
            backgroundUiStatic = new UiStatic(popupName, args, skinHelper);
        }

        public virtual string GetName()
        {
            return popupName;
        }

        public virtual string GetDescription()
        {
            return popupName;
        }

        public virtual void Activate()
        {
        }

        public virtual void Deactivate()
        {
        }

        public virtual bool NeedsRendering()
        {
            return backgroundUiStatic.NeedsRendering();
        }

        public virtual List<UiElement> GetRenderList()
        {
            return backgroundUiStatic.GetRenderList();
        }

        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            // Only Escape is handled. Every other key returns false.
            if (e.KeyCode != Keys.Escape)
                return false;
            // Closes the popup without calling the callback.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }

        public virtual bool OnClick(PointF location)
        {
            return false;
        }

        public virtual bool OnDblClick(PointF location)
        {
            return false;
        }

        public virtual void OnMouseWheel(MouseEventArgs e)
        {
        }

        public virtual bool OnMouseMove(PointF location)
        {
            return false;
        }

        /// <summary>
        /// Replaces the callback given to the constructor.
        /// </summary>
        public virtual void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }

        public virtual void Dispose()
        {
            backgroundUiStatic.Dispose();
        }
    }
}
