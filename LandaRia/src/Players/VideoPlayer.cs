using System;
using NShared;

namespace LandaRia.Players
{
    /// <summary>
    /// Plays a file. Its position is stored when it stops, 0 once played to the end.
    /// </summary>
    public class VideoPlayer : BasePlayer
    {
        private string file;
        private DateTime resumeAt = DateTime.MinValue;
        private int resumeSeconds;

        public VideoPlayer(IntPtr window)
            : base(window, "VideoPlayback")
        {
        }

        public bool PlayFile(string file, out string error)
        {
            this.file = file;
            osdUntil = DateTime.Now.AddSeconds(5);
            return engine.Open(file, false, out error);
        }

        /// <summary>
        /// Seeks to the position once the time has come.
        /// </summary>
        public void SetResume(DateTime when, int seconds)
        {
            resumeAt = when;
            resumeSeconds = seconds;
        }

        public override void FastPlay()
        {
            if (resumeAt != DateTime.MinValue && DateTime.Now >= resumeAt)
            {
                proxy.SetPosition(resumeSeconds);
                resumeAt = DateTime.MinValue;
            }
            base.FastPlay();
        }

        public override void Stop()
        {
            if (engine.IsOpen)
                PlaybackPositionHelper.StorePlaybackPosition(file, engine.Ended ? 0 : (int)proxy.GetPosition(), (int)proxy.GetDuration());
            base.Stop();
        }
    }
}
