namespace NShared.Metadata
{
    /// <summary>
    /// Programmes: /xml/movie (title, outline, year, poster, fanart).
    /// </summary>
    public class SchedulesDirectMetadataPlugin : WebMetadataPlugin
    {
        public SchedulesDirectMetadataPlugin() : base("SchedulesDirect", "/xml/movie/poster", "/xml/movie/fanart", null)
        {
        }
    }
}
