/*
 * Lets the user browse the video folders named in the settings, shows per-entry metadata and fan
 * art, and starts playback of files, folders, DVD or Blu-ray structures and ISO images, asking
 * whether to resume when a saved position exists. Initialise reads the library roots and the
 * extension pattern from the settings, then loads the list. The render hook fills each entry's
 * metadata once, and activation either opens a details screen or plays the item. Answers from
 * resume prompts and from the metadata search popup come back through the two PluginCallback
 * methods. The overrideObject field lets a file chosen on a details screen take the place of the
 * list selection when its prompt answers.
 */
namespace LandaRia.Libraries
{
    #region References

    using System;
    using System.Collections;
    using System.Collections.Generic;

    using NShared;
    using NUtility;

    using System.Xml;
    using System.Drawing;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    using NUtility.Controls; using static NUtility.Controls.UiList;
    using NUtility.Base;

    #endregion

    /// <summary>
    /// Video library screen that also serves as the callback target for both details screens and
    /// for popups. The details screens report a chosen file through LibraryDetailsCallback, which
    /// routes it back into ActivateItem.
    /// </summary>
    public class VideoLibrary : BaseLibrary, LibraryDetailsScreenMultipleFiles.ILibraryDetailsCallback, LibraryDetailsScreenSingleFile.ILibraryDetailsCallback, IPluginCallback
    {
        #region Member Variables

        /// <summary>
        /// Time of the most recent selection change, used by NeedsRendering to wait before queuing
        /// fan art. DateTime.MinValue means no lookup is pending.
        /// </summary>
        private DateTime lastSelectionChange = DateTime.MinValue;
        /// <summary>
        /// Item built by a details-screen callback, kept so a later Resume or Restart answer plays
        /// that file instead of whatever is selected in the list. PluginCallback consumes it and
        /// sets it back to null.
        /// </summary>
        private ListItem overrideObject = null;

        #endregion

        #region Plugin Inteface

        public override string GetName()
        {
            return "Videos";
        }

        public override string GetDescription()
        {
            return "Watch your favourite videos";
        }

        /// <summary>
        /// Builds the button strip in a fixed order: Back and View, then Delete and MetaData, each
        /// added only when its setting is on. Both settings default to true when missing.
        /// </summary>
        public override String[] GetButtonList()
        {
            List<string> buttonsList = new List<string>();
            buttonsList.Add("Back");
            buttonsList.Add("View");

            if (SettingsHelper.GetInstance().GetSetting("/Settings/LibraryDirectories/AllowVideoDelete", true))
            {
                buttonsList.Add("Delete");
            }

            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/DownloadMetadata", true))
            {
                buttonsList.Add("MetaData");
            }

            return buttonsList.ToArray();
        }

        #endregion

        protected override bool TreatVideoTSAsDVD()
        {
            return true;
        }

        #region Base Library Inteface

        /// <summary>
        /// The order matters here: roots and the extension pattern must be set before
        /// base.Initialise and LoadList run, because listing and later playback both match file
        /// names against extensionRegEx.
        /// </summary>
        protected override void Initialise()
        {
            initialised = true;
            skinHelper = new SkinHelper("Videos\\Videos.xml");
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);

            // Each child element named "Directory" supplies a display name from its "name"
            // attribute and a root path from its text. Other child elements are skipped.
            XmlNode node = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary");
            foreach (XmlNode directoryNode in node)
            {
                if (directoryNode.Name == "Directory")
                {
                    String directoryName = directoryNode.Attributes["name"].InnerText;
                    String directoryRoot = directoryNode.InnerText;
                    
                    // Gives every stored root a trailing backslash, so "D:\Films" is kept as
                    // "D:\Films\".
                    if (!directoryRoot.EndsWith("\\"))
                    {
                        directoryRoot += "\\";
                    }
                    
                    // A repeated name is added to directoryRootNames a second time, while the
                    // dictionary keeps only the last path stored for it.
                    directoryRootNames.Add(directoryName);
                    directoryRoots[directoryName] = directoryRoot;
                }
            }

            // With exactly one configured root, the current directory is set to that root at once.
            if (directoryRoots.Count == 1)
            {
                currentDirectory = directoryRoots[directoryRootNames[0]];
            }

            // The "extensions" attribute is a regular expression. When it has no "lnk", "|lnk" is
            // inserted before each closing parenthesis, so "(avi|mkv)" becomes "(avi|mkv|lnk)" and
            // shortcut files are listed too. If there is no parenthesis, the pattern stays
            // unchanged.
            String extensionsInRegEx = node.Attributes["extensions"].InnerText;
            if (!extensionsInRegEx.Contains("lnk"))
            {
                extensionsInRegEx = extensionsInRegEx.Replace(")", "|lnk)");
            }
            // Every use of this pattern in this class tests a lower-cased path, so the pattern
            // itself must be written in lower case to match.
            extensionRegEx = new Regex(extensionsInRegEx);

