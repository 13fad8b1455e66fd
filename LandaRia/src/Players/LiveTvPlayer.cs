using System;
using System.Collections;
using System.Collections.Generic;
using NShared;
using NUtility;

namespace LandaRia.Players
{
    /// <summary>
    /// Plays live TV through a session of the recording service, which hands out the stream's
    /// file. The timeshift window (/Settings/General/TimeshiftMinutes) is how far back it can go.
    /// </summary>
    public class LiveTvPlayer : BasePlayer
    {
        /// <summary>
        /// Static, so it is shared by all live TV players and outlives each one.
        /// </summary>
        private static Channel lastChannel;
        private Channel channel;
        private int handle;
        private NowNextHelper nowNextHelper = new NowNextHelper();

        public LiveTvPlayer(IntPtr window)
            : base(window, "LiveTV")
        {
        }

        /// <summary>
        /// The channel watched last, or the first one available.
        /// </summary>
        public bool StartLiveTV(out string error)
        {
            List<Channel> channels = GetChannels();
            // A remembered channel is used even if it is no longer in the list.
            if (lastChannel == null && channels.Count == 0)
            {
                error = "No channels";
                return false;
            }
            return StartLiveTV(lastChannel ?? channels[0], out error);
        }

        public bool StartLiveTV(Channel channel, out string error)
        {
            // The previous session ends before the next starts; otherwise its handle would be
            // overwritten.
            StopSession();
            string file = RecordingServiceProxy.GetInstance().StartLiveTV(channel.OID, out handle, out error);
            // On failure, channel and lastChannel keep their previous values.
            if (file == null || !engine.Open(file, true, out error))
                return false;
            this.channel = channel;
            lastChannel = channel;
            osdUntil = DateTime.Now.AddSeconds(5);
            return true;
        }

        public double GetEarliestSecond()
        {
            // With 5000 s recorded and 60 minutes: 5000 - 3600 gives 1400; 0 while the buffer is
            // shorter.
            return Math.Max(0, proxy.GetDuration() - SettingsHelper.GetInstance().GetSetting("/Settings/General/TimeshiftMinutes", 60) * 60);
        }

        public string GetTimeshiftBufferInfo()
        {
            return "Buffer " + FormatTime(proxy.GetDuration() - GetEarliestSecond()) + " from " + FormatTime(GetEarliestSecond()) + ", session " + handle.ToString("X");
        }

        public Channel GetCurrentChannel()
        {
            return channel;
        }

        public override bool HandleCommand(string command)
        {
            if (command == "ChannelUp" || command == "ChannelDown" || command == "Guide")
            {
                List<Channel> channels = GetChannels();
                // If the channel is unknown or not in the list, FindIndex gives -1 and counting
                // starts at 0.
                int index = Math.Max(0, channels.FindIndex(c => channel != null && c.OID == channel.OID));
                if (channels.Count == 0)
                    return true;
                if (command == "Guide")
                {
                    OpenPopup(new NowNextPlugin2(channels, index));
                    return true;
                }
                string error;
                // Adding Count - 1 steps back without going negative: with 5 channels, down from 0
                // gives 4.
                index = (index + (command == "ChannelUp" ? 1 : channels.Count - 1)) % channels.Count;
                if (!StartLiveTV(channels[index], out error))
                    ShowMessage(error, 4000);
                return true;
            }
            bool handled = base.HandleCommand(command);
            // After any base command, such as SkipBack or Rewind, the position is pulled back into
            // the timeshift window.
            if (engine.IsOpen && proxy.GetPosition() < GetEarliestSecond())
                proxy.SetPosition(GetEarliestSecond());
            return handled;
        }

        public override void Stop()
        {
            // The session ends first; base.Stop then closes the engine again and raises
            // PLAYBACK_STOPPED.
            StopSession();
            base.Stop();
        }

        private void StopSession()
        {
            engine.Close();
            // A handle of 0 means no session is open.
            if (handle == 0)
                return;
            try
            {
                RecordingServiceProxy.GetInstance().StopLiveTV(handle);
            }
            catch (Exception e)
            {
                Logger.Error("Unable to end live TV session: " + e.Message);
            }
            // Cleared even when StopLiveTV fails, so the session is not ended twice.
            handle = 0;
        }

        private List<Channel> GetChannels()
        {
            bool reloaded, reducedList;
            return AvailableLiveChannelHelper.GetAvailableChannels(handle, out reloaded, out reducedList);
        }

        protected override Hashtable GetOSDArgs()
        {
            Hashtable args = base.GetOSDArgs();
            if (channel != null)
            {
                EPGEvent next;
                // The next event is not used for the OSD title.
                EPGEvent now = nowNextHelper.GetCachedNow(DateTime.UtcNow, channel, out next);
                args["@title"] = channel.FormattedNumber + " " + channel.Name + (now == null ? "" : " - " + now.Title);
            }
            return args;
        }

        protected override void GetInfo(List<string> keys, Hashtable values)
        {
            EPGEvent next = null;
            EPGEvent now = channel == null ? null : nowNextHelper.GetCachedNow(DateTime.UtcNow, channel, out next);
            keys.Add("Channel");
            values["Channel"] = channel == null ? "" : channel.FormattedNumber + " " + channel.Name;
            keys.Add("Now");
            values["Now"] = now == null ? "" : now.Title;
            keys.Add("Next");
            values["Next"] = next == null ? "" : next.Title;
            keys.Add("Timeshift");
            values["Timeshift"] = GetTimeshiftBufferInfo();
        }
    }
}
