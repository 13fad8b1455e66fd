/*
 * Runs the music section of the media front end: it reads configured root folders and a
 * file-extension pattern from settings, fills a skinned list and turns selections into playback.
 * Plays from a selection, a whole folder tree or an .m3u file, and each settings switch decides
 * whether tracks join the running queue or replace it. Folder trees are gathered recursively and
 * may be shuffled. While rows are drawn, each one is filled with tag data and cover-art flags.
 * While the playlist popup is open, clicks go to it first, and PluginCallback hands focus back to
 * the list when the popup reports back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using LandaRia.Players;
using LandaRia.Utility;
using NUtility;
using NUtility.Controls;

namespace LandaRia.Libraries
{
    public class MusicLibrary : BaseLibrary, IPluginCallback
    {
        public override string GetName()
        {
            return "Music";
        }

        public override string GetDescription()
        {
            return "Listen to your favourity music tracks";
        }

        /// <summary>
        /// ButtonStripCallback below matches these labels. Only "Playlist" and "Shuffle" are
        /// handled there; "Back" and "View" are left to the base class.
        /// </summary>
        public override string[] GetButtonList()
        {
            return new string[] { "Back", "View", "Playlist", "Shuffle" };
        }

        /// <summary>
        /// The flag is set first, and LoadList runs last, so the list is filled only after the
        /// roots, currentDirectory, extensionRegEx and the base setup are in place.
        /// </summary>
        protected override void Initialise()
        {
            initialised = true;

            // Intialise the UI
            skinHelper = new SkinHelper("Music\\Music.xml");
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.Details);

            XmlNode node = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/MusicLibrary");
            // Only child elements named "Directory" are read; any other child of the settings node
            // is skipped.
            foreach (XmlNode directory in node)
            {
                if (directory.Name == "Directory")
                {
                    string name = directory.Attributes["name"].InnerText;
                    string location = directory.InnerText;
                    // A trailing backslash is added so later code can add file names directly, for
                    // example "D:\Music" becomes "D:\Music\".
                    if (location.EndsWith("\\") == false)
                        location += "\\";
                    // The names list keeps the settings order, and that order is used to find the
                    // single root below; the location is looked up by name.
                    directoryRootNames.Add(name);
                    directoryRoots[name] = location;
                }
            }

            // When we have only one directory then just default to it
            if (directoryRoots.Count == 1)
                currentDirectory = directoryRoots[directoryRootNames[0]];

            // The extensions attribute is used as a regular expression. GetNestedMusicFiles
            // matches it against lower-cased paths, so a pattern written with capital letters will
            // not match.
            string extensions = node.Attributes["extensions"].InnerText;
            extensionRegEx = new Regex(extensions);

            base.Initialise();

            LoadList();
        }

        /// <summary>
        /// The base class sees every button first; this method then acts only on "Playlist" and
        /// "Shuffle" and returns after each.
        /// </summary>
        public override void ButtonStripCallback(string button)
        {
            base.ButtonStripCallback(button);

            if (button == "Playlist")
            {
                int currentItemIndex = 0;
                // The popup opens only when playback is running and the manager returns a
                // playlist; the current-item index it gives back is not used here.
                if ((MusicPlaybackManager.GetInstance().PlaybackActive() == true) &&
                    (MusicPlaybackManager.GetInstance().GetPlayList(out currentItemIndex) != null))
                {
                    // Show the active playlist
                    PlaylistPopup playlistPopup = new PlaylistPopup();
                    // Registers this library with the popup; PluginCallback, the IPluginCallback
                    // entry below, resets focus to the list.
                    playlistPopup.SetPluginCallback(this);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(playlistPopup);
                }
                else
                {
                    // Report Error
                    PluginHelperFactory.GetPluginHelper().ShowMessage("No music playlist is active");
                }

                return;
            }

            if (button == "Shuffle")
            {
                // Reloads the list, passing true, as the Shuffle button's action.
                LoadList(true);
                return;
            }
        }

        /// <summary>
        /// When the playlist popup is the active popup it gets the click first, and the base class
        /// still handles it too. Both paths return the base result.
        /// </summary>
        public override bool OnClick(PointF location)
        {
            IScreenPlugin popupPlugin = PluginHelperFactory.GetPluginHelper().GetActivePopup();
            if ((popupPlugin != null) && (popupPlugin is PlaylistPopup))
            {
                popupPlugin.OnClick(location);
                return base.OnClick(location);
            }

            return base.OnClick(location);
        }

        /// <summary>
        /// Double clicks are routed the same way as OnClick: the playlist popup first, then the
        /// base class.
        /// </summary>
        public override bool OnDblClick(PointF location)
        {
            IScreenPlugin popupPlugin = PluginHelperFactory.GetPluginHelper().GetActivePopup();
            if ((popupPlugin != null) && (popupPlugin is PlaylistPopup))
            {
                popupPlugin.OnDblClick(location);
                return base.OnDblClick(location);
            }

            return base.OnDblClick(location);
        }

        /// <summary>
        /// Returns true when the command was consumed. "Play" and "PausePlay" are handled the same
        /// way, and any other command returns false so OnKeyDown can leave it unhandled.
        /// </summary>
        public bool HandleCommand(string command)
        {
            bool handledCommand = true;
            switch (command)
            {
                case "Play":
                case "PausePlay":
                    // A paused session is resumed through the playback proxy; in every other case
                    // the current selection decides what plays.
                    if ((MusicPlaybackManager.GetInstance().PlaybackActive() == true) &&
                        (MusicPlaybackManager.GetInstance().IsPaused() == true))
                    {
                        // If paused then start playing again
                        PluginHelperFactory.GetPluginHelper().GetPlaybackProxy().Play();
                    }
                    else
                    {
                        // When playing a new item then start a new playlist
                        UiList.ListObject selectedObject = uiList.GetSelectedObject();
                        // With no selected row nothing plays, yet handledCommand stays true, so
                        // the key still counts as handled.
                        if (selectedObject != null)
                        {
                            if (selectedObject is UiList.ListContainer)
                            {
                                // A ".." row stands for the parent entry; it is mapped to
                                // currentDirectory, so choosing it plays the whole tree of the
                                // folder being shown.
                                string path = (string)selectedObject.properties["@directory"];

                                // Merge the nested items into one play list
                                if (path == "..")
                                    path = currentDirectory;

                                List<string> playlist = GetNestedMusicFiles(path);
                                // Both this switch and AutoQueueAudioTracks default to true when
                                // the setting is absent.
                                bool queueAudioTracksInsteadOfReplace = SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true);
                                if (queueAudioTracksInsteadOfReplace == true)
                                {
                                    // When queuing is on, tracks are added to the running session
                                    // if there is one, or else start a new one. When it is off,
                                    // they replace whatever is playing.
                                    if (MusicPlaybackManager.GetInstance().PlaybackActive() == true)
                                        MusicPlaybackManager.GetInstance().QueueMusicFiles(playlist);
                                    else
                                        PluginHelperFactory.GetPluginHelper().PlayMusicFiles(playlist);
                                    return true;
                                }

                                // Not auto queuing so replace with the set of tracks
                                PluginHelperFactory.GetPluginHelper().PlayMusicFiles(playlist);

                                return true;
                            }
                            else if (selectedObject is UiList.ListItem)
                            {
                                // When playing a new item then start a new playlist
                                bool autoQueueAudioTracks = SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoQueueAudioTracks", true);
                                if (autoQueueAudioTracks == true)
                                {
                                    List<string> playlist = new List<string>();
                                    // The queue runs from the selected row to the end of the list.
                                    // For example, selecting row 2 of 5 queues rows 2, 3 and 4.
                                    int currentIndex = uiList.GetSelectionIndex();
                                    // As in ActivateItem, playlist rows are left out of the queue.
                                    for (int index = currentIndex; index < uiList.GetListObjects().Count; index++)
                                    {
                                        string path = (string)uiList.GetListObjects()[index].properties["@file"];
                                        if (path.ToLower().EndsWith(".m3u") == false)
                                            playlist.Add(path);
                                    }
                                    // If every row from the selection on is a playlist file,
                                    // nothing plays and the switch falls through with
                                    // handledCommand still true.
                                    if (playlist.Count > 0)
                                    {
                                        bool queueAudioTracksInsteadOfReplace = SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true);
                                        if (queueAudioTracksInsteadOfReplace == true)
                                        {
                                            if (MusicPlaybackManager.GetInstance().PlaybackActive() == true)
                                                MusicPlaybackManager.GetInstance().QueueMusicFiles(playlist);
                                            else
                                                PluginHelperFactory.GetPluginHelper().PlayMusicFiles(playlist);
                                            return true;
                                        }

                                        // Not auto queuing so replace with the set of tracks
                                        PluginHelperFactory.GetPluginHelper().PlayMusicFiles(playlist);
                                        return true;
                                    }
                                }
                                else
                                {
                                    // Not auto queuing so not handled
                                    handledCommand = false;
                                }
                            }
                        }
                    }
                    break;
                default:
                    handledCommand = false;
                    break;
            }

            return handledCommand;
        }

        /// <summary>
        /// Keys the base class does not handle are mapped through the "LiveTV" command set and
        /// passed to HandleCommand.
        /// </summary>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = base.OnKeyDown(e);
            if (handled == false)
            {
                string command = CommandHelper.GetInstance().GetCommand("LiveTV", e);
                if (command != null)
                    handled = HandleCommand(command);
            }

            return handled;
        }

        /// <summary>
        /// Gathers files depth first: all subfolders' files come before this folder's own files. A
        /// file is kept when extensionRegEx matches its lower-cased full path.
        /// </summary>
        List<string> GetNestedMusicFiles(string directory)
        {
            List<string> nestedItems = new List<string>();
            foreach (string subdir in Directory.GetDirectories(directory))
            {
                nestedItems.AddRange(GetNestedMusicFiles(subdir));
            }

            foreach (string file in Directory.GetFiles(directory))
            {
                Match match = extensionRegEx.Match(file.ToLower());
                if (match.Success == true)
                    nestedItems.Add(file);
            }

            bool autoShufflePlaylist = SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoShufflePlaylist", true);
            // Each level of the recursion shuffles its own result. With the switch on, a nested
            // folder's list is shuffled again by every parent level.
            if (autoShufflePlaylist == true)
            {
                // shuffle the play list
                Random random = new Random();
                for (int i = 0; i < nestedItems.Count; i++)
                {
                    string temp = nestedItems[i];
                    // Picks from the positions not yet fixed, i through Count-1. For example, with
                    // 3 items and i = 0, index 0, 1 or 2 can be chosen; at i = 2 only 2 is left.
                    int randomIndex = random.Next(nestedItems.Count - i) + i;
                    nestedItems[i] = nestedItems[randomIndex];
                    nestedItems[randomIndex] = temp;
                }
            }

            return nestedItems;
        }

        public override void ActivateItem(UiList.ListObject selectedObject)
        {
            base.ActivateItem(selectedObject);

            try
            {
                string type = (string)selectedObject.properties["@type"];
                if (type == "item")
                {
                    string filePath = (string)selectedObject.properties["@file"];

                    bool autoQueueAudioTracks = SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoQueueAudioTracks", true);
                    // This test uses "m3u" with no dot, while the queue loop skips names ending in
                    // ".m3u". The else branch at the end handles a single track when auto-queuing
                    // is off.
                    if ((autoQueueAudioTracks == true) && (filePath.ToLower().EndsWith("m3u") == false))
                    {
                        List<string> playlist = new List<string>();
                        int currentIndex = uiList.GetSelectionIndex();
                        for (int index = currentIndex; index < uiList.GetListObjects().Count; index++)
                        {
                            string path = (string)uiList.GetListObjects()[index].properties["@file"];
                            if (path.ToLower().EndsWith(".m3u") == false)
                                playlist.Add(path);
                        }
                        if (playlist.Count > 0)
                        {
                            bool queueAudioTracksInsteadOfReplace = SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true);
                            if (queueAudioTracksInsteadOfReplace == true)
                            {
                                if (MusicPlaybackManager.GetInstance().PlaybackActive() == true)
                                    MusicPlaybackManager.GetInstance().QueueMusicFiles(playlist);
                                else
                                    PluginHelperFactory.GetPluginHelper().PlayMusicFiles(playlist);
                                return;
                            }

                            // Not auto queuing so replace with the set of tracks
                            PluginHelperFactory.GetPluginHelper().PlayMusicFiles(playlist);
                        }
                    }
                    else if (filePath.ToLower().EndsWith("m3u") == true)
                    {
                        // Create the playlist buildng up the correct set of tracks
                        List<string> playlist = new List<string>();
                        // The reader is closed once every line is read.
                        StreamReader file = File.OpenText(filePath);
                        // Each line is trimmed. Blank lines and lines starting with '#' (m3u
                        // comments and extended info) are skipped.
                        while (file.EndOfStream == false)
                        {
                            Logger.Debug("Reading: " + filePath);

                            string track = file.ReadLine().Trim();
                            if ((track != null) && (track.Length > 0) && (track[0] != '#'))
                            {
                                string fullPath = track;
                                // For example, with currentDirectory "D:\Music\", the entry
                                // ".\a.mp3" becomes "D:\Music\a.mp3".
                                if (track.StartsWith(".\\") == true)
                                {
                                    // relative to the current directory
                                    fullPath = currentDirectory + track.Substring(2);
                                }
                                else if ((track[0] == '\\') &&
                                    (track[1] != '\\') &&
                                    (currentDirectory[1] == ':'))
                                {
                                    // A path that starts with a single backslash is rooted on the
                                    // current drive. For example, "\Albums\a.mp3" with
                                    // currentDirectory "D:\Music\" becomes "D:\Albums\a.mp3". The
                                    // "currentDirectory[1] == ':'" test requires a drive-letter
                                    // path.
                                    fullPath = currentDirectory.Substring(0, 2) + track;
                                }
                                else if (Path.IsPathRooted(track) == true)
                                {
                                    // a full path, such as "D:\Music\a.mp3" or "\\server\share\a.mp3"
                                    fullPath = track;
                                }
                                else
                                {
                                    // relative to the current directory
                                    fullPath = currentDirectory + "\\" + track;
                                }

                                try
                                {
                                    // Entries that point to missing files are logged and dropped,
                                    // so a playlist with stale lines still plays the tracks it can
                                    // find.
                                    if (File.Exists(fullPath) == true)
                                    {
                                        Logger.Debug(" - adding " + fullPath);
                                        playlist.Add(fullPath);
                                    }
                                    else
                                        Logger.Debug(" - " + fullPath + " not found");
                                }
                                catch (Exception ex)
                                {
                                    Logger.Debug("Unexpected error parsing m3u: " + ex.ToString());
                                }
                            }
                        }
                        file.Close();

                        // An m3u with no usable entries starts nothing. Otherwise the same
                        // queue-or-replace rule as for list selections applies.
                        if (playlist.Count > 0)
                        {
                            bool queueAudioTracksInsteadOfReplace = SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true);
                            if (queueAudioTracksInsteadOfReplace == true)
                            {
                                if (MusicPlaybackManager.GetInstance().PlaybackActive() == true)
                                    MusicPlaybackManager.GetInstance().QueueMusicFiles(playlist);
                                else
                                    PluginHelperFactory.GetPluginHelper().PlayMusicFiles(playlist);
                                return;
                            }

                            // Not auto queuing so replace with the set of tracks
                            PluginHelperFactory.GetPluginHelper().PlayMusicFiles(playlist);
                        }
                    }
                    else
                    {
                        // This branch is reached only when auto-queuing is off and the row is not
                        // a playlist, so just the chosen track is queued or played.
                        bool queueAudioTracksInsteadOfReplace = SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true);
                        if (queueAudioTracksInsteadOfReplace == true)
                        {
                            if (MusicPlaybackManager.GetInstance().PlaybackActive() == true)
                                MusicPlaybackManager.GetInstance().QueueMusicFile(filePath);
                            else
                                PluginHelperFactory.GetPluginHelper().PlayMusicFile(filePath);
                        }
                        else
                            PluginHelperFactory.GetPluginHelper().PlayMusicFile(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle Exception gracefully
                Logger.Error("Unexpected error starting Music Library playback: " + ex.ToString());
            }
        }

        /// <summary>
        /// Called for each row before it is drawn. It adds display fields to the row's own
        /// parameter table and returns that same table.
        /// </summary>
        public override Hashtable UpdateOnRenderElement(Hashtable parameters)
        {
            string type = (string)parameters["@type"];
            if (type == "item")
            {
                string path = (string)parameters["@file"];

                // Read the tags
                try
                {
                    // If TagLib cannot open the file, the outer catch leaves the row with only the
                    // fields it already had.
                    TagLib.File f = TagLib.File.Create(path);
                    string album = f.Tag.Album;
                    string artist = f.Tag.FirstPerformer;
                    string title = f.Tag.Title;
                    string genres = f.Tag.JoinedGenres;
                    // Track number and count are joined as text, such as "3 / 12". The numbers are
                    // printed as they are, so a file without them shows "0 / 0".
                    string track = f.Tag.Track.ToString() + " / " + f.Tag.TrackCount.ToString();

                    parameters["@album"] = album;
                    parameters["@title"] = title;
                    parameters["@artist"] = artist;
                    parameters["@genre"] = genres;
                    parameters["@track"] = track;
                    parameters["@hasImage"] = false;
                    parameters["@isFolderWithNoPreviewImage"] = false;

                    // Try cover art in the file, then a jpg beside it
                    bool foundThumbnailImage = false;
                    try
                    {
                        // Only whether a picture exists is recorded; the loop stops at the first
                        // embedded picture and never decodes it.
                        foreach (TagLib.IPicture image in f.Tag.Pictures)
                        {
                            // At present we only note that the file holds a picture
                            parameters["@hasImage"] = true;
                            foundThumbnailImage = true;
                            break;
                        }

                        if (foundThumbnailImage == false)
                        {
                            // We try to load the file with a jpg extension
                            string jpegPath = path.Substring(0, path.LastIndexOf('.')) + ".jpg";
                            if (File.Exists(jpegPath) == true)
                            {
                                foundThumbnailImage = true;
                                parameters["@hasImage"] = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Something went wrong with the cover art
                    }

                    // The tag title replaces the row's display name only when the tag has one;
                    // otherwise the name the row already had is kept.
                    if (title != null)
                        parameters["@name"] = title;
                }
                catch (Exception)
                {
                    // Failed to load file...this could be okay if a non media file is in the directory
                }
            }
            else
            {
                // Rows that are not items are treated as folders. "folder.jpg" is preferred and
                // "folder.png" is tried next; the two flags are always set as a pair, one true and
                // one false.
                string path = (string)parameters["@directory"];
                try
                {
                    if (path.EndsWith("\\") == false)
                        path += "\\";
                    string coverArtPath = path + "folder.jpg";
                    if (File.Exists(coverArtPath) == false)
                        coverArtPath = path + "folder.png";
                    if (File.Exists(coverArtPath) == true)
                    {
						parameters["@hasImage"] = true;
                        parameters["@isFolderWithNoPreviewImage"] = false;
                    }
					else
					{
                        parameters["@hasImage"] = false;
                        parameters["@isFolderWithNoPreviewImage"] = true;
					}

                }
                catch (Exception)
                {
                    // Failed to load file...this could be okay if a non media file is in the directory
                }
            }

            return parameters;
        }

        #region IPluginCallback

        /// <summary>
        /// The arguments are ignored. Focus returns to the list, which is shown fully opaque, and
        /// the button strip is deselected with its visible-until time set to DateTime.MinValue, a
        /// time already past.
        /// </summary>
        public override void PluginCallback(object source, string command, object args)
        {
            uiButtonStrip.Selected = false;
            uiList.Selected = true;
            uiList.Alpha = 255;
            uiButtonStrip.VisibleUntil = DateTime.MinValue;
            return;
        }

        #endregion
    }
}
