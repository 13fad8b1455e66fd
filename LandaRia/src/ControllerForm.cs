using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MainMenu = LandaRia.Menu.MainMenu;
using CustomTask = LandaRia.Menu.CustomTask;
using LandaRia.Players;
using LandaRia.Utility;
using NShared;
using NUtility;
using NUtility.Controls;

namespace LandaRia
{
    /// <summary>
    /// The main window and the program's IPluginHelper. It draws the active screen (the main
    /// menu when none), the popup, the player's OSD and messages into one frame shown by its
    /// VideoWindow, and routes keys: SpecialKeys first, then the popup, then the full-screen
    /// player, then the screen. After /Settings/General/ScreenSaverMinutes idle the screensaver
    /// named in /Settings/General/ScreenSaver comes up as a popup.
    /// </summary>
    public class ControllerForm : Form, IPluginHelper, IEventNotification
    {
        private static ControllerForm instance;
        private static BasePlayer player;
        private string clientIdentifier = Environment.MachineName;
        private bool webclient;
        private bool multi;
        private System.Net.Sockets.TcpListener instanceListener;
        private VideoWindow videoWindow = new VideoWindow();
        private Direct3DHelper renderer = new Direct3DHelper();
        private Bitmap frame;
        private MainMenu mainMenu;
        private IScreenPlugin activeScreen;
        private IScreenPlugin activePopup;
        private IScreenPlugin screenSaver;
        private TransitionHelper transition;
        private List<UiElement> transitionEnd;
        private bool fullscreen;
        private RectangleF insetRect;
        private SkinHelper skinHelper;
        private UiStatic messageStatic;
        private UiStatic insetStatic;
        private string message;
        private DateTime messageShown = DateTime.MinValue;
        private DateTime lastActivity = DateTime.Now;
        private DateTime lastFastPlay = DateTime.MinValue;
        private int screenSaverBlocks;
        private bool forceRender = true;
        private List<UiElement> shownOSD;
        private List<string> nextVideos = new List<string>();
        private Point touchDown;

        public ControllerForm(string[] args)
        {
            instance = this;
            // The switches are matched without regard to case.
            webclient = Array.Exists(args, a => a.ToLower() == "-webclient");
            multi = Array.Exists(args, a => a.ToLower() == "-multi");
            Text = "LandaRia";
            BackColor = Color.Black;
            FormBorderStyle = FormBorderStyle.None;
            KeyPreview = true;
            Screen[] screens = Screen.AllScreens;
            bool second = SettingsHelper.GetInstance().GetSetting("/Settings/General/StartOnSecondMonitor", false);
            StartPosition = FormStartPosition.Manual;
            // The second monitor is used only when the setting is on and there is more than one
            // screen.
            Bounds = (second && screens.Length > 1 ? screens[1] : Screen.PrimaryScreen).Bounds;
            videoWindow.Dock = DockStyle.Fill;
            videoWindow.SizeMode = PictureBoxSizeMode.StretchImage;
            Controls.Add(videoWindow);
            KeyDown += OnKeyDown;
            MouseWheel += delegate(object sender, MouseEventArgs e) { lastActivity = DateTime.Now; GetTarget().OnMouseWheel(e); };

            // Set before any plugin below is created or the main menu is built.
            PluginHelperFactory.SetPluginHelper(this);
            ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
            EventBus.GetInstance().AddListener(this);
            skinHelper = new SkinHelper("Menu\\MainMenu.xml");
            messageStatic = new UiStatic("Message", new Hashtable(), skinHelper);
            insetStatic = new UiStatic("Inset", new Hashtable(), skinHelper);
            insetRect = skinHelper.GetRelativeElementRectangle("Inset");
            mainMenu = new MainMenu(RegisterPlugins());
            mainMenu.Activate();
        }

        public static ControllerForm GetInstance()
        {
            return instance;
        }

        public static BasePlayer GetActivePlayer()
        {
            return player;
        }

