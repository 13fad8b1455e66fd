using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NUtility.Controls;

namespace NUtility.Base
{
    /// <summary>
    /// A button screen whose body is a list ("View" and "Item" elements); PopulateList fills it.
    /// Up from the list's top row opens the menu bar.
    /// </summary>
    public abstract class NewStyleButtonListPlugin : NewStyleButtonPlugin, UiList.IUiListCallback
    {
        protected UiList uiList;

        public NewStyleButtonListPlugin()
            : base()
        {
        }

        public virtual UiList.ViewMode GetListDefaultViewMode()
        {
            return UiList.ViewMode.LIST;
        }

        /// <summary>
        /// skinHelper is set before the list is built because UiList needs it. base.Initialise runs
        /// last because it calls PopulateList, which fills uiList, and it then skips GetSkinHelper.
        /// </summary>
        protected override void Initialise()
        {
            skinHelper = GetSkinHelper();
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, GetListDefaultViewMode());
            // The list starts with focus, not the menu bar.
            uiList.Selected = true;
            base.Initialise();
        }

        public override bool NeedsRendering()
        {
            return base.NeedsRendering() || uiList.NeedsRendering();
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> list = base.GetRenderList();
            list.AddRange(uiList.GetRenderList());
            return list;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // The list sees keys only while the menu bar is hidden and the list has focus. Keys it
            // leaves unhandled, such as Home and Escape, fall through to the menu bar handling.
            if (!uiButtonStrip.Visible && uiList.Selected && uiList.OnKeyDown(e))
                return true;
            return base.OnKeyDown(e);
        }

        public override bool OnClick(PointF location)
        {
            // The menu bar gets the click first; it only takes clicks while visible.
            return base.OnClick(location) || uiList.OnClick(location);
        }

        public override bool OnDblClick(PointF location)
        {
            // Double clicks go only to the list, never to the menu bar.
            return uiList.OnDblClick(location);
        }

        /// <summary>
        /// Focus returns to the list after the menu bar's "Exit".
        /// </summary>
        public override void LeavingTopMenu()
        {
            uiList.Selected = true;
        }

        public virtual void ActivateItem(UiList.ListObject selectedObject)
        {
        }

        public virtual void SelectedItem(UiList.ListObject selectedObject)
        {
        }

        /// <summary>
        /// Called by the list on Up from its top row; focus passes from the list to the menu bar.
        /// </summary>
        public virtual void ExitUp()
        {
            uiList.Selected = false;
            uiButtonStrip.Selected = true;
        }

        public virtual void ExitDown()
        {
        }

        public virtual void ExitLeft()
        {
        }

        public virtual void ExitRight()
        {
        }

        public override void Dispose()
        {
            base.Dispose();
            if (uiList != null)
                uiList.Dispose();
        }
    }
}
