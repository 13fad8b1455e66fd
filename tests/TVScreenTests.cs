using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using LandaRia;
using LandaRia.Players;
using LandaRia.TV;
using NUtility;
using Xunit;

namespace Tests
{
    public class TVScreenTests
    {
        private class OnDemandScreen : OnDemand
        {
            public List<string> Names()
            {
                return uiList.GetListObjects().ConvertAll(o => (string)o["@name"]);
            }
        }

        private class Downloader : LandaRia.PluginManager.PluginManager
        {
            public List<string> Names()
            {
                return uiList.GetListObjects().ConvertAll(o => (string)o["@name"]);
            }
        }

        private static ControllerForm Start()
        {
            ControllerForm form = new ControllerForm(new string[0]);
            form.Show();
            Pump(form, () => false, 40);
            return form;
        }

        /// <summary>
        /// Renders until done (at most 20 s, or the given number of frames); false on timeout.
        /// </summary>
        private static bool Pump(ControllerForm form, Func<bool> done, int frames = int.MaxValue)
        {
            for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end && frames-- > 0; )
            {
                form.Render(false);
                Application.DoEvents();
                if (done())
                    return true;
            }
            return false;
        }

        private static void Press(ControllerForm form, Keys key, int times = 1)
        {
            for (int i = 0; i < times; i++)
                form.OnKeyDown(null, new KeyEventArgs(key));
            Pump(form, () => false, 20);
        }

