/*
 * Implements IPluginHelper with members that do nothing. Every playback request returns false, and
 * every query returns null, false or a fixed value. Every command method is empty, so this helper
 * satisfies code that needs an IPluginHelper without providing any screen, playback, playlist,
 * inset or screen saver behavior.
 */
using System.Collections.Generic;
using NUtility;
using System.Collections;
using System.Drawing;

namespace LandaRia
{
    public class DummyPluginHelper : IPluginHelper
    {
        public void ActivateScreen(IScreenPlugin screenPlugin)
            {
            }
        public void ActivatePopup(IScreenPlugin popup)
            {
            }

        /// <summary>
        /// No popup is ever active here, so callers get null.
        /// </summary>
        public IScreenPlugin GetActivePopup()
            {
            return null;
            }

        /// <summary>
        /// Each Play overload reports failure with false and starts nothing, whatever channel,
        /// file, path or URL is passed.
        /// </summary>
        public bool PlayLiveTV()
            {
            return false;
            }
        public bool PlayLiveTV(Channel channel)
            {
            return false;
            }
        public bool PlayLiveTVPIP(Channel channel)
            {
            return false;
            }
        public bool PlayVideoFile(string filename)
            {
            return false;
            }
        public bool PlayVideoFile(string filename, Hashtable metadata)
            {
            return false;
            }
        public bool PlayVideoFiles(List<string> files)
            {
            return false;
            }
        public bool PlayDVD(string path)
            {
            return false;
            }
        public bool PlayDVD()
            {
            return false;
            }
        public bool PlayMusicFile(string file)
            {
            return false;
            }
        public bool PlayMusicFiles(List<string> files)
            {
            return false;
            }
        public bool PlayChannelAudio(Channel channel)
            {
            return false;
            }
        public bool PlayNetRadioStream(string url)
            {
            return false;
            }

        public void SetAudioDescription(string description)
            {
            }
        public void SetPlayerMetaData(Hashtable metadata)
            {
            }

        public void QueueMusicFile(string file)
            {
            }
        /// <summary>
        /// An out parameter must be assigned before returning, so the index is set to 0 even though
        /// no playlist array is returned.
        /// </summary>
        public string [] GetPlayListFiles(out int currentIndex)
            {
            currentIndex = 0;
            return null;
            }
        public void SetPlayListIndex(int index)
            {
            }
        public void RemovePlayListIndex(int index)
            {
            }
        public void ForceRender()
            {
            }
        public void StopMusic()
            {
            }

        public void SetInsetRect(RectangleF relativeRect)
            {
            }
        public void HideInset()
            {
            }
        /// <summary>
        /// The inset is never shown, which matches the empty SetInsetRect and HideInset.
        /// </summary>
        public bool IsInsetVisible()
            {
            return false;
            }
        public void SwitchInsetToFullscreen()
            {
            }
        public void SwitchFullscreenToInset()
            {
            }
        /// <summary>
        /// Returns null instead of a proxy, so no duration or position can be read through this
        /// helper.
        /// </summary>
        public IPlaybackProxy GetPlaybackProxy()
            {
            return null;
            }

        /// <summary>
        /// Returns a fixed identifier instead of one that names a real client.
        /// </summary>
        public string GetClientIdentifier()
            {
            return "none";
            }
        public void ShowMessage(string message)
            {
            }

        public void BlockScreenSaver()
            {
            }
        public void UnBlockScreenSaver()
            {
            }
        /// <summary>
        /// Reports the screen saver as inactive; the empty Block and UnBlock methods never change
        /// that.
        /// </summary>
        public bool ScreenSaverIsActive()
            {
            return false;
            }

        /// <summary>
        /// No renderer list is produced, so callers get null instead of an empty array.
        /// </summary>
        public string [] GetAudioRendererList()
            {
            return null;
            }
        }
    }