        /// <summary>
        /// The program's screens, the metadata plugins, those of the plugins folder, and the
        /// custom tasks of /Settings/Menu/CustomTasks (Task name, executable, args).
        /// </summary>
        private List<IScreenPlugin> RegisterPlugins()
        {
            PluginRegistry registry = PluginRegistry.GetInstance();
            registry.RegisterPlugin(new Libraries.VideoLibrary());
            registry.RegisterPlugin(new TV.Recordings2());
            registry.RegisterPlugin(new Libraries.MusicLibrary());
            registry.RegisterPlugin(new Libraries.PictureLibrary());
            registry.RegisterPlugin(new TV.TVCenterLiveTV());
            registry.RegisterPlugin(new TV.OnDemand());
            registry.RegisterPlugin(new PluginManager.PluginManager());
            // The setting decides whether the SchedulesDirect plugin is registered before or after
            // the TheTVDB and TheMovieDB plugins.
            bool schedulesDirectFirst = SettingsHelper.GetInstance().GetSetting("/Settings/General/PreferArtFromSchedulesDirect", true);
            if (schedulesDirectFirst)
                registry.RegisterPlugin(new NShared.Metadata.SchedulesDirectMetadataPlugin());
            registry.RegisterPlugin(new NShared.TheTVDBMetadataPlugin());
            registry.RegisterPlugin(new NShared.TheMovieDBMetadataPlugin());
            if (!schedulesDirectFirst)
                registry.RegisterPlugin(new NShared.Metadata.SchedulesDirectMetadataPlugin());
            registry.LoadPlugins();
            List<IScreenPlugin> entries = registry.GetScreenPlugins();
            // Each Task needs name and executable attributes; args defaults to an empty string.
            foreach (XmlNode task in SettingsHelper.GetInstance().GetSettingsNode("/Settings/Menu/CustomTasks").SelectNodes("Task"))
                entries.Add(new CustomTask(task.Attributes["name"].Value, task.Attributes["executable"].Value, task.Attributes["args"] == null ? "" : task.Attributes["args"].Value));
            return entries;
        }

        /// <summary>
        /// True when this one ends because another runs. In -webclient mode it serves
        /// ClientControlRemote on /Settings/General/WebClientPort, and another client holds that
        /// port; otherwise, unless -multi, the instance listens on /Settings/General/InstancePort,
        /// and one that finds the port taken calls the first to the front. The window's handle
        /// comes first, so that remote calls run on its thread from the first on.
        /// </summary>
        public bool SingleInstance()
        {
            int port = SettingsHelper.GetInstance().GetSetting(webclient ? "/Settings/General/WebClientPort" : "/Settings/General/InstancePort", webclient ? 8868 : 8869);
            // The handle has to exist before remote calls arrive, because Invoke and BeginInvoke
            // need it.
            CreateHandle();
            try
            {
                if (webclient)
                {
                    ChannelServices.RegisterChannel(new TcpChannel(port), false);
                    RemotingConfiguration.RegisterWellKnownServiceType(typeof(ClientControlRemote), "ClientControl", WellKnownObjectMode.Singleton);
                }
                else if (!multi)
                {
                    // Only the loopback address is used, so only instances on this machine find
                    // each other.
                    instanceListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                    instanceListener.Start();
                    instanceListener.BeginAcceptTcpClient(OnOtherInstance, null);
                }
                return false;
            }
            catch (Exception e)
            {
                Logger.Error("Another instance runs: " + e.Message);
                if (!webclient)
                    new System.Net.Sockets.TcpClient("localhost", port).Close();
                return true;
            }
        }

        private void OnOtherInstance(IAsyncResult result)
        {
            // Each connection is only a signal from a second instance. It is closed at once and
            // the listener waits for the next one.
            instanceListener.EndAcceptTcpClient(result).Close();
            instanceListener.BeginAcceptTcpClient(OnOtherInstance, null);
            // The accept callback runs on a thread-pool thread, so Activate is passed to the
            // window's thread.
            BeginInvoke((MethodInvoker)delegate { Logger.Debug("Another instance started; coming to the front."); Activate(); });
        }

