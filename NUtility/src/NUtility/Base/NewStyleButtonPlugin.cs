using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NUtility.Controls;

namespace NUtility.Base
{
    /// <summary>
    /// A screen with a menu bar of the buttons GetButtonList names, over a "Background" element
    /// ("@title" is the screen's name). Home opens the bar; there Left and Right move, Return
    /// presses a button, Down leaves ("Exit") and Escape asks for "Main Menu". "Back" returns
    /// to returnPlugin.
    /// </summary>
    public abstract class NewStyleButtonPlugin : IScreenPlugin, UiButtonStrip.IUiButtonStripCallback
    {
        /// <summary>
        /// Parts are built lazily by whichever of Activate, NeedsRendering or GetRenderList runs
        /// first.
        /// </summary>
        protected bool initialised = false;
        protected SkinHelper skinHelper;
        protected UiButtonStrip uiButtonStrip;
        protected IScreenPlugin returnPlugin;
        protected IPluginCallback pluginCallback;
        private UiStatic background;

        protected abstract SkinHelper GetSkinHelper();

        protected abstract string[] GetButtonList();

        /// <summary>
        /// Builds the screen's parts; runs on the first Activate.
        /// </summary>
        protected virtual void Initialise()
        {
            // A subclass may set skinHelper before calling this, so GetSkinHelper is not called
            // twice.
            if (skinHelper == null)
                skinHelper = GetSkinHelper();
            // The bar starts hidden.
            uiButtonStrip = new UiButtonStrip("ButtonList", GetButtonList(), this, new Hashtable(), skinHelper);
            uiButtonStrip.Visible = false;
            // PopulateList runs after the bar exists, so overrides may use it. initialised is set
            // last.
            PopulateList();
            initialised = true;
        }

        protected virtual void PopulateList()
        {
        }

        /// <summary>
        /// True when the command was handled.
        /// </summary>
        protected virtual bool HandleCommand(string command)
        {
            // Any other command, "Home" included, returns false here, so an override can handle
            // its own commands and fall back to this one.
            switch (command)
            {
                case "Back":
                    // The bar is closed before switching, so it is not still showing when this
                    // screen comes back.
                    CloseMenu();
                    PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);
                    return true;
                case "Exit":
                    CloseMenu();
                    LeavingTopMenu();
                    return true;
                case "Main Menu":
                    CloseMenu();
                    PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Called when focus goes from the menu bar back to the screen.
        /// </summary>
        public virtual void LeavingTopMenu()
        {
        }

        public void ButtonStripCallback(string button)
        {
            // Every pressed button goes through HandleCommand; whether it was handled is ignored.
            HandleCommand(button);
        }

        protected void CloseMenu()
        {
            uiButtonStrip.Selected = false;
            uiButtonStrip.Visible = false;
        }

        public virtual string GetName()
        {
            return GetType().Name;
        }

        public virtual string GetDescription()
        {
            return GetName();
        }

        public virtual void Activate()
        {
            if (!initialised)
                Initialise();
        }

        public virtual void Deactivate()
        {
        }

        public virtual bool NeedsRendering()
        {
            // Rendering may be asked for before Activate, so this initialises too.
            if (!initialised)
                Initialise();
            return GetBackground().NeedsRendering() || uiButtonStrip.NeedsRendering();
        }

        public virtual List<UiElement> GetRenderList()
        {
            if (!initialised)
                Initialise();
            List<UiElement> list = GetBackground().GetRenderList();
            list.AddRange(uiButtonStrip.GetRenderList());
            return list;
        }

        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            // While the bar is showing it takes every key and gets focus: Down leaves, Escape asks
            // for "Main Menu", and the rest go to the bar.
            if (uiButtonStrip.Visible)
            {
                uiButtonStrip.Selected = true;
                if (e.KeyCode == Keys.Down)
                    return HandleCommand("Exit");
                if (e.KeyCode == Keys.Escape)
                    return HandleCommand("Main Menu");
                return uiButtonStrip.OnKeyDown(e);
            }
            if (e.KeyCode == Keys.Home)
            {
                uiButtonStrip.Selected = true;
                // Home counts as handled whatever HandleCommand returns.
                HandleCommand("Home");
                return true;
            }
            // Escape with the bar hidden means "Back".
            if (e.KeyCode == Keys.Escape)
                return HandleCommand("Back");
            return false;
        }

        public virtual bool OnClick(PointF location)
        {
            return uiButtonStrip.Visible && uiButtonStrip.OnClick(location);
        }

        public virtual bool OnDblClick(PointF location)
        {
            return false;
        }

        public virtual void OnMouseWheel(MouseEventArgs e)
        {
            // Scrolling away from the user (positive Delta) acts as Up. Toward the user, or a zero
            // Delta, acts as Down.
            OnKeyDown(new KeyEventArgs(e.Delta > 0 ? Keys.Up : Keys.Down));
        }

        public virtual bool OnMouseMove(PointF location)
        {
            return false;
        }

        public virtual void SetPluginCallback(IPluginCallback callback)
        {
            pluginCallback = callback;
        }

        public virtual void Dispose()
        {
            // Both are null until first render or Initialise.
            if (background != null)
                background.Dispose();
            if (uiButtonStrip != null)
                uiButtonStrip.Dispose();
        }

        /// <summary>
        /// Built once on first use, so the translated title comes from GetName at that time.
        /// </summary>
        private UiStatic GetBackground()
        {
            if (background == null)
            {
                Hashtable args = new Hashtable();
                args["@title"] = skinHelper.GetTranslation(GetName());
                background = new UiStatic("Background", args, skinHelper);
            }
            return background;
        }
    }
}
