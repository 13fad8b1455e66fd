using System;
using System.Collections.Generic;
using System.Drawing;
using NUtility;
using PlaybackEngine;

namespace LandaRia.Players
{
    /// <summary>
    /// Control of the playback engine under a player. Volume 0..100; the OSD is what the renderer
    /// draws over the picture.
    /// </summary>
    public class EnginePlaybackProxy : IPlaybackProxy
    {
        private MediaEngine engine;
        private List<UiElement> osd = new List<UiElement>();
        private string aspectRatioMode = "Normal";

        public EnginePlaybackProxy(MediaEngine engine)
        {
            this.engine = engine;
        }

        public ProxyType GetProxyType()
        {
            // Reports the MP proxy type.
            return ProxyType.MP;
        }

        public void Pause()
        {
            engine.Paused = true;
        }

        public void Play()
        {
            engine.Paused = false;
        }

        public void Stop()
        {
            engine.Close();
        }

        public bool IsPaused()
        {
            return engine.Paused;
        }

        public double GetDuration()
        {
            return engine.Duration;
        }

        public double GetPosition()
        {
            return engine.Position;
        }

        public double GetStart()
        {
            // Positions count from the start of the file.
            return 0;
        }

        public void SetPosition(double position)
        {
            engine.Position = position;
        }

        public void IncreaseVolume()
        {
            // Steps of 5, clamped by SetVolume.
            SetVolume(engine.Volume + 5);
        }

        public void DecreaseVolume()
        {
            SetVolume(engine.Volume - 5);
        }

        public void Mute()
        {
            engine.Muted = true;
        }

        public void Unmute()
        {
            engine.Muted = false;
        }

        public bool IsMuted()
        {
            return engine.Muted;
        }

        public double GetVolume()
        {
            return engine.Volume;
        }

        public void SetVolume(double volume)
        {
            // Kept within 0..100: 98 + 5 gives 100, 3 - 5 gives 0.
            engine.Volume = Math.Max(0, Math.Min(100, volume));
        }

        public Color GetTransparentColor()
        {
            return Color.Transparent;
        }

        public void SetOSD(List<UiElement> renderList)
        {
            // Copied, so later changes to the caller's list do not alter the OSD.
            osd = new List<UiElement>(renderList);
        }

        public void HideOSD()
        {
            osd = new List<UiElement>();
        }

        public List<UiElement> GetRenderList()
        {
            // SetOSD and HideOSD replace the list and never change it, so a list already returned
            // stays as it was.
            return osd;
        }

        public List<string> GetAudioStreamList()
        {
            return engine.AudioStreams;
        }

        public void SetAudioStream(string streamXML)
        {
            engine.AudioStream = streamXML;
        }

        public List<string> GetSubtitleStreamList()
        {
            return engine.SubtitleStreams;
        }

        public void SetSubtitleStream(string streamXML)
        {
            engine.SubtitleStream = streamXML;
        }

        public List<string> GetAspectRatioModes()
        {
            // A new list on each call.
            return new List<string> { "Normal", "Stretch", "Zoom" };
        }

        public void SetAspectRatioMode(string mode)
        {
            // Only stored, for GetAspectRatioMode to return.
            aspectRatioMode = mode;
        }

        public string GetAspectRatioMode()
        {
            return aspectRatioMode;
        }
    }
}
