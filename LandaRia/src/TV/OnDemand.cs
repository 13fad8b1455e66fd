/*
 * Presents IPTV channels whose locator contains ".mp4" or ".mkv" as a two-level browser: group
 * names first, then the channels of the chosen group, headed by a ".." row. Initialise builds the
 * group-to-channel map once, and PopulateList draws either level from it depending on activeGroup.
 * Selecting a row parses its name into a title and an optional season and episode, then either
 * uses cached metadata or has the background thread started in Activate fetch it after a short
 * delay; NeedsRendering pushes that metadata into the preview panel. Activating a channel
 * schedules a 45-minute recording that NeedsRendering polls until the file can be played, and
 * Notify cancels and deletes it when playback stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NUtility;
using NUtility.Base;
using NUtility.Controls;
using NShared;
using Channel = NUtility.Channel;
using ListItem = NUtility.Controls.UiList.ListItem;
using ListObject = NUtility.Controls.UiList.ListObject;

namespace LandaRia.TV {
    public class OnDemand : NewStyleButtonListPlugin, IEventNotification, SkinHelper.IUpdateOnRenderElement {
        /// <summary>
        /// Group names in the order they were first seen; used only to detect a group's first
        /// channel.
        /// </summary>
        List<string> onDemandGroups = new List<string>();
        /// <summary>
        /// Group name to its channels; the keys, sorted, form the top-level list.
        /// </summary>
        Dictionary<string, List<Channel>> groupChannels = new Dictionary<string, List<Channel>>();
        /// <summary>
        /// Null while the group list is shown; otherwise the key into groupChannels whose channels
        /// are listed.
        /// </summary>
        private string activeGroup;
        /// <summary>
        /// Preview panel whose Args are replaced by NeedsRendering whenever the selected row's
        /// description changes.
        /// </summary>
        private NUtility.Controls.UiStatic lazyLoadStatic;

        public OnDemand() {}

        public override string GetName() {
			return "On Demand";
		}

        protected override SkinHelper GetSkinHelper() {
            return new SkinHelper("OnDemand\\skin.xml");
        }

        public override UiList.ViewMode GetListDefaultViewMode()
        {
			return UiList.ViewMode.ListView;
        }

        protected override void Initialise()
        {
            Logger.Debug("OnDemand.Initialise");
            EventBus.GetInstance().AddListener(this);

            // Anchored at the end of the name, so "Show S01E02" and "Show S1 E2" match but "S01E02
            // Show" does not; used only for channels with no groups.
            Regex seasonOnlyRegex = new Regex("S(?<season>\\d{1,2})\\s?E(?<episode>\\d{1,2})$");

            List<Channel> allChannels = Channel.LoadAll();
            Channel.LoadGroups(allChannels);

            List<ListObject> groupList = new List<ListObject>();
            
            foreach (Channel c in allChannels) {
                // Only channels with exactly one mapping, of IPTV type, are considered.
                if (c.Mappings.Count != 1) continue;
                if (c.Mappings[0].ReadableType() != "IPTV") continue;
                List<string> groups = c.Groups;

                string g = null;
                // With two groups the second one names the group.
                if (groups.Count == 2) {
                    if (c.Mappings[0].Locator.Contains(".mp4") || c.Mappings[0].Locator.Contains(".mkv")) {
                        g = groups[1];
                    }
                }
                // A single group names the group unless it is "IPTV Channels", in which case the
                // channel is dropped.
                if (groups.Count == 1) {
                    if (c.Mappings[0].Locator.Contains(".mp4") || c.Mappings[0].Locator.Contains(".mkv")) {
                        if (groups[0] == "IPTV Channels") continue; 
                        g = groups[0];
                    }
                }
                // With no groups the name is used: "Show S01E02" goes to group "Show", and a name
                // without that suffix goes to "Others".
                if (groups.Count == 0) {
                    if (c.Mappings[0].Locator.Contains(".mp4") || c.Mappings[0].Locator.Contains(".mkv")) {
                        Match match = seasonOnlyRegex.Match(c.Name);
                        if(match.Success) {
                            g = c.Name.Replace(match.Value, "").Trim();
                        } else {
                            g = "Others";
                        }
                        
                    }
                }
                
                // Channels with more than two groups, or with a locator lacking ".mp4" and ".mkv",
                // get no group and are left out.
                if (g == null) continue;

                // The first channel of a group creates its channel list, so the indexer below
                // never misses.
                if (!onDemandGroups.Contains(g)) {
                    onDemandGroups.Add(g);
                    ListItem li = new ListItem();
                    li["@name"] = g;
                    li["@hasImage"] = false;
				    groupList.Add(li);
                    groupChannels[g] = new List<Channel>();
                }
                groupChannels[g].Add(c);
            }
            base.Initialise();
            
            lazyLoadStatic = new NUtility.Controls.UiStatic("LazyLoadMetaData", new System.Collections.Hashtable(), skinHelper);
		}

        private MetadataEntity currentMetadata;

        private Thread workerThread;
        /// <summary>
        /// Starts the metadata thread only when none is recorded; after Deactivate clears the field
        /// the old loop exits, and the next Activate starts a fresh thread.
        /// </summary>
        public override void Activate() {
            if (workerThread == null) {
                workerThread = new Thread(WorkerThread);
                workerThread.Name = "OnDemand Metadata Thread";
                workerThread.IsBackground = true;
                workerThread.Start();
            }
            base.Activate();
        }

        /// <summary>
        /// Raw name of the row waiting for a metadata fetch; written by SelectedItem and read by
        /// the worker.
        /// </summary>
        private string lazyText;
		private Image previewImage;
        /// <summary>
        /// Time after which the worker should fetch metadata for lazyText; DateTime.MinValue means
        /// nothing is pending.
        /// </summary>
        private DateTime lazyLoad = DateTime.MinValue;

        public override void Deactivate()
        {
            // Clearing the field makes the worker's loop condition fail, which ends that thread
            // within about 100 ms.
            workerThread = null;
            base.Deactivate();
        }
        
        public override List<UiElement> GetRenderList()
        {
            List<UiElement> list = base.GetRenderList();
            // Adds the preview panel's elements to those of the base list.
            list.AddRange(lazyLoadStatic.GetRenderList());
            return list;
        }
        
        /// <summary>
        /// Matches "SEASON" plus optional digits at the end, e.g. "SHOW SEASON 2".
        /// </summary>
        private Regex endsWithSeasonRegex = new Regex("SEASON \\d*$");
        /// <summary>
        /// Four digits at the end of the name.
        /// </summary>
        private Regex endsWithYear1 = new Regex("\\d{4}$");
        /// <summary>
        /// Four digits in parentheses at the end of the name.
        /// </summary>
        private Regex endsWithYear2 = new Regex("\\(\\d{4}\\)$");
        /// <summary>
        /// Unanchored, so it finds an episode marker anywhere, e.g. "S03E07" inside "Show - S03E07
        /// Extra".
        /// </summary>
        private Regex seasonEpisodeRegex = new Regex("S(?<season>\\d{1,2})\\s?E(?<episode>\\d{1,2})");
        
        /// <summary>
        /// Does two jobs each frame: refreshes the preview panel when the selection's metadata
        /// changes, and polls a pending playback recording.
        /// </summary>
        public override bool NeedsRendering() {
            if (currentMetadata != null &&
                uiList.GetSelectedObject() is ListItem) {
                // "@hash" on the selected row holds the description last pushed to the panel, so
                // the panel is rebuilt only once per new description.
                string hash = (string)((ListItem)uiList.GetSelectedObject())["@hash"];
                string description = currentMetadata.description;
                string preview = currentMetadata.posterURL;
                MetadataEpisode me = null;
                // An episode is looked up only when SelectedItem parsed a season or episode; its
                // description then stands in for the show's.
                if (selectedEpisode != 0 || selectedSeason != 0) {
                    foreach (MetadataEpisode mEpisode in currentMetadata.episodes) {
                        if (mEpisode.season == selectedSeason && mEpisode.episode == selectedEpisode) {
                            me = mEpisode;
                            description = mEpisode.episodeDescription;
                            break;
                        }
                    }
                }

                if (hash != description) {
					previewImage = ImageCache.FromFile(preview);
					string newDescription = currentMetadata.description;
					string title = currentMetadata.title;
                    // A matching episode supplies the description and, when not empty, the title.
                    if (me != null) {
                        newDescription = me.episodeDescription;
                        if (me.episodeTitle != "") {
							title = me.episodeTitle;
                        }
                    } 
					Hashtable args = new Hashtable();
					args["@name"] = title;
					args["@previewImage"] = previewImage;
                    args["@previewFileName"] = preview;
					args["@hash"] = description;
                    args["@description"] = newDescription;
                    // Panel flag set when the description is under 200 characters.
                    if (newDescription.Length < 200) {
						args["@hasShortDescription"] = true;
					} else {
						args["@hasShortDescription"] = false;
					}
					lazyLoadStatic.Args = args;
                    // The base result is ignored and true returned to force a redraw; autoplay
                    // polling waits until the next frame.
                    base.NeedsRendering();
                    ((ListItem)uiList.GetSelectedObject())["@hash"] = description;
                    return true;
                }
            }
            // autoplayTime is set 3 seconds after scheduling, so polling begins then and repeats
            // each frame, reloading the recording every time.
            if (autoplayTime != DateTime.MinValue && autoplayTime < DateTime.Now) {
                autoplayRecording = ScheduledRecording.LoadByOID(autoplayRecording.OID);
                if (autoplayRecording != null) {
                    if (autoplayRecording.Status == RecordingStatus.Failed) {
                        PluginHelperFactory.GetPluginHelper().ShowMessage(autoplayRecording.FailureReason);
                        autoplayTime = DateTime.MinValue;
                    } else if (autoplayRecording.Status == RecordingStatus.InProgress && autoplayRecording.Filename != null) {
                        if (File.Exists(autoplayRecording.Filename)) {
                            FileInfo fi = new FileInfo(autoplayRecording.Filename);
                            // Playback starts once the file exceeds 256 * 1024 = 262,144 bytes.
                            if (fi.Length > 256 * 1024) {
                                PluginHelperFactory.GetPluginHelper().ShowMessage("");
                                // Metadata is passed to the player only when the channel name
                                // contains the current title, and cover art, title and description
                                // only when a poster URL is set.
                                if(currentMetadata != null && autoplayChannel.Name.Contains(currentMetadata.title)) {
                                    Hashtable meta = new Hashtable();
                                    if (currentMetadata.posterURL != null && currentMetadata.posterURL != "") {
                                        meta["@coverArt"] = previewImage;
										meta["@title"] = currentMetadata.title;
										meta["@description"] = currentMetadata.description;
                                    }
                                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(autoplayRecording.Filename, meta);
                                } else {
									PluginHelperFactory.GetPluginHelper().PlayVideoFile(autoplayRecording.Filename);
                                }
                                // Clearing autoplayTime stops polling; playing lets Notify clean
                                // up the recording when playback ends.
                                autoplayURL = null;
                                autoplayChannel = null;
                                autoplayTime = DateTime.MinValue;
                                playing = true;
                            } 
                            // An empty file 35 seconds past autoplayTime, about 38 seconds after
                            // activation, cancels the recording.
                            if (fi.Length == 0 && autoplayTime.AddSeconds(35) < DateTime.Now) {
	                            PluginHelperFactory.GetPluginHelper().ShowMessage("The stream is taking too long to start. Cancelling...\r\n[" + autoplayChannel.Name + "]");
                                RecordingServiceProxy.GetInstance().CancelRecording(autoplayRecording);
                                autoplayURL = null;
                                autoplayChannel = null;
                                autoplayTime = DateTime.MinValue;
                            }
                        } else {
                            // The same 35-second limit applies while the recording has no file
                            // yet.
                            if (autoplayTime.AddSeconds(35) < DateTime.Now) {
								PluginHelperFactory.GetPluginHelper().ShowMessage("The stream is taking too long to start. Cancelling...\r\n[" + autoplayChannel.Name + "]");
								RecordingServiceProxy.GetInstance().CancelRecording(autoplayRecording);
                                autoplayURL = null;
                                autoplayChannel = null;
                                autoplayTime = DateTime.MinValue;
                            }
                        }
                    } else {
                        // Any other status keeps the waiting message shown while polling
                        // continues.
                        if (autoplayTime < DateTime.Now) {
							PluginHelperFactory.GetPluginHelper().ShowMessage(
								"Waiting for stream...\r\n[" +
								autoplayChannel.Name + "]");
						}
					}
                } else {
                    // A recording that can no longer be loaded ends polling.
                    autoplayTime = DateTime.MinValue;
                }
            }
                
            return base.NeedsRendering();
        }

        /// <summary>
        /// Polls every 100 ms and runs only while the workerThread field still refers to this
        /// thread.
        /// </summary>
        public void WorkerThread() {
            while (workerThread == Thread.CurrentThread) {
                if (lazyLoad != DateTime.MinValue && lazyLoad < DateTime.Now) {
                    string title = null;
                    // Takes the pending text and clears the request under the same lock that
                    // SelectedItem writes with, so a selection made during a fetch queues another
                    // one.
                    lock (this) {
                        title = lazyText;
                        lazyLoad = DateTime.MinValue;
                    }
                    if (title != null) {
                        // Unlike SelectedItem, removes the episode marker before the season and
                        // year suffixes: "Show - S02E05 (720)" becomes "Show - S02E05", then
                        // "Show".
                        title = title.Replace("(720)", "").Trim();
                        title = title.Replace("(1080)", "").Trim();

                        Match match;
                        if (seasonEpisodeRegex.IsMatch(title)) {
                            match = seasonEpisodeRegex.Match(title);
                            var season = match.Groups["season"].Value;
                            var episode = match.Groups["episode"].Value;
                            title = title.Substring(0, match.Index).Trim();
                            if (title.EndsWith(" -")) {
                                title = title.Substring(0, title.Length - 2);
                                title = title.Trim();
                            }                            
                        }
                        if (endsWithSeasonRegex.IsMatch(title)) {
                            if (title.Contains("SEASON")) {
                                title = title.Substring(0, title.IndexOf("SEASON")).Trim(); 
                            }
                        } else if (endsWithYear1.IsMatch(title) && title.Length > 4) {
                            title = title.Substring(0, title.Length - 4).Trim();
                        } else if (endsWithYear2.IsMatch(title) && title.Length > 6) {
                            title = title.Substring(0, title.Length - 6).Trim();
                        }
                        string lookupTitle = title;
                        // The lookup name can differ from the title kept on the metadata.
                        if (title == "GOT") {
                            lookupTitle = "Game Of Thrones";
                        }
                        
                        MetadataEntity metadata = MetadataManager.GetInstance().GetMetadataEntity(lookupTitle);
                        // The result is kept only if the current lazyText, possibly replaced by a
                        // newer selection, still contains the parsed title; its title is
                        // overwritten with the parsed one, which NeedsRendering shows and the
                        // autoplay check compares with channel names.
                        if (lazyText.Contains(title)) {
                            metadata.title = title;
                            currentMetadata = metadata;
                        }
                        Logger.Debug("metadata");
                    }
                }
                Thread.Sleep(100);
            }
        }

         protected override string[] GetButtonList() {
            // The only button is "Back".
            return new List<string> { "Back" }.ToArray();
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
			// Inside a group, Escape or Backspace returns to the group list; at the top level keys
			// go to the base class.
			if (activeGroup != null) {
				if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Back) {
                    activeGroup = null;
                    PopulateList();
                    return true;
                }
            }
            return base.OnKeyDown(e);
        }

        private string autoplayURL;
        private Channel autoplayChannel;
		private ScheduledRecording autoplayRecording = null;
        private bool playing = false;
        private DateTime autoplayTime = DateTime.MinValue;

        /// <summary>
        /// At the top level a row opens its group; inside a group ".." goes back and any other row
        /// starts playback of its channel.
        /// </summary>
        public override void ActivateItem(ListObject selectedObject) {

            if (activeGroup == null) {
                activeGroup = (string)selectedObject["@name"];
                PopulateList();
            } else {
                if ((string) selectedObject["@name"] == "..") {
                    activeGroup = null;
                    PopulateList();
                } else {
                    Channel c = (Channel)selectedObject["@channel"];
                    autoplayChannel = c;
                    PluginHelperFactory.GetPluginHelper().ShowMessage("Starting stream. Please wait...\r\n[" + c.Name + "]");
					// Records from now (UTC) for 45 minutes; the first poll waits 3 seconds, and a
					// null result from the service cancels polling.
					autoplayRecording = NShared.RecordingServiceProxy.GetInstance().ScheduleRecording(c.Name, c.OID, DateTime.Now.ToUniversalTime(), DateTime.Now.ToUniversalTime().AddMinutes(45), 0, 0, RecordingQuality.Good);
					autoplayTime = DateTime.Now.AddMilliseconds(3000);
					if(autoplayRecording == null)
					{
						PluginHelperFactory.GetPluginHelper().ShowMessage("Unable schedule VOD download. Unavailable IPTV tuner.");
						autoplayTime = DateTime.MinValue;
					}
                }
            }
        }

        /// <summary>
        /// Zero means no episode; set by SelectedItem and read by NeedsRendering.
        /// </summary>
        int selectedSeason = 0;
        int selectedEpisode = 0;

        /// <summary>
        /// Strips quality tags, then a season or year suffix, then an episode marker: "Show -
        /// S01E03 (1080)" gives season 1, episode 3 and title "Show".
        /// </summary>
        public override void SelectedItem(ListObject selectedObject) {
            selectedSeason = 0;
            selectedEpisode = 0;
            string title = (string)selectedObject["@name"];
			title = title.Replace("(720)", "").Trim();
			title = title.Replace("(1080)", "").Trim();
            if (endsWithSeasonRegex.IsMatch(title)) {
                if (title.Contains("SEASON")) {
                    title = title.Substring(0, title.IndexOf("SEASON")).Trim(); 
                }
			} else if (endsWithYear1.IsMatch(title) && title.Length > 4) {
				title = title.Substring(0, title.Length - 4).Trim();
			} else if (endsWithYear2.IsMatch(title) && title.Length > 6) {
				title = title.Substring(0, title.Length - 6).Trim();
			}
            
            if (seasonEpisodeRegex.IsMatch(title)) {
                Match match = seasonEpisodeRegex.Match(title);
                // The groups hold one or two digits, so the parse cannot fail.
                selectedSeason = Int32.Parse(match.Groups["season"].Value);
                selectedEpisode = Int32.Parse(match.Groups["episode"].Value);
                title = title.Substring(0, match.Index).Trim();
                if (title.EndsWith(" -")) {
                    title = title.Substring(0, title.Length-2);
                    title = title.Trim();
                }                            
            }
			// Cached metadata with a catalog is used at once; otherwise the fetch is pushed 700 ms
			// ahead, so each new selection restarts the delay and scrolling fetches only where it
			// stops.
			MetadataEntity met = MetadataManager.GetInstance().GetCachedMetadataEntity(title);
			if (met == null || !met.hasCatalog) {
				lock (this) {
					lazyLoad = DateTime.Now.AddMilliseconds(700);
					// The raw row name is stored; the worker repeats the cleanup itself.
					lazyText = (string)selectedObject["@name"];
				}
			} else {
				currentMetadata = met;
			}
            base.SelectedItem(selectedObject);
        }

        protected override void PopulateList() {
            if (activeGroup == null) {
                List<string> sortedKeys = new List<string>();
                foreach (string key in groupChannels.Keys) {
                    sortedKeys.Add(key);
                }
                // Groups are listed alphabetically, whatever order they were found in.
                sortedKeys.Sort();
                List<ListObject> list = new List<ListObject>();
                foreach (string key in sortedKeys) {
                    ListItem li = new ListItem();
                    li["@name"] = key;
                    li["@name2"] = key;
                    li["@previewImage"] = previewImage;
					li["@type"] = "item";
                    li["@callbackOnRender"] = this;
					li["@hasImage"] = false;
                    li["@isItem"] = true;
					li["@alreadyViewed"] = false;
					li["@previewFileName"] = "";
					li["@description"] = "";
					li["@hasShortDescription"] = false;
					list.Add(li);
                }
				// The top level selects the first group; group view selects index 1 to skip the
				// ".." row.
				uiList.SetListObjects(list, 0);
			} else {
				List<ListObject> list = new List<ListObject>();
                ListItem parentItem = new ListItem();
                parentItem["@name"] = "..";
                parentItem["@name2"] = "..";
                parentItem["@previewImage"] = previewImage;
                parentItem["@type"] = "item";
                parentItem["@callbackOnRender"] = this;
                parentItem["@hasImage"] = false;
                parentItem["@isItem"] = true;
                parentItem["@alreadyViewed"] = false;
                parentItem["@previewFileName"] = "";
                parentItem["@description"] = "";
                parentItem["@hasShortDescription"] = true;
                list.Add(parentItem);

                // Channels appear in the order Initialise added them.
                foreach (Channel channel in groupChannels[activeGroup]) {
					ListItem li = new ListItem();
					li["@name"] = channel.Name;
					li["@name2"] = channel.Name;
					li["@previewImage"] = previewImage;
					li["@type"] = "item";
					li["@callbackOnRender"] = this;
					li["@hasImage"] = false;
					li["@isItem"] = true;
					li["@alreadyViewed"] = false;
					li["@previewFileName"] = "";
					li["@description"] = "";
					li["@hasShortDescription"] = true;
                    // ActivateItem reads the channel back from "@channel".
                    li["@channel"] = channel;
                    list.Add(li);
                    }
				uiList.SetListObjects(list, 1);
			}
        }

        /// <summary>
        /// The rows name this screen as their "@callbackOnRender"; they are drawn as they are.
        /// </summary>
        public Hashtable UpdateOnRenderElement(Hashtable parameters)
        {
            return parameters;
        }

        /// <summary>
        /// Acts only when playback started by this screen stops; the recording is reloaded and, if
        /// still in progress, cancelled and then deleted after a 1.5-second pause.
        /// </summary>
        public void Notify(string eventName, object eventArg)
        {
            if (playing &&
                  eventName == "PLAYBACK_STOPPED" &&
				autoplayRecording != null) {
					autoplayRecording = ScheduledRecording.LoadByOID(autoplayRecording.OID);
					if (autoplayRecording != null && autoplayRecording.Status == RecordingStatus.InProgress) {
						RecordingServiceProxy.GetInstance().CancelRecording(autoplayRecording);
						Thread.Sleep(1500);
						RecordingServiceProxy.GetInstance().DeleteRecording(autoplayRecording);
                }
                // The reference is cleared even when the recording was not in progress and so was
                // neither cancelled nor deleted.
                autoplayRecording = null;
                playing = false;
            }
        }
    }
}
