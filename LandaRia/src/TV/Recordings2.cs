using System.Collections;
using System.Collections.Generic;
using LandaRia.Libraries;
using NShared;
using NUtility;
using NUtility.Base;
using NUtility.Controls;

namespace LandaRia.TV
{
    /// <summary>
    /// The completed recordings ("Recordings", F8). One opens in the details screen, which comes
    /// back here and whose Delete also removes the recording.
    /// </summary>
    public class Recordings2 : NewStyleButtonListPlugin, LibraryDetailsScreenSingleFile.ILibraryDetailsCallback
    {
        public override string GetName()
        {
            return "Recordings";
        }

        public override string GetDescription()
        {
            return "Watch your recorded shows";
        }

        protected override SkinHelper GetSkinHelper()
        {
            return new SkinHelper("Recordings\\Recordings.xml");
        }

        protected override string[] GetButtonList()
        {
            return new string[] { "Back" };
        }

        /// <summary>
        /// Lists the recordings again each time, as one may have been deleted.
        /// </summary>
        public override void Activate()
        {
            base.Activate();
            PopulateList();
        }

        protected override void PopulateList()
        {
            List<UiList.ListObject> items = new List<UiList.ListObject>();
            foreach (ScheduledRecording recording in ScheduledRecording.LoadCompleted())
            {
                UiList.ListItem item = new UiList.ListItem();
                item["@name"] = recording.Name;
                // Shown in local time, in the current culture's short date and time format.
                item["@name2"] = recording.StartTime.ToLocalTime().ToString("g");
                item["@file"] = recording.Filename;
                items.Add(item);
            }
            // Keeps the current selection index when the list is rebuilt on return from the
            // details screen.
            uiList.SetListObjects(items, uiList.GetSelectionIndex());
        }

        public override void ActivateItem(UiList.ListObject selectedObject)
        {
            PluginHelperFactory.GetPluginHelper().ActivateScreen(new LibraryDetailsScreenSingleFile((string)selectedObject["@file"], this, this, null));
        }

        /// <summary>
        /// Plays the file: from its stored position when resume is set, otherwise from the start.
        /// </summary>
        public void LibraryDetailsCallback(string filename, bool resume)
        {
            Hashtable parameters = new Hashtable();
            // Needed only for the out parameter; the duration is not used.
            int duration;
            if (resume)
                parameters["RESUME_FROM"] = PlaybackPositionHelper.GetPlaybackPosition(filename, out duration);
            PluginHelperFactory.GetPluginHelper().PlayVideoFile(filename, parameters);
        }
    }
}
