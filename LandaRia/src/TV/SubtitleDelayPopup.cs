/*
 * Offers subtitle delays from 0 to 13900 ms in 100 ms steps and stores the chosen one under the
 * teletext or the DVB subtitle setting, as teletextMode selects. The constructor builds the
 * entries and highlights the one that matches the stored setting. ActivateItem, called by UiList,
 * writes and saves the setting, then reports the delay to the owner as "SubtitleDelayChanged".
 * Escape reports a delay of 0 instead. PluginCallback disposes and relays every command except
 * "DropOut".
 */
namespace LandaRia.TV
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using NUtility;
    using NUtility.Base;
    using NUtility.Controls;
    using static NUtility.Controls.UiList;

    public class SubtitleDelayPopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        #region Variables
        protected UiList uiList;
        protected List<String> availableSubtitles;
        /// <summary>
        /// Chooses the setting key that is read for the default and written on selection: the
        /// teletext key when true, the DVB key when false.
        /// </summary>
        private bool teletextMode;
        private bool forceRender = true;
        #endregion

        public SubtitleDelayPopup(bool teletextMode) : base(new SkinHelper("Popups\\SelectDelay.xml"), "SelectDelay", new System.Collections.Hashtable(), null)
        {
            this.teletextMode = teletextMode;
            System.Collections.Hashtable backArgs = new System.Collections.Hashtable();
            backArgs["@title"] = "tite";
            backgroundUiStatic.Args = backArgs;

            uiList = new UiList(this, "View", "Item", new System.Collections.Hashtable(), skinHelper, UiList.ViewMode.Menu);
            uiList.Selected = true;
            List<ListObject> itemList = new List<ListObject>();
            int defaultIndex = 0;
            // The 140 steps give delays of 0 to 13900. Each label is the step with "00ms"
            // appended, so step 0 reads "000ms" and step 12 reads "1200ms", with @delay 1200.
            for (int step = 0; step < 140; step++)
            {
                ListItem item = new ListItem();
                item["@name"] = step + "00ms";
                item["@title"] = step + "00ms";
                item["@delay"] = (step * 100);
                itemList.Add(item);
                // The stored setting is read on each step and compared with this entry's delay.
                // With the fallback values of 5000 and 1000, the match lands at index 50 for
                // teletext and index 10 for DVB. A stored value that is not a multiple of 100, or
                // is 14000 or more, matches no entry, so the highlight stays at index 0.
                if (teletextMode)
                {
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/TeletextSubtitlesPESDelay", 5000) == (int)item["@delay"])
                        defaultIndex = step;
                }
                else
                {
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/DVBSubtitlesPESDelay", 1000) == (int)item["@delay"])
                        defaultIndex = step;
                }
            }

            uiList.SetListObjects(itemList, defaultIndex);

        }

        #region Rendering
        public override bool NeedsRendering()
        {
            if (backgroundUiStatic.NeedsRendering())
                return true;
            if (uiList.NeedsRendering())
                return true;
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
            // Escape sends "SubtitleDelayChanged" with 0 and saves no setting, and the key then
            // still reaches the list and the base popup.
            if (e.KeyCode == Keys.Escape)
                callback.PluginCallback(this, "SubtitleDelayChanged", 0);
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

        public void ActivateItem(ListObject selectedObject)
        {
            if (callback != null)
            {
                if (teletextMode) 
                {
                    SettingsHelper.GetInstance().SetSetting("/Settings/Subtitles/TeletextSubtitlesPESDelay", (int)selectedObject["@delay"]);
                    SettingsHelper.GetInstance().Save();
                }
                else 
                {
                    SettingsHelper.GetInstance().SetSetting("/Settings/Subtitles/DVBSubtitlesPESDelay", (int)selectedObject["@delay"]);
                    SettingsHelper.GetInstance().Save();
                }
                callback.PluginCallback(this, "SubtitleDelayChanged", (int) selectedObject["@delay"]);
            }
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
        /// The popup is disposed before its list here, while PluginCallback disposes them in the
        /// opposite order.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            uiList.Dispose();
        }
        #endregion

        #region IPluginCallback Members

        /// <summary>
        /// Any command except "DropOut" disposes the list and popup, passes null to ActivatePopup
        /// and forwards the command unchanged. "DropOut" reactivates this popup.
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
