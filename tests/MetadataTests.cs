using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using LandaRia;
using NShared;
using NShared.Metadata;
using NUtility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds a new instance per test, so the constructor and Dispose wrap each test. Notify
    /// records every RELOAD_METADATA argument.
    /// </summary>
    public class MetadataTests : IDisposable, IEventNotification
    {
        private string entries = Path.Combine(Data.Root, "metadata");
        private MetadataService.MetadataService service;
        private List<object> reloads = new List<object>();
        private TheTVDBMetadataPlugin tvdb = new TheTVDBMetadataPlugin();
        private TheMovieDBMetadataPlugin movies = new TheMovieDBMetadataPlugin();
        private SchedulesDirectMetadataPlugin guide = new SchedulesDirectMetadataPlugin();

        public MetadataTests()
        {
            // All three services point to one local port, each under its own lower-case path that
            // matches a folder under entries.
            int port = Data.FreePort();
            foreach (string name in new string[] { "TheTVDB", "TheMovieDB", "SchedulesDirect" })
                SettingsHelper.GetInstance().SetOverride("/Settings/Metadata/" + name, "http://localhost:" + port + "/" + name.ToLower() + "/");

            Entry("thetvdb/lost.xml", "<Data><Series><SeriesName>Lost</SeriesName><Overview>Survivors of a crash.</Overview><poster>lost.png</poster>"
                + "<fanart>art/lost-fanart.jpg</fanart></Series><Episode><SeasonNumber>1</SeasonNumber><EpisodeNumber>2</EpisodeNumber>"
                + "<EpisodeName>Pilot, Part 2</EpisodeName><Overview>The signal.</Overview><filename>lost-102.png</filename></Episode></Data>");
            Entry("themoviedb/heat.xml", "<OpenSearchDescription><movies><movie><name>Heat</name><overview>A heist.</overview>"
                + "<images><image type=\"poster\" url=\"heat.png\"/></images></movie></movies></OpenSearchDescription>");
            Entry("schedulesdirect/zoo.xml", "<xml><movie><title>The Zoo</title><outline>Feeding time.</outline></movie></xml>");
            // Entry writes an empty file and returns its path, and Save then overwrites it with a
            // 2x2 PNG.
            foreach (string image in new string[] { "thetvdb/lost.png", "thetvdb/art/lost-fanart.jpg", "thetvdb/lost-102.png", "themoviedb/heat.png" })
            {
                using (Bitmap bitmap = new Bitmap(2, 2))
                    bitmap.Save(Entry(image, ""), ImageFormat.Png);
            }
            // This ensures no Shows folder from an earlier run is present.
            string shows = Path.Combine(Data.Directory, "Media", "Shows");
            if (Directory.Exists(shows))
                Directory.Delete(shows, true);

            service = new MetadataService.MetadataService(entries);
            service.Start();
            // EventBus is a singleton, so the listener is removed in Dispose. Otherwise a finished
            // instance would keep receiving events.
            EventBus.GetInstance().AddListener(this);
            // The order matters for GetMetadataEntity, which takes the first match. Only the movie
            // plugin knows "Heat".
            foreach (IMetadataPlugin plugin in new IMetadataPlugin[] { guide, tvdb, movies })
                PluginRegistry.GetInstance().RegisterPlugin(plugin);
        }

        private string Entry(string name, string text)
        {
            string file = Path.Combine(entries, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public void Dispose()
        {
            EventBus.GetInstance().RemoveListener(this);
            service.Stop();
        }

        public void Notify(string eventName, object eventArg)
        {
            if (eventName == "RELOAD_METADATA")
                reloads.Add(eventArg);
        }

        [Fact]
        public void Each_plugin_finds_the_titles_of_its_own_service()
        {
            // The path is given with a trailing slash here and without one below; both must find
            // Lost.
            MetadataSearchResult lost = tvdb.Search("/videos/Lost/").Single();
            Assert.Equal("Lost", lost.title);
            Assert.Same(tvdb, lost.metadataPlugin);
            Assert.Equal("Heat", movies.Search("/videos/Heat (1995)").Single().title);
            Assert.Equal("The Zoo", guide.Search("the zoo").Single().ToString());

            // Each plugin searches only its own service: the movie service has no Lost and the
            // guide has no Zoo keeper.
            Assert.Empty(movies.Search("/videos/Lost"));
            Assert.Empty(guide.Search("/videos/Zoo keeper"));
        }

        [Fact]
        public void Download_fills_the_cache_that_answers_without_the_service()
        {
            MetadataEntity before = MetadataManager.GetInstance().GetCachedMetadataEntity("/videos/Lost");
            Assert.False(before.hasCatalog);
            Assert.Null(before.fanartURL);

            MetadataSearchResult lost = tvdb.Search("/videos/Lost").Single();
            lost.metadataPlugin.Download(lost);
            // The service is stopped so everything asserted below must come from the cache.
            service.Stop();

            // Exactly one reload is expected, carrying the searched folder path.
            Assert.Equal(new object[] { "/videos/Lost" }, reloads);
            // This is a different folder path ending in the same show name, and it must still hit
            // the cached entity.
            MetadataEntity entity = MetadataManager.GetInstance().GetCachedMetadataEntity("D:\\TV\\Lost\\");
            Assert.True(entity.hasCatalog);
            Assert.Equal("Survivors of a crash.", entity.description);
            Assert.NotNull(ImageCache.FromFile(entity.posterURL));
            Assert.NotNull(QuickImageLoader.FromFile(entity.fanartURL));
            MetadataEpisode episode = entity.episodes.Single();
            Assert.Equal("Pilot, Part 2", episode.episodeTitle);
            Assert.Equal(2, episode.episode);

            ScheduledRecording recording = new ScheduledRecording();
            recording.Name = "Lost";
            // A recording matched by show name and episode subtitle resolves to the downloaded
            // episode image.
            recording.CachedEventDetails = new EPGEvent(0, "Lost", "Pilot, Part 2", "", DateTime.UtcNow, DateTime.UtcNow, "").ToXml();
            Assert.NotNull(ImageCache.FromFile(MetadataManager.GetInstance().GetMetadataEntity(recording).episodeArtURL));
        }

        [Fact]
        public void A_show_downloaded_in_Videos_opens_its_folder_in_the_details_screen()
        {
            string shows = Path.Combine(Data.Root, "shows");
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(shows, "Lost")).FullName, "Pilot.avi"), new byte[1024]);
            SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary").InnerXml = "<Directory name=\"Shows\">" + shows + "</Directory>";
            ControllerForm form = new ControllerForm(new string[0]);
            form.Show();
            try
            {
                // Each key gets one render and one event pump.
                foreach (Keys key in new Keys[] { Keys.F3, Keys.Down, Keys.Home, Keys.Right, Keys.Right, Keys.Right, Keys.Return, Keys.Return, Keys.Escape, Keys.Return })
                {
                    form.OnKeyDown(null, new KeyEventArgs(key));
                    form.Render(false);
                    Application.DoEvents();
                }
                Assert.Equal("LibraryDetailsScreenSingleFile|", form.ClientGetActivity("{0}|{1}"));
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void GetMetadataEntity_downloads_the_first_match_of_the_registered_plugins()
        {
            MetadataEntity entity = MetadataManager.GetInstance().GetMetadataEntity("Heat");

            Assert.True(entity.hasCatalog);
            Assert.Equal("A heist.", entity.description);
            Assert.NotNull(entity.posterURL);
            // The Heat entry has only a poster image, so no fanart is expected.
            Assert.Null(entity.fanartURL);
        }

        [Fact]
        public void An_unreachable_service_gives_nothing_and_no_throw()
        {
            // The service is stopped before any request, so every call below meets an unreachable
            // host.
            service.Stop();

            Assert.Empty(tvdb.Search("/videos/Lost"));
            MetadataSearchResult lost = new MetadataSearchResult();
            lost.id = "lost.xml";
            lost.folderPath = "/videos/Lost";
            // Download against an unreachable service must not throw, cache anything or raise a
            // reload.
            tvdb.Download(lost);
            Assert.False(MetadataManager.GetInstance().GetMetadataEntity("Lost").hasCatalog);
            Assert.Empty(reloads);
        }
    }
}
