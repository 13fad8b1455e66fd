/*
 * Shows the video files of one folder as a list beside a details panel and a column of action
 * buttons. Initialise builds the skin, an optional fan-art backdrop and the shared args table,
 * then PopulateList names each file from its metadata subtitle, a trimmed file name or its
 * recording's guide data. Moving through the list runs SelectedItem, which refills the panel and
 * rebuilds the buttons when their set changes. Deletes go through a confirmation popup that calls
 * back into PluginCallback. Colour flags on recordings are flipped in memory and written to the
 * database. The listener added in the constructor stays registered until Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Data.Common;
using System.Drawing;
using System.Text;
using System.IO;
using NUtility;
using NUtility.Base;
using NUtility.Controls;
using LandaRia.Utility;
using LandaRia.TV;
using NShared;
using ListItem = NUtility.Controls.UiList.ListItem;
using ListObject = NUtility.Controls.UiList.ListObject;

namespace LandaRia.Libraries
{
	/// <summary>
	/// Besides being a screen, it passes itself as the per-item render callback, the event
	/// listener, the popup callback and the button list callback, so all of those calls arrive back
	/// here.
	/// </summary>
	public class LibraryDetailsScreenMultipleFiles : NewStyleButtonListPlugin, SkinHelper.IUpdateOnRenderElement, IEventNotification, IPluginCallback, UiButtonList.IUiButtonListCallback
	{
		/// <summary>
		/// Receives the full path of the file to play when an item is activated through Play,
		/// Restart or the list itself.
		/// </summary>
		private ILibraryDetailsCallback callback;
		/// <summary>
		/// The item last handed to ActivateItem; when playback stops its properties are refreshed
		/// once and the field is cleared.
		/// </summary>
		private ListItem                 activatedItem = null;
		/// <summary>
		/// Holds the caller's list object itself, so removing a deleted file here also removes it
		/// from the caller's list. Most methods read files[0] as the folder's representative and
		/// assume the list is not empty.
		/// </summary>
		private List<string>             files         = new List<string>();
		private UiButtonList             buttonList;
		private UiStatic                 detailsStatic;
		private UiElement                fanArtElement = null;
		/// <summary>
		/// Built by LoadMetaData and shared by the list and the details panel; RELOAD_METADATA
		/// replaces it with a fresh table.
		/// </summary>
		private Hashtable                args;
		/// <summary>
		/// Reassigned for every file while the list is built, so afterwards it refers to the last
		/// file's recording or null; SelectedItem then sets it to the selected file's recording,
		/// and the colour commands act on it.
		/// </summary>
		private ScheduledRecording       recording   = null;

		public LibraryDetailsScreenMultipleFiles(List<string> files, IScreenPlugin returnPlugin, ILibraryDetailsCallback callback, UiElement fanArtElement) : base()
		{
			this.files            = files;
			this.returnPlugin     = returnPlugin;
			this.callback         = callback;
			this.fanArtElement    = fanArtElement;
		
			// The matching RemoveListener is in Dispose; a screen that is never disposed keeps
			// receiving events.
			EventBus.GetInstance().AddListener(this);
		}

		public override void Dispose()
		{
			base.Dispose();
			EventBus.GetInstance().RemoveListener(this);
		}

		/// <summary>
		/// With no files the list is left as it was. The folder name is the last segment of the
		/// first file's directory, e.g. "D:\TV\My Show\My.Show.S01E02.Pilot.mkv" gives "My Show",
		/// which is compared with dots for spaces against each file name.
		/// </summary>
		protected override void PopulateList()
		{
			if (files.Count > 0)
			{
				List<ListObject> fileItems = new List<ListObject>();
				
				string directory = Path.GetDirectoryName(files[0]);
				string folderName = directory;
				// Drops one trailing separator so that the last segment found below is the folder
				// name rather than an empty string.
				if (folderName.EndsWith("\\") || folderName.EndsWith("/"))
					folderName = folderName.Substring(0, folderName.Length - 1);
				folderName = folderName.Substring(folderName.LastIndexOfAny(new char[] { '\\', '/' }) + 1);

				foreach (string file in files)
				{
					string filename = Path.GetFileName(file);

					List<string> regexes = new List<string>();
					regexes.Add(@"^(?<SeriesName>.+?)\.(?:[[(]?(?<Year>(?:19|20)\d{2})[])]?\.)?s(?<SeasonNumber>\d+)e(?<EpisodeNumber>\d{2})\.(?<Extension>wmv|mkv|ts|avi|mp4)");
					regexes.Add(@"^(?<SeriesName>.+?)\.(?:[[(]?(?<Year>(?:19|20)\d{2})[])]?\.)?(?<SeasonNumber>\d+)(?<EpisodeNumber>\d{2})\.(?<Extension>wmv|mkv|ts|avi|mp4)");

					string name = Path.GetFileNameWithoutExtension(file);
					string cleaned = name;

					// default to file name
					MetaDataHelper data = MetaDataHelper.GetMetaData(file);
					// A subtitle from the file's metadata takes priority over trimming the file
					// name, and guide data from a recording below takes priority over both.
					if (data.Subtitle != null && data.Subtitle != "")
						name = data.Subtitle;
					else if (cleaned.StartsWith(folderName.Replace(' ', '.')) && cleaned.Length > folderName.Length + 1)
					{
						// Skips the prefix and the separator after it: "My.Show.S01E02.Pilot"
						// becomes "S01E02.Pilot". A name that is no longer than the prefix and
						// its separator keeps its full text.
						name = cleaned.Substring(folderName.Length + 1);
						// Turns the dot after a season-and-episode tag into a space, so
						// "S01E02.Pilot" becomes "S01E02 Pilot"; names without that exact layout
						// keep their dots.
						if (name.Length > 6 && name[0] == 'S' && name[3] == 'E' && name[6] == '.')
						{
							StringBuilder builder = new StringBuilder(name);
							builder[6] = ' ';
							name = builder.ToString();
						}
					}

					// recordings have detailed info we can leverage
					recording = ScheduledRecording.LoadFromFileName(file);
					if (recording != null)
					{
						EPGEvent @event = EPGEvent.Parse(recording.CachedEventDetails);
						if (@event != null)
						{
							name = @event.Title;
							// With an episode number the title is replaced by a tag such as
							// "S01E05 ", and a subtitle then gives "S01E05 : Pilot"; an episode
							// with no subtitle keeps just the tag.
							if (@event.Episode > 0)
								name = "S" + @event.Season.ToString("D2") + "E" + @event.Episode.ToString("D2") + " ";
							if (@event.Subtitle != "")
								name = name + ": " + @event.Subtitle;
							else if (@event.Episode == 0)
								name = name + "  (" + @event.StartTime.ToLocalTime().ToShortDateString() + ")";
						}
					}
					

					ListItem item  = new ListItem();
					item["@name" ] = name;
					item["@name2"] = name;
					item["@file" ] = file;
					item["@directory"]       = Path.GetDirectoryName(file);
					// Placeholder values: UpdateOnRenderElement reads "@file" from these same
					// properties and fills in "@previewImage", "@hasImage" and "@alreadyViewed"
					// when an image or past playback is found.
					item["@previewImage"]    = this;
					item["@type"]            = "item";
					item["@callbackOnRender"]= this;
					item["@hasImage"]        = false;
					item["@isItem"]          = true;
				
					item["@alreadyViewed"] = false;

					// Files with no recording cannot carry colour flags, so all four start
					// cleared.
					if (recording == null)
					{
						item["@flaggedRed"]	   = false;
						item["@flaggedGreen"]  = false;
						item["@flaggedYellow"] = false;
						item["@flaggedBlue"]   = false;
					}
					else
					{
						item["@flaggedRed"]	   = recording.Red;
						item["@flaggedGreen"]  = recording.Green;
						item["@flaggedYellow"] = recording.Yellow;
						item["@flaggedBlue"]   = recording.Blue;
					}
					
					fileItems.Add(item);
				}

				// Replaces the whole list and puts the selection back on the first entry.
				uiList.SetListObjects(fileItems, 0);
			}
		}

		/// <summary>
		/// Fills the details panel for the newly selected file. Metadata is looked up for the file,
		/// then for its folder, and guide data from the recording is used only when neither has
		/// any.
		/// </summary>
		public override void SelectedItem(ListObject selectedObject)
		{
			Logger.Debug("SelectedItem@start");

			base.SelectedItem(selectedObject);

			string file = (string)selectedObject.properties["@file"];
			recording   = ScheduledRecording.LoadFromFileName(file);

			MetaDataHelper metaData = MetaDataHelper.GetMetaData((string)selectedObject.properties["@file"]);
			if (metaData == null || !metaData.HasMetaData)
				metaData = MetaDataHelper.GetMetaData(Path.GetDirectoryName((string)selectedObject.properties["@file"]));
				
			if (metaData != null && !metaData.HasMetaData && recording != null)
			{
				EPGEvent @event = EPGEvent.Parse(recording.CachedEventDetails);
				if (@event != null)
					metaData.LoadFromEPGEvent(@event);
			}

			// The panel's own table is edited in place and handed back at the end.
			Hashtable args = detailsStatic.Args;

			args["@name"]              = metaData.Title;
			args["@description"]       = metaData.Description;

			args["@genre"]             = metaData.Genre;
			args["@duration"]          = metaData.Duration;
			args["@subtitleOrAirDate"] = metaData.Subtitle;
			args["@subtitle"]		   = metaData.Subtitle;	

			// The subtitle line falls back to the genre and then the year, e.g. an empty subtitle
			// with genre "Drama" shows "Drama".
			if (metaData.Subtitle == null || metaData.Subtitle == "")
			{
				if (metaData.Genre != null && metaData.Genre.Length > 0)
					args["@subtitleOrAirDate"] = metaData.Genre;
				else
					args["@subtitleOrAirDate"] = metaData.Year;
			}

			if (recording != null)
			{
				args["@flaggedRed"]    = recording.Red;
				args["@flaggedGreen"]  = recording.Green;
				args["@flaggedYellow"] = recording.Yellow;
				args["@flaggedBlue"]   = recording.Blue;

				// Shown as the local start date and time followed by the local end time, e.g.
				// "date 20:00 - 21:00".
				args["@period"]        = (recording.StartTime.ToLocalTime().ToShortDateString () + " " + recording.StartTime.ToLocalTime().ToShortTimeString() +
												" - " + recording.EndTime.ToLocalTime().ToShortTimeString());
			}
			else
			{
				args["@flaggedRed"]    = false;
				args["@flaggedGreen"]  = false;
				args["@flaggedYellow"] = false;
				args["@flaggedBlue"]   = false;

				args["@period"]        = "";
			}

			Logger.Debug("SelectedItem@mid");

			int duration=0;
			// A stored playback position other than zero offers Resume and Restart in place of
			// Play; the duration is not used here.
			int position = PlaybackPositionHelper.GetPlaybackPosition(file,out duration);

			// Episode art is preferred to the poster. Without a recording, or with neither URL
			// set, "@image" keeps whatever the table already held.
			if (recording != null)
			{
				MetadataEntity entity = MetadataManager.GetInstance().GetMetadataEntity(recording);
				if (entity.episodeArtURL != null)
					args["@image"] = ImageCache.FromFile(entity.episodeArtURL);
				else if (entity.posterURL != null)
					args["@image"] = ImageCache.FromFile(entity.posterURL);
			}

			List<string> buttons     = new List<string>();
			buttons.Add("Back");

			if (position != 0)
			{
				buttons.Add("Resume");
				buttons.Add("Restart");
			}
			else
				buttons.Add("Play");

			// Delete is offered only when the screen returns to Recordings2.
			if (returnPlugin is Recordings2)
				buttons.Add("Delete");

			// The count is stored as a string for the skin.
			args["@buttonCount"] = "" + buttons.Count;
			
			bool rebuildButtons = false;

			// The button list is rebuilt only when the names or their order differ, e.g. going
			// from [Back, Play] to [Back, Resume, Restart] changes the count and forces a rebuild,
			// while moving between two unplayed files keeps the existing list and its state.
			if (buttons.Count != buttonList.GetButtonNames().Count)
				rebuildButtons = true;
			else
			{
				for (int index = 0; index < buttons.Count; index++)
				{
					if (buttons[index] != buttonList.GetButtonNames()[index])
					{
						rebuildButtons = true;
						break;
					}
				}
			}
			
			if (rebuildButtons)
			{
				buttonList.Dispose();
				buttonList = new UiButtonList("PopupLeftButtonNormal", "PopupLeftButtonSelected", buttons, skinHelper, this);
				// The new buttons start unselected so that focus stays on the file list.
				buttonList.Selected = false;
			}

			detailsStatic.Args        = args;
			Logger.Debug("SelectedItem@end");
		}

		protected override SkinHelper GetSkinHelper()
		{
			return new SkinHelper(@"Videos\details-multiple.xml");
		}

		/// <summary>
		/// Builds the top button strip created in Initialise. Delete and MetaData each depend on a
		/// setting that defaults to on.
		/// </summary>
		protected override string[] GetButtonList()
		{
			List<string> answer = new List<string>();
			answer.Add("Back");
			if (SettingsHelper.GetInstance().GetSetting("/Settings/LibraryDirectories/AllowVideoDelete", true))
				answer.Add("Delete");
            
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/DownloadMetadata", true))
				answer.Add("MetaData");

			return answer.ToArray();
		}

		public override List<UiElement> GetRenderList()
		{
			List<UiElement> answer = base.GetRenderList();

			// The details panel comes before the buttons, after the base elements.
			answer.AddRange(detailsStatic.GetRenderList());
			answer.AddRange(buttonList.GetRenderList());

			lock (this.skinHelper)
			{
				if (fanArtElement != null)
				{
					// Fan art is put at the very front of the list, ahead of every other element.
					answer.Insert(0, fanArtElement);
				}
			}

			return answer;
		}

		/// <summary>
		/// Makes a fresh args table for the folder from the first file's metadata, falling back to
		/// the folder's metadata, and picks a folder image when the metadata says one exists.
		/// </summary>
		private void LoadMetaData()
		{
			MetaDataHelper metaData = MetaDataHelper.GetMetaData(files[0]);
			if ((metaData == null || !metaData.HasMetaData))
			{
				metaData              = MetaDataHelper.GetMetaData(Path.GetDirectoryName(files[0]));
			}
			else if (!metaData.HasImage)
			{
				string showName = Path.GetDirectoryName(files[0]);
				if (showName.EndsWith("\\") || showName.EndsWith("/"))
					showName = showName.Substring(0, showName.Length - 1);
				if (showName.Contains("\\") || showName.Contains("/"))
				{
					// Unlike PopulateList this keeps the separator, so "D:\TV\My Show" gives "\My
					// Show", which is appended directly after the Shows folder path.
					showName = showName.Substring(showName.LastIndexOfAny(new char[] { '\\', '/' }));
					string showsDirectory = SettingsHelper.GetInstance().GetDataDirectory() + "Media\\Shows\\";
					if (File.Exists(showsDirectory + showName + ".png"))
						metaData.HasImage = true;
					else if (File.Exists(showsDirectory + showName + ".jpg"))
						metaData.HasImage = true;
				}
			}

			MetadataEntity entity = null;
			recording = ScheduledRecording.LoadFromFileName(files[0]);
			if (recording !=null)
				entity = MetadataManager.GetInstance().GetMetadataEntity(recording);

			args                 = new Hashtable();
			args["@timestamp"]   = DateTime.Now.ToLongTimeString();
			args["@name"]        = metaData.Title;
			args["@description"] = metaData.Description;
			// An image is reported when the metadata has one or the recording's metadata entity
			// has a poster URL.
			args["@hasImage"]    = metaData.HasImage | (entity != null && entity.posterURL != null);
			if (fanArtElement == null)
				args["@hasFanArt"] = false;
			else
				args["@hasFanArt"] = true;

			// Images are tried in a fixed order, and the first one that exists wins: folder.jpg,
			// folder.png, the file's "-poster.jpg", then the show's .png and .jpg in the data
			// directory. For "D:\TV\My Show\ep1.mkv" the poster candidate is "D:\TV\My
			// Show\ep1-poster.jpg".
			if (metaData.HasImage)
			{
				// Cleared first so that no match leaves no image rather than an earlier one.
				args["@image"] = null;
				string directory   = Path.GetDirectoryName(files[0]);
				string folderImage = directory + "\\folder.jpg";
				// Only the file's own extension is swapped, so an extension that also appears
				// earlier in the path leaves that part alone.
				string posterImage = Path.ChangeExtension(files[0], null) + "-poster.jpg";
				if (!File.Exists(folderImage))
					folderImage = directory + "\\folder.png";

				if (File.Exists(folderImage))
				{
					args["@image"] = ImageCache.FromFile(folderImage);
					return;
				}
				if (File.Exists(posterImage))
				{
					args["@image"] = ImageCache.FromFile(posterImage);
					return;
				}

				string showName = directory;
				if (showName.EndsWith("\\") || showName.EndsWith("/"))
					showName = showName.Substring(0, showName.Length - 1);
				if (showName.Contains("\\") || showName.Contains("/"))
				{
					showName = showName.Substring(showName.LastIndexOfAny(new char[] { '\\', '/' }));
					string showsDirectory = SettingsHelper.GetInstance().GetDataDirectory() + "Media\\Shows\\";
					if (File.Exists(showsDirectory + showName + ".png"))
					{
						args["@image"] = ImageCache.FromFile(showsDirectory + showName + ".png");
						return;
					}
					if (File.Exists(showsDirectory + showName + ".jpg"))
					{
						args["@image"] = ImageCache.FromFile(showsDirectory + showName + ".jpg");
						return;
					}
				}
			}
			else if (entity != null)
			{
				if (entity.episodeArtURL != null)
					args["@image"] = ImageCache.FromFile(entity.episodeArtURL);
				else if (entity.posterURL != null)
					args["@image"] = ImageCache.FromFile(entity.posterURL);
			}
		}

		/// <summary>
		/// The order matters here: the skin helper is needed by every control, LoadMetaData must
		/// create args before the list and the panel take it, and PopulateList needs uiList to
		/// exist.
		/// </summary>
		protected override void Initialise()
		{
			initialised = true;
			skinHelper							 = GetSkinHelper();

		    uiButtonStrip = new UiButtonStrip("ButtonList", GetButtonList(), 
		                                                           this, new Hashtable(), skinHelper);

			uiButtonStrip.Visible				 = false;

		    // The list always opens in icon view; the "View" command cycles it later.
		    UiList.ViewMode viewMode             = UiList.ViewMode.Icons;

			// Fan art is built here only when the caller did not pass an element in.
			if (fanArtElement == null)
			{
				Image fanart = null;
				MetadataEntity entity    = MetadataManager.GetInstance().GetCachedMetadataEntity(Path.GetDirectoryName(files[0]));
				if (entity.fanartURL != null)
					fanart                   = QuickImageLoader.FromFile(entity.fanartURL);

				if (fanart != null)
				{
					Size fanArtSize = skinHelper.GetElementSizeActual("FanArt");
					RectangleF fanArtRect = skinHelper.GetRelativeElementRectangle("FanArt");

					fanArtElement = new UiElement("fan-art:" + fanArtElement, fanArtRect, 
						                                new Bitmap(fanArtSize.Width, fanArtSize.Height));

					var context      = Graphics.FromImage(fanArtElement.image);
					// Integer arithmetic tests for 16:10, e.g. 1920 wide gives 1920 / 16 * 10 =
					// 1200, so a 1200-high area is filled exactly. Otherwise the picture is scaled
					// to the area's width with its own aspect, e.g. 1280x720 into 1920 wide is
					// drawn 1080 high.
					if (fanArtSize.Width / 16 * 10 == fanArtSize.Height)
					{
						int adjustedWidth = fanArtSize.Width;
						context.DrawImage(fanart, fanArtSize.Width / 2 - (adjustedWidth / 2), 0, adjustedWidth, fanArtSize.Height);
					}
					else
					{
						context.DrawImage(fanart, 0, 0, fanArtElement.image.Width, fanArtElement.image.Width / (float)fanart.Width * fanart.Height);
					}
					context.Dispose();
				}
			}
			
			LoadMetaData();

		    uiList                   = new UiList(this, "View", "Item", args, skinHelper, viewMode);
			uiList.Selected          = true;
			detailsStatic            = new UiStatic("Details", args, skinHelper);

			// Starts as Back and Play; SelectedItem swaps in Resume and Restart for files with a
			// stored position.
			List<string> buttons     = new List<string>();
			buttons.Add("Back");
			buttons.Add("Play");

			if (returnPlugin is Recordings2)
				buttons.Add("Delete");

			args["@buttonCount"]     = "" + buttons.Count;

			buttonList               = new UiButtonList("PopupLeftButtonNormal","PopupLeftButtonSelected", buttons, skinHelper, this);
			buttonList.Selected      = false;

			PopulateList();
		}
		
		public override bool OnClick(PointF location)
		{
			// The side buttons get the click first, and the base screen only sees clicks they do
			// not take.
			if (buttonList.OnClick(location))
				return true;

			return base.OnClick(location);
		}

		protected override bool HandleCommand(string command)
		{
			bool handled = true;
			switch (command)
			{
				// Cycles Icons to HighTrailer to View and back to Icons, storing 2, 0 and 1 in the
				// registry, then rebuilds the list for the new mode. If the key cannot be opened,
				// nothing changes.
				case "View":

					RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\npvr", RegistryKeyPermissionCheck.ReadWriteSubTree);
					if (key != null)
					{
						if (uiList.GetViewMode() == UiList.ViewMode.Icons)
						{
							uiList.SetViewMode(UiList.ViewMode.HighTrailer);
							key.SetValue("VideoDetails_View", 2);
						}
						else 
							if (uiList.GetViewMode() == UiList.ViewMode.HighTrailer)
						{
							uiList.SetViewMode(UiList.ViewMode.View);
							key.SetValue("VideoDetails_View", 0);
						}
						else
							if (uiList.GetViewMode() == UiList.ViewMode.View)
						{
							uiList.SetViewMode(UiList.ViewMode.Icons);
							key.SetValue("VideoDetails_View", 1);
						}
				
						PopulateList();

						key.Close();
					}
					break;
				// Only asks for confirmation here; the file is removed in PluginCallback when the
				// answer is "OK".
				case "Delete":
					UiList.ListObject selected = uiList.GetSelectedObject();
					if (selected != null && selected is ListItem)
					{
						string filename = (string)selected.properties["@file"];
                        Hashtable messageArgs = new Hashtable();
                        messageArgs["@message"] = this.skinHelper.GetTranslation("Are you sure you want to delete:") + " " + Path.GetFileName(filename);
                        SimpleMessageBox question = new SimpleMessageBox(messageArgs, "OK", "Cancel", this);
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(question);
					}
					break;
				case "Back":
					PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);
					break;
				// Hands focus back to the list and hides the strip, then sends Escape, which
				// returns to the previous screen.
				case "Main Menu":
					uiButtonStrip.Selected = false;
					uiList.Alpha           = 255;
					uiList.Selected        = true;
					uiButtonStrip.VisibleUntil = DateTime.MinValue;
					OnKeyDown(new KeyEventArgs(Keys.Escape));
					break;
				case "Exit":
					uiButtonStrip.Selected = false;
					uiList.Selected        = true;
					uiList.Alpha           = 255;
					uiButtonStrip.VisibleUntil = DateTime.MinValue;
					break;
				case "MetaData":
					// A directory of ".." is not searched. Each metadata plugin is searched with
					// the full directory path, and the trimmed folder name, e.g. "My Show", is
					// used only in the not-found message.
					string directory = Path.GetDirectoryName(files[0]);
					if (directory.Equals(@"..")) break;
					if (directory.EndsWith("\\") || directory.EndsWith("/"))
						directory = directory.Substring(0, directory.Length - 1);
					string title = directory.Substring(directory.LastIndexOfAny(new char[] { '\\', '/' }) + 1);

					List<MetadataSearchResult> results = new List<MetadataSearchResult>();
					Dictionary<string, IMetadataPlugin> plugins = PluginRegistry.GetInstance().GetMetadataPlugins();
					foreach (string name in plugins.Keys)
					{
						results.AddRange(plugins[name].Search(directory));
					}
					if (results.Count > 0)
					{
						List<object> items = new List<object>();
						foreach (MetadataSearchResult result in results)
						{
							items.Add(result);
						}
						IScreenPlugin plugin = new MetadataSelectorPopup(items);
						plugin.SetPluginCallback(this);
						PluginHelperFactory.GetPluginHelper().ActivatePopup(plugin);
					}
					else
					{
						PluginHelperFactory.GetPluginHelper().ShowMessage("No shows could be found matching: " + title);
					}
					break;
				default:
					handled = false;
					break;
			}

			return handled;
		}

		public override bool OnKeyDown(KeyEventArgs e)
		{
			bool handled = true;
			switch (e.KeyCode)
			{
				case Keys.D0: 	
				case Keys.D1: 	
				case Keys.D2: 	
				case Keys.D3: 	
				case Keys.D4: 	
				case Keys.D5: 	
				case Keys.D6: 	
				case Keys.D7: 	
				case Keys.D8: 	
				case Keys.D9: 	
				{
					// Digit keys jump to a proportion of the list: with 25 items, key 4 selects
					// index (int)(25 / 10.0 * 4) = 10, and key 0 selects the first item.
					int index = e.KeyValue - (int)Keys.D0;
					if (uiList.GetListObjects().Count > 0)
                        uiList.SetSelectionIndex((int)(uiList.GetListObjects().Count / 10.0 * index));
					break;
				}
				case Keys.Left:
					// Left moves focus from the list to the buttons, and from the buttons on to
					// the menu bar through Home.
					if (uiList.Selected)
					{
						uiList.Selected     = false;
						buttonList.Selected = true;
						return true;
					}
					else if (buttonList.Selected)
					{
						buttonList.Selected = false;
						return base.OnKeyDown(new KeyEventArgs(Keys.Home)); // home is used to bring up the menu bar
					}
					else if (uiButtonStrip.Visible)
					{
						handled = false;
					}

					break;
				case Keys.Right:
					// Right only moves focus from the buttons back to the list.
					if (buttonList.Selected)
					{
						buttonList.Selected     = false;
						uiList.Selected         = true;
						return true;
					}
					else if (uiButtonStrip.Visible)
					{
						handled = false;
					}

					break;
				case Keys.Escape:
					PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);
					break;
				default:
					handled = false;
					break;
			}

            // Colour commands work only while a recording is loaded. Each one flips a flag,
            // refreshes all four flags in the panel and copies the changed flag onto the selected
            // list item so that both views agree.
            if (recording != null)
            {
			    string command = CommandHelper.GetInstance().GetCommand("Recordings", e);
			    if (command != null)
			    {
				    if (command == "Red")
				    {
				        ToggleRed(recording);
					    handled = true;

					    args["@flaggedRed"]      = recording.Red;
					    args["@flaggedGreen"]    = recording.Green;
					    args["@flaggedYellow"]   = recording.Yellow;
					    args["@flaggedBlue"]     = recording.Blue;

					    detailsStatic.Args     = args;

                        ((UiList.ListItem)uiList.GetSelectedObject()).properties["@flaggedRed"] = recording.Red;
				    }
				    else if (command == "Green")
				    {
				        ToggleGreen(recording);
						handled = true;

					    args["@flaggedRed"]      = recording.Red;
					    args["@flaggedGreen"]    = recording.Green;
					    args["@flaggedYellow"]   = recording.Yellow;
					    args["@flaggedBlue"]     = recording.Blue;

					    detailsStatic.Args     = args;

                        ((UiList.ListItem)uiList.GetSelectedObject()).properties["@flaggedGreen"] = recording.Green;
				    }
				    else if (command == "Yellow")
				    {
				        ToggleYellow(recording);
						handled = true;

					    args["@flaggedRed"]      = recording.Red;
					    args["@flaggedGreen"]    = recording.Green;
					    args["@flaggedYellow"]   = recording.Yellow;
					    args["@flaggedBlue"]     = recording.Blue;

					    detailsStatic.Args     = args;

                        ((UiList.ListItem)uiList.GetSelectedObject()).properties["@flaggedYellow"] = recording.Yellow;
				    }
				    else if (command == "Blue")
				    {
				        ToggleBlue(recording);

						handled = true;

					    args["@flaggedRed"]      = recording.Red;
					    args["@flaggedGreen"]    = recording.Green;
					    args["@flaggedYellow"]   = recording.Yellow;
					    args["@flaggedBlue"]     = recording.Blue;

					    detailsStatic.Args     = args;

                        ((UiList.ListItem)uiList.GetSelectedObject()).properties["@flaggedBlue"] = recording.Blue;
				    }
			    }
            }

			// Keys still unhandled go to the focused button list, then to the strip, and finally
			// to the base screen.
			if (!handled && buttonList.Selected)
				handled = buttonList.OnKeyDown(e);

            if (!handled && uiButtonStrip.Selected)
                handled = uiButtonStrip.OnKeyDown(e);

			if (handled)
				return true;

			return base.OnKeyDown(e);
		}

		public override void ActivateItem(ListObject selectedObject)
		{
			base.ActivateItem(selectedObject);

			// Remembered so that the stopped-playback event can refresh this item's viewed state
			// and image.
			activatedItem = (ListItem)selectedObject;

			callback.LibraryDetailsCallback((string)selectedObject.properties["@file"]);
		}

		#region IUpdateOnRenderElement Members

		public override bool NeedsRendering()
		{
			// Every part is asked, without stopping early, so each child's own check runs on every
			// call.
			bool needsRendering = base.NeedsRendering();

			if (uiList.NeedsRendering())
				needsRendering = true;

			if (buttonList.NeedsRendering())
				needsRendering = true;

			return needsRendering;
		}

		public Hashtable UpdateOnRenderElement(Hashtable parameters)
		{
			try
			{
				string filename = (string)parameters["@file"];
				MetaDataHelper dataHelper = MetaDataHelper.GetMetaData(filename);

				if (dataHelper.HasImage)
				{
					string jpgname   = Path.ChangeExtension(filename, null) + ".jpg";
					string pngname   = Path.ChangeExtension(filename, null) + ".png";
					string bmpname   = Path.ChangeExtension(filename, null) + ".bmp";
					string thumbpng  = Path.ChangeExtension(filename, null) + ".thumb.png";
					string thumbjpg  = Path.ChangeExtension(filename, null) + ".thumb.jpg";
					string folderjpg = Path.GetDirectoryName(filename) + "\\folder.jpg";
					string folderpng = Path.GetDirectoryName(filename) + "\\folder.png";

					string[] names = { jpgname, pngname, bmpname, thumbpng, thumbjpg, folderjpg, folderpng };

					foreach (string name in names)
					{
						if (File.Exists(name))
						{
							try
							{
								parameters["@previewImage"] = ImageCache.FromFile(name);
								parameters["@hasImage"]     = true;
								break;
							}
							catch (Exception) { }
						}
					}
				}

				int duration;
				// Marked as viewed only when a last playback date exists and the stored position
				// is above 60.
				if (PlaybackPositionHelper.GetLastPlaybackDate(filename) != DateTime.MinValue)
				{
					duration = 0;
					if (PlaybackPositionHelper.GetPlaybackPosition(filename, out duration) > 60)
					{
						parameters["@alreadyViewed"] = true;
					}
				}
			}
			catch (Exception)
			{ }

			return parameters;
		}

		#endregion

		#region IEventNotification Members

		public void Notify(string eventName, object eventArg)
		{
			// The item played last has its viewed flag and image refreshed once, then the item is
			// forgotten.
			if (eventName == "PLAYBACK_STOPPED")
			{
				if (activatedItem != null)
					UpdateOnRenderElement(activatedItem.properties);

				activatedItem = null;
			}
			else if (eventName == "RELOAD_METADATA")
			{
				// Both the folder, with one trailing backslash removed, and the first file are
				// dropped from the metadata cache before reloading.
				string source = Path.GetDirectoryName(files[0]);
				if (source.EndsWith("\\"))
					source = source.Substring(0, source.Length - 1);
				MetaDataHelper.ClearMetaDataCacheFor(source);
				MetaDataHelper.ClearMetaDataCacheFor(files[0]);
				// LoadMetaData makes a new args table, so it is handed to the details panel
				// straight away, keeping the count of list buttons.
				string buttonCount = (string)args["@buttonCount"];
				LoadMetaData();
				args["@buttonCount"] = buttonCount;
				detailsStatic.Args = args;
			}
		}

		#endregion

		/// <summary>
		/// Missing files are skipped, so side files that were never created need no check.
		/// </summary>
		private void DeleteFile(string filename)
		{
			if (File.Exists(filename))
			{
				Logger.Debug(" -removing: " + filename);
				File.Delete(filename);
			}
		}

		#region IPluginCallback Members

		/// <summary>
		/// A metadata choice starts the download and closes the popup; any other command from that
		/// popup just closes it. An "OK" from the delete question removes the selected file, and
		/// Cancel does nothing.
		/// </summary>
		public void PluginCallback(object source, string command, object args)
		{
			if (source is MetadataSelectorPopup)
			{
				if (command == "SelectListItem")
				{
					MetadataSearchResult result = (MetadataSearchResult)args;
					result.metadataPlugin.Download(result);
				}

				PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
			}
			else
			if (source is SimpleMessageBox)
			{
				if (command == "OK")
				{
					string filename = "";
					try
					{
						// Taken before the list is rebuilt, so the selection stays at the same
						// position afterwards.
						int index = uiList.GetSelectionIndex();

						UiList.ListObject listObject = uiList.GetSelectedObject();
						if (listObject != null && listObject is ListItem)
						{
							filename = (string)listObject.properties["@file"];
							ScheduledRecording recording = ScheduledRecording.LoadFromFileName(filename);
							// Recordings delete themselves; plain files are deleted here together
							// with their side files.
							if (recording != null)
								recording.Delete();
							else
							{
								try
								{
									File.Delete(filename);

									// remove other files like the .srt
									string extensions      = SettingsHelper.GetInstance().GetSetting("/Settings/General/DeleteAdditionalExtensions", "srt,txt,log,d2a,edl,csv,bat,wme,vprj,logo.txt,dvbsub,smi");
									string[] extensionaray = extensions.Split(',');
									foreach (string ext in extensionaray)
									{
										// Each extension replaces the video's own, e.g.
										// "D:\TV\ep1.mkv" with "srt" gives "D:\TV\ep1.srt"; the
										// timing file below keeps the full name,
										// "ep1.mkv.Timing.Info".
										string sideFile = Path.ChangeExtension(filename, null) + "." + ext;
										DeleteFile(sideFile);
									}
									DeleteFile(filename + ".Timing.Info");
								}
								catch (Exception e)
								{
									PluginHelperFactory.GetPluginHelper().ShowMessage("Unable to delete file\r\n" + e.Message);
									return;
								}
							}

							// Both branches end up here, so the file is dropped from the list even
							// when a recording deleted it.
							files.Remove(filename);

							// Removing the last file returns to the previous screen and then tries
							// to delete the whole folder and all its contents, ignoring any error.
							if (files.Count == 0)
							{
								PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);
                                try
                                {
                                    Directory.Delete(Path.GetDirectoryName(filename), true);
                                }
                                catch (Exception) { }
   							}
							else
							{
								PopulateList();
								uiList.SetSelectionIndex(index);
							}
						}
					}
					catch (Exception e)
					{
						Logger.Error("Unable to delete '" + filename + "': " + e.ToString());
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// The flag is flipped in memory before the update, so if the update throws, the in-memory
		/// value and the database differ. Set flags are stored as 'Y' and cleared ones as null,
		/// keyed by the recording's OID; the connection is freed on both paths.
		/// </summary>
		private void ToggleRed(ScheduledRecording recording)
		{
			recording.Red = !recording.Red;
			DatabaseHelper helper = DatabaseHelper.GetInstance();
			DbConnection connection = helper.GetConnection();
			try
			{
				string sql = "update SCHEDULED_RECORDING set red=null where oid=@oid";
				if (recording.Red)
					sql = "update SCHEDULED_RECORDING set red='Y' where oid=@oid";

				DbCommand command = helper.CreateCommand(connection, sql);
				DbParameter oid = command.CreateParameter();
				oid.ParameterName = "@oid";
				oid.Value = recording.OID;
				command.Parameters.Add(oid);
				command.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}

			helper.FreeConnection(connection);
		}

		/// <summary>
		/// Same steps as ToggleRed, applied to the green column.
		/// </summary>
		private void ToggleGreen(ScheduledRecording recording)
		{
			recording.Green = !recording.Green;
			DatabaseHelper helper = DatabaseHelper.GetInstance();
			DbConnection connection = helper.GetConnection();
			try
			{
				string sql = "update SCHEDULED_RECORDING set green=null where oid=@oid";
				if (recording.Green)
					sql = "update SCHEDULED_RECORDING set green='Y' where oid=@oid";

				DbCommand command = helper.CreateCommand(connection, sql);
				DbParameter oid = command.CreateParameter();
				oid.ParameterName = "@oid";
				oid.Value = recording.OID;
				command.Parameters.Add(oid);
				command.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}

			helper.FreeConnection(connection);
		}

		/// <summary>
		/// Same steps as ToggleRed, applied to the yellow column.
		/// </summary>
		private void ToggleYellow(ScheduledRecording recording)
		{
			recording.Yellow = !recording.Yellow;
			DatabaseHelper helper = DatabaseHelper.GetInstance();
			DbConnection connection = helper.GetConnection();
			try
			{
				string sql = "update SCHEDULED_RECORDING set yellow=null where oid=@oid";
				if (recording.Yellow)
					sql = "update SCHEDULED_RECORDING set yellow='Y' where oid=@oid";

				DbCommand command = helper.CreateCommand(connection, sql);
				DbParameter oid = command.CreateParameter();
				oid.ParameterName = "@oid";
				oid.Value = recording.OID;
				command.Parameters.Add(oid);
				command.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			helper.FreeConnection(connection);
		}

		/// <summary>
		/// Same steps as ToggleRed, applied to the blue column.
		/// </summary>
		private void ToggleBlue(ScheduledRecording recording)
		{
			recording.Blue = !recording.Blue;
			DatabaseHelper helper = DatabaseHelper.GetInstance();
			DbConnection connection = helper.GetConnection();
			try
			{
				string sql = "update SCHEDULED_RECORDING set blue=null where oid=@oid";
				if (recording.Blue)
					sql = "update SCHEDULED_RECORDING set blue='Y' where oid=@oid";

				DbCommand command = helper.CreateCommand(connection, sql);
				DbParameter oid = command.CreateParameter();
				oid.ParameterName = "@oid";
				oid.Value = recording.OID;
				command.Parameters.Add(oid);
				command.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			helper.FreeConnection(connection);
		}

		#region IUiButtonListCallback Members

		/// <summary>
		/// Play and Restart both go through ActivateItem and the caller's callback, while Resume
		/// starts playback here. Unknown names are ignored.
		/// </summary>
		public void HandleButtonCommand(string buttonName)
		{
			switch (buttonName)
			{
				case "Back": PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);
					break;
				case "Delete": HandleCommand("Delete");
					break;
				case "Play":
				case "Restart": ActivateItem(uiList.GetSelectedObject());
					break;
				case "Resume":
					string file = (string)uiList.GetSelectedObject().properties["@file"];
					int duration = 0;
					// The stored position is passed as "RESUME_FROM" and, for files not ending in
					// ".ts", also set on the playback proxy once playback has started.
					int seek     = PlaybackPositionHelper.GetPlaybackPosition(file, out duration);
					Hashtable resume_ht = new Hashtable();
					resume_ht["RESUME_FROM"] = seek;
					PluginHelperFactory.GetPluginHelper().PlayVideoFile(file, resume_ht);
					if (!file.EndsWith(".ts"))
					{
						IPlaybackProxy proxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
						if (proxy != null)
							proxy.SetPosition(seek);
					}

					break;
			}
		}

		#endregion

		/// <summary>
		/// Implemented by the screen's owner, which decides how a chosen file path is played.
		/// </summary>
		public interface ILibraryDetailsCallback
		{
			void LibraryDetailsCallback(string filename);
		}
	}
}
