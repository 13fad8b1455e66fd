using NShared.Metadata;

namespace NShared
{
    /// <summary>
    /// Series: /Data/Series (SeriesName, Overview, Genre, FirstAired, Runtime, poster, fanart) and
    /// /Data/Episode (SeasonNumber, EpisodeNumber, EpisodeName, Overview, filename).
    /// </summary>
    public class TheTVDBMetadataPlugin : WebMetadataPlugin
    {
        public TheTVDBMetadataPlugin() : base("TheTVDB", "/Data/Series/poster", "/Data/Series/fanart", "/Data/Episode")
        {
        }
    }
}
