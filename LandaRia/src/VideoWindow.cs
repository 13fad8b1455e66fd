/*
 * Shows video in a picture box hosted by a ControllerForm and routes its input and window messages
 * to that parent. The message handler consumes graph notifications and screen-saver requests, and
 * forwards app commands before default handling.
 */
using System;
using System.Windows.Forms;
using LandaRia;

namespace LandaRia
{
    public class VideoWindow : PictureBox
    {
        private const int SC_SCREENSAVE = 0xF140;
        private const int WM_SYSCOMMAND = 0x0112;

        /// <summary>
        /// Each constructor overwrites this, so GetInstance returns the last window built, or null
        /// before any.
        /// </summary>
        static VideoWindow singleton;
        private int mouseHideReferenceCount;

        public VideoWindow()
        {
            singleton = this;
            // To help avoid ghosting of the main window
            BackgroundImageLayout = ImageLayout.Stretch;
        }

        public static VideoWindow GetInstance()
        {
            return singleton;
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == 0x81FF) // wm_graphnotify
            {
                ((ControllerForm)Parent).HandleCommand("DIRECTSHOWEVENT");
                // Returning here skips base.WndProc, so the notification gets no default handling.
                return;
            }
            if (m.Msg == WM_SYSCOMMAND)
            {
                /// Check for Screen Saver
                if (m.WParam.ToInt32() == SC_SCREENSAVE)
                {
                    // A zero result without calling base refuses the screen-saver activation.
                    m.Result = (IntPtr)0;
                    return;
                }
            }
            if (m.Msg == 0x0319) // WM_APPCOMMAND
            {
                ((ControllerForm)Parent).HandleWmAppCommand(ref m);
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Parent is cast directly, so hosting this control in anything but a ControllerForm throws
        /// InvalidCastException on input.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            ((ControllerForm)Parent).ControllerForm_MouseClick(this, e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            ((ControllerForm)Parent).ControllerForm_MouseDoubleClick(this, e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            ((ControllerForm)Parent).OnMouseMove(this, e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            ((ControllerForm)Parent).OnKeyDown(null, e);
        }

        public void ShowMouse()
        {
            while (this.mouseHideReferenceCount < 0)
            {
                Cursor.Show();
                this.mouseHideReferenceCount++;
            }
        }

        /// <summary>
        /// The loops keep at most one outstanding Cursor.Hide: from 0, HideMouse hides once and
        /// leaves -1, a second call does nothing, and ShowMouse shows once back to 0.
        /// </summary>
        public void HideMouse()
        {
            while (this.mouseHideReferenceCount >= 0)
            {
                Cursor.Hide();
                this.mouseHideReferenceCount--;
            }
        }
    }
}