        public void stayOnTopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            TopMost = !TopMost;
        }

        /// <summary>
        /// Draws a frame when something changed or force is set; keeps the player's fast play and
        /// OSD going and brings up the screensaver.
        /// </summary>
        public void Render(bool force)
        {
            if (player != null)
            {
                // FastPlay is driven at most once every 300 ms, however often Render runs.
                if (lastFastPlay.AddMilliseconds(300) < DateTime.Now)
                {
                    lastFastPlay = DateTime.Now;
                    player.FastPlay();
                }
                player.RefeshOSD();
            }
            CheckScreenSaver();
            // A message is cleared 10 seconds after it was shown.
            if (message != null && messageShown.AddSeconds(10) < DateTime.Now)
                ShowMessage("");
            IScreenPlugin screen = activeScreen ?? mainMenu;
            List<UiElement> osd = player != null ? player.GetPlaybackProxy().GetRenderList() : null;
            // osd != shownOSD compares references, so a new render list from the proxy forces a
            // frame and the same list instance does not.
            bool needed = force || forceRender || transition != null || osd != shownOSD || screen.NeedsRendering() || (activePopup != null && activePopup.NeedsRendering());
            // A zero-sized window, for example when minimized, draws nothing, since a Bitmap
            // cannot be 0 pixels wide or high. The 10 ms sleep keeps repeated calls with nothing
            // to draw from spinning.
            if (!needed || videoWindow.Width <= 0 || videoWindow.Height <= 0)
            {
                Thread.Sleep(10);
                return;
            }
            forceRender = false;
            shownOSD = osd;
            List<UiElement> list = new List<UiElement>();
            // The full-screen player shows only its OSD and no screen; the popup and message are
            // still drawn on top.
            if (player != null && fullscreen)
                list.AddRange(osd);
            else if (transition != null)
            {
                list.AddRange(transition.GetRenderList());
                if (transition.IsComplete())
                {
                    transition = null;
                    foreach (UiElement element in transitionEnd)
                        element.overrides = null;
                    forceRender = true;
                }
            }
            else
            {
                list.AddRange(screen.GetRenderList());
                if (IsInsetVisible())
                {
                    insetStatic.Location = insetRect;
                    list.AddRange(insetStatic.GetRenderList());
                }
            }
            if (activePopup != null)
                list.AddRange(activePopup.GetRenderList());
            if (message != null)
                list.AddRange(messageStatic.GetRenderList());
            // The frame is also read by ClientGetScreenImage, which runs on a remoting thread, so
            // it is only written or saved under this lock.
            lock (this)
            {
                if (frame == null || frame.Size != videoWindow.ClientSize)
                    frame = new Bitmap(videoWindow.ClientSize.Width, videoWindow.ClientSize.Height);
                renderer.Render(frame, list);
            }
            videoWindow.Image = frame;
            videoWindow.Invalidate();
        }

        private void CheckScreenSaver()
        {
            int minutes = SettingsHelper.GetInstance().GetSetting("/Settings/General/ScreenSaverMinutes", 10);
            bool playing = player != null && fullscreen && !player.GetPlaybackProxy().IsPaused();
            // No screensaver starts while one is shown, while any block is held, while unpaused
            // video plays full screen, or before the idle minutes have passed.
            if (screenSaver != null || screenSaverBlocks > 0 || playing || lastActivity.AddMinutes(minutes) > DateTime.Now)
                return;
            switch (SettingsHelper.GetInstance().GetSetting("/Settings/General/ScreenSaver", "Blank"))
            {
                case "Blank":
                    screenSaver = new ScreenSavers.Blank();
                    break;
                case "FixedImage":
                    screenSaver = new ScreenSavers.FixedImage();
                    break;
                case "RandomPhoto":
                    screenSaver = new ScreenSavers.FullscreenRandomPhoto();
                    break;
                default:
                    // An unknown name starts nothing and leaves screenSaver null, so the setting
                    // is read again on the next frame.
                    return;
            }
            // The screensaver replaces any open popup, which ActivatePopup deactivates and
            // disposes.
            ActivatePopup(screenSaver);
        }

