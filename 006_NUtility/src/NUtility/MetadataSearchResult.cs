namespace NUtility
{
    /// <summary>
    /// One match of a metadata search, with the plugin that found it.
    /// </summary>
    public class MetadataSearchResult
    {
        public IMetadataPlugin metadataPlugin;
        public string title;

        public override string ToString()
        {
            return title;
        }
    }
}
