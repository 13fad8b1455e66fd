using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LandaRia;
using NUtility;
using Xunit;

namespace Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// This plugin only supplies the name "Radio", so F6 has a screen of that name to switch
        /// to.
        /// </summary>
        private class Radio : LandaRia.Libraries.MusicLibrary
        {
            public override string GetName() { return "Radio"; }
        }

        /// <summary>
        /// Data is cleared and the form pumped before returning, so the main menu is drawn before
        /// the first assertion.
        /// </summary>
        private static ControllerForm Start()
        {
            Data.Clear();
            ControllerForm form = new ControllerForm(new string[0]);
            form.Show();
            Pump(form);
            return form;
        }

        /// <summary>
        /// This is a fixed 40 rounds of render and event pumping with no wait condition. Key
        /// handling and redraws have to settle within that count.
        /// </summary>
        private static void Pump(ControllerForm form)
        {
            for (int i = 0; i < 40; i++)
            {
                form.Render(false);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// In "{0}|{1}", the second field is the screensaver name while one is active and empty
        /// otherwise.
        /// </summary>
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
                // Down moves the selection and changes the image, but it leaves the activity
                // unchanged.
                Assert.NotEqual(menu, form.ClientGetScreenImage());
                Assert.Equal("Recordings|", Press(form, Keys.Return));
                Assert.Equal("Main Menu|", Press(form, Keys.Escape));
                Assert.Equal("Videos|", Press(form, Keys.F3));
                Assert.Equal("Main Menu|", Press(form, Keys.F9));
                // Registered after the form started; F6 still finds it.
                PluginRegistry.GetInstance().RegisterPlugin(new Radio());
                Assert.Equal("Radio|", Press(form, Keys.F6));
            }
            finally
            {
                // SettingsHelper is a process-wide singleton, so its overrides outlive this test.
                // DefaultVideo is put back to "Videos" here.
                SettingsHelper.GetInstance().SetOverride("/Settings/PluginSettings/DefaultVideo", "Videos");
                form.Close();
            }
        }

        [Fact]
        public void The_screensaver_comes_when_idle_and_a_key_dismisses_it()
        {
            ControllerForm form = Start();
            // A value of 0 minutes makes the screensaver due at once, so BlockScreenSaver alone
            // must keep it off.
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

                // This is raised to 10 before the key press so the screensaver does not come
                // straight back after being dismissed.
                SettingsHelper.GetInstance().SetOverride("/Settings/General/ScreenSaverMinutes", "10");
                Assert.Equal("Main Menu|", Press(form, Keys.Down));
                Assert.False(form.ScreenSaverIsActive());

                string photos = Directory.CreateDirectory(Path.Combine(Data.Root, "photos")).FullName;
                using (Bitmap red = new Bitmap(8, 8))
                {
                    using (Graphics g = Graphics.FromImage(red))
                        g.Clear(Color.Red);
                    red.Save(Path.Combine(photos, "red.png"), ImageFormat.Png);
                }
                // The picture library holds one red image, so RandomPhoto can only show red and
                // the centre-pixel check is exact.
                SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary").InnerXml = "<Directory name=\"Photos\">" + photos + "</Directory>";
                SettingsHelper.GetInstance().SetOverride("/Settings/General/ScreenSaver", "RandomPhoto");
                // Animation is off so the photo is drawn without a transition before the pixel is
                // read.
                SettingsHelper.GetInstance().SetOverride("/Settings/General/EnableAnimation", "false");
                SettingsHelper.GetInstance().SetOverride("/Settings/General/ScreenSaverMinutes", "0");
                Pump(form);
                // Pumping does not wait on the clock; the sleep lets 1.6 s of wall time pass
                // between the two rounds.
                Thread.Sleep(1600);
                Pump(form);
                Assert.Equal("Main Menu|RandomPhoto", form.ClientGetActivity("{0}|{1}"));
                using (Bitmap shot = new Bitmap(new MemoryStream(form.ClientGetScreenImage())))
                    Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(shot.Width / 2, shot.Height / 2).ToArgb());
            }
            finally
            {
                // Defaults are restored for later tests because the settings singleton is shared.
                SettingsHelper.GetInstance().SetOverride("/Settings/General/ScreenSaver", "Blank");
                SettingsHelper.GetInstance().SetOverride("/Settings/General/EnableAnimation", "true");
                SettingsHelper.GetInstance().SetOverride("/Settings/General/ScreenSaverMinutes", "10");
                form.Close();
            }
        }
    }
}
