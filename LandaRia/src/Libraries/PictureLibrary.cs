/*
 * Browses the configured picture folders as a list and shows a chosen file full screen, handing
 * video files to the video player instead. ActivateItem decodes a picture, applies its EXIF
 * orientation and draws it, scaled, into a screen-sized buffer. GetRenderList draws that buffer,
 * and with animation on, a second buffer fades in over it and the two swap roles when the fade
 * ends. OnKeyDown steps through neighbouring list items, rotates the picture and starts or stops a
 * slideshow. NeedsRendering, polled each frame, advances the slideshow by sending itself a Right
 * key once the delay has passed, and Notify picks up settings reloads from the event bus that
 * Initialise joins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using NUtility;
using NUtility.Controls;
using System.Diagnostics;
using LandaRia.Utility;
using ListObject = NUtility.Controls.UiList.ListObject;
using ListItem = NUtility.Controls.UiList.ListItem;

namespace LandaRia.Libraries
{
    public class PictureLibrary : BaseLibrary, IEventNotification
    {
        #region Private Variables
        /// <summary>
        /// Holds the list selection saved when a folder slideshow replaces the list;
        /// visibleBeforeSlideShow holds the scroll position. A value of -1 means there is nothing
        /// to restore when the slideshow ends.
        /// </summary>
        int selectionBeforeSlideShow = -1;
        int visibleBeforeSlideShow = -1;
        /// <summary>
        /// NeedsRendering moves the slideshow to the next picture once this time has passed;
        /// pausing pushes it 24 hours ahead.
        /// </summary>
        DateTime nextSlideShowPictureTime = DateTime.MinValue;
        bool showingPicture;
        /// <summary>
        /// The screen-sized buffer now on display. When animation is enabled, nextPictureElement is
        /// the second buffer that a new picture is drawn into and faded in, and the two swap roles
        /// after each fade.
        /// </summary>
        UiElement pictureElement = null;
        UiElement nextPictureElement = null;
        UiStatic uiSlideShowPosition;
        /// <summary>
        /// The decoded, orientation-corrected picture is kept so that Up and Down can rotate it and
        /// redraw without reading the file again. It is null when no picture is loaded.
        /// </summary>
        System.Drawing.Image currentImage;
        bool doingSlideShow;
        /// <summary>
        /// Matches video file names; such files are played rather than shown, and are skipped when
        /// stepping through pictures.
        /// </summary>
        protected System.Text.RegularExpressions.Regex videoExtensionRegEx;
        bool animationEnabled = false;
        bool animating = false;
        int animationDurationMS = 250;
        /// <summary>
        /// Start of the running fade; DateTime.MinValue means no fade is in progress.
        /// </summary>
        DateTime animationStartTime = DateTime.MinValue;
        #endregion

        //============================================================================================

        #region Dispose, Activation, Render
        public override void Dispose()
        {
            base.Dispose();
            // Either buffer and the decoded picture may still be null if no picture was ever
            // opened or animation was off, hence the checks.
            if (pictureElement != null)
            {
                pictureElement.Dispose();
            }
            if(nextPictureElement != null)
            {
                nextPictureElement.Dispose();
            }
            if (currentImage != null)
            {
                currentImage.Dispose();
            }
        }

        public override void Activate()
        {
            base.Activate();
            // A slideshow still running when the library was left may have replaced the list with
            // a folder's nested files, so the list is reloaded before the flag is cleared.
            if (doingSlideShow)
            {
                doingSlideShow = false;
                LoadList(false);
            }
            doingSlideShow = false;
        }

        public override void Deactivate()
        {
            // Balances the BlockScreenSaver call made when a slideshow starts, so leaving the
            // library mid-slideshow does not keep the screen saver blocked.
            PluginHelperFactory.GetPluginHelper().UnBlockScreenSaver();
            base.Deactivate();
        }

        public override string GetName()
        {
            return "Pictures";
        }

        public override string GetDescription()
        {
            return "View photos in your photo library";
        }

        public override string[] GetButtonList()
        {
            string[] buttons = new string[] { "Back", "View" };
            return buttons;
        }

        //============================================================================================

        protected override bool RequiresPreviewAutoRotation()
        {
            return true;
        }

        #endregion

        //============================================================================================

        public override bool NeedsRendering()
        {
            // Besides what the base list needs, a redraw is requested whenever a buffer was just
            // redrawn or a fade is running, so every step of the fade gets drawn.
            bool renderVis = base.NeedsRendering();
            if (pictureElement != null && pictureElement.forceRefresh)
            {
                renderVis = true;
            }
            if (pictureElement != null && animationEnabled && animationStartTime != DateTime.MinValue)
            {
                renderVis = true;
            }
            // This polling drives the slideshow. Once the due time passes, a Right key moves to
            // the next picture, or leaves picture mode at the end of the list. The next change is
            // then due after the configured delay, 5000 ms if unset.
            if (doingSlideShow && nextSlideShowPictureTime < DateTime.Now)
            {
                OnKeyDown(new KeyEventArgs(Keys.Right));
                nextSlideShowPictureTime = DateTime.Now.AddMilliseconds(SettingsHelper.GetInstance().GetSetting("/Settings/General/SlideshowDelay", 5000));
                NShared.PowerManagement.GetInstance().PreventMonitorStandby();
            }
            return renderVis;
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> renderlist = new List<UiElement>();
            // In picture mode only the shown picture, any fading picture and the position label
            // are drawn; otherwise the base library's view is drawn.
            if (showingPicture)
            {
                renderlist.Add(pictureElement);

                // if enabled add animation
                if (animationEnabled && animationStartTime != DateTime.MinValue)
                {
                    if (nextPictureElement.overrides == null) nextPictureElement.overrides = new Direct3DHelper.ElementOverrides();
                    // Alpha grows linearly with elapsed time. With the 250 ms duration, 100 ms
                    // gives 255 / 250 * 100 = 102, and anything past 250 ms is capped at 255.
                    TimeSpan delta = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
                    ((Direct3DHelper.ElementOverrides)nextPictureElement.overrides).alpha = (int)((255 / (double)animationDurationMS) * delta.TotalMilliseconds);
                    if (((Direct3DHelper.ElementOverrides)nextPictureElement.overrides).alpha > 255) ((Direct3DHelper.ElementOverrides)nextPictureElement.overrides).alpha = 255;
                    // Once the fade has run its full time it ends, and the buffers swap. The new
                    // picture becomes pictureElement and the old buffer becomes the drawing target
                    // for the next picture.
                    if (delta.TotalMilliseconds > animationDurationMS)
                    {
                        animationStartTime = DateTime.MinValue;
                        UiElement switcheroo = pictureElement;
                        pictureElement = nextPictureElement;
                        nextPictureElement = switcheroo;
                        renderlist.Add(pictureElement);
                    }
                    else
                    {
                        renderlist.Add(nextPictureElement);
                    }
                }

                // The position label is added last so it is drawn over the picture.
                renderlist.AddRange(uiSlideShowPosition.GetRenderList());
            }
            else
            {
                renderlist = base.GetRenderList();
            }
            return renderlist;
        }
        
        //============================================================================================

        protected override void Initialise()
        {
            initialised = true;
            // This setting is read here and again on RELOAD_SETTINGS. It decides whether a second
            // buffer exists and which buffer a new picture is drawn into.
            animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
            NUtility.EventBus.GetInstance().AddListener(this);

            skinHelper = new SkinHelper("Pictures\\Pictures.xml");

            uiList = new NUtility.Controls.UiList(this, "View", "Item", new System.Collections.Hashtable(), skinHelper, NUtility.Controls.UiList.ViewMode.LargeIcons);
            uiSlideShowPosition = new UiStatic("SlideshowPosition", new System.Collections.Hashtable(), skinHelper);

            // Each Directory child of this node adds a named root folder; the node's extensions
            // attribute gives the picture file pattern.
            System.Xml.XmlNode root = NUtility.SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary");
            // Read directories from config file
            foreach (System.Xml.XmlNode node in root)
            {
                if (node.Name == "Directory")
                {
                    string name = node.Attributes["name"].InnerText;
                    string location = node.InnerText;
                    // Every stored root location ends in a backslash, whether or not the setting
                    // had one.
                    if (!location.EndsWith(@"\")) location += @"\";

                    directoryRootNames.Add(name);
                    directoryRoots[name] = location;
                }
            }

            // With exactly one root, currentDirectory starts at that root's location; with several
            // it is left as it was.
            if (directoryRoots.Count == 1)
            {
                currentDirectory = directoryRoots[directoryRootNames[0]];
            }

            // Get pictures and video extensions
            string extensionsPicture = root.Attributes["extensions"].InnerText;
            System.Xml.XmlNode videoNode = NUtility.SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary");
            string extensionsVideo = videoNode.Attributes["extensions"].InnerText;
            videoExtensionRegEx = new System.Text.RegularExpressions.Regex(extensionsVideo);
            // Video extensions are spliced into the picture pattern so that listings include both
            // kinds of file. Take patterns shaped like ^.+\.(jpg|png)$ for pictures and
            // ^.+\.(avi)$ for video. Removing the video prefix up to the bracket leaves avi)$,
            // which replaces the picture pattern's closing )$ after a bar, giving
            // ^.+\.(jpg|png|avi)$.
            string extensionsCombined = extensionsPicture.Replace(")$", "|" + extensionsVideo.Replace(@"^.+\.(", ""));
            extensionRegEx = new System.Text.RegularExpressions.Regex(extensionsCombined);
            // The base initialisation runs only after the roots, the combined pattern and the skin
            // are set, and the list is loaded after that.
            base.Initialise();
            LoadList();
        }

        //============================================================================================
        
        protected override void LoadList()
        {
            // Adds only debug logging around the base loading.
            Logger.Debug("LoadList()@1");
            base.LoadList();
            Logger.Debug("LoadList()@2");

        }

        /// <summary>
        /// Clears the target buffer to black and draws the picture centred, as large as fits
        /// without distortion, leaving black bars on the short side. For example, a 4000x3000
        /// picture in a 1920x1080 buffer has a ratio of 0.75. It first aims at 1920x1440, which is
        /// too tall, so it becomes 1080 high and 1080 / 0.75 = 1440 wide, drawn at x offset (1920 -
        /// 1440) / 2 = 240 and y offset 0.
        /// </summary>
        private void LoadImage(UiElement element, System.Drawing.Image sourceImage)
        {
            Graphics graph = Graphics.FromImage(element.image);
            graph.Clear(System.Drawing.Color.Black);

            // Scale the image to fit inside the picture window; nice trick to make it fit but still make it look nice !
            int height = sourceImage.Height;
            int width = sourceImage.Width;
            // The size is read from pictureElement; both buffers are created at the screen size.
            int pictureWidth = pictureElement.image.Width;
            int pictureHeight = pictureElement.image.Height;

            float pictureRatio = (float)height / (float)width;
            int outWidth = pictureWidth;  // the output width we are aiming for
            int outHeight = (int)(pictureWidth * pictureRatio);
            if (outHeight > pictureHeight)
            {
                outHeight = pictureHeight;
                outWidth = (int)(outHeight / pictureRatio);
            }
            int xOffset = 0;
            if (outWidth < pictureWidth) xOffset = (int)((pictureWidth - outWidth) / 2.0);
            int yOffset = 0;
            if (outHeight < pictureHeight) yOffset = (int)((pictureHeight - outHeight) / 2.0);
            graph.DrawImage(sourceImage, new System.Drawing.Rectangle(xOffset, yOffset, outWidth, outHeight));
            
            graph.Dispose();
        }

        //============================================================================================

        public override void ActivateItem(ListObject selectedObject)
        {
            base.ActivateItem(selectedObject);

            // Only entries of type item are opened as pictures or videos; other entries get only
            // the base activation above.
            if ((string)selectedObject.properties["@type"] == "item")
            {
                // Buffers are created lazily at the first picture and sized to the screen. When
                // animation is turned on later through RELOAD_SETTINGS, Notify creates
                // nextPictureElement.
                if (pictureElement == null)
                {
                    // Initialise picture preview
                    pictureElement = new UiElement("picture-preview", new System.Drawing.RectangleF(0, 0, 100, 100), new System.Drawing.Bitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height));
                    if (animationEnabled) nextPictureElement = new UiElement("picture-preview", new System.Drawing.RectangleF(0, 0, 100, 100), new System.Drawing.Bitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height));
                }

                // The previous decoded picture is released before the next one loads, so at most
                // one is held. If loading then fails, currentImage stays null and the rotate keys
                // do nothing.
                if (currentImage != null) currentImage.Dispose();
                currentImage = null;

                String file = (string)selectedObject.properties["@file"];
                try
                {
                    // A video goes to the player, and the buffers and picture mode are left as
                    // they were.
                    if (videoExtensionRegEx.IsMatch(file))
                    {
                        PluginHelperFactory.GetPluginHelper().PlayVideoFile(file);
                    }
                    else
                    {
                        // A 32-bit copy: libgdiplus corrupts its heap turning a drawn 24-bit image.
                        using (System.Drawing.Image loaded = System.Drawing.Image.FromFile(file)) currentImage = new System.Drawing.Bitmap(loaded);
                        try
                        {
                            NUtility.EXIF.EXIFextractor exif = new NUtility.EXIF.EXIFextractor(file, "\r", "");
                            Logger.Debug("File: " + file + "  Orientation: " + exif["Orientation"]);
                            // EXIF orientation 6 means the picture must be turned 90 degrees
                            // clockwise to stand upright, and 8 means 270 degrees; other values
                            // are drawn as stored. Any failure reading the tag lands in the catch
                            // below.
                            string orientation = exif["Orientation"].ToString();
                            if (orientation == "6")
                            {
                                currentImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            }
                            else if (orientation == "8")
                            {
                                currentImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                            }
                        }
                        catch
                        {
                            // Probably no EXIF header found, just ignore this
                        }
                        // With animation, the picture is drawn into the back buffer and faded in
                        // over the one on screen; without it, the visible buffer is redrawn
                        // directly.
                        UiElement element = pictureElement;
                        if (animationEnabled)
                        {
                            element = nextPictureElement;
                        }
                        LoadImage(element, currentImage);
                        // The position label is set here only when entering picture mode, because
                        // Left and Right update it themselves as they move.
                        if (!showingPicture)
                        {
                            UpdateSlideshowPosition();
                        }
                        showingPicture = true;
                        element.forceRefresh = true;
                        // A visible inset is hidden when a picture is shown.
                        if (PluginHelperFactory.GetPluginHelper().IsInsetVisible())
                        {
                            PluginHelperFactory.GetPluginHelper().HideInset();
                        }
                        if (animationEnabled)
                        {
                            animationStartTime = DateTime.Now;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is only logged. If it came before the picture was drawn, picture
                    // mode is not entered.
                    NUtility.Logger.Error("Unexpected error loading picture: " + ex.ToString());
                }
            }
        }

        //============================================================================================

        private void UpdateSlideshowPosition()
        {
            // Counts only ListItem entries and gives the selection's 1-based rank among them. For
            // [folder, item, item, item] with index 2 selected, total is 3 and selected is 2,
            // giving "2/3". A selection on a non-item leaves selected at 0.
            List<ListObject> objects = uiList.GetListObjects();
            int selectedIndex = uiList.GetSelectionIndex();
            int total = 0;
            int selected = 0;
            int index = 0;
            foreach (ListObject listObject in objects)
            {
                if (listObject is ListItem)
                {
                    total++;
                    if (index == selectedIndex)
                    {
                        selected = total;
                    }
                }
                index++;
            }
            Hashtable args = new Hashtable();
            args["@position"] = selected + "/" + total;
            uiSlideShowPosition.Args = args;
        }

        //============================================================================================

        private List<String> GetNestedFiles(String directory)
        {
            // Collects matching files depth-first, placing each subdirectory's files before the
            // folder's own. Matching uses the lower-cased path, but the path is stored as found.
            List<String> files = new List<String>();

            foreach (String subDirectory in Directory.GetDirectories(directory))
            {
                files.AddRange(GetNestedFiles(subDirectory));
            }

            foreach (String file in Directory.GetFiles(directory))
            {
                System.Text.RegularExpressions.Match match = extensionRegEx.Match(file.ToLower());
                if (match.Success)
                {
                    files.Add(file);
                }
            }
            return files;
        }
        //============================================================================================

        private bool LoadSlideshowList(String directory)
        {
            // Workaround for ..
            if (directory == "..")
            {
                // A ".." entry starts the slideshow from the folder currently shown.
                directory = currentDirectory;
            }

            // Recursive search of this directory
            List<String> files = GetNestedFiles(directory);

            // An empty folder tree returns false and leaves the list and saved positions
            // untouched, so no slideshow starts.
            if (files.Count > 0)
            {
                // The folder view's position is saved so that Escape can reload that view and
                // return to it.
                selectionBeforeSlideShow = uiList.GetSelectionIndex();
                visibleBeforeSlideShow = uiList.GetVisibleIndex();

                List<ListObject> objects = new List<ListObject>();
                foreach (String file in files)
                {
                    ListItem li = new ListItem();
                    li["@name"] = System.IO.Path.GetFileNameWithoutExtension(file);
                    li["@name2"] = System.IO.Path.GetFileNameWithoutExtension(file);

                    // Names default to the file name without extension; when hideExtensions is
                    // false, full file names are shown.
                    if (!hideExtensions)
                    {
                        li["@name"] = System.IO.Path.GetFileName(file);
                        li["@name2"] = System.IO.Path.GetFileName(file);
                    }
                    li["@file"] = file;
                    li["@directory"] = currentDirectory;
                    li["@previewImage"] = this;
                    li["@type"] = "item";
                    li["@callbackOnRender"] = this;
                    li["@isFolder"] = false;
                    li["@isItem"] = true;
                    objects.Add(li);
                }
                // The nested files replace the list with the first file selected, which the Return
                // sent next in OnKeyDown opens.
                uiList.SetListObjects(objects, 0);

                return true;
            }
            else
            {
                return false;
            }
        }

        //============================================================================================
            
        public override bool OnKeyDown(KeyEventArgs e)
        {
            // Play or PausePlay starts a slideshow, or moves on at once if a picture is already
            // shown. With nothing shown, a selected item is opened by a Return key sent back
            // through this method. A selected folder first has its nested files loaded as the
            // list. The first automatic change is due 5 seconds later.
            if (Utility.CommandHelper.GetInstance().GetCommand("VideoPlayback", e) == "Play"
                || Utility.CommandHelper.GetInstance().GetCommand("VideoPlayback", e) == "PausePlay")
            {
                if (!showingPicture)
                {
                    ListObject li = uiList.GetSelectedObject();
                    if (li != null && (string)li.properties["@type"] == "item")
                    {
                        // Ignore whether to resume
                        selectionBeforeSlideShow = -1;
                        // With both at -1, Escape ends this slideshow without reloading the list,
                        // which was never replaced.
                        visibleBeforeSlideShow = -1;
                        OnKeyDown(new KeyEventArgs(Keys.Return));
                        nextSlideShowPictureTime = DateTime.Now.AddSeconds(5);
                    }
                    else if (li != null && (string)li.properties["@type"] == "container")
                    {
                        if (LoadSlideshowList((string)li.properties["@directory"]))
                        {
                            OnKeyDown(new KeyEventArgs(Keys.Return));
                            nextSlideShowPictureTime = DateTime.Now.AddSeconds(5);
                        }
                    }
                }
                else
                {
                    OnKeyDown(new KeyEventArgs(Keys.Right));
                    nextSlideShowPictureTime = DateTime.Now.AddSeconds(5);
                }
                // The slideshow counts as started only if a picture ended up on screen; for
                // example, it does not start when the folder held no matching files.
                if(showingPicture)
                {
                    doingSlideShow = true;
                    PluginHelperFactory.GetPluginHelper().BlockScreenSaver();
                }
            }
            else if (doingSlideShow && Utility.CommandHelper.GetInstance().GetCommand("VideoPlayback", e) == "Pause")
            {
                // Pause pushes the next change 24 hours out rather than stopping the slideshow;
                // Play then advances and restarts the 5-second timer.
                nextSlideShowPictureTime = DateTime.Now.AddHours(24);
            }

            if (showingPicture)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    // Escape always leaves picture mode, and ends any slideshow, restoring the
                    // saved list position if a folder slideshow replaced the list. The decoded
                    // picture is released; the next one shown is loaded again.
                    showingPicture = false;
                    if (currentImage != null) currentImage.Dispose();
                    currentImage = null;
                    if (doingSlideShow)
                    {
                        PluginHelperFactory.GetPluginHelper().UnBlockScreenSaver();
                        doingSlideShow = false;
                        if (selectionBeforeSlideShow != -1)
                        {
                            LoadList(false);
                            uiList.SetSelectionIndex(selectionBeforeSlideShow);
                            uiList.SetVisibleIndex(visibleBeforeSlideShow);
                            selectionBeforeSlideShow = -1;
                            visibleBeforeSlideShow = -1;
                        }
                    }
                    ResetInset();
                    return true;
                }
                else if (e.KeyCode == Keys.Up)
                {
                    // Rotation turns the decoded image itself, so the turn carries over to later
                    // redraws, and with animation the result cross-fades in. A file that did not
                    // load leaves nothing to turn.
                    if (currentImage == null) return true;
                    currentImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    UiElement element = pictureElement;
                    if (animationEnabled)
                    {
                        element = nextPictureElement;
                    }
                    LoadImage(element, currentImage);
                    element.forceRefresh = true;
                    if (animationEnabled)
                    {
                        animationStartTime = DateTime.Now;
                    }
                    return true;
                }
                else if (e.KeyCode == Keys.Down)
                {
                    if (currentImage == null) return true;
                    currentImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    UiElement element = pictureElement;
                    if (animationEnabled)
                    {
                        element = nextPictureElement;
                    }
                    LoadImage(element, currentImage);
                    element.forceRefresh = true;
                    if (animationEnabled)
                    {
                        animationStartTime = DateTime.Now;
                    }
                    return true;
                }
                else if (e.KeyCode == Keys.Left)
                {
                    // Mirrors Right below: it steps back past videos until a picture opens.
                    // Reaching a non-item or the start of the list leaves picture mode. The return
                    // value tells whether any item was stepped onto.
                    bool found = false;
                    bool doneSkipping = false;
                    while (!doneSkipping)
                    {
                        List<ListObject> objects = uiList.GetListObjects();
                        int index = uiList.GetSelectionIndex();
                        if (index > 0)
                        {
                            if (objects[index - 1] is ListItem)
                            {
                                found = true;
                                index--;
                                uiList.SetSelectionIndex(index);
                                String file = (string)objects[index].properties["@file"];
                                if (!videoExtensionRegEx.IsMatch(file))
                                {
                                    // The Return goes to the list itself, not through this method.
                                    uiList.OnKeyDown(new KeyEventArgs(Keys.Return));
                                    doneSkipping = true;
                                }
                                UpdateSlideshowPosition();
                            }
                            else
                            {
                                OnKeyDown(new KeyEventArgs(Keys.Escape));
                                break;
                            }
                        }
                        else
                        {
                            OnKeyDown(new KeyEventArgs(Keys.Escape));
                            break;
                        }
                    }
                    return found;
                }
                else if (e.KeyCode == Keys.Right)
                {
                    bool found = false;
                    bool doneSkipping = false;
                    // Steps forward past videos until a picture opens. Reaching a non-item or the
                    // end of the list leaves picture mode, which also ends a slideshow.
                    while (!doneSkipping)
                    {
                        // The list and selection are re-read on each pass, because every skipped
                        // video moves the selection by one.
                        List<ListObject> objects = uiList.GetListObjects();
                        int index = uiList.GetSelectionIndex();
                        if (index + 1 < objects.Count)
                        {
                            if (objects[index + 1] is ListItem)
                            {
                                found = true;
                                index++;
                                uiList.SetSelectionIndex(index);
                                String file = (string)objects[index].properties["@file"];
                                // A video is selected but not played, and the loop goes on to the
                                // next entry.
                                if (!videoExtensionRegEx.IsMatch(file))
                                {
                                    uiList.OnKeyDown(new KeyEventArgs(Keys.Return));
                                    doneSkipping = true;
                                }
                                UpdateSlideshowPosition();
                            }
                            else
                            {
                                OnKeyDown(new KeyEventArgs(Keys.Escape));
                                break;
                            }
                        }
                        else
                        {
                            OnKeyDown(new KeyEventArgs(Keys.Escape));
                            break;
                        }
                    }
                    return found;
                }
            }
            return base.OnKeyDown(e);
        }

        //============================================================================================

        public override bool RequiresFixedAspectPreview()
        {
            return true;
        }

        //============================================================================================

        public void Notify(string eventName, object eventArg)
        {
            if (eventName == "RELOAD_SETTINGS")
            {
                // Turning animation off takes effect from the next picture drawn; any existing
                // second buffer is kept.
                animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
                if (animationEnabled && pictureElement != null && nextPictureElement == null) nextPictureElement = new UiElement("picture-preview", new System.Drawing.RectangleF(0, 0, 100, 100), new System.Drawing.Bitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height));
            }
        }
        //============================================================================================
    }
}
