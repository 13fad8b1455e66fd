/*
 * Shows a popup menu of recordings from ScheduledRecording.LoadAll(true), keeps only the Ready
 * ones, and plays the chosen recording's file through the plugin helper. The constructor fills the
 * UiList, and the list calls ActivateItem on this popup when an entry is chosen. Key, click and
 * double-click input goes to the list first and reaches the base popup only when the list does not
 * handle it. PluginCallback either tears the popup down and passes the command to the stored
 * callback, or makes the popup active again on "DropOut".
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

    /// <summary>
    /// Popup listing recordings whose status is Ready, each offering playback, plus a final entry
    /// that only closes the popup.
    /// </summary>
    public class PlaybackRecordingPopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        #region Variables
        protected UiList uiList;
        /// <summary>
        /// Starts true and nothing here sets it false, so NeedsRendering returns true on every
        /// check.
        /// </summary>
        private bool forceRender = true;
        #endregion
        public PlaybackRecordingPopup() : base(new SkinHelper("Popups\\SelectRecordingForPlayback.xml"), "SelectRecordingForPlayback", new System.Collections.Hashtable(), null)
        {
            System.Collections.Hashtable backArgs = new System.Collections.Hashtable();

            backArgs["@title"] = "title";
            backgroundUiStatic.Args = backArgs;

            // The list gets this popup as its callback, which is how ActivateItem and the other
            // IUiListCallback members are reached.
            uiList = new UiList(this, "View", "Item", new System.Collections.Hashtable(), skinHelper, UiList.ViewMode.Menu);
            uiList.Selected = true;
            List<ListObject> itemList = new List<ListObject>();

            // Recordings in any other status are left out, so an empty result still leaves the
            // exit entry, and the list is never empty.
            foreach (ScheduledRecording recording in ScheduledRecording.LoadAll(true))
            {
                if (recording.Status == RecordingStatus.Ready)
                {
                    ListItem item = new ListItem();
                    // Name and title hold the same text: for a recording named News, the
                    // translation of "Watch" followed by ": News".
                    item["@name"] = skinHelper.GetTranslation("Watch") + ": " + recording.Name;
                    item["@title"] = skinHelper.GetTranslation("Watch") + ": " + recording.Name;
                    // The recording object itself is stored, so ActivateItem can cast it back and
                    // read its Filename.
                    item["@recording"] = recording;
                    itemList.Add(item);
                }
            }
            
            {
                // The exit entry is added last and carries a null "@recording", which ActivateItem
                // reads as "just close".
                ListItem item = new ListItem();
                item["@name"] = "Exit back to menu";
                item["@title"] = "Exit back to menu";
                item["@recording"] = null;
                itemList.Add(item);
                // Position 0 puts the cursor on the first Ready recording, or on the exit entry
                // when no recording is Ready.
                uiList.SetListObjects(itemList, defaultPosition:0);
            }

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
            // The list's elements are appended after the base popup's elements, so the base
            // elements come first in render order.
            renderList.AddRange(uiList.GetRenderList());
            return renderList;
        }
        #endregion

        #region Events
        public override bool OnKeyDown(KeyEventArgs e)
        {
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
            // A positive wheel delta acts as the Up key and a negative one as Down, routed through
            // OnKeyDown so the list handles both like key presses. A delta of zero does nothing.
            if (e.Delta > 0)
                OnKeyDown(new KeyEventArgs(Keys.Up));
            else if (e.Delta < 0)
                OnKeyDown(new KeyEventArgs(Keys.Down));
        }
        #endregion

        #region IUiListCallback Members

        /// <summary>
        /// The popup is deactivated first, so a failure message is shown after the popup has gone.
        /// </summary>
        public void ActivateItem(ListObject selectedObject)
        {
            ScheduledRecording recording = (ScheduledRecording)selectedObject["@recording"];
            // This runs for every entry, including the exit entry, so any activation closes the
            // popup.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

            if (recording != null)
            {
                // A false return is the only failure reported to the user. An exception from
                // playback is not caught here.
                if (!PluginHelperFactory.GetPluginHelper().PlayVideoFile(recording.Filename))
                    PluginHelperFactory.GetPluginHelper().ShowMessage("Playback failed");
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

        public override void Dispose()
        {
            // Dispose releases the base popup before the list, while PluginCallback releases them
            // in the opposite order.
            base.Dispose();
            uiList.Dispose();
        }
        #endregion

        #region IPluginCallback Members
        
        /// <summary>
        /// Commands other than "DropOut" dispose this popup and are forwarded to the caller;
        /// "DropOut" brings the popup back.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (command != "DropOut")
            {
                uiList.Dispose();
                base.Dispose();
                // The active popup is cleared before the command is forwarded, so the caller
                // receives the command after this popup is gone.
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