        private IScreenPlugin GetTarget()
        {
            return activePopup ?? activeScreen ?? mainMenu;
        }

        private PointF ToScreenUnits(Point point)
        {
            // Points become percent of the window, 0 to 100; for example x 960 in a 1920-wide
            // window is 50. Max(1, ...) keeps a zero size from dividing by zero.
            return new PointF(point.X * 100f / Math.Max(1, videoWindow.Width), point.Y * 100f / Math.Max(1, videoWindow.Height));
        }

        public void OnKeyDown(object sender, KeyEventArgs e)
        {
            lastActivity = DateTime.Now;
            // Keys are always marked handled, whoever receives them.
            e.Handled = true;
            // SpecialKeys gets no keys while a popup is open. The popup gets every key, and the
            // full-screen player passes on to the screen any key it declines.
            if (activePopup == null && SpecialKeys.HandleSpecialKeys(e))
                return;
            if (activePopup != null)
                activePopup.OnKeyDown(e);
            else if (player == null || !fullscreen || !player.OnKeyDown(e))
                (activeScreen ?? mainMenu).OnKeyDown(e);
        }

        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            lastActivity = DateTime.Now;
            // Moves reset the idle time but never reach the screensaver.
            if (screenSaver == null)
                GetTarget().OnMouseMove(ToScreenUnits(e.Location));
        }

        public void ControllerForm_MouseClick(object sender, MouseEventArgs e)
        {
            lastActivity = DateTime.Now;
            GetTarget().OnClick(ToScreenUnits(e.Location));
        }

        public void ControllerForm_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            lastActivity = DateTime.Now;
            GetTarget().OnDblClick(ToScreenUnits(e.Location));
        }

        public bool HandleCommand(string command)
        {
            return player != null && player.HandleCommand(command);
        }

        /// <summary>
        /// A media key of the keyboard or a remote becomes the key it stands for.
        /// </summary>
        public void HandleWmAppCommand(ref Message m)
        {
            Keys[] keys = { Keys.None, Keys.BrowserBack, Keys.BrowserForward, Keys.BrowserRefresh, Keys.BrowserStop, Keys.BrowserSearch, Keys.BrowserFavorites,
                Keys.BrowserHome, Keys.VolumeMute, Keys.VolumeDown, Keys.VolumeUp, Keys.MediaNextTrack, Keys.MediaPreviousTrack, Keys.MediaStop, Keys.MediaPlayPause };
            // The command is the high word of lParam with the device bits (the top 4) masked off,
            // as WM_APPCOMMAND defines it. Example: a high word of 0x800E gives 14, which is
            // MediaPlayPause; the array index matches the APPCOMMAND number.
            int command = (int)(((long)m.LParam >> 16) & 0x0FFF);
            // Command 0 and commands past the table are ignored.
            if (command > 0 && command < keys.Length)
                OnKeyDown(null, new KeyEventArgs(keys[command]));
        }

        public void Notify(string eventName, object eventArg)
        {
            if (eventName == "PLAYBACK_STOPPED")
            {
                player = null;
                fullscreen = false;
                forceRender = true;
                // An eventArg of true means go on to the next queued video. If it is anything
                // else, or the next video fails to play, the queue is dropped.
                if (!true.Equals(eventArg) || !PlayVideoFiles(nextVideos))
                    nextVideos = new List<string>();
            }
        }

        #region Remote control

        public bool ClientKeyPress(Keys key)
        {
            // Remote calls arrive on remoting threads. Invoke runs the work on the window's thread
            // and waits for it.
            Invoke((MethodInvoker)delegate { OnKeyDown(null, new KeyEventArgs(key)); });
            return true;
        }

        public bool ClientClick(Point point)
        {
            Invoke((MethodInvoker)delegate { ControllerForm_MouseClick(null, new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0)); });
            return true;
        }

        public bool ClientDblClick(Point point)
        {
            Invoke((MethodInvoker)delegate { ControllerForm_MouseDoubleClick(null, new MouseEventArgs(MouseButtons.Left, 2, point.X, point.Y, 0)); });
            return true;
        }

        /// <summary>
        /// The format's {0} is the screen, {1} the popup, {2} what plays.
        /// </summary>
        public string ClientGetActivity(string format)
        {
            IScreenPlugin screen = activeScreen ?? mainMenu;
            // {2} is the player's type name while a player exists; otherwise it is the music now
            // playing.
            return string.Format(format, screen.GetName(), activePopup == null ? "" : activePopup.GetName(),
                player != null ? player.GetType().Name : MusicPlaybackManager.GetInstance().GetNowPlaying());
        }

        /// <summary>
        /// The last frame as PNG.
        /// </summary>
        public byte[] ClientGetScreenImage()
        {
            // A fresh frame is drawn on the window's thread first, then copied under the lock.
            Invoke((MethodInvoker)delegate { Render(true); });
            using (MemoryStream stream = new MemoryStream())
            {
                lock (this)
                    frame.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public bool ClientTouchDown(Point point)
        {
            // Only stored here and only read by ClientTouchUp, so the window's thread is not
            // needed.
            touchDown = point;
            return true;
        }

        public bool ClientTouchMove(Point point)
        {
            Invoke((MethodInvoker)delegate { OnMouseMove(null, new MouseEventArgs(MouseButtons.None, 0, point.X, point.Y, 0)); });
            return true;
        }

        /// <summary>
        /// A touch that ends where it began is a click.
        /// </summary>
        public bool ClientTouchUp(Point point)
        {
            // A touch counts as a click only within 10 pixels on each axis. Down at (100,100) and
            // up at (108,95) clicks; up at (112,100) does not.
            if (Math.Abs(point.X - touchDown.X) > 10 || Math.Abs(point.Y - touchDown.Y) > 10)
                return false;
            return ClientClick(point);
        }

        /// <summary>
        /// "left", "right", "up" or "down" moves as the arrow key does.
        /// </summary>
        public bool ClientSwipe(string swipe)
        {
            Keys key;
            // Enum.TryParse ignores case and also takes numbers, so "37" parses as Keys.Left;
            // every key other than the four arrows is refused.
            if (!Enum.TryParse(swipe, true, out key) || (key != Keys.Left && key != Keys.Right && key != Keys.Up && key != Keys.Down))
                return false;
            return ClientKeyPress(key);
        }

        public string ClientIdentifier
        {
            set { clientIdentifier = value; }
        }

        #endregion

        #region IPluginHelper Members

        public void ActivateScreen(IScreenPlugin screenPlugin)
        {
            IScreenPlugin old = activeScreen ?? mainMenu;
            IScreenPlugin next = screenPlugin ?? mainMenu;
            fullscreen = false;
            forceRender = true;
            // A null screen means the main menu. Activating the screen already shown only leaves
            // full screen and redraws, with no transition.
            if (old == next)
                return;
            // The old render list is taken before Deactivate, since the transition draws it.
            List<UiElement> oldList = old.GetRenderList();
            old.Deactivate();
            activeScreen = screenPlugin;
            next.Activate();
            transitionEnd = next.GetRenderList();
            // Going back to the main menu uses the out transition; any other screen uses the in
            // transition.
            transition = screenPlugin == null ? (TransitionHelper)new HamburgerOutTransitionHelper(oldList, transitionEnd) : new HamburgerInTransitionHelper(oldList, transitionEnd);
        }

        public void ActivatePopup(IScreenPlugin popup)
        {
            // The previous popup is deactivated and disposed unless it is the one being shown
            // again, which is only activated once more.
            if (activePopup != null && activePopup != popup)
            {
                activePopup.Deactivate();
                activePopup.Dispose();
            }
            // Replacing the screensaver clears it, so the idle timer can bring it up again.
            if (activePopup == screenSaver && popup != screenSaver)
                screenSaver = null;
            activePopup = popup;
            if (popup != null)
                popup.Activate();
            // Showing or closing a popup restarts the idle time.
            lastActivity = DateTime.Now;
            forceRender = true;
        }

        public IScreenPlugin GetActivePopup()
        {
            return activePopup;
        }

        public bool PlayLiveTV()
        {
            return StartLiveTV(null);
        }

        public bool PlayLiveTV(Channel channel)
        {
            return StartLiveTV(channel);
        }

        private bool StartLiveTV(Channel channel)
        {
            // A running live TV player is reused to change channel; any other player is stopped
            // first.
            LiveTvPlayer live = player as LiveTvPlayer;
            if (live == null)
            {
                StopPlayer();
                live = new LiveTvPlayer(videoWindow.Handle);
            }
            string error;
            if (!(channel == null ? live.StartLiveTV(out error) : live.StartLiveTV(channel, out error)))
            {
                ShowMessage(error);
                if (live == player)
                    live.Stop();
                return false;
            }
            player = live;
            fullscreen = true;
            forceRender = true;
            return true;
        }

        /// <summary>
        /// There is one player, so picture in picture plays on it.
        /// </summary>
        public bool PlayLiveTVPIP(Channel channel)
        {
            return PlayLiveTV(channel);
        }

        public bool PlayVideoFile(string filename)
        {
            return PlayVideoFile(filename, new Hashtable());
        }

        /// <summary>
        /// RESUME_FROM (seconds) starts there; @title names it on the OSD.
        /// </summary>
        public bool PlayVideoFile(string filename, Hashtable metadata)
        {
            // Video stops both the current player and music.
            StopPlayer();
            MusicPlaybackManager.GetInstance().Stop();
            VideoPlayer video = new VideoPlayer(videoWindow.Handle);
            string error;
            if (!video.PlayFile(filename, out error))
            {
                ShowMessage(error);
                return false;
            }
            player = video;
            fullscreen = true;
            forceRender = true;
            SetPlayerMetaData(metadata);
            // RESUME_FROM counts only when it holds a boxed int, and the seek happens only after
            // playback has started.
            if (metadata != null && metadata["RESUME_FROM"] is int)
                video.GetPlaybackProxy().SetPosition((int)metadata["RESUME_FROM"]);
            return true;
        }

        public bool PlayVideoFiles(List<string> files)
        {
            if (files.Count == 0 || !PlayVideoFile(files[0]))
                return false;
            // The rest of the files are queued and played one by one as each stops with true.
            nextVideos = files.GetRange(1, files.Count - 1);
            return true;
        }

        /// <summary>
        /// Plays the largest title set file of a DVD folder.
        /// </summary>
        public bool PlayDVD(string path)
        {
            string[] files = Directory.Exists(path) ? Directory.GetFiles(path, "*.VOB") : new string[0];
            // Largest file first; a missing folder is treated like a folder with no VOB files.
            Array.Sort(files, (a, b) => new FileInfo(b).Length.CompareTo(new FileInfo(a).Length));
            if (files.Length > 0)
                return PlayVideoFile(files[0]);
            ShowMessage("No DVD found at " + path);
            return false;
        }

        public bool PlayDVD()
        {
            ShowMessage("No DVD drive");
            return false;
        }

        public bool PlayMusicFile(string file)
        {
            return PlayMusicFiles(new List<string> { file });
        }

        public bool PlayMusicFiles(List<string> files)
        {
            MusicPlaybackManager.GetInstance().Stop();
            MusicPlaybackManager.GetInstance().QueueMusicFiles(files);
            return MusicPlaybackManager.GetInstance().PlaybackActive();
        }

        /// <summary>
        /// The channel's live TV, heard while the screens stay.
        /// </summary>
        public bool PlayChannelAudio(Channel channel)
        {
            bool playing = PlayLiveTV(channel);
            // Playback starts full screen and is then switched back, so the screens stay and the
            // inset can show it.
            fullscreen = false;
            return playing;
        }

        public bool PlayNetRadioStream(string url)
        {
            return PlayMusicFile(url);
        }

        public void SetAudioDescription(string description)
        {
            if (player != null)
                player.ShowMessage(description, 4000);
        }

        public void SetPlayerMetaData(Hashtable metadata)
        {
            if (player != null && metadata != null && metadata["@title"] is string)
                player.SetTitle((string)metadata["@title"]);
        }

        public void QueueMusicFile(string file)
        {
            MusicPlaybackManager.GetInstance().QueueMusicFile(file);
        }

        public string[] GetPlayListFiles(out int currentIndex)
        {
            List<string> files = MusicPlaybackManager.GetInstance().GetPlayList(out currentIndex);
            return files == null ? new string[0] : files.ToArray();
        }

        public void SetPlayListIndex(int index)
        {
            MusicPlaybackManager.GetInstance().SetPlaylistIndex(index);
        }

        public void RemovePlayListIndex(int index)
        {
            MusicPlaybackManager.GetInstance().RemovePlaylistIndex(index);
        }

        public void ForceRender()
        {
            forceRender = true;
        }

        public void StopMusic()
        {
            MusicPlaybackManager.GetInstance().Stop();
        }

        public void SetInsetRect(RectangleF relativeRect)
        {
            insetRect = relativeRect;
            forceRender = true;
        }

        public void HideInset()
        {
            SetInsetRect(RectangleF.Empty);
        }

        public bool IsInsetVisible()
        {
            // The inset shows only while a player runs, not full screen, with a non-empty
            // rectangle; HideInset sets it empty.
            return player != null && !fullscreen && insetRect != RectangleF.Empty;
        }

        public void SwitchInsetToFullscreen()
        {
            // Full screen needs a player.
            fullscreen = player != null;
            forceRender = true;
        }

        public void SwitchFullscreenToInset()
        {
            fullscreen = false;
            forceRender = true;
        }

        public IPlaybackProxy GetPlaybackProxy()
        {
            if (player != null)
                return player.GetPlaybackProxy();
            // Music's proxy is returned only while music plays; with neither, the result is null.
            return MusicPlaybackManager.GetInstance().PlaybackActive() ? MusicPlaybackManager.GetInstance().GetPlaybackProxy() : null;
        }

        public string GetClientIdentifier()
        {
            return clientIdentifier;
        }

        public void ShowMessage(string message)
        {
            // An empty or null message clears the message; any other restarts the 10-second
            // display.
            this.message = message == "" ? null : message;
            messageShown = DateTime.Now;
            Hashtable args = new Hashtable();
            args["@message"] = message;
            messageStatic.Args = args;
            forceRender = true;
        }

        public void BlockScreenSaver()
        {
            // Blocks nest: each Block needs its own UnBlock. Extra UnBlocks never take the count
            // below zero.
            screenSaverBlocks++;
        }

        public void UnBlockScreenSaver()
        {
            screenSaverBlocks = Math.Max(0, screenSaverBlocks - 1);
        }

        public bool ScreenSaverIsActive()
        {
            return screenSaver != null;
        }

        public string[] GetAudioRendererList()
        {
            return new string[] { "Default" };
        }

        #endregion

        private void StopPlayer()
        {
            if (player != null)
                player.Stop();
            player = null;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Playback is stopped before the window finishes closing.
            StopPlayer();
            MusicPlaybackManager.GetInstance().Stop();
            base.OnFormClosed(e);
        }
    }
}
