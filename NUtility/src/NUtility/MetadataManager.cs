using System;
using System.IO;
using System.Xml;

namespace NUtility
{
    /// <summary>
    /// Metadata of shows and films, kept in the data directory's Media/Shows folder by the last
    /// segment of a folder path, or by a title: NAME.xml (an entry of one of the services, which
    /// MetaDataHelper also reads), poster NAME.png or .jpg, fan art NAME.fanart.png or .jpg and
    /// episode art NAME.SEASONxEPISODE.png or .jpg.
    /// </summary>
    public class MetadataManager
    {
        private static MetadataManager instance = new MetadataManager();

        public static MetadataManager GetInstance()
        {
            return instance;
        }

        internal static string GetTitle(string folderPath)
        {
            string title = folderPath.TrimEnd('\\', '/');
            return title.Substring(title.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        internal static string GetCachePath(string folderPath)
        {
            return Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), "Media", "Shows", GetTitle(folderPath));
        }

        /// <summary>
        /// Never null; without a cached entry the entity has no catalog, no art and the name as
        /// title.
        /// </summary>
        public MetadataEntity GetCachedMetadataEntity(string folderPath)
        {
            string cache = GetCachePath(folderPath);
            MetadataEntity entity = new MetadataEntity();
            entity.title = GetTitle(folderPath);
            entity.posterURL = ExistingImage(cache);
            entity.fanartURL = ExistingImage(cache + ".fanart");
            if (!File.Exists(cache + ".xml"))
                return entity;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(cache + ".xml");
                entity.title = Text(doc, "/Data/Series/SeriesName | /OpenSearchDescription/movies/movie/name | /xml/movie/title") ?? entity.title;
                entity.description = Text(doc, "/Data/Series/Overview | /OpenSearchDescription/movies/movie/overview | /xml/movie/outline") ?? "";
                foreach (XmlNode node in doc.SelectNodes("/Data/Episode"))
                {
                    MetadataEpisode episode = new MetadataEpisode();
                    episode.season = int.Parse(Text(node, "SeasonNumber"));
                    episode.episode = int.Parse(Text(node, "EpisodeNumber"));
                    episode.episodeTitle = Text(node, "EpisodeName") ?? "";
                    episode.episodeDescription = Text(node, "Overview") ?? "";
                    entity.episodes.Add(episode);
                }
                entity.hasCatalog = true;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to read metadata " + cache + ".xml: " + e.Message);
            }
            return entity;
        }

        /// <summary>
        /// The cached entity, else the first result of the registered plugins, downloaded.
        /// Never null.
        /// </summary>
        public MetadataEntity GetMetadataEntity(string title)
        {
            MetadataEntity entity = GetCachedMetadataEntity(title);
            if (entity.hasCatalog)
                return entity;
            foreach (IMetadataPlugin plugin in PluginRegistry.GetInstance().GetMetadataPlugins().Values)
            {
                foreach (MetadataSearchResult result in plugin.Search(title))
                {
                    plugin.Download(result);
                    return GetCachedMetadataEntity(title);
                }
            }
            return entity;
        }

        /// <summary>
        /// The entity of the recording's name, with the art of its episode (by the season and
        /// episode numbers of its guide details, else by episode title).
        /// </summary>
        public MetadataEntity GetMetadataEntity(ScheduledRecording recording)
        {
            MetadataEntity entity = GetMetadataEntity(recording.Name);
            EPGEvent details = EPGEvent.Parse(recording.CachedEventDetails);
            if (details == null)
                return entity;
            MetadataEpisode episode = entity.episodes.Find(e => details.Episode > 0 ? e.season == details.Season && e.episode == details.Episode
                : details.Subtitle != "" && e.episodeTitle == details.Subtitle);
            if (episode != null)
                entity.episodeArtURL = ExistingImage(GetCachePath(recording.Name) + "." + episode.season + "x" + episode.episode);
            return entity;
        }

        private static string ExistingImage(string name)
        {
            if (File.Exists(name + ".png"))
                return name + ".png";
            return File.Exists(name + ".jpg") ? name + ".jpg" : null;
        }

        private static string Text(XmlNode node, string xpath)
        {
            XmlNode found = node.SelectSingleNode(xpath);
            return found == null ? null : found.InnerText;
        }
    }
}
