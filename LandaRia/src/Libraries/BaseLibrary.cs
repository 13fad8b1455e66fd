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
using ListContainer = NUtility.Controls.UiList.ListContainer;
using ListItem = NUtility.Controls.UiList.ListItem;
using ListObject = NUtility.Controls.UiList.ListObject;

namespace LandaRia.Libraries
{
    /// <summary>
    /// A screen that browses folders: the roots a library reads from
    /// /Settings/LibraryDirectories/&lt;library&gt; (Directory name="..."), then their folders and the
    /// files extensionRegEx matches (against the lower-cased path), under a ".." row that goes
    /// back up. The skin gives "Background" (@title), "View" and "Item", the menu bar
    /// "ButtonList" (Home opens it) and "FanArt", where the picture a subclass puts in
    /// fanArtFiles is shown beneath the background once loaded. A row's "@previewImage" is drawn
    /// as its picture: the file itself when it is one, else a picture of the same name or the
    /// folder's folder.jpg/png.
    /// </summary>
    public abstract class BaseLibrary : IScreenPlugin, UiList.IUiListCallback, IPluginCallback, UiButtonStrip.IUiButtonStripCallback, SkinHelper.IUpdateOnRenderElement
    {
        private static Regex pictureRegEx = new Regex(@"\.(jpg|jpeg|png|bmp|gif)$");

        protected bool initialised;
        protected SkinHelper skinHelper;
        protected UiList uiList;
        protected UiButtonStrip uiButtonStrip;
        protected List<string> directoryRootNames = new List<string>();
        /// <summary>
        /// Paths by root name; each ends with a separator.
        /// </summary>
        protected Dictionary<string, string> directoryRoots = new Dictionary<string, string>();
        /// <summary>
        /// Ends with a separator; null while the roots are listed.
        /// </summary>
        protected string currentDirectory;
        protected Regex extensionRegEx;
        protected bool hideExtensions = true;
        protected Queue<string> fanArtFiles = new Queue<string>();
        protected Thread fanArtPreloadThread;
        protected UiElement fanArtElement;

        private UiStatic background;
        private Stack<string> parents = new Stack<string>();
        private Stack<int> parentSelections = new Stack<int>();
        private string listedDirectory;
        private int nextSelection;
        private string deleteFile;
        private Dictionary<string, Image> previews = new Dictionary<string, Image>();
        private AutoResetEvent fanArtWanted = new AutoResetEvent(false);
        private string fanArtRequest;
        private bool fanArtChanged;
        private RectangleF fanArtRect;
        private Size fanArtSize;

        public abstract string GetName();

        public abstract string GetDescription();

        public abstract string[] GetButtonList();

        /// <summary>
        /// True lists a VIDEO_TS folder as an item whose @file ends ".dvd".
        /// </summary>
        protected virtual bool TreatVideoTSAsDVD()
        {
            return false;
        }

        /// <summary>
        /// True turns picture previews by their EXIF orientation.
        /// </summary>
        protected virtual bool RequiresPreviewAutoRotation()
        {
            return false;
        }

        /// <summary>
        /// True fits previews into 4:3 keeping their shape; false lets the skin stretch them.
        /// </summary>
        public virtual bool RequiresFixedAspectPreview()
        {
            return false;
        }

        /// <summary>
        /// Runs after the subclass has set skinHelper, uiList, the roots and extensionRegEx. The
        /// roots' "\" become this system's separators, as picture files are opened natively.
        /// </summary>
        protected virtual void Initialise()
        {
            foreach (string name in directoryRootNames)
                directoryRoots[name] = Native(directoryRoots[name]);
            if (currentDirectory != null)
                currentDirectory = Native(currentDirectory);
            Hashtable args = new Hashtable();
            args["@title"] = skinHelper.GetTranslation(GetName());
            background = new UiStatic("Background", args, skinHelper);
            uiButtonStrip = new UiButtonStrip("ButtonList", GetButtonList(), this, new Hashtable(), skinHelper);
            uiButtonStrip.Visible = false;
            uiList.Selected = true;
            fanArtRect = skinHelper.GetRelativeElementRectangle("FanArt");
            fanArtSize = skinHelper.GetElementSizeActual("FanArt");
            fanArtPreloadThread = new Thread(PreloadFanArt);
            fanArtPreloadThread.Name = GetName() + " fan art";
            fanArtPreloadThread.IsBackground = true;
            fanArtPreloadThread.Start();
        }

