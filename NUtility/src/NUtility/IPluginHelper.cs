/*
 * Declares what a screen or popup can ask of the host: switching screens and popups, starting live
 * TV, video, DVD, music, channel-audio and net-radio playback, handling the play list and the
 * inset, reaching the playback proxy, and controlling the screen saver and messages. The members
 * are only declared here, so the order of calls and their results depend on the implementation.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace NUtility
{
    /// <summary>
    /// What the host program offers its screens and popups.
    /// </summary>
    public interface IPluginHelper
    {
        /// <summary>
        /// Null returns to the top-level menu.
        /// </summary>
        void ActivateScreen(IScreenPlugin screenPlugin);
        /// <summary>
        /// Null closes the active popup.
        /// </summary>
        void ActivatePopup(IScreenPlugin popup);
        IScreenPlugin GetActivePopup();
        bool PlayLiveTV();
        bool PlayLiveTV(Channel channel);
        bool PlayLiveTVPIP(Channel channel);
        bool PlayVideoFile(string filename);
        /// <summary>
        /// This overload takes the video's details as a Hashtable, the same type that
        /// SetPlayerMetaData accepts.
        /// </summary>
        bool PlayVideoFile(string filename, Hashtable metadata);
        bool PlayVideoFiles(List<string> files);
        bool PlayDVD(string path);
        bool PlayDVD();
        bool PlayMusicFile(string file);
        bool PlayMusicFiles(List<string> files);
        bool PlayChannelAudio(Channel channel);
        bool PlayNetRadioStream(string url);
        void SetAudioDescription(string description);
        void SetPlayerMetaData(Hashtable metadata);
        void QueueMusicFile(string file);
        /// <summary>
        /// Returns the play list's file names and sets currentIndex as an out value.
        /// </summary>
        string[] GetPlayListFiles(out int currentIndex);
        void SetPlayListIndex(int index);
        void RemovePlayListIndex(int index);
        void ForceRender();
        void StopMusic();
        /// <summary>
        /// HideInset, IsInsetVisible and both Switch methods act on the inset that this rectangle
        /// places.
        /// </summary>
        void SetInsetRect(RectangleF relativeRect);
        void HideInset();
        bool IsInsetVisible();
        void SwitchInsetToFullscreen();
        void SwitchFullscreenToInset();
        /// <summary>
        /// Null when nothing plays.
        /// </summary>
        IPlaybackProxy GetPlaybackProxy();
        string GetClientIdentifier();
        /// <summary>
        /// "" clears the message.
        /// </summary>
        void ShowMessage(string message);
        void BlockScreenSaver();
        void UnBlockScreenSaver();
        bool ScreenSaverIsActive();
        string[] GetAudioRendererList();
    }
}
