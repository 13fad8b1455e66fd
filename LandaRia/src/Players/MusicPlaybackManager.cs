using System.Collections.Generic;
using System.Threading;
using NUtility;
using PlaybackEngine;

namespace LandaRia.Players
{
    /// <summary>
    /// Plays the music playlist in order, in the background of the screens. After the last track
    /// it tells "PLAYING_AUDIO_ENDED".
    /// </summary>
    public class MusicPlaybackManager
    {
        private static MusicPlaybackManager instance = new MusicPlaybackManager();
        private MediaEngine engine = new MediaEngine();
        private EnginePlaybackProxy proxy;
        private List<string> playList = new List<string>();
        private int index = -1;
        private Timer timer;

        public static MusicPlaybackManager GetInstance()
        {
            return instance;
        }

        private MusicPlaybackManager()
        {
            proxy = new EnginePlaybackProxy(engine);
            timer = new Timer(delegate { CheckEnd(); }, null, 500, 500);
        }

        public bool PlaybackActive()
        {
            return engine.IsOpen;
        }

        public bool IsPaused()
        {
            return engine.Paused;
        }

        public IPlaybackProxy GetPlaybackProxy()
        {
            return proxy;
        }

        public string GetNowPlaying()
        {
            return engine.IsOpen ? engine.Title : "";
        }

        public double GetDuration()
        {
            return engine.Duration;
        }

        public double GetPosition()
        {
            return engine.Position;
        }

        /// <summary>
        /// Null when the playlist is empty.
        /// </summary>
        public List<string> GetPlayList(out int currentIndex)
        {
            lock (this)
            {
                currentIndex = index;
                return playList.Count == 0 ? null : new List<string>(playList);
            }
        }

        /// <summary>
        /// Adds the file to the playlist, and plays it when nothing plays.
        /// </summary>
        public void QueueMusicFile(string file)
        {
            lock (this)
            {
                playList.Add(file);
                if (!engine.IsOpen)
                    SetPlaylistIndex(playList.Count - 1);
            }
        }

        public void QueueMusicFiles(List<string> files)
        {
            foreach (string file in files)
                QueueMusicFile(file);
        }

        /// <summary>
        /// Plays that entry of the playlist.
        /// </summary>
        public void SetPlaylistIndex(int index)
        {
            lock (this)
            {
                string error;
                this.index = index;
                if (!engine.Open(playList[index], false, out error))
                    Logger.Error(error);
            }
        }

        /// <summary>
        /// Removing the entry that plays goes on with the next one, if there is one.
        /// </summary>
        public void RemovePlaylistIndex(int index)
        {
            lock (this)
            {
                playList.RemoveAt(index);
                if (index < this.index)
                    this.index--;
                else if (index == this.index && index < playList.Count)
                    SetPlaylistIndex(index);
                else if (index == this.index)
                {
                    engine.Close();
                    this.index = -1;
                }
            }
        }

        /// <summary>
        /// Ends playback and empties the playlist.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                engine.Close();
                playList.Clear();
                index = -1;
            }
        }

        private void CheckEnd()
        {
            lock (this)
            {
                if (!engine.Ended)
                    return;
                if (index + 1 < playList.Count)
                {
                    SetPlaylistIndex(index + 1);
                    return;
                }
                engine.Close();
            }
            EventBus.GetInstance().Notify("PLAYING_AUDIO_ENDED");
        }
    }
}