        private static string Message(ControllerForm form)
        {
            return (string)typeof(ControllerForm).GetField("message", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static RecordingService.RecordingService Channels(params string[] names)
        {
            Data.Clear();
            for (int i = 0; i < names.Length; i++)
            {
                string file = Path.Combine(Data.Root, "show" + i + ".mp4");
                File.WriteAllBytes(file, new byte[300 * 1024]);
                Data.AddChannel(names[i], i + 1, "IPTV", file);
            }
            return Data.StartRecordingService();
        }

        [Fact]
        public void On_Demand_groups_the_file_channels_and_plays_one_through_a_recording()
        {
            RecordingService.RecordingService service = Channels("Harbour Lights S01E02", "Garden Days S02E03");
            ControllerForm form = Start();
            try
            {
                OnDemandScreen screen = new OnDemandScreen();
                form.ActivateScreen(screen);
                Assert.Equal(new List<string> { "Garden Days", "Harbour Lights" }, screen.Names());
                Press(form, Keys.Down);
                Press(form, Keys.Return);
                Assert.Equal(new List<string> { "..", "Harbour Lights S01E02" }, screen.Names());

                Press(form, Keys.Return);
                Assert.True(Pump(form, () => ControllerForm.GetActivePlayer() is VideoPlayer));
                ScheduledRecording recording = ScheduledRecording.LoadAll()[0];
                Assert.Equal("Harbour Lights S01E02", recording.Name);
                Assert.Equal(RecordingStatus.InProgress, recording.Status);

                ControllerForm.GetActivePlayer().Stop();
                Assert.Empty(ScheduledRecording.LoadAll());
            }
            finally
            {
                form.Close();
                service.Stop();
            }
        }

        [Fact]
        public void On_Demand_shows_a_failed_stream_once_and_stops_a_recording_removed_while_it_played()
        {
            RecordingService.RecordingService service = Channels("Harbour Lights S01E02");
            Data.AddChannel("Lost S01E01", 2, "IPTV", Path.Combine(Data.Root, "missing.mp4"));
            ControllerForm form = Start();
            try
            {
                OnDemandScreen screen = new OnDemandScreen();
                form.ActivateScreen(screen);
                Press(form, Keys.Down);
                Press(form, Keys.Return);
                Press(form, Keys.Return);
                Assert.True(Pump(form, () => (Message(form) ?? "").StartsWith("No tuner")));
                form.ShowMessage("");
                Pump(form, () => false, 20);
                Assert.Null(Message(form));

                Press(form, Keys.Escape);
                Press(form, Keys.Return);
                Press(form, Keys.Return);
                Assert.True(Pump(form, () => ControllerForm.GetActivePlayer() is VideoPlayer));
                ScheduledRecording.LoadAll().Find(r => r.Name == "Harbour Lights S01E02").Delete();
                ControllerForm.GetActivePlayer().Stop();
                Assert.Null(ScheduledRecording.LoadAll().Find(r => r.Name == "Harbour Lights S01E02"));
            }
            finally
            {
                form.Close();
                service.Stop();
            }
        }

        [Fact]
        public void TV_Center_lists_the_channels_and_Return_plays_one_live()
        {
            RecordingService.RecordingService service = Channels("News", "Films");
            ControllerForm form = Start();
            try
            {
                Press(form, Keys.Down, PluginRegistry.GetInstance().GetScreenPlugins().FindIndex(p => p.GetName() == "TV Center"));
                Press(form, Keys.Return);
                Assert.Equal("TV Center|", form.ClientGetActivity("{0}|{1}"));
                Press(form, Keys.Down);
                Bitmap frame = (Bitmap)typeof(ControllerForm).GetField("frame", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Assert.Equal(Color.FromArgb(0x30, 0x70, 0xC0), frame.GetPixel(frame.Width * 82 / 100, frame.Height * 22 / 100));
                Press(form, Keys.Return);
                Assert.Equal("Films", ((LiveTvPlayer)ControllerForm.GetActivePlayer()).GetCurrentChannel().Name);
            }
            finally
            {
                form.Close();
                service.Stop();
            }
        }

        [Fact]
        public void The_Downloader_lists_the_sites_packages_or_shows_why_it_could_not()
        {
            string site = Path.Combine(Data.Root, "site");
            Directory.CreateDirectory(Path.Combine(site, "plugins"));
            File.WriteAllText(Path.Combine(site, "plugins", "plugins.xml"), "<Packages><Package name=\"Guide\" type=\"EPG\"><ResourceDownload>a.zip</ResourceDownload>"
                + "<ResourceDownloadMeta>a.xml</ResourceDownloadMeta></Package><Package name=\"Blue\" type=\"Skin\"><ResourceDownload>b.zip</ResourceDownload>"
                + "<ResourceDownloadMeta>b.xml</ResourceDownloadMeta></Package></Packages>");
            int port = Data.FreePort();
            DownloadSite.DownloadSite downloadSite = new DownloadSite.DownloadSite(site, port);
            downloadSite.Start();
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://localhost:" + port + "/");
            ControllerForm form = Start();
            try
            {
                Downloader screen = new Downloader();
                form.ActivateScreen(screen);
                Assert.True(Pump(form, () => screen.Names().Count == 2));
                Assert.Equal(new List<string> { "Guide", "Blue" }, screen.Names());
                using (Bitmap shot = new Bitmap(new MemoryStream(form.ClientGetScreenImage())))
                    Assert.Contains(Enumerable.Range(shot.Width * 24 / 100, shot.Width * 16 / 100), x => shot.GetPixel(x, shot.Height * 30 / 100).R > 128);

                downloadSite.Stop();
                form.ActivateScreen(null);
                form.ActivateScreen(screen);
                Assert.True(Pump(form, () => !Message(form).StartsWith("Retrieving")));
                Assert.NotEmpty(Message(form));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                form.Close();
                downloadSite.Stop();
            }
        }

        [Fact]
        public void A_custom_task_runs_its_program_and_a_missing_one_says_so()
        {
            string made = Path.Combine(Data.Root, "task-ran");
            string missing = Path.Combine(Data.Root, "no-such-program");
            SettingsHelper.GetInstance().SetSetting("/Settings/Menu/CustomTasks", "");
            SettingsHelper.GetInstance().GetSettingsNode("/Settings/Menu/CustomTasks").InnerXml =
                "<Task name=\"Touch\" executable=\"/usr/bin/touch\" args=\"" + made + "\" /><Task name=\"Gone\" executable=\"" + missing + "\" />";
            ControllerForm form = Start();
            try
            {
                Press(form, Keys.Down, PluginRegistry.GetInstance().GetScreenPlugins().Count);
                Press(form, Keys.Return);
                Assert.True(Pump(form, () => File.Exists(made)));
                Assert.Equal("Main Menu|", form.ClientGetActivity("{0}|{1}"));

                Press(form, Keys.Down);
                Press(form, Keys.Return);
                Assert.Equal("'" + missing + "' not found", Message(form));
            }
            finally
            {
                SettingsHelper.GetInstance().GetSettingsNode("/Settings/Menu/CustomTasks").InnerXml = "";
                form.Close();
            }
        }
    }
}
