/*
 * Turns unmodified key presses into navigation actions and reports whether the key was consumed.
 * F1 and F3–F6 and F8 switch to screen plugins whose names come from settings, with built-in
 * defaults. F2 starts live TV. Other keys are looked up in the "General" command table for the
 * inset-to-fullscreen and main-menu actions. Keys are only handled when there is no playback
 * proxy, music playback is active, or the inset is visible. SwitchToScreen closes any open popup
 * before activating a screen.
 */
using System.Windows.Forms;
using NUtility;

namespace LandaRia.Utility
{
    public class SpecialKeys
    {
        private static void SwitchToScreen(string name)
        {
            // The popup is closed before the lookup, so it stays closed even when no plugin
            // matches the name.
            if (PluginHelperFactory.GetPluginHelper().GetActivePopup() != null)
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

            IScreenPlugin plugin = PluginRegistry.GetInstance().GetScreenPlugin(name);
            // An unknown screen name is ignored without error, leaving the current screen active.
            if (plugin != null)
                PluginHelperFactory.GetPluginHelper().ActivateScreen(plugin);
        }

        public static bool HandleSpecialKeys(KeyEventArgs e)
        {
            // Alt and Control combinations are never handled here, so Alt+F4 and similar keys pass
            // through to the caller.
            if(e.Alt)
                return false;

            if(e.Control)
                return false;

            bool result = false;
            if (PluginHelperFactory.GetPluginHelper().GetPlaybackProxy() == null || LandaRia.Players.MusicPlaybackManager.GetInstance().PlaybackActive() || PluginHelperFactory.GetPluginHelper().IsInsetVisible())
            {
                SettingsHelper settings = SettingsHelper.GetInstance();
                // Assumed handled; only the default branch resets this for keys with no mapping,
                // such as F7.
                result = true;
                switch (e.KeyCode)
                {
                    case System.Windows.Forms.Keys.F1:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultTVGuide", "TV Guide"));
                        break;
                    case System.Windows.Forms.Keys.F2:
                        PluginHelperFactory.GetPluginHelper().PlayLiveTV();
                        break;
                    case System.Windows.Forms.Keys.F3:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultVideo", "Videos"));
                        break;
                    case System.Windows.Forms.Keys.F4:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultMusic", "Music"));
                        break;
                    case System.Windows.Forms.Keys.F5:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultPictures", "Pictures"));
                        break;
                    case System.Windows.Forms.Keys.F6:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultRadio", "Radio"));
                        break;
                    case System.Windows.Forms.Keys.F8:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultRecordings", "Recordings"));
                        break;

                    default:
						// Matching "Home/Inset" consumes the key even when no inset is visible, in
						// which case nothing else happens.
						if (CommandHelper.GetInstance().GetCommand("General", e) == "Home/Inset")
						{
							if (PluginHelperFactory.GetPluginHelper().IsInsetVisible())
								PluginHelperFactory.GetPluginHelper().SwitchInsetToFullscreen();
							return true;
						}
                        else if(CommandHelper.GetInstance().GetCommand("General", e) == "MainMenu")
                        {
                            // go back to top level screen
                            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                            PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
                            PluginHelperFactory.GetPluginHelper().ForceRender();
                            return true;
                        }

                        result =false;
                        break;
                }
            }
            // When the gate above fails, result stays false and the key is left to other handlers.
            return result;
        }
    }
}