        protected virtual void LoadList()
        {
            LoadList(false);
        }

        /// <summary>
        /// Lists currentDirectory again; shuffle puts its files in a random order. The same
        /// folder keeps its selection, a parent selects the folder that was left.
        /// </summary>
        protected void LoadList(bool shuffle)
        {
            List<ListObject> objects = new List<ListObject>();
            if (currentDirectory == null)
            {
                foreach (string name in directoryRootNames)
                    objects.Add(Row(new ListContainer(), name, directoryRoots[name], null));
            }
            else
            {
                objects.Add(Row(new ListContainer(), "..", "..", null));
                List<ListObject> items = new List<ListObject>();
                if (Directory.Exists(currentDirectory))
                {
                    foreach (string name in SortedNames(Directory.GetDirectories(currentDirectory)))
                    {
                        string path = Path.Combine(currentDirectory, name);
                        if (TreatVideoTSAsDVD() && name.ToUpper() == "VIDEO_TS")
                            items.Add(Row(new ListItem(), name, path, path + ".dvd"));
                        else
                            objects.Add(Row(new ListContainer(), name, path, null));
                    }
                    foreach (string name in SortedNames(Directory.GetFiles(currentDirectory)))
                    {
                        string file = Path.Combine(currentDirectory, name);
                        if (extensionRegEx.IsMatch(file.ToLower()))
                            items.Add(Row(new ListItem(), hideExtensions ? Path.GetFileNameWithoutExtension(name) : name, currentDirectory, file));
                    }
                }
                Random random = new Random();
                for (int i = 0; shuffle && i < items.Count; i++)
                {
                    int j = random.Next(i, items.Count);
                    ListObject swap = items[i];
                    items[i] = items[j];
                    items[j] = swap;
                }
                objects.AddRange(items);
            }
            int selection = currentDirectory == listedDirectory ? uiList.GetSelectionIndex() : nextSelection;
            listedDirectory = currentDirectory;
            nextSelection = 0;
            previews.Clear();
            uiList.SetListObjects(objects, selection);
        }

        private static List<string> SortedNames(string[] paths)
        {
            List<string> names = new List<string>(Array.ConvertAll(paths, p => Path.GetFileName(p)));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        private ListObject Row(ListObject row, string name, string directory, string file)
        {
            row["@name"] = name;
            row["@name2"] = name;
            row["@directory"] = directory;
            row["@type"] = row is ListItem ? "item" : "container";
            row["@isItem"] = row is ListItem;
            row["@isFolder"] = !(row is ListItem);
            row["@previewImage"] = this;
            row["@callbackOnRender"] = this;
            if (file != null)
                row["@file"] = file;
            return row;
        }

        /// <summary>
        /// Up one folder; from the top, back to the main menu.
        /// </summary>
        private void GoBack()
        {
            if (parents.Count == 0)
            {
                PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
                return;
            }
            currentDirectory = parents.Pop();
            nextSelection = parentSelections.Pop();
            LoadList();
        }

        /// <summary>
        /// Puts the inset (the video playing behind the screens) back where the skin's "Inset" is.
        /// </summary>
        protected void ResetInset()
        {
            PluginHelperFactory.GetPluginHelper().SetInsetRect(skinHelper.GetRelativeElementRectangle("Inset"));
        }

        #region IScreenPlugin

        /// <summary>
        /// Lists the folder again when the screen comes back, as files may have gone.
        /// </summary>
        public virtual void Activate()
        {
            if (!initialised)
                Initialise();
            else
                LoadList();
        }

        public virtual void Deactivate()
        {
        }

        public virtual bool NeedsRendering()
        {
            bool changed;
            lock (skinHelper)
            {
                string file = null;
                while (fanArtFiles.Count > 0)
                    file = fanArtFiles.Dequeue();
                if (file != null && file != fanArtRequest)
                {
                    fanArtRequest = file;
                    fanArtWanted.Set();
                }
                changed = fanArtChanged;
                fanArtChanged = false;
            }
            return changed | background.NeedsRendering() | uiList.NeedsRendering() | uiButtonStrip.NeedsRendering();
        }

        public virtual List<UiElement> GetRenderList()
        {
            List<UiElement> list = new List<UiElement>();
            lock (skinHelper)
            {
                if (fanArtElement != null)
                    list.Add(fanArtElement);
            }
            list.AddRange(background.GetRenderList());
            list.AddRange(uiList.GetRenderList());
            list.AddRange(uiButtonStrip.GetRenderList());
            return list;
        }

        /// <summary>
        /// In the menu bar Left and Right move, Return presses, Down or Escape leave it. Else
        /// Escape goes back and the list takes the key.
        /// </summary>
        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            if (uiButtonStrip.Selected)
            {
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Escape)
                    CloseButtonStrip();
                else
                    uiButtonStrip.OnKeyDown(e);
                return true;
            }
            if (e.KeyCode == Keys.Home)
            {
                ExitUp();
                return true;
            }
            if (e.KeyCode == Keys.Escape)
            {
                GoBack();
                return true;
            }
            return uiList.OnKeyDown(e);
        }

