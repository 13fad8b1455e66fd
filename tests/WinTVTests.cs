using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using LandaRia;
using LandaRia.Players;
using NShared;
using NUtility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Listens on the event bus and keeps only event names, dropping their arguments.
    /// </summary>
    public class WinTVTests : IEventNotification
    {
        private List<string> events = new List<string>();

        public void Notify(string eventName, object eventArg) { events.Add(eventName); }

        /// <summary>
        /// Presses the front end's button, then chooses the first channel of the list it opens.
        /// </summary>
        private static int Choose(Form front, string button)
        {
            ((Button)front.Controls.Find(button, true)[0]).PerformClick();
            // Last() takes the newest list, since each button opens its own ChannelsForm.
            ChannelsForm channels = Application.OpenForms.OfType<ChannelsForm>().Last();
            // Assumes the list box is the form's first control.
            ListBox list = (ListBox)channels.Controls[0];
            list.SelectedIndex = 0;
            // OnKeyDown is protected, so reflection raises Return as a real key event on the list.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { new KeyEventArgs(Keys.Return) });
            channels.Close();
            return list.Items.Count;
        }

        [Fact]
        public void The_front_end_lists_the_channels_plays_one_with_an_inset_records_it_and_stop_ends_them()
        {
            // Clearing first leaves exactly the two channels below, which the asserts count.
            Data.Clear();
            Data.AddChannel("News", 40, "IPTV", PlayerTests.Wav("news", 1));
            Data.AddChannel("Films", 41, "IPTV", PlayerTests.Wav("films", 1));
            RecordingService.RecordingService service = Data.StartRecordingService();
            IPluginHelper previous = PluginHelperFactory.GetPluginHelper();
            string directory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            int listed = 0;
            string playing = null, stopped = null;
            List<ScheduledRecording> recorded = null;
            IPlaybackProxy proxy = null;
            // A Windows Forms timer ticks on the thread running Data.Run's message loop, so the
            // body runs once the front end is up; disposing it first makes it fire only once.
            Timer timer = new Timer { Interval = 500 };
            timer.Tick += delegate
            {
                timer.Dispose();
                Form front = Application.OpenForms.Cast<Form>().Single(f => f.Text == "WinTV");
                try
                {
                    EventBus.GetInstance().AddListener(this);
                    listed = Choose(front, "Channels");
                    Choose(front, "PIPChannels");
                    // Captured while main and inset both play, so two LiveTV entries are expected.
                    playing = RecordingServiceProxy.GetInstance().GetServerStatus();
                    CheckBox record = (CheckBox)front.Controls.Find("Record", true)[0];
                    record.Checked = true;
                    // CheckSchedule after each toggle makes the service start and then end one
                    // recording.
                    service.CheckSchedule();
                    record.Checked = false;
                    service.CheckSchedule();
                    recorded = ScheduledRecording.LoadAll();
                    ((Button)front.Controls.Find("Stop", true)[0]).PerformClick();
                    proxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
                    stopped = RecordingServiceProxy.GetInstance().GetServerStatus();
                }
                finally
                {
                    // In finally so a failure inside the tick still closes the form and ends the
                    // run.
                    front.Close();
                }
            };
            timer.Start();
            try
            {
                Data.Run("LandaRia", "-wintv");
            }
            finally
            {
                Environment.CurrentDirectory = directory;
                EventBus.GetInstance().RemoveListener(this);
                // The plugin helper is also a bus listener; removing it keeps its handling out of
                // later tests.
                EventBus.GetInstance().RemoveListener((IEventNotification)PluginHelperFactory.GetPluginHelper());
                PluginHelperFactory.SetPluginHelper(previous);
                service.Stop();
            }
            Assert.Equal(2, listed);
            // Split yields one more piece than occurrences.
            Assert.Equal(2, playing.Split(new[] { "<LiveTV" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("WINTV_RESIZE_PIP", events);
            Assert.Contains("PLAYBACK_STOPPED", events);
            Assert.Null(proxy);
            Assert.Equal(RecordingStatus.Available, Assert.Single(recorded).Status);
            Assert.DoesNotContain("<LiveTV", stopped);
        }

        [Fact]
        public void Pause_beside_music_and_a_seek_with_nothing_playing_pass_and_a_missing_file_shows_its_error_and_fails()
        {
            IPluginHelper previous = PluginHelperFactory.GetPluginHelper();
            string directory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Exception error = null;
            // Starts true so the assert proves PlayVideoFile returned false.
            bool played = true;
            int boxes = 0;
            Timer timer = new Timer { Interval = 500 };
            timer.Tick += delegate
            {
                timer.Dispose();
                Form front = Application.OpenForms.Cast<Form>().Single(f => f.Text == "WinTV");
                // Polls every 200 ms to close message boxes that would otherwise block the call
                // below.
                Timer closer = new Timer { Interval = 200 };
                closer.Tick += delegate
                {
                    // ToList copies the list so closing forms does not change OpenForms while it
                    // is enumerated.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        boxes++;
                        box.Close();
                    }
                };
                try
                {
                    MusicPlaybackManager.GetInstance().QueueMusicFile(PlayerTests.Wav("song", 5));
                    ((Button)front.Controls.Find("PausePlay-Down", true)[0]).PerformClick();
                    MusicPlaybackManager.GetInstance().Stop();
                    // A seek to 50 % with nothing playing must not throw.
                    EventBus.GetInstance().Notify("WINTV_REQUEST_PERCENT", 50.0);
                    closer.Start();
                    played = PluginHelperFactory.GetPluginHelper().PlayVideoFile(System.IO.Path.Combine(Data.Root, "missing.avi"));
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    closer.Dispose();
                    MusicPlaybackManager.GetInstance().Stop();
                    front.Close();
                }
            };
            timer.Start();
            try
            {
                Data.Run("LandaRia", "-wintv");
            }
            finally
            {
                Environment.CurrentDirectory = directory;
                EventBus.GetInstance().RemoveListener((IEventNotification)PluginHelperFactory.GetPluginHelper());
                PluginHelperFactory.SetPluginHelper(previous);
            }
            Assert.Null(error);
            Assert.False(played);
            Assert.Equal(1, boxes);
        }
    }
}
