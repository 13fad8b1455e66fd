/*
 * Shows a list of strings as a popup and reports the chosen one to the popup's callback. The
 * constructor builds one list item per option, keyed "@name", and hands them to a UiList. Key,
 * click and wheel input is offered to that list before falling back to the base popup. Activating
 * an item sends "SelectListItem" with the option text. Commands arriving through PluginCallback
 * either re-activate this popup ("DropOut") or tear it down and forward the command.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LandaRia;
using NUtility.Controls;

namespace LandaRia.TV {
    public class SimpleListPopup:NUtility.Base.SimplePopup, NUtility.Controls.UiList.IUiListCallback, NUtility.IPluginCallback {
        protected UiList uiList;
        protected List<string> availableOptions;
        /// <summary>
        /// Uses the default list skin file and otherwise behaves like the two-argument constructor.
        /// </summary>
        public SimpleListPopup(List<string> availableOptions)
            : this("Popups\\SelectList.xml", availableOptions) {
        }
        public SimpleListPopup(string relativeSkinFilename, List<string> availableOptions)
            : base(new NUtility.SkinHelper(relativeSkinFilename), "SelectListPopup", new System.Collections.Hashtable(), null) {

            this.availableOptions = availableOptions;
            // set standard backdrop   
            System.Collections.Hashtable args = new System.Collections.Hashtable();
            args["@title"] = "title";
            backgroundUiStatic.Args = args;
            uiList = new NUtility.Controls.UiList(this, "View", "Item", new System.Collections.Hashtable(), skinHelper, UiList.ViewMode.LIST);
            uiList.Selected = true;
            Dictionary<int, NUtility.Channel> channelById = new Dictionary<int, NUtility.Channel>();
            
            List<NUtility.Channel> channels = NUtility.Channel.LoadAll();
            foreach (NUtility.Channel channel in channels) {
                channelById[channel.OID] = channel;
            }

            List<UiList.ListObject> listObjects = new List<UiList.ListObject>();
            // Makes one item per option, in the given order; duplicate strings give duplicate
            // items, and an empty list gives an empty view.
            foreach (string option in availableOptions) {
                UiList.ListItem listitem = new UiList.ListItem();
                listitem["@name"] = option;
                listObjects.Add(listitem);
            }
            uiList.SetListObjects(listObjects, 0);
        }

        private bool forceRender = true;
        /// <summary>
        /// Checks the backdrop first, then the list, then the forceRender flag; any one of them
        /// being true is enough.
        /// </summary>
        public override bool NeedsRendering() {
            if (backgroundUiStatic.NeedsRendering()) {
                return true;
            }
            if (uiList.NeedsRendering()) {
                return true;
            }
            if (forceRender) {
                return true;
            }
            return false;
        }

        public override List<NUtility.UiElement> GetRenderList() {
            List<NUtility.UiElement> retVal = base.GetRenderList();
            // The list's elements come after the base popup's elements in the returned list.
            retVal.AddRange(uiList.GetRenderList());
            return retVal;
        }

        public override bool OnKeyDown(KeyEventArgs e) {
            // The list gets the first chance at each key; the base popup sees it only when the
            // list returns false.
            if (uiList.OnKeyDown(e)) {
                return true;
            }
            return base.OnKeyDown(e);
        }

        public override bool OnClick(PointF location) {
            if (uiList.OnClick(location)) {
                return true;
            }
            return base.OnClick(location);
        }

        public override bool OnDblClick(PointF location) {
            if (uiList.OnDblClick(location)) {
                return true;
            }
            return base.OnDblClick(location);
        }

        public override void  OnMouseWheel(MouseEventArgs e) {
 	        // Converts wheel motion into Up/Down key presses through OnKeyDown, so the list
 	        // handles it like arrow keys; a zero delta does nothing.
 	        if (e.Delta > 0) {
                OnKeyDown(new KeyEventArgs(Keys.Up));
            } else if (e.Delta < 0) {
                OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }
        
        public void ActivateItem(UiList.ListObject selectedObject) {
            if (callback != null) {
                // Sends the item's "@name" text, which is the original option string; with options
                // "A" and "B", activating the second item sends "B".
                callback.PluginCallback(this, "SelectListItem", selectedObject["@name"]);
            }
        }
        public void SelectedItem(UiList.ListObject selectedObject) {

        }

        public void ExitLeft() {
            
        }
        public void ExitRight() {
            
        }
        public void ExitUp() {
            
        }

        public void ExitDown() {

        }

        public override void Dispose() {
            base.Dispose();
            uiList.Dispose();
        }

        public void PluginCallback(object source, string command, object args) {
            // "DropOut" puts this popup back as the active one; every other command closes it.
            if (command == "DropOut") {
                NUtility.PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
            } else {
                // lets close up our resources    
                uiList.Dispose();
                base.Dispose();
                // The active popup is cleared before the command is forwarded with its original
                // source and args.
                NUtility.PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                // signal the host   
                if (callback != null) {
                    callback.PluginCallback(source, command, args);
                }
            }
        }
    }
}
