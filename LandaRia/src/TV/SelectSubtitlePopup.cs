/*
 * Lists the subtitle streams given as XML strings and returns the chosen stream's XML to the owner
 * as "SelectSubtitle". The constructor labels each entry with the stream's Description text and
 * keeps the full string alongside it. UiList drives selection and calls ActivateItem back through
 * IUiListCallback. Key, click and wheel input reaches the list first, and PluginCallback tears
 * down and relays every command except "DropOut".
 */
namespace LandaRia.TV
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Xml;
    using NUtility;
    using NUtility.Base;
    using NUtility.Controls;
    using static NUtility.Controls.UiList;

    public class SelectSubtitlePopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        #region Variables
        protected UiList uiList;
        protected List<String> availableSubtitles;
        private bool forceRender = true;
        #endregion
        /// <summary>
        /// Every string must parse as XML and contain /SubtitleStream/Description. If the text is
        /// malformed, LoadXml throws XmlException. If the node is absent, SelectSingleNode returns
        /// null and reading InnerText throws.
        /// </summary>
        public SelectSubtitlePopup(List<string> availableSubtitles) : base(new SkinHelper("Popups\\SelectSubtitle.xml"), "SelectSubtitle", new System.Collections.Hashtable(), null)
        {
            this.availableSubtitles = availableSubtitles;
            System.Collections.Hashtable backArgs = new System.Collections.Hashtable();
            backArgs["@title"] = "tite";
            backgroundUiStatic.Args = backArgs;

            uiList = new UiList(this, "View", "Item", new System.Collections.Hashtable(), skinHelper, UiList.ViewMode.Menu);
            uiList.Selected = true;
            Dictionary<int, Channel> channelMap = new Dictionary<int, Channel>();
            List<Channel> channels = Channel.LoadAll();
            foreach (Channel c in channels)
            {
                channelMap[c.OID] = c;
            }
            {
                List<ListObject> itemList = new List<ListObject>();
                foreach (string s in availableSubtitles)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(s);
                    // Each label is the Description text alone, used as both name and title, so
                    // entries whose descriptions match look the same in the list.
                    string lang = doc.SelectSingleNode("/SubtitleStream/Description").InnerText;
                    ListItem item = new ListItem();
                    item["@name"] = lang;
                    item["@title"] = lang;
                    // The raw XML stays on the entry so ActivateItem can hand the owner the
                    // complete stream description.
                    item["@xml"] = s;
                    itemList.Add(item);
                }

                // The entries follow the order of availableSubtitles, and the first one starts
                // highlighted.
                uiList.SetListObjects(itemList, 0);
            }
        }

        #region Rendering
        public override bool NeedsRendering()
        {
            if (backgroundUiStatic.NeedsRendering())
                return true;
            if (uiList.NeedsRendering())
                return true;
            // Nothing in this class sets forceRender to false, so the method returns true on every
            // call.
            if (forceRender == true)
                return true;

            return false;
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = base.GetRenderList();
            renderList.AddRange(uiList.GetRenderList());
            return renderList;
        }
        #endregion

        #region Events
        public override bool OnKeyDown(KeyEventArgs e)
        {
            // After ActivatePopup receives null, the Escape key still passes to the list and the
            // base popup.
            if (e.KeyCode == Keys.Escape)
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            if (uiList.OnKeyDown(e))
                return true;
            return base.OnKeyDown(e);
        }
        public override bool OnClick(PointF location)
        {
            if (uiList.OnClick(location))
                return true;
            return base.OnClick(location);
        }
        public override bool OnDblClick(PointF location)
        {
            if (uiList.OnDblClick(location))
                return true;
            return base.OnDblClick(location);
        }
        public override void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
                OnKeyDown(new KeyEventArgs(Keys.Up));
            else if (e.Delta < 0)
                OnKeyDown(new KeyEventArgs(Keys.Down));
        }
        #endregion

        #region IUiListCallback Members

        /// <summary>
        /// The chosen entry's XML goes to the callback, and only when a callback is set; otherwise
        /// activation has no effect.
        /// </summary>
        public void ActivateItem(ListObject selectedObject)
        {
            if (callback != null)
                callback.PluginCallback(this, "SelectSubtitle", selectedObject["@xml"]);
        }

        public void SelectedItem(ListObject selectedObject)
        {
        }

        public void ExitLeft()
        {
        }

        public void ExitRight()
        {
        }

        public void ExitUp()
        {
        }

        public void ExitDown()
        {
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Base resources are disposed first, then the list.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            uiList.Dispose();
        }
        #endregion

        #region IPluginCallback Members

        /// <summary>
        /// Any command except "DropOut" disposes the list and popup, clears the active popup with
        /// null and forwards the command. "DropOut" makes this popup active again.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (command != "DropOut")
            {
                uiList.Dispose();
                base.Dispose();
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

                if (callback != null)
                    callback.PluginCallback(source, command, args);
            } else {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
            }
        }

        #endregion
    }
}