            base.Initialise();
            LoadList();
        }

        /// <summary>
        /// Handles a mapped remote or keyboard command and returns whether the key counts as
        /// consumed. "Record" and "Trailer" return true, and so does Play with nothing selected.
        /// The ".." play-all path returns true. The other play paths return false, and so does any
        /// command not listed here.
        /// </summary>
        public bool HandleCommand(string command)
        {
            bool returnValue = true;

            switch (command)
            {
                case "Trailer":
                    break;
                case "PausePlay":
                case "Play":
                    {
                        // With no selection the switch exits early while returnValue is still
                        // true, so the key is reported as handled.
                        ListObject selectedObject = uiList.GetSelectedObject();
                        if (selectedObject == null)
                        {
                            break;
                        }

                        if (selectedObject is ListContainer)
                        {
                            string directory = (string)selectedObject.properties["@directory"];
                            // Playing the ".." entry queues every file item of the current list as
                            // one playlist. Sub-folder entries are left out.
                            if (directory == "..")
                            {
                                long index = 0;
                                SortedDictionary<long, ListObject> playObjects = new SortedDictionary<long, ListObject>();
                                foreach (ListObject listObject in uiList.GetListObjects())
                                {
                                    if (listObject is ListItem)
                                    {
                                        string id = (string)listObject.properties["@file"];
                                        DateTime lastPlayTime = PlaybackPositionHelper.GetLastPlaybackDate(id);

                                        // Items never played keep their list index as the key.
                                        // Played items get their last play time in ticks divided
                                        // by 1000, which is far larger than any index. Example: an
                                        // unplayed item at index 2 gets key 2, so it sorts ahead
                                        // of every played item. The SortedDictionary then
                                        // enumerates unplayed items in list order first, followed
                                        // by played ones from oldest to newest play. An item whose
                                        // key equals an earlier one replaces that entry.
                                        long sortKey = index;
                                        if (lastPlayTime != DateTime.MinValue)
                                        {
                                            sortKey = lastPlayTime.Ticks / 1000L;
                                        }

                                        // we unreverse recently viewed so we can use it as the meta ordering
                                        playObjects[sortKey] = listObject;
                                    }

                                    // The index advances for containers too, so the keys of
                                    // unplayed items follow their positions in the full list.
                                    index++;
                                }

                                // Keys are read in ascending order, which gives the playlist order
                                // worked out above.
                                if (playObjects.Count > 0)
                                {
                                    List<string> mediaFiles = new List<string>();
                                    foreach (long key in playObjects.Keys)
                                    {
                                        mediaFiles.Add((string)playObjects[key].properties["@file"]);
                                    }

                                    if (mediaFiles.Count > 0)
                                    {
                                        PluginHelperFactory.GetPluginHelper().PlayVideoFiles(mediaFiles);
                                    }
                                }

                                // Returns straight away, skipping the returnValue = false below,
                                // so this path reports the key as consumed.
                                return true;
                            }
                            else
                            {
                                // Only files directly in the folder are matched. Files in
                                // sub-folders are not part of this playlist.
                                string[] dirFiles = Directory.GetFiles(directory);
                                List<string> mediaFiles = new List<string>();
                                foreach (string file in dirFiles)
                                {
                                    if (extensionRegEx.IsMatch(file.ToLower()))
                                    {
                                        mediaFiles.Add(file);
                                    }
                                }

                                // When no file matches but a "video_ts" sub-folder exists, the
                                // folder is played as a DVD. When neither is present, nothing
                                // plays.
                                if (mediaFiles.Count == 0)
                                {
                                    if (Directory.Exists(directory + "\\video_ts"))
                                    {
                                        PluginHelperFactory.GetPluginHelper().PlayDVD(directory + "\\video_ts\\");
                                    }
                                }
                                else
                                {
                                    PluginHelperFactory.GetPluginHelper().PlayVideoFiles(mediaFiles);
                                }
                            }
                        }
                        else
                        {
                            // A single file item goes through the same activation as a click,
                            // including the resume prompt.
                            ActivateItem(selectedObject);
                        }

                        returnValue = false;
                        break;
                    }
                // Record acts as a shortcut for the Delete button, but only when video deletion is
                // enabled.
                case "Record":
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/LibraryDirectories/AllowVideoDelete", true))
                    {
                        ButtonStripCallback("Delete");
                    }
                    break;
                // Unknown commands are not consumed, so OnKeyDown reports the key as unprocessed.
                default:
                    returnValue = false;
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// The base class gets the key first. Only when it declines is the key translated into a
        /// command for HandleCommand.
        /// </summary>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            // give base plugin chance if it wants the KeyDown instead
            bool key_processed = base.OnKeyDown(e);
            if (!key_processed)
            {
                // if not then use our handler as we might want the KeyDown
                string command = LandaRia.Utility.CommandHelper.GetInstance().GetCommand("LiveTV", e);

                // Commands come from the "LiveTV" key mapping. A key with no mapping yields null
                // and stays unprocessed.
                if (command != null)
                {
                    key_processed = HandleCommand(command);
                }
            }

            return key_processed;
        }

        /// <summary>
        /// Receives the answer from the resume prompt opened in ActivateItem. Resume plays from the
        /// saved position and Restart clears that position and plays from the start. Any other
        /// source or command goes to the base class.
        /// </summary>
        public override void PluginCallback(object source, string command, object args)
        {

            string file = null;
            int selectedIndex = uiList.GetSelectionIndex();
            ListObject selectedObject = uiList.GetSelectedObject();
            // A file chosen on a details screen wins over the list selection. It is cleared on
            // first use, so a later callback falls back to the list.
            if (overrideObject != null)
            {
                selectedObject = overrideObject;
                overrideObject = null;
            }

            // Containers give no file, so a Resume or Restart answer for them falls through to the
            // base class.
            if (selectedObject != null && selectedObject is ListItem)
            {
                file = (string)selectedObject.properties["@file"];
            }

            if (file != null && source is NUtility.Base.SimpleMessageBox && command == "Resume")
            {
                int duration = 0;
                int lastPlayed = PlaybackPositionHelper.GetPlaybackPosition(file, out duration);

                // since we have to use a VideoPlayer for this we get different behaviour (and we're going to
                // have to defer the seek until a bit after VMR startup)

                // it would be nice to know this for all video files but don't know what
                // drives this code path so can only guarantee this behaviour for MVP sessions
                //
                // PCH/MVPv1 behaviour can presumably also follow this same path 
                if (PluginHelperFactory.GetPluginHelper().GetClientIdentifier().StartsWith("PCH-") ||
                    PluginHelperFactory.GetPluginHelper().GetClientIdentifier().StartsWith("MVP-"))
                {
                    // For client identifiers starting with "PCH-" or "MVP-", playback starts
                    // first. The resume point is then handed to the active VideoPlayer with a
                    // deadline in the future, so the seek happens after startup rather than at
                    // once. If the active player is not a VideoPlayer, no seek is scheduled.
                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(file);
                    Players.BasePlayer activePlayer = MVP.MVPServerForm.GetInstance().GetActivePlayer();
                    if (activePlayer != null && activePlayer is Players.VideoPlayer)
                    {
                        // The delay comes from PreResumeDelay in milliseconds and defaults to 500.
                        // With 500, the seek is due half a second after this call.
                        int resumeDelay = SettingsHelper.GetInstance().GetSetting("/Settings/General/PreResumeDelay", 500);
                        Logger.Debug("Scheduling deferred skip to occur in " + resumeDelay + "ms");
                        ((Players.VideoPlayer)activePlayer).SetResume(DateTime.Now.AddMilliseconds(resumeDelay), lastPlayed);
                    }
                }
                else
                {

                    // Other clients get the position as a RESUME_FROM playback parameter.
                    Hashtable parameters = new Hashtable();
                    parameters["RESUME_FROM"] = lastPlayed;
                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(file, parameters);

                    // For files not ending in ".ts", the position is also set through the playback
                    // proxy once play has started. ".ts" files rely on the parameter alone.
                    if (!file.EndsWith(".ts"))
                    {
                        IPlaybackProxy proxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
                        if (proxy != null)
                        {
                            proxy.SetPosition(lastPlayed);
                        }
                    }
                }
            }
            else if (file != null && source is NUtility.Base.SimpleMessageBox && command == "Restart")
            {
                // Restart deletes the saved position before playing, so the file is not offered
                // for resume again until a new position is stored.
                PlaybackPositionHelper.DeletePlaybackPosition(file);

                PluginHelperFactory.GetPluginHelper().PlayVideoFile(file);
            }
            else
            {
                // Anything not handled here, including Resume or Restart without a file, goes to
                // the base class.
                base.PluginCallback(source, command, args);
            }
        }

        /// <summary>
        /// Chooses between a details screen and direct playback. When metadata screens are enabled
        /// and the selection is a container with metadata, a folder holding one film, a DVD
        /// structure or a set of files opens the matching details screen and returns. Every other
        /// case goes to the base activation and then, for file items, to the playback logic below.
        /// </summary>
        public override void ActivateItem(ListObject selectedObject)
        {
            // if metadata screens are on, try and guess the view to use
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/ShowMetadataScreensInVideoLibrary", true))
            {
                // The "@type" and "@hasMetaDataAndDescription" values read here are filled in by
                // UpdateOnRenderElement.
                if ((string)selectedObject.properties["@type"] == "container")
                {
                    // if the container has metadata (implying a media folder with a metadata.xml or similar file)
                    if ((bool)selectedObject.properties["@hasMetaDataAndDescription"])
                    {
                        // then check for a single media file
                        string directory = (string)selectedObject.properties["@directory"];
                        // Sub-folders are listed only when the container has metadata, so this
                        // touches the disk only for likely film folders.
                        string[] directories = Directory.GetDirectories(directory);
                        List<string> otherDirectories = new List<string>();
                        if (directories.Length > 0)
                        {
                            foreach (string dir in directories)
                            {
                                // Matching is case-sensitive, so a lowercase "video_ts" is one of the
                                // other directories.
                                string name = dir.Substring(dir.LastIndexOf('\\') + 1);

                                // DVD parts and fan-art folders do not count. Any other sub-folder
                                // marks the container as a collection rather than a single title,
                                // so no details screen is chosen for it.
                                if (!name.Contains("VIDEO_TS") && !name.Contains("AUDIO_TS") && !name.Contains("extrafanart") && !name.Contains("extrathumbs"))
                                {
                                    otherDirectories.Add(name.ToUpper());
                                }
                            }
                        }

                        // Only a folder with no counted sub-folders is examined as a single title.
                        if (otherDirectories.Count == 0)
                        {

                            string[] baseFiles = Directory.GetFiles(directory);
                            List<string> files = new List<string>();
                            foreach (string file in baseFiles)
                            {
                                if (extensionRegEx.IsMatch(file.ToLower()))
                                {
                                    files.Add(file);
                                }
                            }

                            // confirm a video_ts structure
                            if (directories.Length == 2)
                            {
                                // Exactly two sub-folders, one of them containing "VIDEO_TS" in
                                // its path, count as a DVD layout. A typical case is VIDEO_TS with
                                // AUDIO_TS. The details screen then gets the folder itself instead
                                // of a file.
                                if (directories[0].Contains("VIDEO_TS") || directories[1].Contains("VIDEO_TS"))
                                {
                                    LibraryDetailsScreenSingleFile detailsScreen = new LibraryDetailsScreenSingleFile(directory, this, this, fanArtElement);
                                    NUtility.PluginHelperFactory.GetPluginHelper().ActivateScreen(detailsScreen);
                                    return;
                                }
                            }

                            // just remove the trailers from the possibilities
                            if (files.Count == 2)
                            {
                                // With two media files, one may be the other's trailer, and the
                                // trailer is dropped. Example: if files[0] is
                                // "C:\M\Film-trailer.avi", the check builds
                                // "C:\M\Film-trailer.avi" from files[1] "C:\M\Film.avi". That file
                                // exists, so index 0 is removed.
                                string firstFile = files[0];
                                if (firstFile.Contains("-trailer."))
                                {
                                    firstFile = files[1];
                                    // Only the file's own extension is swapped, so a path that
                                    // contains the extension elsewhere keeps that part.
                                    string trailerFile = Path.ChangeExtension(firstFile, null) + "-trailer" + Path.GetExtension(firstFile);
                                    if (File.Exists(trailerFile))
                                    {
                                        // The trailer is dropped only when the trailer name built
                                        // from the other file really exists. Otherwise both files
                                        // stay, and the multiple-files screen is used.
                                        files.RemoveAt(0);
                                    }
                                }
                                else
                                {
                                    // deal with root directory case, where we can rely on file names at least
                                    string trailerFile = Path.ChangeExtension(firstFile, null) + "-trailer" + Path.GetExtension(firstFile);
                                    if (File.Exists(trailerFile))
                                    {
                                        // When the first file is the main film, its own trailer
                                        // name is checked, and the second file is removed if that
                                        // trailer exists.
                                        files.RemoveAt(1);
                                    }
                                }
                            }

                            // One remaining file opens the single-file details screen for it.
                            if (files.Count == 1)
                            {
                                // don't go via metadata screen when there's a VIDEO_TS
                                Logger.Debug("leaf check identifies single file");
                                LibraryDetailsScreenSingleFile detailsScreen = new LibraryDetailsScreenSingleFile(files[0], this, this, fanArtElement);
                                NUtility.PluginHelperFactory.GetPluginHelper().ActivateScreen(detailsScreen);
                                return;
                            }
                            else if (files.Count > 0)
                            {
                                Logger.Debug("leaf check identifies " + files.Count + " files");
                                // Sorted by full path so parts appear in name order on the
                                // multiple-files screen.
                                files.Sort();
                                LibraryDetailsScreenMultipleFiles detailsScreen = new LibraryDetailsScreenMultipleFiles(files, this, this, fanArtElement);
                                NUtility.PluginHelperFactory.GetPluginHelper().ActivateScreen(detailsScreen);
                                return;
                            }
                        }
                    }

                }
            }

            // for the case when there's a container with no metadata, weird collection of files and folders, or the metadata screens are turned off

            base.ActivateItem(selectedObject);

            // Reached when the metadata screens are off, for containers without metadata, for
            // folders with other sub-folders or with no media files, and for plain items. Only
            // items are played below.
            if ((string)selectedObject.properties["@type"] == "item")
            {
                string file = (string)selectedObject.properties["@file"];
                // A ".dvd" entry plays the DVD from the item's directory, not from the entry's own
                // path.
                if (file.ToLower().EndsWith(".dvd"))
                {
                    PluginHelperFactory.GetPluginHelper().PlayDVD((string)selectedObject.properties["@directory"]);
                }
                else if (file.ToLower().EndsWith(".blu-ray"))
                {
                    // A ".blu-ray" entry plays the index.bdmv in its directory. If that file is
                    // missing, nothing plays.
                    string indexFile = (string)selectedObject.properties["@directory"] + "\\index.bdmv";
                    if (File.Exists(indexFile))
                    {
                        PluginHelperFactory.GetPluginHelper().PlayVideoFile(indexFile);
                    }
                }
                else if (file.ToLower().EndsWith(".iso"))
                {
                    // ISO images are handed to DVD playback with the image path itself.
                    PluginHelperFactory.GetPluginHelper().PlayDVD(file);
                }
                else
                {
                    // Gets the saved position and the duration, in the same units, and reports the
                    // duration through the out parameter. A file never played comes back with
                    // position 0 and so goes to the plain play branch.
                    int duration = 0;
                    int lastPlayed = PlaybackPositionHelper.GetPlaybackPosition(file, out duration);

                    bool doResume = true;

                    // Clients whose identifier starts with "MVP-" are offered resume only for
                    // ".mpg" and ".ts" files.
                    if (PluginHelperFactory.GetPluginHelper().GetClientIdentifier().StartsWith("MVP-") &&
                        (!file.ToLower().EndsWith(".mpg") && !file.ToLower().EndsWith(".ts")))
                    {
                        doResume = false;
                    }

                    // Turning PromptForResumeDVD off stops the prompt for all files. Quiet resume
                    // from a details screen is not affected.
                    if (!SettingsHelper.GetInstance().GetSetting("/Settings/General/PromptForResumeDVD", true))
                    {
                        doResume = false;
                    }

                    bool resumeNearEnd = false;
                    // A position within 15 of the duration counts as finished. Example: duration
                    // 3600 and position 3590 give 3605 > 3600, so the file plays from the start
                    // without a prompt.
                    if (lastPlayed + 15 > duration)
                    {
                        resumeNearEnd = true;
                    }

                    // Items carrying "@quietResume" come from a details screen that already asked
                    // the user. In that case the prompt is skipped, as are the MVP, setting and
                    // near-end checks. A position of 10 or less counts as unplayed.
                    if (lastPlayed != 0 && lastPlayed > 10 && selectedObject.properties.ContainsKey("@quietResume"))
                    {
                        // False means the user chose to start over, so the file plays without a
                        // resume point.
                        if (!(bool)selectedObject["@quietResume"])
                        {
                            PluginHelperFactory.GetPluginHelper().PlayVideoFile((String)selectedObject.properties["@file"]);
                        }
                        else
                        {

                            // True resumes straight away by the same means as the non-MVP Resume
                            // branch of PluginCallback: a RESUME_FROM parameter, plus a proxy seek
                            // for files not ending in ".ts".
                            Hashtable parameters = new Hashtable();
                            parameters["RESUME_FROM"] = lastPlayed;
                            PluginHelperFactory.GetPluginHelper().PlayVideoFile(
                                (String)selectedObject.properties["@file"],
                                parameters
                                );
                            if (!file.EndsWith(".ts"))
                            {
                                IPlaybackProxy proxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
                                if (proxy != null)
                                {
                                    proxy.SetPosition(lastPlayed);
                                }
                            }
                        }
                    }
                    else if (lastPlayed != 0 && lastPlayed > 10 && doResume == true && !resumeNearEnd)
                    {
                        // Asks whether to resume or restart. The answer arrives later in
                        // PluginCallback as "Resume" or "Restart", because this object is the
                        // box's callback.
                        Logger.Debug("File previously played to: " + lastPlayed);
                        Hashtable parameters = new Hashtable();
                        parameters["@message"] = skinHelper.GetTranslation("Do you want to resume or restart playback of:") + " \r\n\r\n" + Path.GetFileName(file);

                        SimpleMessageBox box = new SimpleMessageBox(parameters, "Resume", "Restart", this);

                        PluginHelperFactory.GetPluginHelper().ActivatePopup(box);
                    }
                    else
                    {
                        // Plain play from the start covers a file never played, a position of 10
                        // or less, a prompt that was turned off, and a file near its end.
                        Logger.Debug("File not previously played (pos:" + lastPlayed + ", dur:" + duration + ")");
                        PluginHelperFactory.GetPluginHelper().PlayVideoFile((String)selectedObject.properties["@file"]);
                    }
                }
                // Clears any earlier override. LibraryDetailsCallback sets the override again
                // after this method returns, so a pending prompt still sees the details-screen
                // item.
                overrideObject = null;
            }
        }

        /// <summary>
        /// Fills the skin values for one list entry before it is drawn. The work is done once per
        /// entry, since GOT_METADATA marks the hashtable as filled and later calls return it
        /// unchanged. Items take metadata from their file. Containers take it from their directory
        /// or, for a leaf folder without metadata, from its single media file.
        /// </summary>
        public override Hashtable UpdateOnRenderElement(Hashtable parameters)
        {

            if ((string)parameters["@type"] == "item")
            {
                string file = (string)parameters["@file"];

                // only load image info once, it's a little slow
                if (!parameters.ContainsKey("GOT_METADATA"))
                {
                    // Item metadata is looked up by the file path.
                    MetaDataHelper helper = MetaDataHelper.GetMetaData(file);
                    parameters["@alreadyViewed"] = false;
                    try
                    {
                        // An item counts as viewed when the file exists and a last play date is
                        // recorded. Any exception leaves it marked as not viewed.
                        if (File.Exists(file) && PlaybackPositionHelper.GetLastPlaybackDate(file) != DateTime.MinValue)
                        {
                            parameters["@alreadyViewed"] = true;
                        }
                    }
                    catch (Exception)
                    {
                    }


                    parameters["@title"] = helper.Title;
                    parameters["@subtitle"] = helper.Subtitle;
                    parameters["@description"] = helper.Description;
                    parameters["@duration"] = helper.Duration;
                    parameters["@year"] = helper.Year;
                    parameters["@genre"] = helper.Genre;
                    parameters["@rating"] = helper.Rating;
                    parameters["@hasMetaData"] = helper.HasMetaData;
                    // For items, the description flag simply mirrors HasMetaData. Containers
                    // compute it separately below.
                    parameters["@hasMetaDataAndDescription"] = helper.HasMetaData;
                    parameters["@hasImage"] = helper.HasImage;
                    parameters["@isFolderWithNoPreviewImage"] = false;
                    parameters["@hasMetaDataAndImage"] = (helper.HasMetaData && helper.HasImage);
                    parameters["@hasMetaDataAndNoImage"] = (helper.HasMetaData && !helper.HasImage);
                    parameters["@hasImageAndNoMetaData"] = (!helper.HasMetaData && helper.HasImage);
                    parameters["@hasNeitherMetaDataAndImage"] = (!helper.HasMetaData && !helper.HasImage);

                    // Without its own image, an item still counts as having one if its directory
                    // holds folder.jpg or folder.png. The combined image and metadata flags above
                    // are not recomputed, so they still reflect the item's own image.
                    if (!helper.HasImage)
                    {
                            string directory = (string)parameters["@directory"];
                            if (!directory.EndsWith("\\"))
                            {
                                directory += "\\";
                            }

                            if (File.Exists(directory + "folder.jpg") || File.Exists(directory + "folder.png"))
                            {
                                parameters["@hasImage"] = true;
                            }
                    }

                    // Marks the entry as filled, so the file system is not checked again on each
                    // redraw.
                    parameters["GOT_METADATA"] = "done";
                }
            }
            else if ((string)parameters["@type"] == "container")
            { // use folder.jpg for directory previews
                string directory = (string)parameters["@directory"];

                // only load image info once, it's a little slow
                if (!parameters.ContainsKey("GOT_METADATA"))
                {
                    // FORCE_REFRESH clears the cached metadata for this directory before the
                    // lookup, and the flag is removed so the reload happens once.
                    if (parameters.ContainsKey("FORCE_REFRESH"))
                    {
                        MetaDataHelper.ClearMetaDataCacheFor(directory);
                        parameters.Remove("FORCE_REFRESH");
                    }

                    bool hasFullDesc = false;
                    // hasFullDesc starts true only when the directory has its own metadata.
                    // Otherwise it can still become true from the media file below.
                    MetaDataHelper helper = MetaDataHelper.GetMetaData(directory);
                    if (helper.HasMetaData)
                    {
                        hasFullDesc = true;
                    }

                    // deal with scene release dirs, look for an NFO and use
                    // for this container if no metadata has been provided in directory
                    if (!helper.HasMetaData && directory.Length > 4)
                    {
                        // A folder with no sub-folders and no metadata borrows the metadata of its
                        // film file. Any exception while listing leaves the directory's own,
                        // empty, metadata in place.
                        try
                        {
                            if (Directory.GetDirectories(directory).Length == 0)
                            {
                                if (!directory.EndsWith("\\"))
                                {
                                    directory += "\\";
                                }
                                string[] files = Directory.GetFiles(directory);
                                List<string> mediaFiles = new List<string>();
                                foreach (string f in files)
                                {
                                    if (extensionRegEx.IsMatch(f.ToLower()))
                                    {
                                        mediaFiles.Add(f);
                                    }
                                }

                                string metaFile = null;
                                // One media file is used directly. With two, the one without
                                // "-trailer" in its path is chosen, and with three or more nothing
                                // is borrowed. Example: "Film.avi" and "Film-trailer.avi" listed
                                // in that order give "Film.avi".
                                if (mediaFiles.Count == 1)
                                {
                                    metaFile = mediaFiles[0];
                                }
                                else if (mediaFiles.Count == 2)
                                {
                                    if (mediaFiles[0].Contains("-trailer"))
                                    {
                                        metaFile = mediaFiles[1];
                                    }
                                    else
                                    {
                                        metaFile = mediaFiles[0];
                                    }
                                }

                                if (metaFile != null)
                                {
                                    // From here on the container shows the media file's title,
                                    // image and other values instead of the folder's.
                                    helper = MetaDataHelper.GetMetaData(metaFile);
                                    // A non-empty description from the file is enough for the
                                    // details screen logic in ActivateItem to treat this folder as
                                    // having metadata.
                                    if (helper.Description != "")
                                    {
                                        hasFullDesc = true;
                                    }

                                    try
                                    {
                                        // The file's image is copied as folder.jpg or folder.png,
                                        // keeping the jpg or png ending, but only when neither
                                        // file exists yet, so an existing folder image is never
                                        // overwritten. Copy errors are ignored.
                                        if (helper.HasImage && !File.Exists(directory + "folder.jpg") && !File.Exists(directory + "folder.png") && File.Exists(helper.ImageFile))
                                        {
                                            if (helper.ImageFile.EndsWith("jpg"))
                                            {
                                                File.Copy(helper.ImageFile, directory + "folder.jpg");
                                            }
                                            else if (helper.ImageFile.EndsWith("png"))
                                            {
                                                File.Copy(helper.ImageFile, directory + "folder.png");
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Containers are never marked as viewed.
                    parameters["@alreadyViewed"] = false;
                    parameters["@title"] = helper.Title;
                    parameters["@subtitle"] = helper.Subtitle;
                    parameters["@description"] = helper.Description;
                    parameters["@duration"] = helper.Duration;
                    parameters["@year"] = helper.Year;
                    parameters["@genre"] = helper.Genre;
                    parameters["@rating"] = helper.Rating;
                    parameters["@hasMetaData"] = helper.HasMetaData;
                    parameters["@hasMetaDataAndDescription"] = hasFullDesc;
                    parameters["@hasImage"] = helper.HasImage;
                    // Set true first and cleared below when an image was found.
                    parameters["@isFolderWithNoPreviewImage"] = true;   // only relevant for folders, ie VideoLibrary
                    if (helper.HasImage)
                    {
                        parameters["@isFolderWithNoPreviewImage"] = false;
                    }
                    parameters["@hasMetaDataAndImage"] = (helper.HasMetaData && helper.HasImage);
                    parameters["@hasMetaDataAndNoImage"] = (helper.HasMetaData && !helper.HasImage);
                    parameters["@hasImageAndNoMetaData"] = (!helper.HasMetaData && helper.HasImage);
                    parameters["@hasNeitherMetaDataAndImage"] = (!helper.HasMetaData && !helper.HasImage);
                    parameters["GOT_METADATA"] = "done";

                    // The ".." parent entry never shows an image, even when the parent directory's
                    // metadata has one.
                    if ((string)parameters["@directory"] == "..")
                    {
                        parameters["@hasImage"] = false;
                    }

                }
            }

            return parameters;
        }

        public override bool OnClick(PointF location)
        {
            return base.OnClick(location);
        }

        /// <summary>
        /// Debounces the fan-art lookup: 800 ms after the last selection change, the selected
        /// folder's cached fan-art URL is queued once. Example: moving through five folders quickly
        /// queues only the one you stop on. Resetting to MinValue stops the same lookup from
        /// running again on the next frame.
        /// </summary>
        public override bool NeedsRendering()
        {
            // give the fanart loader some time to get info
            if (lastSelectionChange != DateTime.MinValue && lastSelectionChange.AddMilliseconds(800) < DateTime.Now)
            {
                if (SettingsHelper.GetInstance().GetSetting("/Settings/General/ShowFanArtForSubDirectories", true))
                {
                    ListObject selectedObject = uiList.GetSelectedObject();
                    if (selectedObject != null && selectedObject.properties.ContainsKey("@directory"))
                    {
                        string selectedFolder = (string)selectedObject.properties["@directory"];
                        if (selectedFolder != "..")
                        {
                            // Reads only the metadata manager's cache for the folder path. A
                            // folder with no fan-art URL queues nothing.
                            MetadataEntity entity = MetadataManager.GetInstance().GetCachedMetadataEntity(selectedFolder);
                            if (entity.fanartURL != null)
                            {
                                fanArtFiles.Enqueue(entity.fanartURL);
                            }
                        }
                    }
                }

                lastSelectionChange = DateTime.MinValue;
            }

            return base.NeedsRendering();
        }

        /// <summary>
        /// Records the time of the change so NeedsRendering can start the delayed fan-art lookup.
        /// </summary>
        public override void SelectedItem(ListObject selectedObject)
        {
            base.SelectedItem(selectedObject);
            lastSelectionChange = DateTime.Now;
        }

        /// <summary>
        /// After the list reloads, the current selection is announced again when a fan-art preload
        /// thread exists, which restarts the fan-art delay for it.
        /// </summary>
        protected override void LoadList()
        {
            Logger.Debug("LoadList()@1");
            base.LoadList();
            if (fanArtPreloadThread != null && uiList.GetSelectedObject() != null)
            {
                SelectedItem(uiList.GetSelectedObject());
            }

            Logger.Debug("LoadList()@2");
        }
        #endregion

        #region LibraryDetailsScreenMultipleFiles.ILibraryDetailsCallback Members

        /// <summary>
        /// Builds a bare item for the file picked on the multiple-files screen and plays it through
        /// normal activation, so the resume prompt still applies.
        /// </summary>
        public void LibraryDetailsCallback(String filename)
        {
            ListItem selectedItem = new ListItem();
            selectedItem["@type"] = "item";
            selectedItem["@file"] = filename;
            ActivateItem(selectedItem);
            // Set after ActivateItem, because ActivateItem clears the field. A Resume or Restart
            // answer to a prompt opened above then acts on this file.
            overrideObject = selectedItem;
        }

        public void LibraryDetailsCallback(String filename, bool resume)
        {
            ListItem selectedItem = new ListItem();
            selectedItem["@type"] = "item";
            selectedItem["@file"] = filename;
            selectedItem["@quietResume"] = resume;
            ActivateItem(selectedItem);
            overrideObject = selectedItem;
        }

        #endregion

        /// <summary>
        /// MetaData searches every registered metadata plugin for the selected folder and lets the
        /// user pick a match from a popup. Every other button goes to the base class.
        /// </summary>
        public override void ButtonStripCallback(string button)
        {
            if (button == "MetaData")
            {
                ListObject obj = uiList.GetSelectedObject();

                if (obj != null && obj.properties.ContainsKey("@directory"))
                {
                    string directory = (string)obj.properties["@directory"];

                    if (directory != "..")
                    {
                        // A trailing separator is removed first so that the last path segment is
                        // not empty. Example: "D:\Films\Alien\" gives "Alien".
                        if (directory.EndsWith("\\") || directory.EndsWith("/"))
                        {
                            directory = directory.Substring(0, directory.Length - 1);
                        }

                        // searchText is used only in the "no results" message. The plugins are
                        // searched with the full directory path.
                        string searchText = directory.Substring(directory.LastIndexOfAny(new char[] { '\\', '/' }) + 1);

                        List<MetadataSearchResult> possibleResults = new List<MetadataSearchResult>();
                        Dictionary<String, IMetadataPlugin> metadataPlugins = PluginRegistry.GetInstance().GetMetadataPlugins();
                        foreach (String name in metadataPlugins.Keys)
                        {
                            // Results from all plugins are combined into one list, in the
                            // dictionary's key order.
                            possibleResults.AddRange(metadataPlugins[name].Search(directory));
                        }

                        if (possibleResults.Count > 0)
                        {
                            // The popup takes a list of objects, so each result is copied over as
                            // is.
                            List<System.Object> converted = new List<object>();
                            foreach (MetadataSearchResult result in possibleResults)
                            {
                                converted.Add(result);
                            }

                            // The popup reports the chosen entry to this object, and that call
                            // arrives at the explicit IPluginCallback implementation below.
                            IScreenPlugin metadataSelector = new MetadataSelectorPopup(converted);
                            metadataSelector.SetPluginCallback(this);
                            PluginHelperFactory.GetPluginHelper().ActivatePopup(metadataSelector);
                        }
                        else
                        {
                            PluginHelperFactory.GetPluginHelper().ShowMessage("No shows could be found matching: " + searchText);
                        }
                    }
                }
            }
            else
            {
                base.ButtonStripCallback(button);
            }
        }

        /// <summary>
        /// Callbacks made through the IPluginCallback interface arrive here. Results from the
        /// metadata popup are handled, and every other source is passed on to the public
        /// PluginCallback override.
        /// </summary>
        void IPluginCallback.PluginCallback(object source, String command, Object args)
        {
            // only interested in the metadata searcher, the others we can safely redirect to PluginCallback
            if (source is MetadataSelectorPopup)
            {
                if (command == "SelectListItem")
                {
                    MetadataSearchResult result = (MetadataSearchResult)args;
                    // The chosen result downloads its metadata, the folder's cached metadata is
                    // cleared, and the list is reloaded. Together these steps make the new details
                    // appear on the next render.
                    result.metadataPlugin.Download(result);
                    MetaDataHelper.ClearMetaDataCacheFor(result.folderPath);
                    LoadList();
                }

                // The popup is closed for any command it sends, not just a selection.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            }
            else
            {
                PluginCallback(source, command, args);
            }
        }

    }
}
