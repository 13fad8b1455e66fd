// Stand-in for the metadata web services (TheTVDB, TheMovieDB, SchedulesDirect), outside
// servers that can't be had here. It listens at the plugins' addresses (/Settings/Metadata/*) and
// answers from a folder of entries: a request path names a file of the folder (an entry's XML in
// its service's form, or an image), and <service folder>/search?q=TITLE lists the entries there
// whose title matches.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using NUtility;

namespace MetadataService
{
    public class MetadataService : DownloadSite.DownloadSite
    {
        /// <summary>
        /// MetadataService.exe [FOLDER]; the default is the data directory's metadata folder.
        /// </summary>
        public static void Main(string[] args)
        {
            new MetadataService(args.Length > 0 ? args[0] : Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), "metadata")).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public MetadataService(string folder)
            : base(folder)
        {
        }

        public override void Start()
        {
            foreach (string service in new string[] { "TheTVDB", "TheMovieDB", "SchedulesDirect" })
                listener.Prefixes.Add(SettingsHelper.GetInstance().GetSetting("/Settings/Metadata/" + service, "http://localhost:8867/" + service.ToLower() + "/"));
            base.Start();
        }

        protected override byte[] Answer(HttpListenerContext context, string file)
        {
            if (file.StartsWith(folder) && Path.GetFileName(file) == "search")
                return Encoding.UTF8.GetBytes(Search(Path.GetDirectoryName(file), context.Request.QueryString["q"] ?? ""));
            return base.Answer(context, file);
        }

        /// <summary>
        /// The entries whose title has every word of the query, or whose words the query all has,
        /// closest in word count first.
        /// </summary>
        private string Search(string service, string query)
        {
            string[] wanted = Words(query);
            XElement results = new XElement("Results");
            if (wanted.Length > 0 && Directory.Exists(service))
            {
                results.Add(from entry in Directory.GetFiles(service, "*.xml")
                            let title = Title(entry)
                            let words = Words(title)
                            where words.Length > 0 && (wanted.All(words.Contains) || words.All(wanted.Contains))
                            orderby Math.Abs(words.Length - wanted.Length)
                            select new XElement("Result", new XAttribute("id", Path.GetFileName(entry)), title));
            }
            return results.ToString();
        }

        private static string Title(string entry)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(entry);
            XmlNode title = doc.SelectSingleNode("/Data/Series/SeriesName | /OpenSearchDescription/movies/movie/name | /xml/movie/title");
            return title == null ? "" : title.InnerText;
        }

        private static string[] Words(string text)
        {
            return Regex.Split(text.ToLowerInvariant(), "\\W+").Where(w => w != "").ToArray();
        }
    }
}
