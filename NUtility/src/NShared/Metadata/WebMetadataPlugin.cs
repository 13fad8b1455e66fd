using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using NUtility;

namespace NShared.Metadata
{
    /// <summary>
    /// A metadata web service at the address in /Settings/Metadata/&lt;service&gt;. "search?q=TITLE"
    /// answers &lt;Results&gt;&lt;Result id="ENTRY"&gt;title&lt;/Result&gt;...&lt;/Results&gt;; ENTRY is the
    /// entry's XML, cached as it is with the images it names (relative to the address or absolute).
    /// </summary>
    public abstract class WebMetadataPlugin : IMetadataPlugin
    {
        private string service;
        private string posterPath;
        private string fanartPath;
        private string episodesPath;

        /// <summary>
        /// The paths select the image nodes of an entry; episodesPath may be null.
        /// </summary>
        protected WebMetadataPlugin(string service, string posterPath, string fanartPath, string episodesPath)
        {
            this.service = service;
            this.posterPath = posterPath;
            this.fanartPath = fanartPath;
            this.episodesPath = episodesPath;
        }

        private Uri GetAddress()
        {
            return new Uri(SettingsHelper.GetInstance().GetSetting("/Settings/Metadata/" + service, "http://localhost:8867/" + service.ToLower() + "/"));
        }

        /// <summary>
        /// Searches by the last segment of the path; no results when the service can't be reached.
        /// </summary>
        public IEnumerable<MetadataSearchResult> Search(string folderPath)
        {
            List<MetadataSearchResult> results = new List<MetadataSearchResult>();
            string title = MetadataManager.GetTitle(folderPath);
            try
            {
                XmlDocument doc = new XmlDocument();
                using (WebClient client = new WebClient())
                    doc.LoadXml(client.DownloadString(new Uri(GetAddress(), "search?q=" + Uri.EscapeDataString(title))));
                foreach (XmlElement found in doc.SelectNodes("/Results/Result"))
                {
                    MetadataSearchResult result = new MetadataSearchResult();
                    result.metadataPlugin = this;
                    result.title = found.InnerText;
                    result.id = found.GetAttribute("id");
                    result.folderPath = folderPath;
                    results.Add(result);
                }
            }
            catch (Exception e)
            {
                // Any failure, network or XML, gives the empty list.
                Logger.Error(service + " search for " + title + " failed: " + e.Message);
            }
            return results;
        }

        /// <summary>
        /// Replaces the cached metadata of the result's folder, then raises RELOAD_METADATA.
        /// </summary>
        public void Download(MetadataSearchResult result)
        {
            try
            {
                string cache = MetadataManager.GetCachePath(result.folderPath);
                XmlDocument doc = new XmlDocument();
                // With no resolver, references the entry's XML makes to external DTDs or entities
                // are not fetched.
                doc.XmlResolver = null;
                using (WebClient client = new WebClient())
                {
                    // A relative id resolves against the address; an absolute id replaces it.
                    Uri entry = new Uri(GetAddress(), result.id);
                    doc.LoadXml(client.DownloadString(entry));
                    Directory.CreateDirectory(Path.GetDirectoryName(cache));
                    // All files named after the cache, the .xml included, are removed before the
                    // new ones are fetched. A failure after this point leaves the folder with no
                    // cached metadata and raises no event.
                    foreach (string old in Directory.GetFiles(Path.GetDirectoryName(cache), Path.GetFileName(cache) + ".*"))
                        File.Delete(old);
                    Fetch(client, entry, doc.SelectSingleNode(posterPath), cache);
                    Fetch(client, entry, doc.SelectSingleNode(fanartPath), cache + ".fanart");
                    if (episodesPath != null)
                    {
                        // Season "02" and episode "5" give cache.2x5 plus the extension. An
                        // episode without those elements throws and ends the whole download.
                        foreach (XmlNode episode in doc.SelectNodes(episodesPath))
                            Fetch(client, entry, episode.SelectSingleNode("filename"), cache + "." + int.Parse(episode["SeasonNumber"].InnerText) + "x" + int.Parse(episode["EpisodeNumber"].InnerText));
                    }
                }
                // The XML is written only after every image has been fetched, then listeners are
                // told to reload.
                doc.Save(cache + ".xml");
                EventBus.GetInstance().Notify("RELOAD_METADATA", result.folderPath);
            }
            catch (Exception e)
            {
                Logger.Error(service + " download of " + result.id + " failed: " + e.Message);
            }
        }

        private static void Fetch(WebClient client, Uri entry, XmlNode image, string name)
        {
            if (image == null || image.InnerText == "")
                return;
            // Any name not ending in .jpg is saved as .png.
            string extension = image.InnerText.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png";
            // Image paths resolve against the entry's own URI, not the service address.
            client.DownloadFile(new Uri(entry, image.InnerText), name + extension);
        }
    }
}
