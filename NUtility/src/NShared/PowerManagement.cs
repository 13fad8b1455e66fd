using System;
using System.Diagnostics;

namespace NShared
{
    public class PowerManagement
    {
        private static PowerManagement instance = new PowerManagement();

        public static PowerManagement GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Keeps the display on for a while: restarts the X server's screen saver and standby
        /// timers (xset s reset). Without xset nothing happens.
        /// </summary>
        public void PreventMonitorStandby()
        {
            try
            {
                Process.Start(new ProcessStartInfo("xset", "s reset") { UseShellExecute = false }).Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
