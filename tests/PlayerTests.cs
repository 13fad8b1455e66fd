using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LandaRia.Players;
using NShared;
using NUtility;
using Xunit;

namespace Tests
{
    public class PlayerTests : IEventNotification
    {
        private List<string> events = new List<string>();

        public void Notify(string eventName, object eventArg) { events.Add(eventName); }

        /// <summary>
        /// A WAV file of silence: 8 kHz, 8 bits, mono.
        /// </summary>
        public static string Wav(string name, double seconds)
        {
            string file = Path.Combine(Data.Root, name + ".wav");
            int samples = (int)(8000 * seconds);
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + samples); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                w.Write("data".ToCharArray()); w.Write(samples); w.Write(new byte[samples]);
            }
            return file;
        }

        [Fact]
        public void A_video_file_plays_pauses_seeks_and_keeps_its_volume()
        {
            string file = Wav("film", 60);
            VideoPlayer player = new VideoPlayer(IntPtr.Zero);
            string error;
            Assert.True(player.PlayFile(file, out error));
            IPlaybackProxy proxy = player.GetPlaybackProxy();

            Assert.Equal(60, proxy.GetDuration(), 1);
            Thread.Sleep(300);
            Assert.InRange(proxy.GetPosition(), 0.2, 2);
            player.OnKeyDown(new KeyEventArgs(Keys.Space));
            double paused = proxy.GetPosition();
            Thread.Sleep(200);
            Assert.Equal(paused, proxy.GetPosition());
            player.OnKeyDown(new KeyEventArgs(Keys.Control | Keys.Right));
            Assert.Equal(paused + 30, proxy.GetPosition(), 3);
            proxy.SetPosition(12);
            Assert.Equal(12, proxy.GetPosition(), 3);
            proxy.SetVolume(40);
            proxy.Mute();
            Assert.Equal(40, proxy.GetVolume());
            Assert.True(proxy.IsMuted());

            player.Stop();
            int duration;
            Assert.Equal(12, PlaybackPositionHelper.GetPlaybackPosition(file, out duration));
            Assert.Equal(60, duration);
        }

        [Fact]
        public void A_file_played_to_its_end_stops_and_a_missing_one_fails()
        {
            VideoPlayer player = new VideoPlayer(IntPtr.Zero);
            string error;
            Assert.False(player.PlayFile(Path.Combine(Data.Root, "missing.wav"), out error));
            Assert.Contains("missing.wav", error);

            string file = Wav("short", 2);
            Assert.True(player.PlayFile(file, out error));
            EventBus.GetInstance().AddListener(this);
            try
            {
                player.GetPlaybackProxy().SetPosition(2);
                player.RefeshOSD();
            }
            finally
            {
                EventBus.GetInstance().RemoveListener(this);
            }
            Assert.Contains("PLAYBACK_STOPPED", events);
            int duration;
            Assert.Equal(0, PlaybackPositionHelper.GetPlaybackPosition(file, out duration));
        }

        [Fact]
        public void Music_plays_its_queue_in_order()
        {
            MusicPlaybackManager music = MusicPlaybackManager.GetInstance();
            music.Stop();
            music.QueueMusicFiles(new List<string> { Wav("one", 1), Wav("two", 1), Wav("three", 5) });
            int index;
            Assert.Equal(3, music.GetPlayList(out index).Count);
            Assert.Equal(0, index);
            Assert.Equal("one", music.GetNowPlaying());

            Thread.Sleep(1700);
            music.GetPlayList(out index);
            Assert.Equal(1, index);

            music.SetPlaylistIndex(2);
            Assert.Equal("three", music.GetNowPlaying());
            Assert.Equal(5, music.GetDuration(), 1);
            music.RemovePlaylistIndex(0);
            music.RemovePlaylistIndex(0);
            Assert.Equal(new List<string> { Path.Combine(Data.Root, "three.wav") }, music.GetPlayList(out index));
            Assert.Equal(0, index);
            Assert.Equal("three", music.GetNowPlaying());
            music.RemovePlaylistIndex(0);
            Assert.False(music.PlaybackActive());
            Assert.Null(music.GetPlayList(out index));
        }

        [Fact]
        public void Live_TV_plays_through_the_recording_service_with_a_growing_buffer()
        {
            Data.Clear();
            Channel news = Channel.LoadByOID(Data.AddChannel("News", 40, "IPTV", Wav("news", 1)));
            Channel films = Channel.LoadByOID(Data.AddChannel("Films", 41, "DVB-T", "514000"));
            ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
            RecordingService.RecordingService service = Data.StartRecordingService();
            try
            {
                LiveTvPlayer player = new LiveTvPlayer(IntPtr.Zero);
                string error;
                Assert.False(player.StartLiveTV(films, out error));
                Assert.Contains("No tuner", error);

                Assert.True(player.StartLiveTV(news, out error));
                Assert.Equal(news.OID, player.GetCurrentChannel().OID);
                Assert.Contains("<LiveTV handle=", RecordingServiceProxy.GetInstance().GetServerStatus());
                double buffered = player.GetPlaybackProxy().GetDuration();
                Thread.Sleep(300);
                Assert.True(player.GetPlaybackProxy().GetDuration() > buffered + 0.2);
                Assert.Equal(0, player.GetEarliestSecond());

                player.Stop();
                Assert.DoesNotContain("<LiveTV", RecordingServiceProxy.GetInstance().GetServerStatus());
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void The_live_channels_are_worked_out_again_when_another_client_starts_live_TV()
        {
            Data.Clear();
            Channel news = Channel.LoadByOID(Data.AddChannel("News", 40, "IPTV", Wav("news", 1)));
            Data.AddChannel("Films", 41, "IPTV", Wav("films", 1));
            ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
            RecordingService.RecordingService service = Data.StartRecordingService();
            try
            {
                bool reloaded, reducedList;
                Assert.Equal(2, AvailableLiveChannelHelper.GetAvailableChannels(0, out reloaded, out reducedList).Count);
                Assert.False(reducedList);
                int handle;
                string error;
                Assert.NotNull(RecordingServiceProxy.GetInstance().StartLiveTV(news.OID, out handle, out error));
                Assert.Equal(2, AvailableLiveChannelHelper.GetAvailableChannels(0, out reloaded, out reducedList).Count);
                Assert.True(reloaded);
                Assert.True(reducedList);
                RecordingServiceProxy.GetInstance().StopLiveTV(handle);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void Now_and_next_are_looked_up_again_five_seconds_after_a_miss_however_often_asked()
        {
            Data.Clear();
            Channel news = Channel.LoadByOID(Data.AddChannel("News", 40, "IPTV", "news.ts"));
            NowNextHelper helper = new NowNextHelper();
            EPGEvent next;
            Assert.Null(helper.GetCachedNow(DateTime.UtcNow, news, out next));
            Data.Sql("insert into EPG_EVENT (channel_oid, title, start_time, end_time) values (?, ?, ?, ?)",
                news.OID, "Morning News", DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow.AddMinutes(20));
            Thread.Sleep(3000);
            Assert.Null(helper.GetCachedNow(DateTime.UtcNow, news, out next));
            Thread.Sleep(2500);
            Assert.Equal("Morning News", helper.GetCachedNow(DateTime.UtcNow, news, out next).Title);
        }
    }
}
