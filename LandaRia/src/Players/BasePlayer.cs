using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using LandaRia.TV;
using LandaRia.Utility;
using NUtility;
using NUtility.Controls;
using PlaybackEngine;

namespace LandaRia.Players
{
    /// <summary>
    /// A player over the playback engine. Keys become commands through its KeyMappings.xml
    /// subsystem; fast play steps the position on each FastPlay; the OSD (Players\OSD.xml) shows
    /// for 5 seconds after a command, while paused, and with messages.
    /// </summary>
    public abstract class BasePlayer : IPluginCallback
    {
        protected IntPtr window;
        protected MediaEngine engine = new MediaEngine();
        protected EnginePlaybackProxy proxy;
        protected bool pipMode;
        /// <summary>
        /// MinValue keeps the OSD hidden until the first command or a pause.
        /// </summary>
        protected DateTime osdUntil = DateTime.MinValue;
        private string subsystem;
        private double fastRate;
        private string message;
        private DateTime messageUntil = DateTime.MinValue;
        /// <summary>
        /// A built state always starts with True or False, so the first refresh never matches this.
        /// </summary>
        private string shownOSD = "";
        private SkinHelper skinHelper = new SkinHelper("Players\\OSD.xml");
        private UiStatic osdStatic;
        private UiStatic messageStatic;

        protected BasePlayer(IntPtr window, string subsystem)
        {
            this.window = window;
            this.subsystem = subsystem;
            proxy = new EnginePlaybackProxy(engine);
            osdStatic = new UiStatic("OSD", new Hashtable(), skinHelper);
            messageStatic = new UiStatic("Message", new Hashtable(), skinHelper);
        }

        public virtual void Stop()
        {
            // Ended is read before Close so the event reports how playback finished.
            bool ended = engine.Ended;
            engine.Close();
            proxy.HideOSD();
            EventBus.GetInstance().Notify("PLAYBACK_STOPPED", ended);
        }

        public IPlaybackProxy GetPlaybackProxy()
        {
            return proxy;
        }

        /// <summary>
        /// A picture-in-picture player is muted and shows no OSD.
        /// </summary>
        public void SetPIPMode(bool pipMode)
        {
            this.pipMode = pipMode;
            // Leaving PIP mode does not unmute.
            if (pipMode)
                proxy.Mute();
        }

        public bool OnKeyDown(KeyEventArgs e)
        {
            string command = CommandHelper.GetInstance().GetCommand(subsystem, e);
            // A key with no mapping in this subsystem is reported as not handled.
            return command != null && HandleCommand(command);
        }

        public virtual bool HandleCommand(string command)
        {
            switch (command)
            {
                case "Pause":
                case "PausePlay":
                    // Pausing or playing always ends fast play.
                    fastRate = 0;
                    engine.Paused = !engine.Paused;
                    break;
                case "Play":
                    fastRate = 0;
                    engine.Paused = false;
                    break;
                case "Stop":
                    Stop();
                    return true;
                case "FastForward":
                    // Rates double 2, 4, 8 ... 64; coming from rewind starts again at 2. The
                    // engine is paused and FastPlay moves the position.
                    fastRate = fastRate > 0 ? Math.Min(fastRate * 2, 64) : 2;
                    engine.Paused = true;
                    break;
                case "Rewind":
                    // Mirror of FastForward: -2, -4 ... -64.
                    fastRate = fastRate < 0 ? Math.Max(fastRate * 2, -64) : -2;
                    engine.Paused = true;
                    break;
                case "SkipForward":
                    // Not clamped here; LiveTvPlayer pulls positions back into its timeshift
                    // window.
                    proxy.SetPosition(proxy.GetPosition() + 30);
                    break;
                case "SkipBack":
                    proxy.SetPosition(proxy.GetPosition() - 10);
                    break;
                case "VolumeUp":
                    proxy.IncreaseVolume();
                    break;
                case "VolumeDown":
                    proxy.DecreaseVolume();
                    break;
                case "Mute":
                    if (proxy.IsMuted())
                        proxy.Unmute();
                    else
                        proxy.Mute();
                    break;
                case "Info":
                    List<string> keys = new List<string>();
                    Hashtable values = new Hashtable();
                    GetInfo(keys, values);
                    OpenPopup(new VideoInfoPopup(keys, values));
                    // Popup commands return before the OSD timer is set, so opening a popup does
                    // not show the OSD.
                    return true;
                case "AudioStreams":
                    OpenPopup(new SelectAudioPopup(proxy.GetAudioStreamList()));
                    return true;
                case "Subtitles":
                    OpenPopup(new SelectSubtitlePopup(proxy.GetSubtitleStreamList()));
                    return true;
                case "SubtitleDelay":
                    OpenPopup(new SubtitleDelayPopup(false));
                    return true;
                case "Teletext":
                    OpenPopup(new TeletextPlugin(engine, 0));
                    return true;
                case "DIRECTSHOWEVENT":
                    // Stop here also raises PLAYBACK_STOPPED.
                    if (engine.Ended)
                        Stop();
                    return true;
                default:
                    return false;
            }
            // Only commands that leave the switch by break show the OSD, for 5 seconds.
            osdUntil = DateTime.Now.AddSeconds(5);
            return true;
        }