        public virtual bool OnClick(PointF location)
        {
            return (uiButtonStrip.Visible && uiButtonStrip.OnClick(location)) || uiList.OnClick(location);
        }

        public virtual bool OnDblClick(PointF location)
        {
            return uiList.OnDblClick(location);
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
            uiList.OnKeyDown(new KeyEventArgs(e.Delta > 0 ? Keys.Up : Keys.Down));
        }

        public bool OnMouseMove(PointF location)
        {
            return false;
        }

        public void SetPluginCallback(IPluginCallback callback)
        {
        }

        public virtual void Dispose()
        {
            if (uiList != null)
                uiList.Dispose();
            if (uiButtonStrip != null)
                uiButtonStrip.Dispose();
            if (background != null)
                background.Dispose();
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// A folder row opens the folder, ".." goes back up.
        /// </summary>
        public virtual void ActivateItem(ListObject selectedObject)
        {
            if (!(selectedObject is ListContainer))
                return;
            string directory = (string)selectedObject["@directory"];
            if (directory == "..")
            {
                GoBack();
                return;
            }
            parents.Push(currentDirectory);
            parentSelections.Push(uiList.GetSelectionIndex());
            currentDirectory = Native(directory);
            if (!currentDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                currentDirectory += Path.DirectorySeparatorChar;
            LoadList();
        }

        private static string Native(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Completes the selected row through UpdateOnRenderElement, so that what a subclass
        /// reads from it on activation is there, and drops the fan art of the previous one.
        /// </summary>
        public virtual void SelectedItem(ListObject selectedObject)
        {
            UpdateOnRenderElement(selectedObject.properties);
            lock (skinHelper)
            {
                fanArtRequest = null;
                fanArtChanged |= fanArtElement != null;
                fanArtElement = null;
            }
        }

        public void ExitUp()
        {
            uiList.Selected = false;
            uiList.Alpha = 128;
            uiButtonStrip.Selected = true;
        }

        public void ExitDown()
        {
        }

        public void ExitLeft()
        {
        }

        public void ExitRight()
        {
        }

        private void CloseButtonStrip()
        {
            uiButtonStrip.Selected = false;
            uiList.Selected = true;
            uiList.Alpha = 255;
        }

        /// <summary>
        /// "Back" goes back, "View" switches between a list and a grid, "Delete" asks, then
        /// deletes the selected file (setting AllowVideoDelete).
        /// </summary>
        public virtual void ButtonStripCallback(string button)
        {
            ListObject selected = uiList.GetSelectedObject();
            if (button == "Back")
            {
                CloseButtonStrip();
                GoBack();
            }
            else if (button == "View")
                uiList.SetViewMode(uiList.GetViewMode() == UiList.ViewMode.LargeIcons ? UiList.ViewMode.LIST : UiList.ViewMode.LargeIcons);
            else if (button == "Delete" && selected is ListItem && SettingsHelper.GetInstance().GetSetting("/Settings/LibraryDirectories/AllowVideoDelete", true))
            {
                deleteFile = (string)selected["@file"];
                Hashtable args = new Hashtable();
                args["@message"] = skinHelper.GetTranslation("Are you sure you want to delete:") + " " + Path.GetFileName(deleteFile);
                PluginHelperFactory.GetPluginHelper().ActivatePopup(new SimpleMessageBox(args, "OK", "Cancel", this));
            }
        }

        /// <summary>
        /// The answer of the delete question.
        /// </summary>
        public virtual void PluginCallback(object source, string command, object args)
        {
            if (source is SimpleMessageBox && command == "OK" && deleteFile != null)
            {
                try
                {
                    File.Delete(deleteFile);
                    CloseButtonStrip();
                    LoadList();
                }
                catch (Exception e)
                {
                    PluginHelperFactory.GetPluginHelper().ShowMessage("Unable to delete file\r\n" + e.Message);
                }
            }
            deleteFile = null;
        }

        #endregion

        #region Previews and fan art

        /// <summary>
        /// Fills in a row's args before it is drawn; the subclass adds what it knows.
        /// </summary>
        public virtual Hashtable UpdateOnRenderElement(Hashtable parameters)
        {
            return parameters;
        }

        Hashtable SkinHelper.IUpdateOnRenderElement.UpdateOnRenderElement(Hashtable parameters)
        {
            parameters = UpdateOnRenderElement(parameters) ?? parameters;
            if (parameters["@previewImage"] == this)
                parameters["@previewImage"] = GetPreview(parameters);
            return parameters;
        }

        private Image GetPreview(Hashtable parameters)
        {
            string file = (string)parameters["@file"];
            string folder = (string)parameters["@directory"];
            List<string> candidates = new List<string>();
            if (file != null)
            {
                candidates.Add(file);
                candidates.Add(Path.ChangeExtension(file, ".jpg"));
                candidates.Add(Path.ChangeExtension(file, ".png"));
            }
            if (folder != "..")
            {
                candidates.Add(Path.Combine(folder, "folder.jpg"));
                candidates.Add(Path.Combine(folder, "folder.png"));
            }
            string source = candidates.Find(c => pictureRegEx.IsMatch(c.ToLower()) && File.Exists(c));
            if (source == null)
                return null;
            Image preview;
            if (!previews.TryGetValue(source, out preview))
                previews[source] = preview = MakePreview(source);
            return preview;
        }

        private Image MakePreview(string file)
        {
            using (Image image = QuickImageLoader.FromFile(file))
            {
                if (image == null)
                    return null;
                if (RequiresPreviewAutoRotation())
                {
                    try
                    {
                        string orientation = (string)new NUtility.EXIF.EXIFextractor(file, "\r", "")["Orientation"];
                        if (orientation == "6")
                            image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        else if (orientation == "8")
                            image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    }
                    catch (Exception)
                    {
                    }
                }
                float scale = RequiresFixedAspectPreview() ? Math.Min(192f / image.Width, 144f / image.Height) : 192f / image.Width;
                Size size = new Size(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
                Bitmap preview = RequiresFixedAspectPreview() ? new Bitmap(192, 144) : new Bitmap(size.Width, size.Height);
                using (Graphics g = Graphics.FromImage(preview))
                    g.DrawImage(image, (preview.Width - size.Width) / 2, (preview.Height - size.Height) / 2, size.Width, size.Height);
                return preview;
            }
        }

        /// <summary>
        /// The fan art thread: draws the latest wanted picture at the size of "FanArt".
        /// </summary>
        private void PreloadFanArt()
        {
            while (fanArtWanted.WaitOne())
            {
                string file = fanArtRequest;
                Image image = QuickImageLoader.FromFile(file);
                if (image == null)
                    continue;
                UiElement element = new UiElement("fan-art:" + file, fanArtRect, new Bitmap(fanArtSize.Width, fanArtSize.Height));
                using (Graphics g = Graphics.FromImage(element.image))
                    g.DrawImage(image, 0, 0, fanArtSize.Width, fanArtSize.Height);
                image.Dispose();
                lock (skinHelper)
                {
                    if (fanArtRequest == file)
                    {
                        fanArtElement = element;
                        fanArtChanged = true;
                    }
                }
            }
        }

        #endregion
    }
}
