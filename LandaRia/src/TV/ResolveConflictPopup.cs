/*
 * Shows a menu for settling a recording clash. The first entry keeps the schedule as it is by not
 * recording the new programme. Each further entry stands for one group returned by GetConflicts
 * for the given channel and time range, and choosing it cancels that group's recordings. UiList
 * handles selection and calls ActivateItem back, and key, click and wheel input reaches the list
 * before the base popup. PluginCallback disposes the list and popup and forwards the command to
 * the owner's callback.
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

    public class ResolveConflictPopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        #region Variables
        protected UiList uiList;
        protected List<String> availableSubtitles;
        private bool forceRender = true;
        #endregion
        /// <summary>
        /// name labels the programme being scheduled, while channelOID, startTime and endTime go
        /// unchanged to GetConflicts to find what overlaps it.
        /// </summary>
        public ResolveConflictPopup(string name, int channelOID, DateTime startTime, DateTime endTime) : base(new SkinHelper("Popups\\ResolveConflict.xml"), "ResolveConflict", new System.Collections.Hashtable(), null)
        {
            System.Collections.Hashtable backArgs = new System.Collections.Hashtable();

            backArgs["@title"] = "title";
            backgroundUiStatic.Args = backArgs;

            uiList = new UiList(this, "View", "Item", new System.Collections.Hashtable(), skinHelper, UiList.ViewMode.Menu);
            uiList.Selected = true;
            List<ListObject> itemList = new List<ListObject>();
            ListItem item;

            // The leading entry leaves @conflicts null, which is how ActivateItem tells it apart:
            // choosing it only closes the popup, with no cancellation and no callback.
            item = new ListItem();
            item["@name"] = name;
            item["@title"] = item["@name"];
            item["@action"] = skinHelper.GetTranslation("Dont record") + ": ";
            item["@recording1"] = name;
            item["@recording2"] = "";
            item["@recording3"] = "";
            item["@conflicts"] = null;
            itemList.Add(item);

            Dictionary<string, List<ScheduledRecording>> conflicts = ScheduleHelperFactory.GetScheduleHelper().GetConflicts(channelOID, startTime, endTime);
            foreach (string key in conflicts.Keys)
            {
                // recordingList[0] is read without a check, so each group must hold at least one
                // recording.
                List<ScheduledRecording> recordingList = conflicts[key];
                item = new ListItem();
                item["@name"] = skinHelper.GetTranslation("Cancel") + ": " + recordingList[0].Name;
                item["@title"] = item["@name"];
                item["@conflicts"] = recordingList;
                item["@action"] = skinHelper.GetTranslation("Cancel") + ": ";
                item["@recording1"] = recordingList[0].Name; ;
                if (recordingList.Count > 1)
                    item["@recording2"] = recordingList[1].Name;
                else
                    item["@recording2"] = "";
                // At most two names are shown and the rest are counted: 5 recordings give "(and 3
                // others)", 3 give "(and 1 other)", and 1 or 2 leave the line empty.
                item["@recording3"] = "";
                if (recordingList.Count == 3)
                    item["@recording3"] = "(and 1 other)";
                else if (recordingList.Count > 3)
                    item["@recording3"] = "(and " + (recordingList.Count-2) + " others)";
                itemList.Add(item);
            }

            // Position 0 puts the highlight on the "Dont record" entry.
            uiList.SetListObjects(itemList, defaultPosition: 0);

        }

        #region Rendering
        public override bool NeedsRendering()
        {
            if (backgroundUiStatic.NeedsRendering())
                return true;
            if (uiList.NeedsRendering())
                return true;
            // forceRender starts true and nothing in this class clears it, so the method returns
            // true whatever the background and the list report.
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
        /// <summary>
        /// Each wheel movement becomes one Up or Down key press routed through OnKeyDown, so the
        /// list moves as it would for the keyboard; a Delta of zero does nothing.
        /// </summary>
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
            List<ScheduledRecording> conflicts = (List<ScheduledRecording>)selectedObject["@conflicts"];
            // ActivatePopup gets null for every entry, before any cancellation runs.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            if (conflicts != null && conflicts.Count > 0)
            {
                // Each recording in the group is cancelled one at a time. Only then is the owner
                // told to "Reschedule" and RELOAD_RECORDINGS raised, so listeners see the schedule
                // after every cancellation has run.
                foreach (ScheduledRecording recording in conflicts)
                    ScheduleHelperFactory.GetScheduleHelper().CancelRecording(recording);

                if (callback != null)
                    callback.PluginCallback(this, "Reschedule", null);
                EventBus.GetInstance().Notify("RELOAD_RECORDINGS");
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
            base.Dispose();
            uiList.Dispose();
        }
        #endregion

        #region IPluginCallback Members
        
        /// <summary>
        /// Any command except "DropOut" disposes the list and then the popup, which is the reverse
        /// of the Dispose order. It then passes null to ActivatePopup and relays source, command
        /// and args to this popup's own callback. "DropOut" instead hands this popup back to
        /// ActivatePopup.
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
