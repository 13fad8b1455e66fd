/*
 * Screen saver plugin that fills the screen with photos from the configured picture library
 * directories, changing every ten seconds. PickNextPhoto keeps a queue of image paths and draws
 * the next one, letterboxed, into a screen-sized bitmap. When the queue is empty, it refills it by
 * scanning each directory with GetNestedPhotos and shuffling the files found. NeedsRendering
 * decides when a change is due; with animation on, it only starts a fade-out. GetRenderList then
 * loads the next photo when that fade ends and fades it in through an alpha override. Activate
 * must run before the render calls, since it builds the elements.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using NUtility;
using NUtility.EXIF;

namespace LandaRia.ScreenSavers
{
    public class FullscreenRandomPhoto : IScreenPlugin
    {
        private DateTime nextPhotoAt = DateTime.Now;
        /// <summary>
        /// Paths still to show. Activate empties it, so the library is rescanned on the next pick.
        /// </summary>
        private Queue<string> nextPhotoQueue = new Queue<string>();

        private bool initialised;
        private UiElement blackUiElement;
        private UiElement photoUiElement;
        private Regex extensionRegEx;
        private bool animationEnabled;
        private DateTime animationStartTime = DateTime.Now;
        /// <summary>
        /// Each fade takes one second, so a change costs a one-second fade-out plus a one-second
        /// fade-in.
        /// </summary>
        private int animationDuration = 1000;
        private bool showing;
        private bool hiding;

        private void Initialise()
        {
            initialised = true;

            // Matched against lowercased paths: "a\B.JPG" matches, while .jpeg, .tif and .gif
            // files are left out.
            extensionRegEx = new Regex("^.+\\.(bmp|jpg|png|tiff)$");

            var image = new Bitmap(32, 32);
            Graphics graph = Graphics.FromImage(image);
            graph.Clear(Color.Black);
            graph.Dispose();
            blackUiElement = new UiElement("screensaver-black", new RectangleF(0, 0, 100, 100), image);

            // Sized to the screen so photos are drawn at screen resolution. Dark gray shows until
            // the first photo is drawn over it.
            var image2 = new Bitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height);
            graph = Graphics.FromImage(image2);
            graph.Clear(Color.DarkGray);
            graph.Dispose();
            photoUiElement = new UiElement("screensaver-photo", new RectangleF(0, 0, 100, 100), image2);

            // The first photo is loaded here, before Activate reads the animation setting, so on
            // first activation it is drawn without starting a fade.
            PickNextPhoto();

            photoUiElement.relativeRect.X = 0;
            photoUiElement.relativeRect.Y = 0;
        }

        public string GetName()
        {
            return "RandomPhoto";
        }

        public string GetDescription()
        {
            return "RandomPhoto screensaver";
        }

        public void Activate()
        {
            nextPhotoQueue.Clear();

            if (!initialised)
            {
                Initialise();
            }

            this.animationEnabled = SettingsHelper.GetInstance().GetSetting<bool>("/Settings/General/EnableAnimation", true);
            // Moves the photo to 150,150 until the first change, 1.5 seconds later, resets it to
            // 0,0 before the next pick.
            photoUiElement.relativeRect.X = 150;
            photoUiElement.relativeRect.Y = 150;

            nextPhotoAt = DateTime.Now.AddMilliseconds(1500);
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Recurses depth-first, putting subfolder results before the files of the folder itself.
        /// A subfolder that cannot be read is skipped; an error on the folder itself propagates to
        /// the caller, which drops that library directory.
        /// </summary>
        private List<String> GetNestedPhotos(string directory)
        {
            List<String> results = new List<string>();

            string[] directories = Directory.GetDirectories(directory);

            foreach (string dir in directories)
            {
                try
                {
                    results.AddRange(GetNestedPhotos(dir));
                }
                catch (Exception ex)
                {
                    Logger.Debug("Skipping folder " + dir + ": " + ex.Message);
                }
            }

            string[] files = Directory.GetFiles(directory);

            Match regExMatch;

            foreach (string file in files)
            {
                regExMatch = extensionRegEx.Match(file.ToLower());
                if (regExMatch.Success == true)
                {
                    results.Add(file);
                }
            }

            return results;
        }

        private void PickNextPhoto()
        {
            Random rand = new Random();

            if (nextPhotoQueue.Count == 0)
            {
                // Each Directory child names one library root. A trailing separator is appended if
                // it is missing.
                XmlNode dataNode = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary");

                foreach (XmlNode child in dataNode)
                {
                    if (child.Name == "Directory")
                    {
                        string nickname = child.Attributes["name"].InnerText;
                        string directory = child.InnerText;

                        if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()) == true)
                        {
                            directory += Path.DirectorySeparatorChar;
                        }

                        // A root that fails to scan is skipped, and the other roots still fill the
                        // queue.
                        try
                        {
                            List<string> photoFilesTemp = GetNestedPhotos(directory);
                            if (photoFilesTemp.Count > 0)
                            {
                                // shuffle result
                                for (int i = 0; i < photoFilesTemp.Count; i++)
                                {
                                    // Fisher–Yates shuffle: slot i swaps with a random index from
                                    // i to Count-1. With three files, i=0 picks from 0–2, i=1 from
                                    // 1–2, and i=2 swaps with itself.
                                    string tempFile = photoFilesTemp[i];
                                    int nextOne = rand.Next(photoFilesTemp.Count - i) + i;
                                    photoFilesTemp[i] = photoFilesTemp[nextOne];
                                    photoFilesTemp[nextOne] = tempFile;
                                }

                                // Each root is shuffled on its own and queued in config order, so
                                // all files of the first root come before any of the second.
                                foreach (string file in photoFilesTemp)
                                {
                                    nextPhotoQueue.Enqueue(file);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // consume it
                        }
                    }
                }//done iteration
            }

            // If the scan found nothing, the queue is still empty and the current bitmap stays as
            // it is.
            if (nextPhotoQueue.Count > 0)
            {

                try
                {

                     // The path is dequeued before loading, so a file that fails to open is
                     // dropped from this round. The outer catch then leaves the previous picture
                     // in place with no fade-in started.
                     string file = nextPhotoQueue.Dequeue();

                    Image image = Image.FromFile(file);

                    try
                    {
                        // EXTRACT exif DATA
                        EXIFextractor exif = new EXIFextractor(file, "\r", "");
                        
                        Logger.Debug("File: " + file + "  Orientation: " + exif["Orientation"]);
                        String orientation = exif["Orientation"].ToString();
                        // EXIF orientation 6 needs a 90° clockwise turn and 8 a 270° turn. Other
                        // values, and any failure reading EXIF, leave the image as stored.
                        if (orientation == "6")
                        {
                            image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
                        }
                        else if (orientation == "8")
                        {
                            image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
                        }
                    }
                    catch
                    {
                        // consume it
                    }

                    //add stretch
                    Graphics graph = Graphics.FromImage(photoUiElement.image);
                    // The black fill becomes the letterbox bars around the photo.
                    graph.Clear(Color.Black);
                    //determine size at 100%
                    int original_height = image.Height;
                    int original_width = image.Width;

                    int perfect_width = photoUiElement.image.Width;
                    int perfect_height = photoUiElement.image.Height;
                    // Height over width of the source, taken after any rotation above.
                    float aspectRatio = ((float)original_height) / ((float)original_width);

                    int new_stretched_width = photoUiElement.image.Width;
                    // The photo is first fitted to full width, then to full height if too tall.
                    // For a 4000x3000 photo on 1920x1080, the ratio 0.75 gives 1440 rows, which is
                    // over 1080. Height becomes 1080 and width 1080/0.75 = 1440, centred at x =
                    // (1920-1440)/2 = 240, y = 0.
                    int new_stretched_height = (int)(photoUiElement.image.Width * aspectRatio);

                    //make sure it will fit
                    if (new_stretched_height> perfect_height)
                    {
                        new_stretched_height = perfect_height;
                        new_stretched_width = (int)(new_stretched_height / aspectRatio);
                    }

                    int x = 0;
                    if (new_stretched_width < perfect_width)
                    {
                        x = (int)((perfect_width - new_stretched_width) / 2.0);
                    }

                    int y = 0;
                    if (new_stretched_height < perfect_height)
                    {
                        y = (int)((perfect_height - new_stretched_height) / 2.0);
                    }

                    graph.DrawImage(image, new Rectangle(x, y, new_stretched_width, new_stretched_height));

                    graph.Dispose();
                    image.Dispose();

                    // The same bitmap object is reused with new pixels, so the element is flagged
                    // after the redraw.
                    photoUiElement.forceRefresh = true;

                    // Resets the clock for the fade-in, which GetRenderList then ramps up from
                    // alpha 0.
                    if (animationEnabled)
                    {
                        this.animationStartTime = DateTime.Now;
                        showing = true;
                    }
                }
                catch (Exception)
                {
                    // consume it
                }
            }
        }

        public bool NeedsRendering()
        {
            if (animationEnabled)
            {
                if (showing == true || hiding == true)
                {
                    return true;
                }
            }

            // A change is due. With animation, only the fade-out starts here, and GetRenderList
            // swaps the photo when it ends; without animation, the swap happens now.
            if (nextPhotoAt < DateTime.Now)
            {
                if (animationEnabled)
                {
                    this.animationStartTime = DateTime.Now;

                    hiding = true;
                }
                else
                {
                    photoUiElement.relativeRect.X = 0;
                    photoUiElement.relativeRect.Y = 0;

                    PickNextPhoto();
                }

                // Set in both branches, so with animation the ten seconds include the two fades.
                nextPhotoAt = DateTime.Now.AddSeconds(10);

                return true;
            }

            return false;
        }

        public List<UiElement> GetRenderList()
        {
            List<UiElement> results = new List<UiElement>();
            results.Add(blackUiElement);
            results.Add(photoUiElement);

            if (animationEnabled)
            {
                // Created on first use and set back to null at the end of each fade-in.
                if (photoUiElement.overrides == null)
                {
                    photoUiElement.overrides = new LandaRia.Utility.Direct3DHelper.ElementOverrides();
                }

                TimeSpan span = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
                if (span.TotalMilliseconds > animationDuration)
                {
                    // At the end of a fade-out the next photo is loaded, and PickNextPhoto sets
                    // showing and resets the clock to start the fade-in, from which the elapsed
                    // time is taken again. At the end of a fade-in the overrides are dropped so
                    // the photo draws fully opaque.
                    if (hiding == true)
                    {
                        hiding = false;

                        photoUiElement.relativeRect.X = 0;
                        photoUiElement.relativeRect.Y = 0;

                        PickNextPhoto();
                        span = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
                    }
                    else
                    {
                        photoUiElement.overrides = null;
                        showing = false;
                        hiding = false;
                    }
                }

                if (showing == true)
                {
                    // At 250 ms of 1000: 255/1000*250 = 63.75, stored as 63. A fade-out at the
                    // same point gives 255-63 = 192.
                    photoUiElement.overrides.alpha = (int)(255 / (float)animationDuration * span.TotalMilliseconds);
                }
                else if (hiding == true)
                {
                    photoUiElement.overrides.alpha = 255 - (int)(255 / (float)animationDuration * span.TotalMilliseconds);
                }
            }

            return results;
        }

        public bool OnClick(PointF location)
        {
            // Every click, double click, key press or mouse move calls ActivatePopup(null) and
            // returns true. Mouse wheel events do nothing.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }

        public bool OnDblClick(PointF location)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }

        public bool OnKeyDown(KeyEventArgs e)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
        }

        public bool OnMouseMove(PointF location)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }

        public void SetPluginCallback(IPluginCallback callback)
        {
        }

        public void Dispose()
        {
        }
    }
}
