/*
 * Lists the audio streams given as XML strings and reports the chosen one to the owner. The
 * constructor parses each string once to label an entry and keeps the raw XML on that entry.
 * UiList handles movement and calls ActivateItem, which forwards that XML as "SelectAudio". Input
 * reaches the list before the base popup, and PluginCallback disposes and relays every command
 * except "DropOut".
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

    public class SelectAudioPopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        #region Variables
        protected UiList uiList;
        protected List<String> availableAudioStreams;
        private bool forceRender = true;
        #endregion

        /// <summary>
        /// Each string must be well-formed XML with an /AudioStream/Description element. LoadXml
        /// throws XmlException on malformed text, and a missing node makes SelectSingleNode return
        /// null, so reading InnerText throws.
        /// </summary>
        public SelectAudioPopup(List<string> availableAudioStreams) : base(new SkinHelper("Popups\\SelectAudio.xml"), "SelectAudio", new System.Collections.Hashtable(), null)
        {
            this.availableAudioStreams = availableAudioStreams;
            System.Collections.Hashtable backArgs = new System.Collections.Hashtable();
            backArgs["@title"] = "title";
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
                foreach (string s in availableAudioStreams)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(s);
                    // The Description text serves as both name and title, so a stream described as
                    // "English" appears as "English".
                    string lang = doc.SelectSingleNode("/AudioStream/Description").InnerText;
                    ListItem item = new ListItem();
                    item["@name"] = lang;
                    item["@title"] = lang;
                    // ActivateItem forwards the whole XML string, not only the description, so the
                    // receiver can read the stream's other fields.
                    item["@xml"] = s;
                    itemList.Add(item);
                }

                // The entries keep the order of availableAudioStreams, and the highlight starts on
                // the first one.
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
            // forceRender is never cleared in this class, so this check keeps the method returning
            // true.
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
            // Escape passes null to ActivatePopup but does not return, so the key still goes on to
            // the list and then the base popup.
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
        /// With no callback set, activation does nothing and the popup stays open.
        /// </summary>
        public void ActivateItem(ListObject selectedObject)
        {
            if (callback != null)
                callback.PluginCallback(this, "SelectAudio", selectedObject["@xml"]);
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
        /// The popup's own resources are released before the list's.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            uiList.Dispose();
        }
        #endregion

        #region IPluginCallback Members

        /// <summary>
        /// Any command except "DropOut" disposes the list and then the popup, passes null to
        /// ActivatePopup and relays the arguments unchanged to this popup's callback. "DropOut"
        /// hands this popup back to ActivatePopup instead.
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
