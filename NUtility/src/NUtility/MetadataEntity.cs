using System.Collections.Generic;

namespace NUtility
{
    /// <summary>
    /// The cached metadata of a show or film. The URLs are local files in the cache, null when
    /// there is none.
    /// </summary>
    public class MetadataEntity
    {
        public string title = "";
        public string description = "";
        public string posterURL;
        public string fanartURL;
        public string episodeArtURL;
        public List<MetadataEpisode> episodes = new List<MetadataEpisode>();
        /// <summary>
        /// True when the show's text has been downloaded into the cache.
        /// </summary>
        public bool hasCatalog;
    }
}
