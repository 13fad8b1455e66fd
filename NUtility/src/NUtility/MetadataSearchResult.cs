namespace NUtility
{
    /// <summary>
    /// One match of a metadata search, with the plugin that found it.
    /// </summary>
    public class MetadataSearchResult
    {
        public IMetadataPlugin metadataPlugin;
        public string title;
        /// <summary>
        /// The entry's name at the plugin's service.
        /// </summary>
        public string id;
        /// <summary>
        /// The folder, recording name or title searched for; the download is cached under it.
        /// </summary>
        public string folderPath;

        public override string ToString()
        {
            return title;
        }
    }
}
