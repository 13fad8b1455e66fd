/*
 * Shows the music playback playlist as a popup, with the current track's tags, first embedded
 * cover picture and playback position in a background panel. Activate builds the list and panel on
 * its first call, and the rendering, input and Dispose members all use them. NeedsRendering,
 * polled while the popup is up, asks the playback manager for the playlist and current index. It
 * rebuilds the panel when the current file changes and otherwise only refreshes the position text.
 * Choosing an entry sets the playback index, Delete removes an entry from both the list and the
 * playback playlist, and Escape or the end of audio closes the popup through the plugin helper and
 * the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using NUtility;
using System.Windows.Forms;
using NUtility.Controls;
using TagLib;
using System.IO;
using LandaRia.Players;
using LandaRia.Utility;
using ListObject = NUtility.Controls.UiList.ListObject;
using ListItem = NUtility.Controls.UiList.ListItem;

namespace LandaRia.Libraries
{
    public class PlaylistPopup : IScreenPlugin, NUtility.Controls.UiList.IUiListCallback, IEventNotification
    {
        #region Private Variables

        bool initialised = false;
        /// <summary>
        /// Path of the track whose details the panel shows. NeedsRendering compares it with the
        /// playback manager's current file to detect a track change.
        /// </summary>
        String currentMediaFile = "";
        UiStatic popupBackground;
        SkinHelper skinHelper;
        IPluginCallback callback;
        NUtility.Controls.UiList uiList;

        #endregion

        //============================================================================================

        #region Initialisation
        private void Initialise()
        {
            initialised = true;

            skinHelper = new SkinHelper("Music\\Playlist.xml");
            uiList = new NUtility.Controls.UiList(this, "View", "Item", new System.Collections.Hashtable(), skinHelper, NUtility.Controls.UiList.ViewMode.SmallIcons);

            // One list entry is made per playlist file, named without extension, so list indices
            // equal playlist indices; ActivateItem and Delete rely on that.
            List<ListObject> objects = new List<ListObject>();
            int currentIndex = 0;
            List<String> playlist = MusicPlaybackManager.GetInstance().GetPlayList(out currentIndex);

            if (playlist != null)
            {
                foreach (String file in playlist)
                {
                    ListItem li = new ListItem();
                    li["@name"] = System.IO.Path.GetFileNameWithoutExtension(file);
                    objects.Add(li);
                }
            }

            Hashtable args = new Hashtable();

            // An index outside the playlist leaves the panel without track details, while the list
            // is still shown.
            if (playlist != null && currentIndex >= 0 && currentIndex < playlist.Count)
            {
                currentMediaFile = playlist[currentIndex];
                try
                {
                    TagLib.File MediaFile = TagLib.File.Create(currentMediaFile);

                    string currentAlbum = MediaFile.Tag.Album;
                    string currentArtist = MediaFile.Tag.FirstPerformer;
                    string currentTitle = MediaFile.Tag.Title;
                    string currentGenres = MediaFile.Tag.JoinedGenres;
                    // The track is shown as number / count, for example "3 / 12".
                    string currentTrack = MediaFile.Tag.Track + " / " + MediaFile.Tag.TrackCount;

                    args["@album"] = currentAlbum;
                    args["@title"] = currentTitle;
                    args["@artist"] = currentArtist;
                    args["@genre"] = currentGenres;
                    args["@track"] = currentTrack;

                    args["@hasPreviewImage"] = false;

                    try
                    {
                        foreach (IPicture pic in MediaFile.Tag.Pictures)
                        {
                            // Only the first embedded picture is used. One that does not decode
                            // leaves @hasPreviewImage false. A copy is kept, as a bitmap needs its
                            // stream for as long as it lives.
                            MemoryStream stream = new MemoryStream(pic.Data.Data);
                            System.Drawing.Image bm;
                            using (System.Drawing.Image loaded = new System.Drawing.Bitmap(stream)) bm = new System.Drawing.Bitmap(loaded);
                            stream.Dispose();
                            args["@previewImage"] = bm;
                            args["@hasPreviewImage"] = true;
                            break;
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    args["@name"] = currentAlbum + " - " + currentTitle;

                    double CurrentDuration = MusicPlaybackManager.GetInstance().GetDuration();
                    double fPosition = MusicPlaybackManager.GetInstance().GetPosition();

                    // Minutes are taken modulo 60 and hours are dropped. For example, 3725.4
                    // seconds gives 62.09 % 60, which becomes 2 minutes, and 5.4, which becomes 5
                    // seconds, shown as 02:05.
                    string strDuration = String.Format("{0:d2}:{1:d2}", (int)((CurrentDuration / 60) % 60), (int)(CurrentDuration % 60));
                    string strPosition = String.Format("{0:d2}:{1:d2}", (int)((fPosition / 60) % 60), (int)(fPosition % 60));

                    args["@position"] = strPosition + " / " + strDuration;
                }
                catch (Exception)
                {
                }
            }

            // The panel is created even when tag reading failed, using whatever arguments were set
            // before the failure.
            popupBackground = new UiStatic("PlaylistBackground", args, skinHelper);
            // The list opens with the current track selected.
            uiList.SetListObjects(objects, currentIndex);

            // The popup joins the event bus last, so that Notify can close it when audio ends.
            NUtility.EventBus.GetInstance().AddListener(this);
        }

        //============================================================================================

        #endregion

        #region Startup
        /// <summary>
        /// This method returns the name of the plugin.
        /// </summary>
        /// <returns>Name of the plugin</returns>
        public string GetName()
        {
            return "Playlist";
        }

        /// <summary>
        /// This method returns the description of the plugin.
        /// </summary>
        /// <returns>Description of the plugin</returns>
        public string GetDescription()
        {
            return "Playlist";
        }

        public void Activate()  // called when the plugin is enabled
        {
            // Initialise runs only on the first Activate. Later activations keep the list built
            // then, and track changes reach the panel through NeedsRendering.
            if (!initialised)
            {
                Initialise();
            }
        }

        public void Deactivate()  // called when the plugin is disabled
        {
        }
        #endregion

        //============================================================================================

        #region Render

        public bool NeedsRendering()  // called when the plugin is enabled and if something has triggered a subscribed event or callback
        {
            bool renderVis = false;

            int currentIndex = 0;
            List<String> playlist = MusicPlaybackManager.GetInstance().GetPlayList(out currentIndex);

            // If the playlist is null or the index is past its end, the panel shows "Nothing..."
            // and a redraw is requested on every call.
            if (playlist != null && currentIndex < playlist.Count)
            {
                // A new current file rebuilds the panel from its tags and moves the list selection
                // to it, returning true so that it is drawn.
                if (currentIndex != -1 && playlist[currentIndex] != currentMediaFile)
                {
                    Hashtable args = new Hashtable();
                    currentMediaFile = playlist[currentIndex];
                    // The previous track's cover art is replaced below, on either path.
                    if (popupBackground.Args["@previewImage"] != null) ((System.Drawing.Image)popupBackground.Args["@previewImage"]).Dispose();
                    try
                    {
                        TagLib.File MediaFile = TagLib.File.Create(currentMediaFile);

                        string currentAlbum = MediaFile.Tag.Album;
                        string currentArtist = MediaFile.Tag.FirstPerformer;
                        string currentTitle = MediaFile.Tag.Title;
                        string currentGenres = MediaFile.Tag.JoinedGenres;
                        string currentTrack = MediaFile.Tag.Track + " / " + MediaFile.Tag.TrackCount;

                        args["@album"] = currentAlbum;
                        args["@title"] = currentTitle;
                        args["@artist"] = currentArtist;
                        args["@genre"] = currentGenres;
                        args["@track"] = currentTrack;

                        args["@name"] = currentAlbum + " - " + currentTitle;
                        args["@hasPreviewImage"] = false;

                        try
                        {
                            foreach (IPicture pic in MediaFile.Tag.Pictures)
                            {
                                MemoryStream stream = new MemoryStream(pic.Data.Data);
                                System.Drawing.Image bm;
                                using (System.Drawing.Image loaded = new System.Drawing.Bitmap(stream)) bm = new System.Drawing.Bitmap(loaded);
                                stream.Dispose();
                                args["@previewImage"] = bm;
                                args["@hasPreviewImage"] = true;
                                break;
                            }
                        }
                        catch (System.Exception)
                        {
                        }

                        double CurrentDuration = MusicPlaybackManager.GetInstance().GetDuration();
                        double fPosition = MusicPlaybackManager.GetInstance().GetPosition();

                        string strDuration = String.Format("{0:d2}:{1:d2}", (int)((CurrentDuration / 60) % 60), (int)(CurrentDuration % 60));
                        string strPosition = String.Format("{0:d2}:{1:d2}", (int)((fPosition / 60) % 60), (int)(fPosition % 60));

                        args["@position"] = strPosition + " / " + strDuration;

                        popupBackground.Args = args;
                        uiList.SetSelectionIndex(currentIndex);

                        return true;
                    }
                    catch (Exception)
                    {
                        // Tags that cannot be read leave the details blank. currentMediaFile has
                        // already changed, so the read is not retried for this track.
                        popupBackground.Args = args;
                        return renderVis;
                    }

                }

                // For the same track, or an index of -1, only the position text in the existing
                // arguments is refreshed. A redraw is requested only when the panel reports that
                // it needs one.
                Hashtable args2 = popupBackground.Args;
                double fDuration = MusicPlaybackManager.GetInstance().GetDuration();
                double fPosition2 = MusicPlaybackManager.GetInstance().GetPosition();

                string strDuration2 = String.Format("{0:d2}:{1:d2}", (int)((fDuration / 60) % 60), (int)(fDuration % 60));
                string strPosition2 = String.Format("{0:d2}:{1:d2}", (int)((fPosition2 / 60) % 60), (int)(fPosition2 % 60));

                args2["@position"] = strPosition2 + " / " + strDuration2;

                popupBackground.Args = args2;
                if (popupBackground.NeedsRendering())
                {
                    renderVis = true;
                }
            }
            else
            {
                Hashtable args = new Hashtable();
                args["@name"] = "Nothing...";
                popupBackground.Args = args;
                return true;
            }
            return renderVis;
        }

        public List<UiElement> GetRenderList()
        {
            // The panel is drawn first and the list over it.
            List<UiElement> renderlist = new List<UiElement>();
            renderlist.AddRange(popupBackground.GetRenderList());
            renderlist.AddRange(uiList.GetRenderList());
            return renderlist;
        }
        #endregion

        //============================================================================================

        #region Input
        public bool OnClick(PointF location)
        {
            return uiList.OnClick(location);
        }

        public bool OnDblClick(PointF location)
        {
            return uiList.OnDblClick(location);
        }
        
        public bool OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            // The modifier-prefixed key name is built only for the debug log. KeyData.ToString
            // lists modifiers after a comma, so Ctrl+A gives "{CTRL}A, Control", which is cut to
            // "{CTRL}A".
            string keyPressed = "";
            if (e.Control)
            {
                keyPressed += "{CTRL}";
            }
            if (e.Alt)
            {
                keyPressed += "{ALT}";
            }
            if (e.Shift)
            {
                keyPressed += "{SHIFT}";
            }
            keyPressed += e.KeyData.ToString();

            if (keyPressed.Contains(","))
            {
                keyPressed = keyPressed.Substring(0, keyPressed.IndexOf(","));
            }

            if (keyPressed.IndexOf(",") != -1)
            {
                keyPressed = keyPressed.Substring(0, keyPressed.IndexOf(","));;
            }

            Logger.Debug("Playlist, user pressed: " + keyPressed);

            bool keyProcessed = false;

            // Escape and Delete are taken from the TVGuide command set; any other key is passed to
            // the list and its result is returned.
            string command = CommandHelper.GetInstance().GetCommand("TVGuide", e);
            Logger.Debug("Playlist, command: " + command);

            if (command == "Escape")
            {
                Logger.Debug("Playlist, closing...");
                // Closing clears the active popup and tells the owner through its callback, if one
                // was set.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                if (callback != null)
                {
                    callback.PluginCallback(this, "Close", null);
                }
                keyProcessed = true;
            }
            else if (command == "Delete")
            {
                // The same index is removed from the on-screen list and from the playback
                // playlist, so both stay aligned. An empty list has nothing to remove.
                List<ListObject> objects = uiList.GetListObjects();
                int selectedIndex = uiList.GetSelectionIndex();
                if (selectedIndex >= 0 && selectedIndex < objects.Count)
                {
                    objects.RemoveAt(selectedIndex);
                    uiList.SetListObjects(objects, selectedIndex);
                    MusicPlaybackManager.GetInstance().RemovePlaylistIndex(selectedIndex);
                }
            }
            else
            {
                keyProcessed = uiList.OnKeyDown(e);
            }
            return keyProcessed;
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
        }

        public bool OnMouseMove(PointF location)
        {
            return false;
        }
        #endregion

        //============================================================================================

        public void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }
        
        //============================================================================================
        
        #region Dispose
        public void Dispose()  // called when the plugin set to NULL
        {
            // The cover copy made for the panel is released together with the panel, and the event
            // bus subscription is dropped.
            if (popupBackground.Args["@previewImage"] != null) ((System.Drawing.Image)popupBackground.Args["@previewImage"]).Dispose();
            popupBackground.Dispose();
            NUtility.EventBus.GetInstance().RemoveListener(this);
        }
        #endregion

        //============================================================================================

        public void ActivateItem(ListObject selectedObject)
        {
            // The selection index is used rather than selectedObject; it equals the playlist index
            // because list entries map one to one onto playlist files.
            int selection = uiList.GetSelectionIndex();
            MusicPlaybackManager.GetInstance().SetPlaylistIndex(selection);
        }

        //============================================================================================

        public void SelectedItem(ListObject selectedObject)
        {
        }

        //============================================================================================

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

        //============================================================================================

        public void Notify(string eventName, object eventArg)
        {
            // When audio playback ends, the popup closes the same way as on Escape.
            if (eventName == "PLAYING_AUDIO_ENDED")
            {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                if (callback != null)
                {
                    callback.PluginCallback(this, "Close", null);
                }
            }
        }
        //============================================================================================
    }
}
