// Stand-in for the playback engine (decoding, rendering and tuning; DirectShow on the original
// platform), a renderer and a device that can't be had here. It opens a file, takes its
// duration and stream lists from the file where TagLibSharp can read them, and keeps position,
// pause, volume and mute by the clock. It shows no picture and carries no captions or teletext.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NUtility;

namespace PlaybackEngine
{
    public class MediaEngine : ICCSubtitleData, IDVBTeletextData
    {
        private string file;
        private bool live;
        private DateTime opened;
        private double duration;
        private double startPosition;
        private DateTime clockStart;
        private bool paused;

        public double Volume = 100;
        public bool Muted;
        public List<string> AudioStreams = new List<string>();
        public List<string> SubtitleStreams = new List<string>();
        public string AudioStream;
        public string SubtitleStream;
        public string Title;

        /// <summary>
        /// A live stream's length is what has come since it was opened.
        /// </summary>
        public bool Open(string file, bool live, out string error)
        {
            error = null;
            if (!File.Exists(file))
            {
                error = "Unable to open " + file;
                return false;
            }
            this.file = file;
            this.live = live;
            duration = 0;
            Title = Path.GetFileNameWithoutExtension(file);
            AudioStreams.Clear();
            SubtitleStreams.Clear();
            try
            {
                using (TagLib.File media = TagLib.File.Create(file))
                {
                    duration = media.Properties.Duration.TotalSeconds;
                    if (!string.IsNullOrEmpty(media.Tag.Title))
                        Title = media.Tag.Title;
                    foreach (TagLib.ICodec codec in media.Properties.Codecs)
                    {
                        if (codec == null)
                            continue;
                        if ((codec.MediaTypes & TagLib.MediaTypes.Audio) != 0)
                            AudioStreams.Add("<AudioStream><Description>" + System.Security.SecurityElement.Escape(codec.Description) + "</Description><Index>" + AudioStreams.Count + "</Index></AudioStream>");
                        if ((codec.MediaTypes & TagLib.MediaTypes.Text) != 0)
                            SubtitleStreams.Add("<SubtitleStream><Description>" + System.Security.SecurityElement.Escape(codec.Description) + "</Description><Index>" + SubtitleStreams.Count + "</Index></SubtitleStream>");
                    }
                }
            }
            catch (Exception)
            {
            }
            opened = DateTime.Now;
            startPosition = 0;
            clockStart = opened;
            paused = false;
            return true;
        }

        public bool IsOpen
        {
            get { return file != null; }
        }

        /// <summary>
        /// Seconds; 0 when the file doesn't tell.
        /// </summary>
        public double Duration
        {
            get { return live ? (DateTime.Now - opened).TotalSeconds : duration; }
        }

        public double Position
        {
            get
            {
                double position = paused ? startPosition : startPosition + (DateTime.Now - clockStart).TotalSeconds;
                return Duration > 0 || live ? Math.Min(position, Duration) : position;
            }
            set
            {
                startPosition = Math.Max(0, Duration > 0 || live ? Math.Min(value, Duration) : value);
                clockStart = DateTime.Now;
            }
        }

        public bool Paused
        {
            get { return paused; }
            set
            {
                startPosition = Position;
                clockStart = DateTime.Now;
                paused = value;
            }
        }

        /// <summary>
        /// A file, not a live stream, played to its end.
        /// </summary>
        public bool Ended
        {
            get { return file != null && !live && duration > 0 && Position >= duration; }
        }

        public void Close()
        {
            file = null;
        }

        public bool UpdateCCBitmap(Bitmap target)
        {
            return false;
        }

        public byte[] GetTeletextPage(int pid, int page, int subPage)
        {
            return null;
        }
    }
}
