using System.Collections.Generic;
using System.Drawing;

namespace NUtility
{
    public enum ProxyType
    {
        MP
    }

    /// <summary>
    /// Control of what plays now. Times are in seconds, volume 0..100.
    /// </summary>
    public interface IPlaybackProxy
    {
        ProxyType GetProxyType();
        void Pause();
        void Play();
        void Stop();
        bool IsPaused();
        double GetDuration();
        double GetPosition();
        double GetStart();
        void SetPosition(double position);
        void IncreaseVolume();
        void DecreaseVolume();
        void Mute();
        void Unmute();
        bool IsMuted();
        double GetVolume();
        void SetVolume(double volume);
        Color GetTransparentColor();
        /// <summary>
        /// An empty list hides the OSD.
        /// </summary>
        void SetOSD(List<UiElement> renderList);
        void HideOSD();
        /// <summary>
        /// The OSD elements the renderer draws over the picture.
        /// </summary>
        List<UiElement> GetRenderList();
        List<string> GetAudioStreamList();
        void SetAudioStream(string streamXML);
        List<string> GetSubtitleStreamList();
        void SetSubtitleStream(string streamXML);
        List<string> GetAspectRatioModes();
        void SetAspectRatioMode(string mode);
        string GetAspectRatioMode();
    }
}
