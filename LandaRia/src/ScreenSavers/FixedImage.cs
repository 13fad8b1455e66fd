/*
 * Screen saver plugin that draws a black backdrop with a small skinned overlay, built from "Screen
 * Saver\fixed.xml" and fed the current now-playing text, and moves that overlay to a random spot
 * every ten seconds. Activate builds the elements on first use and reads the animation settings.
 * NeedsRendering and GetRenderList then share the showing and hiding flags and animationStartTime.
 * NeedsRendering refreshes the text, schedules each move and raises a flag when a fade begins.
 * GetRenderList turns the flag and the time elapsed since animationStartTime into the overlay's
 * alpha, and clears the flag once the fade has run its length.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using NUtility;
using NUtility.EXIF;
using NUtility.Controls;
using LandaRia.Players;

namespace LandaRia.ScreenSavers
{
    public class FixedImage : IScreenPlugin
    {
        /// <summary>
        /// Time of the next move. When animation is on, the animationDuration just before it is the
        /// fade-out window.
        /// </summary>
        private DateTime nextPhotoAt = DateTime.Now;

        private bool initialised;
        private UiElement blackUiElement;
        UiStatic fixedImageStatic;
        SkinHelper skinHelper;
        private bool animationEnabled;
        private DateTime animationStartTime = DateTime.Now;
        /// <summary>
        /// Length of each fade in milliseconds. Alpha runs linearly from 0 to 255 on a fade-in and
        /// from 255 to 0 on a fade-out over this span.
        /// </summary>
        private int animationDuration = 2000;
        /// <summary>
        /// showing marks a fade-in and hiding a fade-out. While either is set, NeedsRendering
        /// returns true, and GetRenderList clears the flag once animationDuration has elapsed.
        /// </summary>
        private bool showing;
        private bool hiding;

        private void Initialise()
        {
            initialised = true;

            var image = new Bitmap(32, 32);
            Graphics graph = Graphics.FromImage(image);
            graph.Clear(Color.Black);
            graph.Dispose();
            // A 32x32 black bitmap laid over the 0–100 rectangle that the overlay positions are
            // chosen inside.
            blackUiElement = new UiElement("screensaver-black", new RectangleF(0, 0, 100, 100), image);

            skinHelper = new SkinHelper("Screen Saver\\fixed.xml");
            Hashtable tags = new Hashtable();
            // Empty placeholder. NeedsRendering replaces these tags with the now-playing text on
            // every poll that is not running or starting a fade.
            tags["@nowPlaying"] = "";
            fixedImageStatic = new UiStatic("FixedImage", tags, skinHelper);

            Random rand = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
            // rand.Next(70) gives 0–69, so a 30-wide box ends at most at 99, inside the backdrop's
            // 100-by-100 rectangle.
            fixedImageStatic.Location = new RectangleF(rand.Next(70), rand.Next(70), 30, 30);
        }

        public string GetName()
        {
            return "FixedImage";
        }

        public string GetDescription()
        {
            return "FixedImage screensaver";
        }

        public void Activate()
        {
            if (!initialised)
            {
                Initialise();
            }
            // Animation needs both the setting and /Direct3DAvailable. A missing Direct3D entry
            // reads as false, which turns fades off.
            this.animationEnabled = SettingsHelper.GetInstance().GetSetting<bool>("/Settings/General/EnableAnimation", true);
            if (SettingsHelper.GetInstance().GetSetting<bool>("/Direct3DAvailable", false) == false)
            {
                this.animationEnabled = false;
            }

            // Parks the overlay at 150,150, beyond the 0–100 range, until the first move 1.5
            // seconds later.
            fixedImageStatic.Location = new RectangleF(150, 150, 30, 30);

            nextPhotoAt = DateTime.Now.AddMilliseconds(1500);
        }

        public void Deactivate()
        {
        }

        public bool NeedsRendering()
        {
            if (animationEnabled)
            {
                if (showing == true || hiding == true)
                {
                    return true;
                }
            }

            // Starts the fade-out once inside the last animationDuration before the move. With
            // nextPhotoAt 10 s ahead, the window opens at 8 s; after that, the earlier check keeps
            // returning true while hiding is set.
            if (animationEnabled && nextPhotoAt > DateTime.Now && nextPhotoAt.AddMilliseconds(-animationDuration) < DateTime.Now)
            {
                this.animationStartTime = DateTime.Now;

                hiding = true;
                return true;
            }

            if (!animationEnabled && nextPhotoAt > DateTime.Now && nextPhotoAt < DateTime.Now)
            {
                this.animationStartTime = DateTime.Now;

                hiding = true;
                return true;
            }

            // Reached only when no fade is running or starting, so the now-playing text is
            // refreshed on those polls.
            Hashtable tags = new Hashtable();
            tags["@nowPlaying"] = MusicPlaybackManager.GetInstance().GetNowPlaying();
            fixedImageStatic.Args = tags;

            // The move is due. With animation, the new spot starts a fade-in from alpha 0; without
            // it, the overlay simply jumps. Either way, the next move is set ten seconds ahead.
            if (nextPhotoAt < DateTime.Now)
            {
                if (animationEnabled)
                {
                    this.animationStartTime = DateTime.Now;

                    hiding = false;
                    showing = true;

                    Random rand = new Random(DateTime.Now.Millisecond);
                    fixedImageStatic.Location = new RectangleF(rand.Next(70), rand.Next(70), 30, 30);
                }
                else
                {
                    Random rand = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
                    fixedImageStatic.Location = new RectangleF(rand.Next(70), rand.Next(70), 30, 30);
                }

                nextPhotoAt = DateTime.Now.AddSeconds(10);

                return true;
            }

            return false;
        }

        public List<UiElement> GetRenderList()
        {
            List<UiElement> results = new List<UiElement>();
            results.Add(blackUiElement);
            results.AddRange(fixedImageStatic.GetRenderList());

            if (animationEnabled)
            {
                // Time since the last fade began. Once past animationDuration, the running flag is
                // cleared and alpha stays at its last value.
                TimeSpan span = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
                if (span.TotalMilliseconds > animationDuration)
                {
                    if (hiding == true)
                    {
                        hiding = false;
                    }
                    else if (showing == true)
                    {
                        showing = false;
                    }
                    else
                    {
                        showing = false;
                        hiding = false;
                    }
                }

                if (showing == true)
                {
                    // Linear ramp: at 500 ms of 2000, 255/2000*500 = 63.75, stored as 63.
                    fixedImageStatic.Alpha = (uint)(255 / (float)animationDuration * span.TotalMilliseconds);
                }
                else if (hiding == true)
                {
                    // Mirror of the fade-in: at 500 ms, alpha is 255-63 = 192.
                    fixedImageStatic.Alpha = (uint)(255 - (int)(255 / (float)animationDuration * span.TotalMilliseconds));
                }
            }

            return results;
        }

        public bool OnClick(PointF location)
        {
            // Every click, double click, key press or mouse move calls ActivatePopup(null) and
            // returns true. Mouse wheel events do nothing.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }

        public bool OnDblClick(PointF location)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }

        public bool OnKeyDown(KeyEventArgs e)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
        }

        public bool OnMouseMove(PointF location)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }

        public void SetPluginCallback(IPluginCallback callback)
        {
        }

        public void Dispose()
        {
        }
    }
}
