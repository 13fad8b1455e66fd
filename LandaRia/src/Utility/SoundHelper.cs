using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using NUtility;

namespace LandaRia.Utility
{
    public class SoundHelper
    {
        private static bool initialised = false;
        private static bool soundsEnabled = false;
        private static string filename = "";

        [Flags]
        enum SoundFlags : int
        {
            SND_SYNC = 0x0000, /* play synchronously (default) */
            SND_ASYNC = 0x0001, /* play asynchronously */
            SND_NODEFAULT = 0x0002, /* silence (!default) if sound not found */
            SND_MEMORY = 0x0004, /* pszSound points to a memory file */
            SND_LOOP = 0x0008, /* loop the sound until next sndPlaySound */
            SND_NOSTOP = 0x0010, /* don't stop any currently playing sound */
            SND_NOWAIT = 0x00002000, /* don't wait if the driver is busy */
            SND_ALIAS = 0x00010000, /* name is a registry alias */
            SND_ALIAS_ID = 0x00110000, /* alias is a predefined ID */
            SND_FILENAME = 0x00020000, /* name is file name */
            SND_RESOURCE = 0x00040004  /* name is resource name or atom */
        }

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(string pszSound, IntPtr hMod, SoundFlags sf);

        public static void PlayClick()
        {
            // The setting and the file are checked only once, on the first click, so later changes
            // take effect only after a restart.
            if (!initialised)
            {
                soundsEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/Sound/Enabled", true);
                // The data directory is appended to as is, so it must end in a separator:
                // "C:\Data\" gives "C:\Data\media\sounds\click.wav".
                filename = SettingsHelper.GetInstance().GetDataDirectory() + @"media" + Path.DirectorySeparatorChar + @"sounds" + Path.DirectorySeparatorChar + "click.wav";
                if (!File.Exists(filename))
                    soundsEnabled = false;
                initialised = true;
            }

            // Async keeps key handling unblocked, NODEFAULT avoids a fallback system sound, and
            // NOSTOP drops a click while another sound is playing.
            if (soundsEnabled)
                PlaySound(filename, IntPtr.Zero, SoundFlags.SND_ASYNC | SoundFlags.SND_NODEFAULT | SoundFlags.SND_NOSTOP | SoundFlags.SND_FILENAME);
        }
    }
}
