/*
 * Plain data holder for one episode's season, number, title and description.
 */
namespace NUtility
{
    public class MetadataEpisode
    {
        public int season;
        public int episode;
        public string episodeTitle;
        public string episodeDescription;
    }
}
