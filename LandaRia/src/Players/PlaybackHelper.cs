/*
 * Stands in for a real player behind IPlaybackProxy: every playback, volume and stream call either
 * returns a fixed value or does nothing. The OSD is its only resource: SetOSD and HideOSD dispose
 * the held images before replacing the list, and GetRenderList hands out whichever list is
 * current. PlaybackHelper has no members beyond an empty constructor.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Windows.Forms;

using NUtility;
using NUtility.Controls;

namespace LandaRia.Players
{
    /// <summary>
    /// Player that plays nothing. It reports fixed values (duration 100, position 0, volume 100)
    /// and only tracks paused state and the OSD elements it was given.
    /// </summary>
    public class NullPlaybackProxy : IPlaybackProxy
    {
        private bool osdVisible = false;
        private bool paused = false;
        /// <summary>
        /// Owns its images: each is a clone made in SetOSD and is disposed when the list is
        /// replaced or hidden. It starts empty, so the first SetOSD has nothing to dispose.
        /// </summary>
        private List<UiElement> renderList = new List<UiElement>();

        #region IPlaybackProxy Members

        /// <summary>
        /// Reports the MP proxy type even though no media is played.
        /// </summary>
        ProxyType IPlaybackProxy.GetProxyType()
        {
            return ProxyType.MP;
        }

        /// <summary>
        /// Pause and Play only flip this flag, and Stop leaves it unchanged, so IsPaused reports
        /// whichever of Pause or Play ran last.
        /// </summary>
        void IPlaybackProxy.Pause()
        {
            paused = true;
        }

        void IPlaybackProxy.Play()
        {
            paused = false;
        }

        void IPlaybackProxy.Stop()
        {
        }

        bool IPlaybackProxy.IsPaused()
        {
            return paused;
        }

        double IPlaybackProxy.GetDuration()
        {
            return 100;
        }

        double IPlaybackProxy.GetPosition()
        {
            return 0;
        }

        double IPlaybackProxy.GetStart()
        {
            return 0;
        }

        /// <summary>
        /// The value is ignored, so GetPosition keeps returning 0 after any seek.
        /// </summary>
        void IPlaybackProxy.SetPosition(double position)
        {
        }

        void IPlaybackProxy.IncreaseVolume()
        {
        }

        void IPlaybackProxy.DecreaseVolume()
        {
        }

        void IPlaybackProxy.Mute()
        {
        }

        void IPlaybackProxy.Unmute()
        {
        }

        bool IPlaybackProxy.IsMuted()
        {
            return false;
        }

        double IPlaybackProxy.GetVolume()
        {
            return 100;
        }

        /// <summary>
        /// Ignored like Mute and the volume steps, so GetVolume stays 100 and IsMuted stays false.
        /// </summary>
        void IPlaybackProxy.SetVolume(double volume)
        {
        }

        Color IPlaybackProxy.GetTransparentColor()
        {
            return Color.Transparent;
        }

        /// <summary>
        /// Keeps copies of the passed elements with cloned bitmaps, so later changes to the
        /// caller's images do not alter what is held. An empty list hides the OSD.
        /// </summary>
        void IPlaybackProxy.SetOSD(List<UiElement> renderList)
        {
            // The held images are disposed before the empty check, so a call with an empty list
            // also frees them.
            foreach (UiElement element in this.renderList)
                element.image.Dispose();
            if (renderList.Count > 0)
            {
                // For example, passing elements named "a" and "b" leaves two clones named "a-copy"
                // and "b-copy".
                this.renderList = new List<UiElement>();
                foreach (UiElement element in renderList)
                {
                    // Throws if any element has a null image.
                    UiElement copy = new UiElement(element.name + "-copy", element.rect, (Bitmap)element.image.Clone());
                    this.renderList.Add(copy);
                }

                osdVisible = true;
            }
            else
            {
                osdVisible = false;
                this.renderList = new List<UiElement>();
            }
        }

        public List<UiElement> GetRenderList()
        {
            // Returns the held list itself, not a copy. SetOSD and HideOSD replace it rather than
            // clearing it, so a list fetched earlier keeps elements whose images they have
            // disposed.
            return renderList;
        }

        void IPlaybackProxy.HideOSD()
        {
            // Same disposal and reset as SetOSD with an empty list.
            foreach (UiElement element in renderList)
                element.image.Dispose();
            renderList = new List<UiElement>();
            osdVisible = false;
        }

        List<string> IPlaybackProxy.GetAudioStreamList()
        {
            return new List<string>();
        }

        void IPlaybackProxy.SetAudioStream(string streamXML)
        {
        }

        List<string> IPlaybackProxy.GetSubtitleStreamList()
        {
            return new List<string>();
        }

        void IPlaybackProxy.SetSubtitleStream(string streamXML)
        {
        }

        List<string> IPlaybackProxy.GetAspectRatioModes()
        {
            List<string> list = new List<string>();
            return list;
        }

        void IPlaybackProxy.SetAspectRatioMode(string mode)
        {
        }

        string IPlaybackProxy.GetAspectRatioMode()
        {
            // Fixed, whatever SetAspectRatioMode was given; GetAspectRatioModes offers no modes.
            return "Auto";
        }

        #endregion
    }

    public class PlaybackHelper
    {
        public PlaybackHelper()
        {
        }
    }
}
