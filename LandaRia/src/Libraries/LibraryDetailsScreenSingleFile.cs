/*
 * Shows a details screen for one media file. Initialise gathers fan art, metadata and a poster
 * into an args table that the skinned details static renders. It then builds a vertical button
 * list whose entries depend on whether a trailer exists, the saved playback position and which
 * screen opened this one. List presses arrive in HandleButtonCommand, which either hands a file
 * back to the opener's ILibraryDetailsCallback or routes Back and Delete into HandleCommand. The
 * screen joins the event bus at construction, so a RELOAD_METADATA event rebuilds args, and colour
 * commands on a recording flip a flag both in memory and in the SCHEDULED_RECORDING table.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using NUtility;
using NUtility.Base;
using NUtility.Controls;
using LandaRia.Utility;
using NShared;

namespace LandaRia.Libraries {
	/// <summary>
	/// Acts as the button list's callback for list presses, as an event listener for metadata
	/// reloads, and as the plugin callback for the metadata selector popup.
	/// </summary>
	public class LibraryDetailsScreenSingleFile : NewStyleButtonPlugin, UiButtonList.IUiButtonListCallback, IEventNotification, IPluginCallback {

		/// <summary>
		/// Renders args through the skin's Details element. It is created in Initialise, so the
		/// key, render and reload handlers rely on Initialise having run.
		/// </summary>
		private UiStatic detailsStatic;
		/// <summary>
		/// Vertical action list. While it is Selected it takes key input; when it is not, the
		/// inherited button strip has focus.
		/// </summary>
		private UiButtonList buttonList;

		/// <summary>
		/// Receives the file to play and whether to resume; see HandleButtonCommand.
		/// </summary>
		private ILibraryDetailsCallback callback;

		private string file = "";
		private UiElement fanArtElement = null;

		/// <summary>
		/// Template values for the details static. LoadMetaData replaces the whole table, so any
		/// code that changes it afterwards must hand the new table back to detailsStatic.
		/// </summary>
		private Hashtable args;
		/// <summary>
		/// Recording matched to the file path, or null. Colour flags, the air period, EPG fallback
		/// and service-side deletion are only used when it is set.
		/// </summary>
		private ScheduledRecording recording;
		
		public LibraryDetailsScreenSingleFile(string file, IScreenPlugin returnPlugin, ILibraryDetailsCallback callback, UiElement fanArtElement) {
			this.file = file;
			this.returnPlugin = returnPlugin;
			this.callback = callback;
			this.fanArtElement = fanArtElement;
			recording = ScheduledRecording.LoadFromFileName(file);
			// Pairs with RemoveListener in Dispose; this registration is what lets Notify receive
			// RELOAD_METADATA.
			EventBus.GetInstance().AddListener(this);
		}

		public override void Dispose() {
			EventBus.GetInstance().RemoveListener(this);
			base.Dispose();
		}

		protected override SkinHelper GetSkinHelper() {
			// Skin layout file that supplies the FanArt, Details and ButtonList elements used
			// below.
			return new SkinHelper("Videos\\details-single.xml");
		}

		/// <summary>
		/// Entries for the hidden top button strip. Back is always present; Delete and MetaData
		/// each depend on a setting read with true as its default argument.
		/// </summary>
		protected override string[] GetButtonList() {
			List<string> buttons = new List<string>();
			buttons.Add("Back");
            if (SettingsHelper.GetInstance().GetSetting("/Settings/LibraryDirectories/AllowVideoDelete", true))
            {
				buttons.Add("Delete");
			}
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/DownloadMetadata", true))
            {
				buttons.Add("MetaData");
			}
			return buttons.ToArray();
		}

		protected override void Initialise() {
			// Set first so the flag already reflects the setup in progress.
			initialised = true;

			this.skinHelper = GetSkinHelper();
			int duration = 0;
			// Only the sign of position is used. A positive value offers Resume and Restart
			// instead of Play; duration is not read.
			int position = PlaybackPositionHelper.GetPlaybackPosition(file, out duration);

			// Fan art search order: the cached metadata entity's fanartURL, then a png and then a
			// jpg in the data directory's Media\Shows folder, named after the last folder of the
			// file's path.
			if (fanArtElement == null) {
				string dir = Path.GetDirectoryName(file);
            
				Image original = null;
				MetadataEntity entity = MetadataManager.GetInstance().GetCachedMetadataEntity(dir);
				if (entity.fanartURL != null) {
					original = QuickImageLoader.FromFile(entity.fanartURL);
				}

				if (original == null) {
					string showFolder = dir;
					// Trimming a trailing separator makes the last-separator search below find the
					// folder name rather than an empty tail.
					if (showFolder.EndsWith("\\") || showFolder.EndsWith("/")) {
						showFolder = showFolder.Substring(0, showFolder.Length - 1);
					}
					if (showFolder.Contains("\\") || showFolder.Contains("/")) {
						// The substring starts at the separator itself. For example, "D:\TV\Lost"
						// gives "\Lost", so the separator is kept in front of the name when the
						// probe path is built.
						showFolder = showFolder.Substring(showFolder.LastIndexOfAny(new char[] { '\\', '/' }));
						string mediaFolder = SettingsHelper.GetInstance().GetDataDirectory() + "Media\\Shows\\";
						if (File.Exists(mediaFolder + showFolder + ".fanart.png")) {
							original = ImageCache.FromFile(mediaFolder + showFolder + ".fanart.png");
						}
						else if (File.Exists(mediaFolder + showFolder + ".fanart.jpg")) {
							original = ImageCache.FromFile(mediaFolder + showFolder + ".fanart.jpg");
						}
					}
				}

				if (original != null) {
					// The pixel size sizes the bitmap; the relative rectangle places it on screen.
					Size size = skinHelper.GetElementSizeActual("FanArt");
					RectangleF location = skinHelper.GetRelativeElementRectangle("FanArt");

					UiElement element = new UiElement("fan-art:" + this.fanArtElement, location, new Bitmap(size.Width, size.Height));
					Graphics graphics = Graphics.FromImage(element.image);

					// Integer division applies here. A width of 1920 gives 1920/16*10 = 1200, so
					// only an exact 16:10 area such as 1920x1200 takes this branch, and the image
					// is stretched to fill it.
					if (size.Width / 16 * 10 == size.Height) {
						int width = size.Width;
						graphics.DrawImage(original, size.Width / 2 - width / 2, 0, width, size.Height);
					}
					else {
						// Scales to the area's width while keeping the aspect ratio. For example,
						// a 1920x1080 image in a 1280-wide area is drawn 720 high from the top, so
						// it is either cropped or leaves space below.
						graphics.DrawImage(original, 0, 0, element.image.Width, (float)(element.image.Width) / (float)original.Width * original.Height);
					}
					graphics.Dispose();

					// Storing the element makes GetRenderList draw it and makes the LoadMetaData
					// call that follows report @hasFanArt as true.
					fanArtElement = element;
				}
			}

			// Must run before the list is built, because it creates the args table that
			// @buttonCount is written into below.
			LoadMetaData();
			
			bool hasTrailer = false;
			if (File.Exists(file)) {
				// Only the file's own extension is swapped:
				// "C:\Films\Up.mkv" becomes "C:\Films\Up-trailer.mkv". The same rule applies in
				// HandleButtonCommand, so the button only appears when that exact path exists.
				string trailerFile = Path.ChangeExtension(file, null) + "-trailer" + Path.GetExtension(file);
				if (File.Exists(trailerFile)) {
					hasTrailer = true;
				}
			}

			List<string> list = new List<string>();
			list.Add("Back");
			if (hasTrailer) { 
				list.Add("Trailer");
			}
			// Uses the same rule as @hasResumeButton in LoadMetaData, so the skin and the list
			// agree.
			if (position > 0) {
				list.Add("Resume");
				list.Add("Restart");
			}
			else {
				list.Add("Play");
			}
			// Delete is listed only when this screen was opened from the recordings screen. The
			// button strip adds its own Delete based on a setting.
			if (returnPlugin is TV.Recordings2) {
				list.Add("Delete");
			}
		
			// Replaces the placeholder written by LoadMetaData. For example, Back, Trailer, Resume
			// and Restart give "4".
			args["@buttonCount"] = "" + list.Count;

			detailsStatic = new UiStatic("Details", args, skinHelper);
			// Passing this as the callback routes presses to HandleButtonCommand. Setting Selected
			// gives the list the initial key focus.
			buttonList = new UiButtonList("PopupLeftButtonNormal", "PopupLeftButtonSelected", list, skinHelper, this);
			buttonList.Selected = true;
			uiButtonStrip = new UiButtonStrip("ButtonList", GetButtonList(), this, new Hashtable(), skinHelper);
			// The strip stays hidden until OnKeyDown sets VisibleUntil when Up is pressed on the
			// first list entry.
			uiButtonStrip.Visible = false;
		}

		public override void LeavingTopMenu() {
			// Gives key focus back to the list when the top strip is left.
			buttonList.Selected = true;
		}

		/// <summary>
		/// Builds a fresh args table. Metadata comes from the folder first, falls back to the file
		/// itself, and for a recording with an empty title falls back to its cached EPG details.
		/// </summary>
		void LoadMetaData() {
			int duration = 0;
			int position = PlaybackPositionHelper.GetPlaybackPosition(this.file, out duration);

			MetaDataHelper metaData = MetaDataHelper.GetMetaData(Path.GetDirectoryName(this.file));
			if (!metaData.HasMetaData) {
				metaData = MetaDataHelper.GetMetaData(this.file);
			}
			if (metaData.Title == "" && recording != null) {
				EPGEvent evt = EPGEvent.Parse(recording.CachedEventDetails);
				if (evt != null) {
					metaData.LoadFromEPGEvent(evt);
				}
			}

			MetadataEntity entity = null;
			if (recording != null) {
				EPGEvent evt = EPGEvent.Parse(recording.CachedEventDetails);
				// The entity supplies posterURL for the image and is also passed to the skin as
				// @entity.
				entity = MetadataManager.GetInstance().GetMetadataEntity(recording);
			}

			args = new Hashtable();
			args["@name"] = metaData.Title;
			args["@subtitleOrAirDate"] = metaData.Subtitle;
			// @subtitleOrAirDate shows the subtitle, else the genre, else the year. For example,
			// no subtitle and the genre "Drama" gives "Drama".
			if (metaData.Subtitle == null || metaData.Subtitle == "") {
                if (metaData.Genre != null && metaData.Genre.Length > 0) {
					args["@subtitleOrAirDate"] = metaData.Genre;
				}
				else {
					args["@subtitleOrAirDate"] = metaData.Year;
				}
			}
			args["@description"] = metaData.Description;
			// A poster URL on the recording's entity also counts as an image.
			args["@hasImage"] = metaData.HasImage || (entity != null && entity.posterURL != null);
			args["@genre"] = metaData.Genre;
			args["@duration"] = metaData.Duration;
			args["@subtitle"] = metaData.Subtitle;
			if (fanArtElement == null) {
				args["@hasFanArt"] = false;
			}
            else
            {
				args["@hasFanArt"] = true;
			}

			if (position > 0) {
				args["@hasResumeButton"] = true;
			}
			else {
				args["@hasResumeButton"] = false;
			}

			if (recording != null) {
				args["@flaggedRed"] = recording.Red;
				args["@flaggedGreen"] = recording.Green;
				args["@flaggedYellow"] = recording.Yellow;
				args["@flaggedBlue"] = recording.Blue;
				// Shows the local short date, the start time and the end time joined by a dash. No
				// end date is given, so a recording that passes midnight shows only its end time.
				args["@period"] = recording.StartTime.ToLocalTime().ToShortDateString() + " " +
					recording.StartTime.ToLocalTime().ToShortTimeString() + " - " +
					recording.EndTime.ToLocalTime().ToShortTimeString();
			}
			else {
				args["@flaggedRed"] = false;
				args["@flaggedGreen"] = false;
				args["@flaggedYellow"] = false;
				args["@flaggedBlue"] = false;
				args["@period"] = "";
			}

			args["@entity"] = entity;

			// Initialise and Notify overwrite this with the list's real count.
			args["@buttonCount"] = "2";

			// With metadata that has an image, folder.jpg and then folder.png in the file's
			// directory are tried, but a recording entity's posterURL replaces either. If the
			// chosen path does not exist, the Media\Shows lookup runs with plain .png and .jpg
			// names.
			if (metaData.HasImage) {
				string dir = Path.GetDirectoryName(this.file);
				string imageFile = dir + "\\folder.jpg";
				if (!File.Exists(imageFile)) {
					imageFile = dir + "\\folder.png";
				}
				if (entity != null && entity.posterURL != null) {
					imageFile = entity.posterURL;
				}
				if (File.Exists(imageFile)) {
					args["@image"] = ImageCache.FromFile(imageFile);
				}
                else {
					string showFolder = dir;
					if (showFolder.EndsWith("\\") || showFolder.EndsWith("/")) {
						showFolder = showFolder.Substring(0, showFolder.Length - 1);
					}
					if (showFolder.Contains("\\") || showFolder.Contains("/")) {
						showFolder = showFolder.Substring(showFolder.LastIndexOfAny(new char[] { '\\', '/' }));
						string mediaFolder = SettingsHelper.GetInstance().GetDataDirectory() + "Media\\Shows\\";
						if (File.Exists(mediaFolder + showFolder + ".png")) {
							args["@image"] = ImageCache.FromFile(mediaFolder + showFolder + ".png");
						}
						else if (File.Exists(mediaFolder + showFolder + ".jpg")) {
							args["@image"] = ImageCache.FromFile(mediaFolder + showFolder + ".jpg");
						}
					}
				}
			}
            else
            {
				// Without a metadata image, only the entity's poster can supply @image.
				if (entity != null && entity.posterURL != null) {
					args["@image"] = ImageCache.FromFile(entity.posterURL);
				}
			}
		}

		/// <summary>
		/// Deletes the file only if it exists and logs the path; a missing side file is skipped
		/// without error.
		/// </summary>
		private void DeleteFile(string filename) {
			if (File.Exists(filename)) {
				Logger.Debug(" -removing: " + filename);
				File.Delete(filename);
			}
		}

		protected override bool HandleCommand(string command)
        {
			// Exit gives focus back to the list and Home takes it away; both still fall through to
			// base.HandleCommand.
			if (command == "Exit") {
				buttonList.Selected = true;
			}
            else if (command == "Home") {
				buttonList.Selected = false;
			}

            else if (command == "Delete")
            {
                // delete the single file only
                try
                {
                    string file = this.file;
                    { 
                        // The main file is deleted first. If that throws, the side files, the
                        // folder and the recording are all left untouched and a message is shown
                        // instead.
                        File.Delete(file);

                        // some common extensions to remove
                        string extraExtensions = SettingsHelper.GetInstance().GetSetting("/Settings/General/DeleteAdditionalExtensions", "srt,txt,log,d2a,edl,csv,bat,wme,vprj,logo.txt,dvbsub,smi");
                        string[] extensions = extraExtensions.Split(new char[] { ',' });
                        foreach (string ext in extensions) {
                            // For "C:\Rec\Show.ts", "srt" gives "C:\Rec\Show.srt" and "logo.txt"
                            // gives "C:\Rec\Show.logo.txt".
                            string sideFile = Path.ChangeExtension(file, null) + "." + ext;
                            DeleteFile(sideFile);
                        }
                        // This name is appended to the full file name, giving
                        // "Show.ts.Timing.Info".
                        DeleteFile(file + ".Timing.Info");
                    }

                    // remove the folder if it is now empty
                    string folder = Path.GetDirectoryName(file);
                    // Files and subdirectories both count, so a folder that still holds a
                    // subdirectory is kept.
                    if (Directory.GetFileSystemEntries(folder).Length == 0)
                    {
                        Directory.Delete(folder);
                    }
                    // The recording service entry is removed only when the screen was opened from
                    // the recordings screen and a recording matched the file.
                    if (returnPlugin is TV.Recordings2 && recording != null)
                    {
                        RecordingServiceProxy.GetInstance().DeleteRecording(recording);
                    }
                    // Returns to the opener only after every delete step has succeeded.
                    PluginHelperFactory.GetPluginHelper().ActivateScreen(this.returnPlugin);
                }
                catch (Exception e)
                {
                    PluginHelperFactory.GetPluginHelper().ShowMessage("Unable to delete file\r\n" + e.Message);
                }
			}
            else if (command == "MetaData") {
				// For "C:\TV\Lost\ep1.avi", dir is "C:\TV\Lost" and dirName is "Lost". The full
				// dir goes to each search, and dirName appears only in the no-results message.
				String dir = Path.GetDirectoryName(this.file);				
				if (dir != "..") {
					if (dir.EndsWith("\\") || dir.EndsWith("/")) {
						dir = dir.Substring(0, dir.Length - 1);
					}
					String dirName = dir.Substring(dir.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
					List<MetadataSearchResult> results = new List<MetadataSearchResult>();

					// Every registered metadata plugin is searched, and their results are merged
					// into one list for the selector.
					Dictionary<String, IMetadataPlugin> metadataPlugins = PluginRegistry.GetInstance().GetMetadataPlugins();
					foreach (String plugin in metadataPlugins.Keys) {
						results.AddRange(metadataPlugins[plugin].Search(dir));
					}

					if (results.Count > 0) {
						List<Object> dataSource = new List<Object>();
						foreach (MetadataSearchResult mi in results) {
							dataSource.Add(mi);
						}
						IScreenPlugin popup = new MetadataSelectorPopup(dataSource);
						// The popup reports its choice through PluginCallback.
						popup.SetPluginCallback(this);
						PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
					}
					else {
						PluginHelperFactory.GetPluginHelper().ShowMessage("No shows could be found matching: " + dirName);
					}
					// Only this branch claims the command; when dir is "..", the command falls
					// through to base.HandleCommand.
					return true;
				}
			}
			return base.HandleCommand(command);
		}

		public override bool OnKeyDown(KeyEventArgs e) {
			bool dirty = false;
			if (buttonList.Selected) {
				// Up on the first list entry moves focus to the top strip and shows it for 35
				// seconds, without passing the key to the list.
				if (e.KeyCode == Keys.Up && buttonList.GetSelectedButtonIndex() == 0) {
					buttonList.Selected = false;
					uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
					return true;
				}
				dirty = buttonList.OnKeyDown(e);
			}
			
			// Escape leaves the screen only while the list has focus, and processing continues
			// afterwards.
			if (e.KeyCode == Keys.Escape && buttonList.Selected) {
				PluginHelperFactory.GetPluginHelper().ActivateScreen(this.returnPlugin);
			}

			if (recording != null) {
				// Colour keys are read through the "Recordings" key mapping and act only when the
				// file matched a recording.
				String colorCommand = CommandHelper.GetInstance().GetCommand("Recordings", e);
				if (colorCommand != null) {

					// Each colour branch flips one flag, then rewrites all four flags into args
					// and reassigns the table so the static redraws with the new state.
					if (colorCommand == "Red") {
						ToggleRed(recording);
						dirty = true;
						args["@flaggedRed"] = recording.Red;
						args["@flaggedGreen"] = recording.Green;
						args["@flaggedYellow"] = recording.Yellow;
						args["@flaggedBlue"] = recording.Blue;
						this.detailsStatic.Args = args;
					}
					else if (colorCommand == "Green") {
						ToggleGreen(recording);
						dirty = true;
						args["@flaggedRed"] = recording.Red;
						args["@flaggedGreen"] = recording.Green;
						args["@flaggedYellow"] = recording.Yellow;
						args["@flaggedBlue"] = recording.Blue;
						this.detailsStatic.Args = args;
					}
					else if (colorCommand == "Yellow") {
						ToggleYellow(recording);
						dirty = true;
						args["@flaggedRed"] = recording.Red;
						args["@flaggedGreen"] = recording.Green;
						args["@flaggedYellow"] = recording.Yellow;
						args["@flaggedBlue"] = recording.Blue;
						this.detailsStatic.Args = args;
					}
					else if (colorCommand == "Blue") {
						ToggleBlue(recording);
						dirty = true;
						args["@flaggedRed"] = recording.Red;
						args["@flaggedGreen"] = recording.Green;
						args["@flaggedYellow"] = recording.Yellow;
						args["@flaggedBlue"] = recording.Blue;
						this.detailsStatic.Args = args;
					}
				}
			}

			// A key consumed by the list or by a colour toggle is not passed on to the base
			// handler.
			if (dirty) {
				return true;
			}

			return base.OnKeyDown(e);
		}

		public override bool OnClick(PointF location) {
			// The list gets the first chance at a click.
			if (buttonList.OnClick(location)) {
				return true;
			}
			return base.OnClick(location);
		}

		public override bool NeedsRendering() {
			// Reports a redraw when either the list or the base elements changed.
			if (buttonList.NeedsRendering()) {
				return true;
			}
			return base.NeedsRendering();
		}

		public override List<UiElement> GetRenderList() {
			List<UiElement> list = base.GetRenderList();

			// The order is base elements, then details, then buttons; the fan art goes to index 0,
			// ahead of everything else.
			list.AddRange(detailsStatic.GetRenderList());
			list.AddRange(buttonList.GetRenderList());
			lock (skinHelper) {
				if (fanArtElement != null) {
					list.Insert(0, fanArtElement);
				}
			}

			return list;
		}

		public void HandleButtonCommand(string buttonName) {
			switch (buttonName) {

				case "Back":
					HandleCommand("Back");
					break;

				case "Delete":
					HandleCommand("Delete");
					break;

				// Play and Restart both pass false, so playback starts from the beginning.
				case "Play":
				case "Restart":
					callback.LibraryDetailsCallback(file, false);
					break;

				// Passing true lets the opener resume from the saved position that enabled this
				// button.
				case "Resume":
					callback.LibraryDetailsCallback(file, true);
					break;

				case "Trailer":
					// Builds the same trailer path that Initialise checked before listing the
					// button.
					string trailerFile = Path.ChangeExtension(file, null) + "-trailer" + Path.GetExtension(file);
					callback.LibraryDetailsCallback(trailerFile, false);
					break;

				default:
					break;
			}
		}

		public void Notify(string eventName, object eventArg) {
			// Clears the cached folder metadata so that LoadMetaData reads it again. The current
			// button count is saved first, because LoadMetaData replaces args.
			if (eventName == "RELOAD_METADATA") {
				string dir = Path.GetDirectoryName(file);
				if (dir.EndsWith("\\")) {
					dir = dir.Substring(0, dir.Length - 1);
				}
				MetaDataHelper.ClearMetaDataCacheFor(dir);
				string buttonCount = (string)args["@buttonCount"];
				LoadMetaData();
				// LoadMetaData replaces args, so the static must be handed the new table, with
				// the real count of list buttons in place of the placeholder.
				args["@buttonCount"] = buttonCount;
				detailsStatic.Args = args;
			}
		}

		#region IPluginCallback Members

		/// <summary>
		/// A SelectListItem from the selector downloads the chosen result through its own plugin.
		/// Any command from the selector closes the popup.
		/// </summary>
		public void PluginCallback(Object source, String command, Object args) {

			if (source is MetadataSelectorPopup) {
				if (command == "SelectListItem") {
					MetadataSearchResult result = (MetadataSearchResult)args;
					result.metadataPlugin.Download(result);
				}
				PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
			}
		}

		#endregion

		/// <summary>
		/// Flips the in-memory flag first, then writes 'Y' or NULL to the red column for the
		/// recording's OID. A database error is only logged, and the in-memory flag stays flipped.
		/// The connection is freed after the try/catch on both paths.
		/// </summary>
		void ToggleRed(ScheduledRecording recording) {
			recording.Red = !recording.Red;
			DatabaseHelper helper = DatabaseHelper.GetInstance();
			System.Data.Common.DbConnection dbConnection = helper.GetConnection();
			try {
				String sqlCommand = "update SCHEDULED_RECORDING set red=null where oid=@oid";
				if (recording.Red) {
					sqlCommand = "update SCHEDULED_RECORDING set red='Y' where oid=@oid";
				}
				System.Data.Common.DbCommand dbCmd = helper.CreateCommand(dbConnection, sqlCommand);
				System.Data.Common.DbParameter oidParameter = dbCmd.CreateParameter();
				oidParameter.ParameterName = "@oid";
				oidParameter.Value = recording.OID;
				dbCmd.Parameters.Add(oidParameter);
				dbCmd.ExecuteNonQuery();
			}
			catch (Exception ex) {
				Logger.Debug("Unexpected error updating color: " + ex.ToString());
			}
			helper.FreeConnection(dbConnection);
		}

		/// <summary>
		/// Works the same way as ToggleRed, using the Green flag and the green column.
		/// </summary>
		void ToggleGreen(ScheduledRecording recording) {
			recording.Green = !recording.Green;
			DatabaseHelper helper = DatabaseHelper.GetInstance();
			System.Data.Common.DbConnection dbConnection = helper.GetConnection();
			try {
				String sqlCommand = "update SCHEDULED_RECORDING set green=null where oid=@oid";
				if (recording.Green) {
					sqlCommand = "update SCHEDULED_RECORDING set green='Y' where oid=@oid";
				}
				System.Data.Common.DbCommand dbCmd = helper.CreateCommand(dbConnection, sqlCommand);
				System.Data.Common.DbParameter oidParameter = dbCmd.CreateParameter();
				oidParameter.ParameterName = "@oid";
				oidParameter.Value = recording.OID;
				dbCmd.Parameters.Add(oidParameter);
				dbCmd.ExecuteNonQuery();
			}
			catch (Exception ex) {
				Logger.Debug("Unexpected error updating color: " + ex.ToString());
			}
			helper.FreeConnection(dbConnection);
		}

		/// <summary>
		/// Works the same way as ToggleRed, using the Yellow flag and the yellow column.
		/// </summary>
		void ToggleYellow(ScheduledRecording recording) {
			recording.Yellow = !recording.Yellow;
			DatabaseHelper helper = DatabaseHelper.GetInstance();
			System.Data.Common.DbConnection dbConnection = helper.GetConnection();
			try {
				String sqlCommand = "update SCHEDULED_RECORDING set yellow=null where oid=@oid";
				if (recording.Yellow) {
					sqlCommand = "update SCHEDULED_RECORDING set yellow='Y' where oid=@oid";
				}
				System.Data.Common.DbCommand dbCmd = helper.CreateCommand(dbConnection, sqlCommand);
				System.Data.Common.DbParameter oidParameter = dbCmd.CreateParameter();
				oidParameter.ParameterName = "@oid";
				oidParameter.Value = recording.OID;
				dbCmd.Parameters.Add(oidParameter);
				dbCmd.ExecuteNonQuery();
			}
			catch (Exception ex) {
				Logger.Debug("Unexpected error updating color: " + ex.ToString());
			}
			helper.FreeConnection(dbConnection);
		}

		/// <summary>
		/// Works the same way as ToggleRed, using the Blue flag and the blue column.
		/// </summary>
		void ToggleBlue(ScheduledRecording recording) {
			recording.Blue = !recording.Blue;
			DatabaseHelper helper = DatabaseHelper.GetInstance();
			System.Data.Common.DbConnection dbConnection = helper.GetConnection();
			try {
				String sqlCommand = "update SCHEDULED_RECORDING set blue=null where oid=@oid";
				if (recording.Blue) {
					sqlCommand = "update SCHEDULED_RECORDING set blue='Y' where oid=@oid";
				}
				System.Data.Common.DbCommand dbCmd = helper.CreateCommand(dbConnection, sqlCommand);
				System.Data.Common.DbParameter oidParameter = dbCmd.CreateParameter();
				oidParameter.ParameterName = "@oid";
				oidParameter.Value = recording.OID;
				dbCmd.Parameters.Add(oidParameter);
				dbCmd.ExecuteNonQuery();
			}
			catch (Exception ex) {
				Logger.Debug("Unexpected error updating color: " + ex.ToString());
			}
			helper.FreeConnection(dbConnection);
		}

		#region Nested type: ILibraryDetailsCallback

		/// <summary>
		/// Implemented by the opener to start playback. The resume argument is true only for the
		/// Resume button.
		/// </summary>
		public interface ILibraryDetailsCallback {

			void LibraryDetailsCallback(string filename, bool resume);
		}

		#endregion
	}
}