        /// <summary>
        /// The rows of the Info popup.
        /// </summary>
        protected virtual void GetInfo(List<string> keys, Hashtable values)
        {
            keys.Add("Title");
            values["Title"] = engine.Title;
            keys.Add("Position");
            values["Position"] = FormatTime(proxy.GetPosition()) + " / " + FormatTime(proxy.GetDuration());
            keys.Add("Volume");
            values["Volume"] = proxy.IsMuted() ? "Muted" : proxy.GetVolume().ToString();
        }

        protected void OpenPopup(IScreenPlugin popup)
        {
            popup.SetPluginCallback(this);
            PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
        }

        public void PluginCallback(object source, string command, object args)
        {
            if (command == "SelectAudio")
                proxy.SetAudioStream((string)args);
            else if (command == "SelectSubtitle")
                proxy.SetSubtitleStream((string)args);
            else if (command == "SubtitleDelayChanged")
                ShowMessage("Subtitle delay: " + args + " ms", 2000);
            // Every callback closes the popup, including commands not handled above.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
        }

        /// <summary>
        /// During fast play, moves the position by its rate for 0.3 seconds.
        /// </summary>
        public virtual void FastPlay()
        {
            if (fastRate == 0)
                return;
            // Each call moves rate × 0.3 seconds: at x8 that is 2.4 s, at x64 19.2 s.
            proxy.SetPosition(proxy.GetPosition() + fastRate * 0.3);
            if (fastRate < 0 && proxy.GetPosition() <= 0)
                HandleCommand("Play");
        }

        /// <summary>
        /// Stops at the end of the file, and sets the OSD for this moment.
        /// </summary>
        public void RefeshOSD()
        {
            // The end of the file is caught here, before anything is drawn.
            if (engine.Ended)
            {
                Stop();
                return;
            }
            // The OSD stays on while paused, and fast play keeps the engine paused.
            bool showOSD = !pipMode && (DateTime.Now < osdUntil || engine.Paused);
            bool showMessage = !pipMode && DateTime.Now < messageUntil;
            Hashtable args = GetOSDArgs();
            // The render list is rebuilt only when this state changes; positions are whole
            // seconds, so while playing it changes at most about once a second.
            string osdState = showOSD + "|" + showMessage + "|" + message + "|" + string.Join("|", new ArrayList(args.Values).ToArray());
            if (osdState == shownOSD)
                return;
            shownOSD = osdState;
            List<UiElement> list = new List<UiElement>();
            if (showOSD)
            {
                osdStatic.Args = args;
                list.AddRange(osdStatic.GetRenderList());
            }
            if (showMessage)
            {
                Hashtable messageArgs = new Hashtable();
                messageArgs["@message"] = message;
                messageStatic.Args = messageArgs;
                list.AddRange(messageStatic.GetRenderList());
            }
            proxy.SetOSD(list);
        }

        protected virtual Hashtable GetOSDArgs()
        {
            Hashtable args = new Hashtable();
            args["@title"] = engine.Title;
            args["@position"] = FormatTime(proxy.GetPosition());
            args["@duration"] = FormatTime(proxy.GetDuration());
            // Fast play shows as "x4" or "x-8".
            args["@state"] = fastRate != 0 ? "x" + fastRate : engine.Paused ? "Paused" : "";
            return args;
        }

        protected static string FormatTime(double seconds)
        {
            // Fractions are cut off: 3725.9 s shows as 01:02:05.
            return TimeSpan.FromSeconds((int)seconds).ToString();
        }

        /// <summary>
        /// The engine carries no picture, so the frame is blank.
        /// </summary>
        public void CaptureFrame(string path)
        {
            // 720×576, saved as BMP whatever the path's extension.
            using (Bitmap frame = new Bitmap(720, 576))
                frame.Save(path, ImageFormat.Bmp);
        }

        public void SetTitle(string title)
        {
            engine.Title = title;
        }

        public void ShowMessage(string message, int milliseconds)
        {
            this.message = message;
            messageUntil = DateTime.Now.AddMilliseconds(milliseconds);
        }
    }
}
