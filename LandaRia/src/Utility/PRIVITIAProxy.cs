/*
 * Connects a front end to the shared plugin framework, holding one main player and one
 * picture-in-picture player, each bound to its own video panel. Most work arrives through Notify
 * from the event bus: panel handles, key presses, periodic ticks, seek requests and named
 * commands, which it turns into player calls and timeline events. The panels must be delivered by
 * WINTV_WINDOW_HANDLE events before any Play method creates a player, because the player
 * constructors read the panel handle. Go2Ft registers this object as plugin helper, schedule
 * source and event listener before loading the external front-end assembly. Go10Ft loads the same
 * assembly without that registration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NUtility;

namespace LandaRia.Utility
{
  public class PRIVITIAProxy : IPluginHelper, IEventNotification
  {
    /// <summary>
    /// Main player: a live TV or video-file player, or null when nothing plays; most commands do
    /// nothing while it is null.
    /// </summary>
    private Players.BasePlayer player = null;
    /// <summary>
    /// Second, muted live TV player drawn in videoWindow2; it can only start while the main player
    /// exists.
    /// </summary>
    private Players.BasePlayer playerPIP = null;
    /// <summary>
    /// Panels supplied through Notify; PIPSwap exchanges the two references, so either panel can be
    /// the main one.
    /// </summary>
    private System.Windows.Forms.Panel videoWindow = null;
    private System.Windows.Forms.Panel videoWindow2 = null;
    /// <summary>
    /// Last time FastPlay ran; with lastTimelineTick it throttles WinTV_Tick to about 300 ms and
    /// 950 ms steps.
    /// </summary>
    private DateTime lastFastPlayTick = DateTime.Now;
    private DateTime lastTimelineTick = DateTime.Now;
    /// <summary>
    /// Length in seconds of the live window that the timeline and percent seeks work within; 1200
    /// unless the registry sets it.
    /// </summary>
    private int slipSeconds = 1200;
    /// <summary>
    /// Recording started by Record-Down; at most one at a time, cancelled by Record-Up or when
    /// playback stops.
    /// </summary>
    private ScheduledRecording liveRecording = null;
    /// <summary>
    /// Object from the loaded assembly, kept only in the Go10Ft path.
    /// </summary>
    private object wintv10Ft = null;
    public PRIVITIAProxy()
    {
      // Reads the native registry key first and the 32-bit view second. The value must be stored
      // as a DWORD, since any other registry type makes the int cast throw. With neither key
      // present, 1200 stays.
      Microsoft.Win32.RegistryKey defaultSettingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\NPVR", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
      if (defaultSettingsKey == null)
      {
        defaultSettingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\NPVR", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
      }
      if (defaultSettingsKey != null)
      {
        this.slipSeconds = (int)defaultSettingsKey.GetValue("SlipSeconds", 1200);
        defaultSettingsKey.Close();
      }
    }

    #region IPluginHelper Members

    public void ActivateScreen(IScreenPlugin screenPlugin)
    {
      throw new NotImplementedException();
    }

    public void ActivatePopup(IScreenPlugin popup)
    {
      // The front end draws no popups, so none opens.
    }

    public IScreenPlugin GetActivePopup()
    {
      throw new NotImplementedException();
    }

    public bool PlayLiveTV()
    {
      // A video-file player is stopped before live TV starts. An existing live player is kept as
      // it is, so this returns true without retuning.
      if (player != null && !(player is Players.LiveTvPlayer))
      {
        player.Stop();
        player = null;
      }
      if (player == null || !(player is Players.LiveTvPlayer))
      {
        string error;
        // On failure the error is shown in a message box and player stays null.
        Players.LiveTvPlayer livePlayer = new LandaRia.Players.LiveTvPlayer(this.videoWindow.Handle);
        if (livePlayer.StartLiveTV(out error) == true)
        {
          player = livePlayer;
          EventBus.GetInstance().Notify("WINDOW_RESIZE");
        }
        else
        {
          System.Windows.Forms.MessageBox.Show(error);
          return false;
        }
      }
      return true;
    }

    public bool PlayLiveTV(Channel channel)
    {
      if (player != null && !(player is Players.LiveTvPlayer))
      {
        player.Stop();
        player = null;
      }
      // An existing live player is retuned in place rather than rebuilt; if the retune fails, the
      // reference is dropped so the next call builds a new player.
      if (player != null && player is Players.LiveTvPlayer)
      {
        string error;
        if ((player as Players.LiveTvPlayer).StartLiveTV(channel, out error) == false)
        {
          System.Windows.Forms.MessageBox.Show(error);
          player = null;
          return false;
        }
      }
      else
      {
        string error;
        Players.LiveTvPlayer livePlayer = new Players.LiveTvPlayer(this.videoWindow.Handle);
        if (livePlayer.StartLiveTV(channel, out error) == true)
        {
          player = livePlayer;
          EventBus.GetInstance().Notify("WINDOW_RESIZE");
        }
        else
        {
          System.Windows.Forms.MessageBox.Show(error);
          player = null;
          return false;
        }
      }
      return true;
    }

    public bool PlayLiveTVPIP(Channel channel)
    {
      if (player == null)
      {
        Logger.Debug("PIP only allowed while main player is active");
        return false;
      }
      // Refuses when the renderer setting is "VMR9 FSE"; the default "EVR" and any other value
      // allow PIP.
      if (SettingsHelper.GetInstance().GetSetting(@"/Settings/Renderers/VideoRenderer", "EVR") == "VMR9 FSE")
      {
        Logger.Debug("PIP not possible with VMR9 FSE");
        return false;
      }
      if (this.playerPIP != null && !(this.playerPIP is Players.LiveTvPlayer))
      {
        this.playerPIP.Stop();
        this.playerPIP = null;
      }
      if (this.playerPIP != null && this.playerPIP is Players.LiveTvPlayer)
      {
        string error;
        // A reused PIP player is muted again after each retune, so only the main player is heard.
        if ((this.playerPIP as Players.LiveTvPlayer).StartLiveTV(channel, out error) == true)
        {
          this.playerPIP.GetPlaybackProxy().Mute();
          return true;
        }
        // Errors go through ShowMessage, which draws them on the main player's on-screen display
        // for 4000 ms instead of opening a message box.
        ShowMessage(error);
      }
      else
      {
        string error;
        // A new PIP player is put in PIP mode before it starts, and its panel is shown only on
        // success and hidden on failure.
        Players.LiveTvPlayer livePlayer = new Players.LiveTvPlayer(this.videoWindow2.Handle);
        livePlayer.SetPIPMode(true);
        if (livePlayer.StartLiveTV(channel, out error) == true)
        {
          this.videoWindow2.Visible = true;
          this.playerPIP = livePlayer;
          this.playerPIP.GetPlaybackProxy().Mute();
          EventBus.GetInstance().Notify("WINTV_RESIZE_PIP");
          this.videoWindow2.Visible = true;
          return true;
        }
        else
        {
          this.videoWindow2.Visible = false;
          ShowMessage(error);
        }
      }
      return false;
    }

    public bool PlayVideoFile(string filename)
    {
      // Any current player, live or file, is stopped first, so a failed file start leaves nothing
      // playing.
      if (player != null)
      {
        player.Stop();
        player = null;
      }
      string error;
      Players.VideoPlayer videoPlayer = new LandaRia.Players.VideoPlayer(this.videoWindow.Handle);
      if (videoPlayer.PlayFile(filename, out error) == true)
      {
        player = videoPlayer;
        EventBus.GetInstance().Notify("WINDOW_RESIZE");
      }
      else
      {
        System.Windows.Forms.MessageBox.Show(error);
        return false;
      }
      return true;
    }

    public bool PlayVideoFile(string filename, Hashtable metadata)
    {
      throw new NotImplementedException();
    }

    public bool PlayVideoFiles(List<string> files)
    {
      throw new NotImplementedException();
    }

    public bool PlayDVD(string path)
    {
      throw new NotImplementedException();
    }

    public bool PlayDVD()
    {
      throw new NotImplementedException();
    }

    public bool PlayMusicFile(string file)
    {
      throw new NotImplementedException();
    }

    public bool PlayMusicFiles(List<string> files)
    {
      throw new NotImplementedException();
    }

    public bool PlayChannelAudio(Channel channel)
    {
      throw new NotImplementedException();
    }

    public bool PlayNetRadioStream(string url)
    {
      throw new NotImplementedException();
    }

    public void SetAudioDescription(string description)
    {
      throw new NotImplementedException();
    }

    public void SetPlayerMetaData(Hashtable metadata)
    {
      throw new NotImplementedException();
    }

    public void QueueMusicFile(string file)
    {
      throw new NotImplementedException();
    }

    public string[] GetPlayListFiles(out int currentIndex)
    {
      throw new NotImplementedException();
    }

    public void SetPlayListIndex(int index)
    {
      throw new NotImplementedException();
    }

    public void RemovePlayListIndex(int index)
    {
      throw new NotImplementedException();
    }

    public void ForceRender()
    {
      throw new NotImplementedException();
    }

    public void StopMusic()
    {
      throw new NotImplementedException();
    }

    public void SetInsetRect(System.Drawing.RectangleF relativeRect)
    {
      throw new NotImplementedException();
    }

    public void HideInset()
    {
      throw new NotImplementedException();
    }

    public bool IsInsetVisible()
    {
      throw new NotImplementedException();
    }

    public void SwitchInsetToFullscreen()
    {
      throw new NotImplementedException();
    }

    public void SwitchFullscreenToInset()
    {
      throw new NotImplementedException();
    }

    public IPlaybackProxy GetPlaybackProxy()
    {
      // The main player wins; music playback is asked only when no main player exists, and null
      // means neither is active.
      if (player != null)
        return player.GetPlaybackProxy();
      if (Players.MusicPlaybackManager.GetInstance().PlaybackActive())
        return Players.MusicPlaybackManager.GetInstance().GetPlaybackProxy();
      return null;
    }

    public string GetClientIdentifier()
    {
      return "WinTV v10";
    }

    public void ShowMessage(string message)
    {
      // Does nothing while no main player exists.
      if (player != null)
        player.ShowMessage(message, 4000);
    }

    public void BlockScreenSaver()
    {
      throw new NotImplementedException();
    }

    public void UnBlockScreenSaver()
    {
      throw new NotImplementedException();
    }

    public bool ScreenSaverIsActive()
    {
      throw new NotImplementedException();
    }

    public string[] GetAudioRendererList()
    {
      throw new NotImplementedException();
    }
    #endregion

    public void Go2Ft()
    {
      Go(true);
    }

    public void Go10Ft()
    {
      Go(false);
    }

    /// <summary>
    /// With go2ft the framework singletons are pointed at this object, so later PluginHelperFactory
    /// calls land here. Either way the same assembly is then loaded and its factory is set up.
    /// </summary>
    private void Go(bool go2ft)
    {
      if (go2ft)
      {
        ScheduleHelperFactory.SetScheduleHelper(NShared.RecordingServiceProxy.GetInstance());
        PluginHelperFactory.SetPluginHelper(this);
        EventBus.GetInstance().AddListener(this);
        PluginRegistry.GetInstance();
        // The preference only moves the SchedulesDirect plugin to the front or the back of the
        // same three registrations.
        if (SettingsHelper.GetInstance().GetSetting("/Settings/General/PreferArtFromSchedulesDirect", true))
        {
          PluginRegistry.GetInstance().RegisterPlugin(new NShared.Metadata.SchedulesDirectMetadataPlugin());
          PluginRegistry.GetInstance().RegisterPlugin(new NShared.TheTVDBMetadataPlugin());
          PluginRegistry.GetInstance().RegisterPlugin(new NShared.TheMovieDBMetadataPlugin());
        }
        else
        {
          PluginRegistry.GetInstance().RegisterPlugin(new NShared.TheTVDBMetadataPlugin());
          PluginRegistry.GetInstance().RegisterPlugin(new NShared.TheMovieDBMetadataPlugin());
          PluginRegistry.GetInstance().RegisterPlugin(new NShared.Metadata.SchedulesDirectMetadataPlugin());
        }

      }
      string PluginFile = "NWinTV.dll";
      // The working directory is tried first and a second fixed path after it; if neither file
      // exists, Go returns without loading anything.
      if (!System.IO.File.Exists(PluginFile))
      {
        PluginFile = @"C:\Dev\LandaRia\NWinTV\bin\Debug\NWinTV.dll";
      }
      if (System.IO.File.Exists(PluginFile))
      {
        Byte[] dllData = this.LoadToByteArray(PluginFile);
        System.Reflection.Assembly asm = null;
        // Replaces the last three characters, so "NWinTV.dll" becomes "NWinTV.pdb"; the assembly
        // is loaded from a byte array, with symbols only when that file exists.
        string PdbFile = PluginFile.Substring(0, PluginFile.Length - 3) + "pdb";
        if (System.IO.File.Exists(PdbFile) == true)
        {
          Logger.Debug("Plugin PDB also exists: " + PdbFile);
          Byte[] pdbData = this.LoadToByteArray(PdbFile);
          asm = AppDomain.CurrentDomain.Load(dllData, pdbData);
        }
        else
        {
          asm = AppDomain.CurrentDomain.Load(dllData);
        }
        System.Type type = asm.GetType("NWinTV.ClassFactory");
        // If the assembly has no such type, nothing further happens. Otherwise InitModule always
        // runs first, and then either the assembly's Go method runs or its helper object is
        // created.
        if (type != null)
        {
          object classFactory = Activator.CreateInstance(type);
          System.Reflection.MethodInfo initModuleInfo = type.GetMethod("InitModule");
          initModuleInfo.Invoke(classFactory, new object[] { });
          if (go2ft)
          {
            System.Reflection.MethodInfo goInfo = type.GetMethod("Go");
            goInfo.Invoke(classFactory, new object[] { });
          }
          else
          {
            this.wintv10Ft = Activator.CreateInstance(asm.GetType("NWinTV.WinTV10FTHelper"));
          }
        }
      }
    }

    private Byte[] LoadToByteArray(string filename)
    {
      // Sizes the buffer to the stream length and fills it with one Read call; ReadWrite sharing
      // lets other processes keep the file open for writing meanwhile.
      System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
      Byte[] data = new Byte[fs.Length];
      fs.Read(data, 0, data.Length);
      fs.Close();
      return data;
    }

    /// <summary>
    /// Re-encodes a captured frame at the configured height and deletes the source file once it
    /// succeeds. Any failure is only logged and the source file stays in place.
    /// </summary>
    public void ConvertSnapshotFormat(string sourceFilename, string targetFilename)
    {
      System.Drawing.Image sourceImage = null;
      System.Drawing.Image targetImage = null;
      try
      {
        sourceImage = System.Drawing.Image.FromFile(sourceFilename);
        System.Drawing.Size newSize = sourceImage.Size;
        string snapShotResolution = SettingsHelper.GetInstance().GetSetting("/Settings/SnapshotVerticalResolution", "Native");
        // Each fixed height keeps the source aspect ratio, with the width truncated: a 1920 by
        // 1080 source with "720" gives aspect 1.777 and a size of 1280 by 720. "Native" or any
        // other value keeps the source size.
        if (snapShotResolution == "720")
        {
          double aspect = (double)sourceImage.Size.Width / (double)sourceImage.Size.Height;
          newSize = new System.Drawing.Size((int)(720 * aspect), 720);
        }
        else if (snapShotResolution == "480")
        {
          double aspect = (double)sourceImage.Size.Width / (double)sourceImage.Size.Height;
          newSize = new System.Drawing.Size((int)(480 * aspect), 480);
        }
        else if (snapShotResolution == "576")
        {
          double aspect = (double)sourceImage.Size.Width / (double)sourceImage.Size.Height;
          newSize = new System.Drawing.Size((int)(576 * aspect), 576);
        }
        else if (snapShotResolution == "1080")
        {
          double aspect = (double)sourceImage.Size.Width / (double)sourceImage.Size.Height;
          newSize = new System.Drawing.Size((int)(1080 * aspect), 1080);
        }
        targetImage = new System.Drawing.Bitmap(newSize.Width, newSize.Height);
        System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(targetImage);
        g.DrawImage(sourceImage, 0, 0, targetImage.Width, targetImage.Height);
        g.Dispose();
        // The extension test is case-sensitive, so ".JPG" or ".jpeg" targets are saved as BMP.
        if (targetFilename.EndsWith(".jpg") == true)
        {
          targetImage.Save(targetFilename, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        else
        {
          targetImage.Save(targetFilename, System.Drawing.Imaging.ImageFormat.Bmp);
        }
        // Both images are disposed before the delete, because an image opened from a file keeps
        // that file in use until it is disposed.
        targetImage.Dispose();
        sourceImage.Dispose();
        System.IO.File.Delete(sourceFilename);
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error converting snapshot image: " + ex.ToString());
      }
      finally
      {
        if (targetImage != null)
          targetImage.Dispose();
        if (sourceImage != null)
          sourceImage.Dispose();
      }
    }

    /// <summary>
    /// Runs on each WINTV_TICK. OSD refresh happens every tick, FastPlay at most every 300 ms, and
    /// timeline events at most every 950 ms, all only while a main player exists.
    /// </summary>
    private void WinTV_Tick()
    {
      if (player != null)
      {
        if (this.lastFastPlayTick.AddMilliseconds(300) < DateTime.Now)
        {
          this.lastFastPlayTick = DateTime.Now;
          if (player != null) player.FastPlay();
          if (playerPIP != null) playerPIP.FastPlay();
        }
        player.RefeshOSD();
        if (playerPIP != null)
          playerPIP.RefeshOSD();
        if (this.lastTimelineTick.AddMilliseconds(950) < DateTime.Now)
        {
          // Here player is non-null, so this returns the main player's proxy.
          IPlaybackProxy playbackProxy = GetPlaybackProxy();
          double pos = playbackProxy.GetPosition();
          double dur = playbackProxy.GetDuration();
          this.lastTimelineTick = DateTime.Now;
          if (player is Players.LiveTvPlayer)
          {
            // Live TV shows time behind live as a negative value: duration 3700 and position 3610
            // leave 90 seconds, shown as "-00:01:30".
            double delta = dur - pos;
            string deltaTimeline = "-" + string.Format("{0:d2}:{1:d2}:{2:d2}", (int)((delta / 60) / 60), (int)((delta / 60) % 60), (int)(delta % 60));
            EventBus.GetInstance().Notify("TIMELINE1", deltaTimeline);
            EventBus.GetInstance().Notify("TIMELINE2", "LiveTV");
            double earliestSecond = ((Players.LiveTvPlayer)player).GetEarliestSecond();
            double repositionSeconds = slipSeconds;
            // Listeners receive duration, position, earliest available second and window length,
            // in that order.
            Tuple<double, double, double, double> timelineInfo = new Tuple<double, double, double, double>(dur, pos, earliestSecond, repositionSeconds);
            EventBus.GetInstance().Notify("TIMELINE_LIVE", timelineInfo);
          }
          else if (player is Players.VideoPlayer)
          {
            // Hours, minutes and seconds are truncated separately: position 3725 gives "01:02:05".
            string timeline1 = string.Format("{0:d2}:{1:d2}:{2:d2}", (int)((pos / 60) / 60), (int)((pos / 60) % 60), (int)(pos % 60));
            EventBus.GetInstance().Notify("TIMELINE1", timeline1);
            string timeline2 = string.Format("{0:d2}:{1:d2}:{2:d2}", (int)((dur / 60) / 60), (int)((dur / 60) % 60), (int)(dur % 60));
            EventBus.GetInstance().Notify("TIMELINE2", timeline2);
            // Percent played; for example pos 30 of dur 120 gives 25, and 0 while the duration is unknown.
            double pos100 = dur > 0 ? 100.0 / dur * pos : 0;
            EventBus.GetInstance().Notify("TIMELINE_PERCENT", pos100);
          }
        }
      }
    }

    #region IEventNotification Members

    /// <summary>
    /// Dispatches on the event name; a name that matches none of the branches is ignored. Each
    /// branch casts eventArg to the type it expects, so a wrong argument type throws.
    /// </summary>
    public void Notify(string eventName, object eventArg)
    {
      if (eventName == "WINTV_WINDOW_HANDLE")
      {
        this.videoWindow = (System.Windows.Forms.Panel)eventArg;
      }
      else if (eventName == "WINTV_WINDOW_HANDLE2")
      {
        this.videoWindow2 = (System.Windows.Forms.Panel)eventArg;
      }
      else if (eventName == "WINTV_KEYDOWN")
      {
        System.Windows.Forms.KeyEventArgs keyEvent = (System.Windows.Forms.KeyEventArgs)eventArg;
        if (player != null)
          player.OnKeyDown(keyEvent);
      }
      else if (eventName == "WINTV_TICK")
      {
        this.WinTV_Tick();
      }
      else if (eventName == "WINTV_PLAY")
      {
        this.PlayVideoFile((string)eventArg);
      }
      else if (eventName == "WINTV_DIRECTSHOWEVENT")
      {
        if (player != null)
          player.HandleCommand("DIRECTSHOWEVENT");
      }
      else if (eventName == "WINTV_REQUEST_PERCENT")
      {
        // The argument must be a boxed double; nothing happens without a playback proxy or, with
        // only music playing, without a main player.
        double percent = (double)eventArg;
        IPlaybackProxy playbackProxy = GetPlaybackProxy();
        if (playbackProxy == null)
          return;
        double pos = playbackProxy.GetPosition();
        double dur = playbackProxy.GetDuration();
        if (player != null)
        {
          if (player is LandaRia.Players.VideoPlayer)
          {
            // Video files map percent straight onto the duration: duration 200 at 25 gives
            // position 50.
            playbackProxy.SetPosition((dur / 100.0) * percent);
          }
          else if (player is LandaRia.Players.LiveTvPlayer)
          {
            double earliestSecond = ((Players.LiveTvPlayer)player).GetEarliestSecond();
            double repositionSeconds = slipSeconds;
            // While the recorded span is shorter than the window, percent is taken over the full
            // window and clamped into 0 to duration: duration 600 at 75 percent gives 900, clamped
            // to 600.
            if (dur < repositionSeconds)
            {
              double pos1 = repositionSeconds / 100.0 * percent;
              if (pos1 < 0) pos1 = 0;
              if (pos1 > dur) pos1 = dur;
              playbackProxy.SetPosition(pos1);
            }
            else
            {
              // normal
              double pos1 = dur - repositionSeconds + repositionSeconds / 100 * percent;
              // Otherwise percent covers the last window: duration 5000 at 50 percent gives 5000 -
              // 1200 + 600 = 4400.
              if (pos1 < earliestSecond)
              {
                pos1 = earliestSecond + 1; // add a bit of extra time on the way back to ensure this portion of video is still available
              }
              playbackProxy.SetPosition(pos1);
            }
          }
        }
      }
      else if (eventName == "PLAYBACK_STOPPED")
      {
        if (playerPIP != null)
        {
          // The PIP reference is cleared and its panel hidden before Stop is called, through a
          // local copy.
          Players.BasePlayer p = playerPIP;
          this.videoWindow2.Visible = false;
          playerPIP = null;
          p.Stop();
        }
        if (player != null)
        {
          // The main player is not stopped here, only released.
          player = null;
        }
        if (liveRecording != null)
        {
          ScheduleHelperFactory.GetScheduleHelper().CancelRecording(liveRecording);
          liveRecording = null;
        }
        // Timeline displays are reset to zero so no stale times stay on screen.
        EventBus.GetInstance().Notify("PLAYBACK_TITLE", null);
        EventBus.GetInstance().Notify("TIMELINE1", "00:00:00");
        EventBus.GetInstance().Notify("TIMELINE2", "00:00:00");
        EventBus.GetInstance().Notify("TIMELINE_PERCENT", 0d);
      }
      else if (eventName == "WINTV_COMMAND")
      {
        switch ((string)eventArg)
        {
          case "Settings":
            LandaRia.Settings.SettingsForm form = new LandaRia.Settings.SettingsForm();
            // Settings and the language are reloaded only when the dialog closes with OK.
            if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
              EventBus.GetInstance().Notify("RELOAD_SETTINGS");
              SkinHelper.ReloadLanguage();
            }
            break;
          case "Channels":
            ChannelsForm cform = new ChannelsForm();
            cform.ShowInTaskbar = false;
            cform.Show();
            break;
          case "PIPChannels":
            ChannelsForm pipform = new ChannelsForm();
            pipform.SetPIPMode();
            pipform.ShowInTaskbar = false;
            pipform.Show();
            break;
          case "PIPStop":
            if (playerPIP != null)
            {
              playerPIP.Stop();
              playerPIP = null;
              this.videoWindow2.Visible = false;
            }
            break;
          case "PIPSwap":
            // Needs both players. Both are muted before the swap, and the old main volume is
            // restored on the new main player afterwards. The new main panel takes the old main
            // panel's position and size, and the old main panel is brought to the front as the PIP
            // panel.
            if (player != null && playerPIP != null)
            {
              System.Drawing.Size mainWindowSize = this.videoWindow.Size;
              System.Drawing.Point mainWindowLocation = this.videoWindow.Location;
              System.Windows.Forms.Panel tempWindow = this.videoWindow;
              Players.BasePlayer tempPlayer = player;
              System.Windows.Forms.Panel tempWindow2 = this.videoWindow2;
              Players.BasePlayer tempPlayer2 = playerPIP;
              double currentVolume = player.GetPlaybackProxy().GetVolume();
              player.GetPlaybackProxy().Mute();
              playerPIP.GetPlaybackProxy().Mute();
              this.videoWindow = tempWindow2;
              this.videoWindow2 = tempWindow;
              this.videoWindow.Location = mainWindowLocation;
              this.videoWindow.Size = mainWindowSize;
              player = tempPlayer2;
              player.SetPIPMode(false);
              playerPIP = tempPlayer;
              playerPIP.SetPIPMode(true);
              this.videoWindow2.BringToFront();
              player.GetPlaybackProxy().Unmute();
              player.GetPlaybackProxy().SetVolume(currentVolume);
              EventBus.GetInstance().Notify("WINTV_RESIZE_PIP");
            }
            break;
          case "OpenFile":
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = "Video Files (*.avi;*.mpg;*.mkv;*.ts;*.dvr-ms;*.iso)|*.avi;*.mpg;*.mkv;*.ts;*.dvr-ms;*.iso|All files (*.*)|*.*";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
              // The ".iso" test ignores case, and both calls go through the registered plugin
              // helper rather than this object directly.
              if (dialog.FileName.ToLower().EndsWith(".iso"))
              {
                PluginHelperFactory.GetPluginHelper().PlayDVD(dialog.FileName);
              }
              else
              {
                PluginHelperFactory.GetPluginHelper().PlayVideoFile(dialog.FileName);
              }
            }
            break;
          case "LiveTV":
            this.PlayLiveTV();
            break;
          case "Stop":
            if (player != null)
              player.Stop();
            break;
          case "PausePlay-Down":
            // player, not GetPlaybackProxy, is checked: that can be non-null from music playback
            // while player is null.
            if (player != null)
              player.HandleCommand("Pause");
            break;
          case "PausePlay-Up":
            if (player != null)
              player.HandleCommand("Pause");
            break;
          case "SkipForward":
            if (player != null)
              player.OnKeyDown(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Right));
            break;
          case "SkipBack":
            if (player != null)
              player.OnKeyDown(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Left));
            break;
          case "Mute-Down":
            // The mute setting is saved even with no player; the mute event is raised only while a
            // main player exists.
            SettingsHelper.GetInstance().SetSetting("/Settings/Playback/VolumeMuted", true);
            if (player != null)
              EventBus.GetInstance().Notify("VOLUME_MUTE");
            break;
          case "Mute-Up":
            SettingsHelper.GetInstance().SetSetting("/Settings/Playback/VolumeMuted", false);
            if (player != null)
              EventBus.GetInstance().Notify("VOLUME_UNMUTE");
            break;
          case "Channel+":
            if (player != null)
              player.OnKeyDown(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Subtract));
            break;
          case "Channel-":
            if (player != null)
              player.OnKeyDown(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Add));
            break;
          case "FastForward":
            if (player != null)
              player.OnKeyDown(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F));
            break;
          case "Rewind":
            if (player != null)
              player.OnKeyDown(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.R));
            break;
          case "Info":
            if (player != null)
              player.OnKeyDown(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.B));
            break;
          case "SnapShot":
            if (player != null)
            {
              System.Media.SystemSounds.Beep.Play();
              // The file goes to the recording directory, default C:\temp\, with a backslash added
              // when missing, and is named "temp" plus a yyyyMMdd_HHmmss time stamp and ".bmp".
              string captureFolder = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", @"C:\temp\");
              if (!captureFolder.EndsWith(@"\"))
                captureFolder += @"\";
              string filePath = captureFolder + "temp" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bmp";
              player.CaptureFrame(filePath);
              player.ShowMessage("Captured Screenshot\n" + filePath, 4000);
            }
            break;
          case "Record-Down":
            // Only a live player with no recording already running can start one. It records the
            // current channel from now, in UTC, for 24 hours, at medium quality.
            if (player != null && player is Players.LiveTvPlayer && this.liveRecording == null)
            {
              Channel channel = (player as Players.LiveTvPlayer).GetCurrentChannel();
              liveRecording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(channel.Name, channel.OID, DateTime.UtcNow, DateTime.UtcNow.AddHours(24), 0, 0, RecordingQuality.Medium);
            }
            break;
          case "Record-Up":
            if (player != null && this.liveRecording != null)
            {
              ScheduleHelperFactory.GetScheduleHelper().CancelRecording(liveRecording);
              liveRecording = null;
            }
            break;
        }
      }
    }

    #endregion

  }
}
