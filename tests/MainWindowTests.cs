using System;
using System.IO;
using System.Windows.Forms;
using LandaRia;
using NUtility;
using Xunit;

namespace Tests
{
    public class MainWindowTests
    {
        private static ControllerForm Start()
        {
            Data.Clear();
            ControllerForm form = new ControllerForm(new string[0]);
            form.Show();
            Pump(form);
            return form;
        }

        private static void Pump(ControllerForm form)
        {
            for (int i = 0; i < 40; i++)
            {
                form.Render(false);
                Application.DoEvents();
            }
        }

        private static string Press(ControllerForm form, Keys key)
        {
            form.OnKeyDown(null, new KeyEventArgs(key));
            Pump(form);
            return form.ClientGetActivity("{0}|{1}");
        }

        [Fact]
        public void The_main_menu_opens_its_screens_and_function_keys_switch_to_theirs()
        {
            ControllerForm form = Start();
            try
            {
                Assert.Equal("Main Menu|", form.ClientGetActivity("{0}|{1}"));
                byte[] menu = form.ClientGetScreenImage();
                Press(form, Keys.Down);
                Assert.NotEqual(menu, form.ClientGetScreenImage());
                Assert.Equal("Recordings|", Press(form, Keys.Return));
                Assert.Equal("Main Menu|", Press(form, Keys.Escape));
                Assert.Equal("Videos|", Press(form, Keys.F3));
                Assert.Equal("Main Menu|", Press(form, Keys.F9));
            }
            finally
            {
                SettingsHelper.GetInstance().SetOverride("/Settings/PluginSettings/DefaultVideo", "Videos");
                form.Close();
            }
        }

        [Fact]
        public void The_screensaver_comes_when_idle_and_a_key_dismisses_it()
        {
            ControllerForm form = Start();
            SettingsHelper.GetInstance().SetOverride("/Settings/General/ScreenSaverMinutes", "0");
            try
            {
                form.BlockScreenSaver();
                Pump(form);
                Assert.False(form.ScreenSaverIsActive());
                form.UnBlockScreenSaver();
                Pump(form);
                Assert.True(form.ScreenSaverIsActive());
                Assert.Equal("Main Menu|Blank", form.ClientGetActivity("{0}|{1}"));

                SettingsHelper.GetInstance().SetOverride("/Settings/General/ScreenSaverMinutes", "10");
                Assert.Equal("Main Menu|", Press(form, Keys.Down));
                Assert.False(form.ScreenSaverIsActive());
            }
            finally
            {
                SettingsHelper.GetInstance().SetOverride("/Settings/General/ScreenSaverMinutes", "10");
                form.Close();
            }
        }
    }
}
