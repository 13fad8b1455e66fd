using System.Collections.Generic;

namespace NUtility
{
    /// <summary>
    /// A source of metadata (text and art) for shows and films.
    /// </summary>
    public interface IMetadataPlugin
    {
        /// <summary>
        /// The matches for the title taken from the folder or recording name.
        /// </summary>
        IEnumerable<MetadataSearchResult> Search(string folderPath);

        /// <summary>
        /// Stores the result's metadata in the cache.
        /// </summary>
        void Download(MetadataSearchResult result);
    }
}
