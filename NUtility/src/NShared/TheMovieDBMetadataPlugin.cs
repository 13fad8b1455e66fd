using NShared.Metadata;

namespace NShared
{
    /// <summary>
    /// Films: /OpenSearchDescription/movies/movie (name, overview, released, and images/image
    /// with the attributes type "poster" or "backdrop" and url).
    /// </summary>
    public class TheMovieDBMetadataPlugin : WebMetadataPlugin
    {
        public TheMovieDBMetadataPlugin() : base("TheMovieDB", "/OpenSearchDescription/movies/movie/images/image[@type='poster']/@url",
            "/OpenSearchDescription/movies/movie/images/image[@type='backdrop']/@url", null)
        {
        }
    }
}
