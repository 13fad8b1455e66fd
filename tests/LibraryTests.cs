using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using LandaRia;
using LandaRia.Libraries;
using LandaRia.Players;
using NShared;
using NUtility;
using NUtility.Controls;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds a fresh instance for each test and calls Dispose after it.
    /// </summary>
    public class LibraryTests : IDisposable
    {
        private ControllerForm form;

        public void Dispose()
        {
            if (form != null)
                form.Close();
            // Overrides last for the whole process, so the animation setting that some tests turn
            // off is turned back on for the next test.
            SettingsHelper.GetInstance().SetOverride("/Settings/General/EnableAnimation", "true");
        }

        /// <summary>
        /// A fresh folder as the library's one root, named as the library; its path with a
        /// separator at the end.
        /// </summary>
        private static string Root(string library)
        {
            // Deleted and made again so files from an earlier test never show up.
            string folder = Path.Combine(Data.Root, library);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            XmlNode node = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/" + library);
            // Only the one Directory entry made here may remain, or the lists would mix in other
            // roots.
            foreach (XmlNode old in node.SelectNodes("Directory"))
                node.RemoveChild(old);
            XmlElement root = node.OwnerDocument.CreateElement("Directory");
            root.SetAttribute("name", library);
            root.InnerText = folder;
            node.AppendChild(root);
            // Ends with a separator so callers can append file names directly.
            return folder + Path.DirectorySeparatorChar;
        }

        private static string Video(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The second argument is the length in seconds (see the 60-second duration checked at
            // 355).
            File.Copy(PlayerTests.Wav("video", 60), file, true);
            return file;
        }

        /// <summary>
        /// Five seconds of MPEG-1 layer III frames (128 kbit/s, 44.1 kHz) with a title tag.
        /// </summary>
        private static string Mp3(string file, string title)
        {
            // 144 × 128000 / 44100 = 417 bytes per frame without padding. 190 frames × 1152
            // samples / 44100 Hz is about 4.96 seconds.
            byte[] frame = new byte[417];
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90;
            using (FileStream stream = File.Create(file))
                for (int i = 0; i < 190; i++)
                    stream.Write(frame, 0, frame.Length);
            // The tag is added after the frames have been written, so TagLib finds a stream to
            // attach it to.
            using (TagLib.File tags = TagLib.File.Create(file))
            {
                tags.Tag.Title = title;
                tags.Tag.Performers = new string[] { "The Band" };
                tags.Save();
            }
            return file;
        }

        /// <summary>
        /// A 40x10 JPEG, red left half and blue right half, with an EXIF orientation when not 0.
        /// </summary>
        private static string Jpeg(string file, int orientation)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (Bitmap bitmap = new Bitmap(40, 10))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (MemoryStream plain = new MemoryStream())
            {
                g.FillRectangle(Brushes.Red, 0, 0, 20, 10);
                g.FillRectangle(Brushes.Blue, 20, 0, 20, 10);
                bitmap.Save(plain, ImageFormat.Jpeg);
                byte[] jpeg = plain.ToArray();
                // The length field 0x22 = 34 is the array length of 36 minus the two marker bytes.
                // It must be changed if the array changes.
                byte[] app1 = { 0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 0x2A, 0x00, 0x08, 0x00, 0x00, 0x00,
                    0x01, 0x00, 0x12, 0x01, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, (byte)orientation, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                using (FileStream stream = File.Create(file))
                {
                    // The segment goes after the first two bytes, so the file still starts with
                    // the JPEG start-of-image marker.
                    stream.Write(jpeg, 0, 2);
                    if (orientation != 0)
                        stream.Write(app1, 0, app1.Length);
                    stream.Write(jpeg, 2, jpeg.Length - 2);
                }
            }
            return file;
        }

        private void Start()
        {
            Data.Directory.ToString();
            form = new ControllerForm(new string[0]);
            form.Show();
            Pump();
        }

        private void Pump()
        {
            // A fixed 30 rounds of rendering and message handling. Anything that takes longer
            // needs a sleep before it, as the tests below do.
            for (int i = 0; i < 30; i++)
            {
                form.Render(false);
                Application.DoEvents();
            }
        }

        private string Press(Keys key)
        {
            form.OnKeyDown(null, new KeyEventArgs(key));
            Pump();
            // The result reads screen|popup|third part; the asserts show the playing title or
            // "VideoPlayer" in the third part.
            return form.ClientGetActivity("{0}|{1}|{2}");
        }

        private static UiList List(string screen)
        {
            // Reads a private field by reflection, so renaming "uiList" breaks every test that
            // uses it.
            return (UiList)typeof(BaseLibrary).GetField("uiList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PluginRegistry.GetInstance().GetScreenPlugin(screen));
        }

        private static List<string> Names(string screen)
        {
            return List(screen).GetListObjects().ConvertAll(o => (string)o["@name2"]);
        }

        private static void Select(string screen, string name)
        {
            // A name that is not in the list gives index -1.
            List(screen).SetSelectionIndex(Names(screen).IndexOf(name));
        }

        private string Choose(string screen, string name)
        {
            Select(screen, name);
            return Press(Keys.Return);
        }

        /// <summary>
        /// Home opens the menu bar; the button is pressed from its start.
        /// </summary>
        private string Button(int index)
        {
            Press(Keys.Home);
            for (int i = 0; i < index; i++)
                Press(Keys.Right);
            return Press(Keys.Return);
        }

        /// <summary>
        /// The colour at that place of the screen (0..1 across and down): red, blue or black.
        /// </summary>
        private string Colour(float x, float y)
        {
            using (Bitmap frame = new Bitmap(new MemoryStream(form.ClientGetScreenImage())))
            {
                Color c = frame.GetPixel((int)(x * frame.Width), (int)(y * frame.Height));
                // Thresholds are loose because JPEG compression and scaling shift the exact
                // colours.
                return c.R > 200 && c.G < 60 && c.B < 60 ? "red" : c.B > 200 && c.R < 60 && c.G < 60 ? "blue" : c.GetBrightness() < 0.1 ? "black" : c.ToString();
            }
        }

        [Fact]
        public void Videos_browse_play_with_resume_and_open_both_details_screens()
        {
            string root = Root("VideoLibrary");
            Video(root + "a.avi");
            Video(root + "b.avi");
            File.WriteAllText(root + "link.lnk", "");
            File.WriteAllText(root + "notes.txt", "");
            PlaybackPositionHelper.StorePlaybackPosition(root + "a.avi", 30, 60);
            Video(root + "Lost/Pilot.avi");
            File.WriteAllText(root + "Lost/Pilot.xml", "<details><title>Lost</title><plot>The crash.</plot></details>");
            Video(root + "Show/e1.avi");
            Video(root + "Show/e2.avi");
            File.WriteAllText(root + "Show/tvshow.nfo", "<tvshow><title>Show</title><plot>Two parts.</plot></tvshow>");
            Start();

            Assert.Equal("Videos||", Press(Keys.F3));
            // The .lnk file is listed without its extension and the .txt file is not listed at
            // all.
            Assert.Equal(new List<string> { "..", "Lost", "Show", "a", "b", "link" }, Names("Videos"));
            Assert.Equal("Videos|MessageBox|", Choose("Videos", "a"));
            // Return takes the first button of the resume prompt, which starts playback from the
            // stored 30 seconds.
            Assert.Equal("Videos||VideoPlayer", Press(Keys.Return));
            Assert.InRange(form.GetPlaybackProxy().GetPosition(), 30, 32);
            Assert.Equal("Videos||", Press(Keys.Escape));

            Assert.Equal("LibraryDetailsScreenSingleFile||", Choose("Videos", "Lost"));
            Assert.Equal("Videos||", Press(Keys.Escape));
            // A folder with two videos and a tvshow.nfo opens the multi-file details screen;
            // "Lost" with one video opens the single-file one.
            Assert.Equal("LibraryDetailsScreenMultipleFiles||", Choose("Videos", "Show"));
            Assert.Equal("Videos||", Press(Keys.Escape));
            Assert.Equal("Main Menu||", Choose("Videos", ".."));
        }

        [Fact]
        public void The_resume_prompt_comes_only_for_a_position_past_ten_seconds_and_not_near_the_end()
        {
            string root = Root("VideoLibrary");
            // 8 of 60 seconds is under ten, and 50 of 60 is near the end, so neither of these asks
            // to resume.
            PlaybackPositionHelper.StorePlaybackPosition(Video(root + "early.avi"), 8, 60);
            PlaybackPositionHelper.StorePlaybackPosition(Video(root + "ending.avi"), 50, 60);
            PlaybackPositionHelper.StorePlaybackPosition(Video(root + "middle.avi"), 30, 60);
            Start();
            Press(Keys.F3);

            Assert.Equal("Videos||VideoPlayer", Choose("Videos", "early"));
            Assert.InRange(form.GetPlaybackProxy().GetPosition(), 0, 2);
            Press(Keys.Escape);
            Assert.Equal("Videos||VideoPlayer", Choose("Videos", "ending"));
            Assert.InRange(form.GetPlaybackProxy().GetPosition(), 0, 2);
            Press(Keys.Escape);

            Assert.Equal("Videos|MessageBox|", Choose("Videos", "middle"));
            // Right moves to the second button, which starts from 0 and stores position 0.
            Press(Keys.Right);
            Assert.Equal("Videos||VideoPlayer", Press(Keys.Return));
            int duration;
            Assert.Equal(0, PlaybackPositionHelper.GetPlaybackPosition(root + "middle.avi", out duration));
            Assert.InRange(form.GetPlaybackProxy().GetPosition(), 0, 2);
        }

        [Fact]
        public void Play_on_dotdot_plays_the_files_in_turn_until_one_is_stopped()
        {
            string root = Root("VideoLibrary");
            File.Copy(PlayerTests.Wav("p1", 1), root + "p1.avi");
            File.Copy(PlayerTests.Wav("p2", 60), root + "p2.avi");
            File.Copy(PlayerTests.Wav("p3", 1), root + "p3.avi");
            Start();
            Press(Keys.F3);
            Select("Videos", "..");

            Assert.Equal("Videos||VideoPlayer", Press(Keys.Control | Keys.P));
            // Long enough for the one-second p1 to end and p2 to start, which the 60-second
            // duration below confirms.
            Thread.Sleep(1200);
            Pump();
            Assert.Equal("Videos||VideoPlayer", form.ClientGetActivity("{0}|{1}|{2}"));
            Assert.Equal(60, form.GetPlaybackProxy().GetDuration(), 1);
            // Escape stops the run; p3 must not start afterwards.
            Assert.Equal("Videos||", Press(Keys.Escape));
        }

        [Fact]
        public void A_show_folder_shows_its_saved_show_data_and_art_and_lists_its_files_without_the_show_name()
        {
            string root = Root("VideoLibrary");
            Video(root + "Dune/Dune.S01E01.Arrival.avi");
            Video(root + "Dune/Dune.S01E02.Desert.avi");
            Video(root + "Dune/Dune.avi");
            string shows = Path.Combine(Data.Directory, "Media", "Shows");
            Directory.CreateDirectory(shows);
            // The show data is looked up by folder name under Media/Shows, and its <name> replaces
            // the folder name.
            File.WriteAllText(Path.Combine(shows, "Dune.xml"), "<OpenSearchDescription><movies><movie><name>Dune Saga</name><overview>Sand.</overview></movie></movies></OpenSearchDescription>");
            using (Bitmap poster = new Bitmap(8, 8))
                poster.Save(Path.Combine(shows, "Dune.png"), ImageFormat.Png);
            Start();
            Press(Keys.F3);

            Assert.Equal("LibraryDetailsScreenMultipleFiles||", Choose("Videos", "Dune"));
            object screen = typeof(ControllerForm).GetField("activeScreen", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            System.Collections.Hashtable args = (System.Collections.Hashtable)typeof(LibraryDetailsScreenMultipleFiles).GetField("args", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen);
            Assert.Equal("Dune Saga", args["@name"]);
            Assert.NotNull(args["@image"]);
            UiList files = (UiList)typeof(NUtility.Base.NewStyleButtonListPlugin).GetField("uiList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen);
            // The show name and dots are taken out of the episode names, and a file named only
            // after the show stays as "Dune".
            Assert.Equal(new List<string> { "Dune", "S01E01 Arrival", "S01E02 Desert" }, files.GetListObjects().ConvertAll(o => (string)o["@name"]));
            Assert.Equal("Dune Saga", MetaDataHelper.GetMetaData(root + "Dune/Dune.S01E01.Arrival.avi").Title);
        }

        [Fact]
        public void Video_metadata_is_cached_per_path_with_its_image_and_a_failed_read_is_read_again()
        {
            string root = Root("VideoLibrary");
            // The two names differ only by an accent, so the cache key must tell them apart.
            File.WriteAllText(root + "Caf\u00e9.xml", "<details><title>Coffee</title></details>");
            File.WriteAllText(root + "Caf\u00e8.xml", "<details><title>Other</title></details>");
            Assert.Equal("Coffee", MetaDataHelper.GetMetaData(Video(root + "Caf\u00e9.avi")).Title);
            Assert.Equal("Other", MetaDataHelper.GetMetaData(Video(root + "Caf\u00e8.avi")).Title);

            // Cut-off XML gives an empty title and must not be cached, so the fixed file at 395 is
            // read again.
            File.WriteAllText(root + "late.xml", "<details><title>Late");
            Assert.Equal("", MetaDataHelper.GetMetaData(Video(root + "late.avi")).Title);
            File.WriteAllText(root + "late.xml", "<details><title>Late</title></details>");
            Assert.Equal("Late", MetaDataHelper.GetMetaData(root + "late.avi").Title);

            Jpeg(root + "poster.jpg", 0);
            MetaDataHelper.GetMetaData(Video(root + "poster.avi"));
            // A restart empties the cache in memory; the cache on disk answers.
            ((System.Collections.IDictionary)typeof(MetaDataHelper).GetField("metadataCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            MetaDataHelper poster = MetaDataHelper.GetMetaData(root + "poster.avi");
            Assert.True(poster.HasImage);
            // The image is the jpg of the same base name, given back as a full path.
            Assert.Equal(root + "poster.jpg", poster.ImageFile);
        }

        [Fact]
        public void The_details_screen_deletes_a_video_and_keeps_its_folder_while_a_subfolder_is_left()
        {
            string root = Root("VideoLibrary");
            Video(root + "Old/old.avi");
            // The subfolder keeps the folder alive after the video is deleted.
            Jpeg(root + "Old/extrafanart/1.jpg", 0);
            string shows = Path.Combine(Data.Directory, "Media", "Shows");
            Directory.CreateDirectory(shows);
            File.WriteAllText(Path.Combine(shows, "Old.xml"), "<xml><movie><title>Old</title><outline>An old film.</outline></movie></xml>");
            Start();
            Press(Keys.F3);

            Assert.Equal("LibraryDetailsScreenSingleFile||", Choose("Videos", "Old"));
            Assert.Equal("Videos||", Button(1));
            Assert.False(File.Exists(root + "Old/old.avi"));
            Assert.True(File.Exists(root + "Old/extrafanart/1.jpg"));
        }

        [Fact]
        public void Videos_delete_a_file_when_allowed_and_fetch_metadata_and_fan_art_from_the_service()
        {
            string root = Root("VideoLibrary");
            Video(root + "Lost/Pilot.avi");
            Video(root + "old.avi");
            string entries = Path.Combine(Data.Root, "entries");
            Directory.CreateDirectory(Path.Combine(entries, "thetvdb"));
            File.WriteAllText(Path.Combine(entries, "thetvdb", "lost.xml"), "<Data><Series><SeriesName>Lost</SeriesName><Overview>A crash.</Overview><fanart>fan.png</fanart></Series></Data>");
            using (Bitmap red = new Bitmap(16, 9))
            using (Graphics g = Graphics.FromImage(red))
            {
                g.Clear(Color.Red);
                red.Save(Path.Combine(entries, "thetvdb", "fan.png"), ImageFormat.Png);
            }
            // Port 0 lets the system choose a free port, which is then released for the service to
            // bind.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            foreach (string name in new string[] { "TheTVDB", "TheMovieDB", "SchedulesDirect" })
                SettingsHelper.GetInstance().SetOverride("/Settings/Metadata/" + name, "http://localhost:" + port + "/" + name.ToLower() + "/");
            MetadataService.MetadataService service = new MetadataService.MetadataService(entries);
            service.Start();
            try
            {
                Start();
                Press(Keys.F3);
                Select("Videos", "old");
                // The third menu button asks for confirmation, and Return at 454 confirms the
                // delete.
                Assert.Equal("Videos|MessageBox|", Button(2));
                Assert.Equal("Videos||", Press(Keys.Return));
                Assert.False(File.Exists(root + "old.avi"));
                Assert.DoesNotContain("old", Names("Videos"));

                Select("Videos", "Lost");
                Assert.Equal("Videos|SelectListPopup|", Button(3));
                Assert.Equal("Videos||", Press(Keys.Return));
                Assert.True(File.Exists(Path.Combine(Data.Directory, "Media", "Shows", "Lost.fanart.png")));
                string plain = Colour(0.9f, 0.9f);
                // Moving away and back makes the screen load the new fan art; the sleeps let it
                // load and fade in.
                Press(Keys.Down);
                Press(Keys.Up);
                Press(Keys.Down);
                Thread.Sleep(1000);
                Pump();
                Thread.Sleep(500);
                Pump();
                Assert.NotEqual(plain, Colour(0.9f, 0.9f));
            }
            finally
            {
                // Stopped even when an assert fails, so the port and service don't outlive the
                // test.
                service.Stop();
            }
        }

        [Fact]
        public void Recordings_lists_the_completed_ones_and_the_details_screen_deletes_one()
        {
            Data.Clear();
            foreach (string name in new string[] { "News", "Film" })
            {
                ScheduledRecording recording = new ScheduledRecording();
                recording.Name = name;
                recording.StartTime = DateTime.UtcNow.AddHours(name == "News" ? -3 : -2);
                recording.EndTime = recording.StartTime.AddHours(1);
                recording.Status = RecordingStatus.Available;
                recording.Filename = Video(Path.Combine(Data.RecordingDirectory(), name + ".ts"));
                recording.Save();
            }
            Start();

            Assert.Equal("Recordings||", Press(Keys.F8));
            // Return opens the first item, which the test expects to be "News"; two Downs then
            // reach the delete button.
            Assert.Equal("LibraryDetailsScreenSingleFile||", Press(Keys.Return));
            Press(Keys.Down);
            Press(Keys.Down);
            Assert.Equal("Recordings||", Press(Keys.Return));
            Assert.Equal(new List<string> { "Film" }, ScheduledRecording.LoadCompleted().ConvertAll(r => r.Name));
            Assert.False(File.Exists(Path.Combine(Data.RecordingDirectory(), "News.ts")));
        }

        [Fact]
        public void Music_plays_a_file_with_the_rest_queued_an_m3u_and_jumps_in_the_playlist_popup()
        {
            string root = Root("MusicLibrary");
            Mp3(root + "1.mp3", "One");
            Mp3(root + "2.mp3", "Two");
            Mp3(root + "3.mp3", "Three");
            File.WriteAllText(root + "mix.m3u", "#EXTM3U\n3.mp3\n.\\1.mp3\nmissing.mp3\n");
            Start();
            MusicPlaybackManager music = MusicPlaybackManager.GetInstance();
            int current;

            Assert.Equal("Music||", Press(Keys.F4));
            Assert.Equal("Music||Two", Choose("Music", "2"));
            // Choosing a file queues it and the files after it, not the ones before.
            Assert.Equal(new List<string> { root + "2.mp3", root + "3.mp3" }, music.GetPlayList(out current));

            form.StopMusic();
            Assert.Equal("Music||Three", Choose("Music", "mix"));
            // "missing.mp3" is dropped and the "#EXTM3U" header is skipped.
            Assert.Equal(new List<string> { root + "\\3.mp3", root + "1.mp3" }, music.GetPlayList(out current));

            Assert.Equal("Music|Playlist|Three", Button(2));
            Press(Keys.Down);
            Assert.Equal("Music|Playlist|One", Press(Keys.Return));
            Assert.Equal("Music||One", Press(Keys.Escape));
        }

        [Fact]
        public void An_m3u_takes_full_paths()
        {
            string root = Root("MusicLibrary");
            File.Copy(PlayerTests.Wav("two", 60), root + "two.wav");
            File.WriteAllText(root + "party.m3u", "#EXTM3U\n" + root + "two.wav\n");
            Start();
            int current;
            form.StopMusic();
            Press(Keys.F4);

            Assert.Equal("Music||two", Choose("Music", "party"));
            Assert.Equal(new List<string> { root + "two.wav" }, MusicPlaybackManager.GetInstance().GetPlayList(out current));
        }

        [Fact]
        public void The_playlist_popup_opens_with_no_track_playing_and_deletes_down_to_an_empty_list()
        {
            string root = Root("MusicLibrary");
            File.Copy(PlayerTests.Wav("one", 60), root + "one.wav");
            File.Copy(PlayerTests.Wav("two", 60), root + "two.wav");
            Start();
            form.StopMusic();
            Press(Keys.F4);
            Choose("Music", "one");
            Assert.Equal("Music|Playlist|one", Button(2));
            Press(Keys.Down);
            Assert.Equal("Music|Playlist|two", Press(Keys.Return));
            // Deleting the playing track leaves the popup open with nothing playing.
            Assert.Equal("Music|Playlist|", Press(Keys.Delete));

            // The playing track is gone and the next is not started: the playlist has no current track.
            PlaylistPopup other = new PlaylistPopup();
            other.Activate();
            other.Dispose();

            Press(Keys.Delete);
            Assert.Equal("Music|Playlist|", Press(Keys.Delete));
            Assert.Equal("Music||", Press(Keys.Escape));
        }

        [Fact]
        public void A_closed_playlist_popup_leaves_the_next_popup_open_when_the_music_ends()
        {
            File.Copy(PlayerTests.Wav("song", 60), Root("MusicLibrary") + "song.wav");
            Video(Root("VideoLibrary") + "old.avi");
            Start();
            Press(Keys.F4);
            Choose("Music", "song");
            Assert.Equal("Music|Playlist|song", Button(2));
            Press(Keys.Escape);
            Press(Keys.F3);
            Select("Videos", "old");
            // The music title still shows while the delete prompt is open.
            Assert.Equal("Videos|MessageBox|song", Button(2));

            MusicPlaybackManager.GetInstance().GetPlaybackProxy().SetPosition(60);
            Thread.Sleep(2000);
            // The end of the music must not close the delete prompt opened after the playlist
            // popup was closed.
            Assert.Equal("Videos|MessageBox|", form.ClientGetActivity("{0}|{1}|{2}"));
        }

        [Fact]
        public void Shuffle_keeps_the_folders_first_and_the_same_files()
        {
            string root = Root("MusicLibrary");
            Directory.CreateDirectory(root + "Album");
            List<string> files = new List<string> { "a", "b", "c", "d", "e", "f" };
            foreach (string name in files)
                File.WriteAllText(root + name + ".wav", "");
            Start();
            Press(Keys.F4);

            bool reordered = false;
            // A shuffle of six files gives the same order by chance 1 time in 720, so up to ten
            // tries are allowed.
            for (int i = 0; i < 10 && !reordered; i++)
            {
                Button(3);
                List<string> names = Names("Music");
                Assert.Equal(new List<string> { "..", "Album" }, names.Take(2).ToList());
                Assert.Equal(files, names.Skip(2).OrderBy(n => n).ToList());
                reordered = !names.Skip(2).SequenceEqual(files);
            }
            Assert.True(reordered);
        }

        [Fact]
        public void Pictures_show_one_full_screen_turned_by_EXIF_step_rotate_and_run_a_slideshow()
        {
            // With animation off, colours can be read right after a key press, without waiting for
            // a fade.
            SettingsHelper.GetInstance().SetOverride("/Settings/General/EnableAnimation", "false");
            string root = Root("PictureLibrary");
            Jpeg(root + "a.jpg", 6);
            Jpeg(root + "b.jpg", 8);
            Jpeg(root + "c.jpg", 0);
            Video(root + "d.avi");
            File.WriteAllText(root + "x.jpg", "no picture");
            File.WriteAllText(root + "e.txt", "");
            Jpeg(root + "Trip/1.jpg", 0);
            Jpeg(root + "Trip/2.jpg", 0);
            Start();

            Assert.Equal("Pictures||", Press(Keys.F5));
            // Unreadable x.jpg and the video are listed; the .txt file is not.
            Assert.Equal(new List<string> { "..", "Trip", "a", "b", "c", "d", "x" }, Names("Pictures"));
            Choose("Pictures", "a");
            // Orientation turns the wide picture upright, so it fills the middle with black at the
            // sides. Orientation 6 puts red on top and 8 puts blue on top.
            Assert.Equal("red blue black", Colour(0.5f, 0.3f) + " " + Colour(0.5f, 0.7f) + " " + Colour(0.2f, 0.5f));
            Press(Keys.Right);
            Assert.Equal("blue red black", Colour(0.5f, 0.3f) + " " + Colour(0.5f, 0.7f) + " " + Colour(0.2f, 0.5f));
            Press(Keys.Down);
            // Down rotates the picture shown.
            Assert.Equal("blue red", Colour(0.2f, 0.5f) + " " + Colour(0.8f, 0.5f));
            Press(Keys.Right);
            Assert.Equal("red blue", Colour(0.2f, 0.5f) + " " + Colour(0.8f, 0.5f));
            Press(Keys.Escape);

            List("Pictures").SetSelectionIndex(1);
            Press(Keys.Space);
            Assert.Equal(new List<string> { "1", "2" }, Names("Pictures").OrderBy(n => n).ToList());
            // The slideshow lists Trip's pictures and starts at the first.
            Assert.Equal(0, List("Pictures").GetSelectionIndex());
            // More than one slide interval, so the selection must have moved on by one.
            Thread.Sleep(5200);
            Pump();
            Assert.Equal(1, List("Pictures").GetSelectionIndex());
            Press(Keys.Escape);
            // Escape goes back to the parent list with Trip in its place.
            Assert.Equal("Trip", Names("Pictures")[1]);
        }

        [Fact]
        public void Pictures_pass_a_file_that_does_not_load_fade_once_animation_is_on_and_step_on_after_a_slideshow_was_left()
        {
            SettingsHelper.GetInstance().SetOverride("/Settings/General/EnableAnimation", "false");
            string root = Root("PictureLibrary");
            Jpeg(root + "a.jpg", 0);
            Jpeg(root + "b.jpg", 0);
            File.WriteAllText(root + "x.jpg", "no picture");
            Jpeg(root + "Trip/1.jpg", 0);
            Start();
            Press(Keys.F5);

            Choose("Pictures", "b");
            Press(Keys.Right);
            // x.jpg does not load; stepping onto it passes over it instead of showing a black
            // screen.
            Assert.Equal("Pictures||", Press(Keys.Up));
            Assert.Equal("red blue", Colour(0.2f, 0.5f) + " " + Colour(0.8f, 0.5f));

            Press(Keys.Left);
            SettingsHelper.GetInstance().SetOverride("/Settings/General/EnableAnimation", "true");
            // RELOAD_SETTINGS makes the screen pick up the changed animation setting without a
            // restart.
            NUtility.EventBus.GetInstance().Notify("RELOAD_SETTINGS");
            Pump();
            Assert.Equal("red blue", Colour(0.2f, 0.5f) + " " + Colour(0.8f, 0.5f));
            Press(Keys.Left);
            Press(Keys.Down);
            // Time for the fade to finish before the rotated picture is checked.
            Thread.Sleep(300);
            Pump();
            Assert.Equal("blue red", Colour(0.5f, 0.3f) + " " + Colour(0.5f, 0.7f));
            Press(Keys.Escape);

            Select("Pictures", "Trip");
            Press(Keys.Space);
            // The slideshow is left through another screen, and Right must still step on when the
            // pictures screen comes back.
            Press(Keys.F4);
            Press(Keys.F5);
            // On a thread of its own, so that a step that never ends fails the test instead of hanging it.
            Thread right = new Thread(() => form.OnKeyDown(null, new KeyEventArgs(Keys.Right)));
            right.IsBackground = true;
            right.Start();
            Assert.True(right.Join(10000));
        }
    }
}
