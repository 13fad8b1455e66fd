/*
 * Finds the title, subtitle, description, genre, duration, year, rating and thumbnail image for a
 * media file or folder path, and caches the result. GetMetaData first checks a static in-memory
 * dictionary, then an XML file in the data directory's Thumbs folder named by the MD5 hash of the
 * path. Only after both miss does it search the sources beside the media: image files, xml files,
 * nfo files, an NTFS alternate data stream called metadata.xml, and per-show files under
 * Media\Shows. A lookup that finishes without an exception is stored in both caches by
 * SaveToCache, and ClearMetaDataCacheFor removes both entries so the next lookup reads the sources
 * again. GenerateHash links the three cache methods, since each builds the same cache file name
 * from the unchanged path string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using NUtility;
using System.Xml;
using NShared;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LandaRia.Libraries
{
    /// <summary>
    /// Instances serve both as result objects and as entries of the shared cache, so one cached
    /// instance is handed out by reference to every caller asking for the same path.
    /// </summary>
    public class MetaDataHelper
    {
        /// <summary>
        /// Win32 CreateFile is imported so a path carrying a ':metadata.xml' stream suffix can be
        /// opened; the SafeFileHandle it returns is then wrapped in a FileStream and closed with
        /// it. SetLastError keeps the Win32 error code readable after a failed call.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern SafeFileHandle CreateFile(
        string filename,
        uint desiredAccess,
        uint shareMode,
        IntPtr attributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

        // some definitions from win32
        const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// Only GENERIC_READ, the two share flags and OPEN_EXISTING are passed to CreateFile by the
        /// code in this class.
        /// </summary>
        const uint GENERIC_READ = 0x80000000;
        /// <summary>
        /// Passing both share flags lets the open succeed while other handles to the same stream
        /// are open for reading or writing.
        /// </summary>
        const uint FILE_SHARE_READ = 0x00000001;
        const uint FILE_SHARE_WRITE = 0x00000002;
        const uint CREATE_NEW = 1;
        const uint CREATE_ALWAYS = 2;
        /// <summary>
        /// OPEN_EXISTING makes CreateFile return an invalid handle when the stream is absent
        /// instead of creating it, which is how both readers tell that a file has no embedded
        /// metadata.
        /// </summary>
        const uint OPEN_EXISTING = 3;
        const uint OPEN_ALWAYS = 4;

        // and finally, the CloseHandle function
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(uint hFile);

        /// <summary>
        /// Every text field starts as an empty string, so a source lacking a node leaves "" rather
        /// than null, and the genre join and the empty-title test in GetMetaData rely on that.
        /// </summary>
        private string title = "";
        private string subtitle = "";
        private string description = "";
        private string genre = "";
        private string duration = "";
        private string year = "";
        private string rating = "";
        /// <summary>
        /// Becomes true once some metadata source has been read or a cache file says so; it stays
        /// false for paths where only an image was found.
        /// </summary>
        private bool hasMetaData;
        private bool hasImage;
        private string imageFile = "";

        /// <summary>
        /// Keyed by the exact path string with the default ordinal comparer, so paths that differ
        /// only in case or slash direction are separate entries; the values are shared instances
        /// handed out as they are.
        /// </summary>
        static Dictionary<string, MetaDataHelper> metadataCache = new Dictionary<string, MetaDataHelper>();
        /// <summary>
        /// Private so instances come only from GetMetaData, including the empty one returned for a
        /// null path.
        /// </summary>
        private MetaDataHelper()
        {
        }

        public string Title
        {
            get { return title; }
        }

        public string Subtitle
        {
            get { return subtitle; }
        }

        public string Description
        {
            get { return description; }
        }

        public string Genre
        {
            get { return genre; }
        }

        public string Duration
        {
            get { return duration; }
        }

        public string Year
        {
            get { return year; }
        }

        public string Rating
        {
            get { return rating; }
        }

        public bool HasMetaData
        {
            get { return hasMetaData; }
        }

        /// <summary>
        /// The setter changes the instance held in the cache, so every holder of that path's object
        /// sees it; the cache file is not rewritten until SaveToCache runs again for the path.
        /// </summary>
        public bool HasImage
        {
            get { return hasImage; }
            set { hasImage = value; }
        }

        public string ImageFile
        {
            get { return imageFile; }
        }

        /// <summary>
        /// Overwrites only the three text fields and leaves hasMetaData and the cache file alone;
        /// on an object taken from the memory cache, later lookups of that path return the changed
        /// values.
        /// </summary>
        public void LoadFromEPGEvent(EPGEvent epgEvent)
        {
            title = epgEvent.Title;
            subtitle = epgEvent.Subtitle;
            description = epgEvent.Description;
        }

        /// <summary>
        /// Method to Get a Hashed String using the MD5CryptoServiceProvider Class
        /// </summary>
        /// <param name="sDataToHash">Data To Hash</param>
        /// <returns>String of Hased Data</returns>
        private static string GenerateHash(string sDataToHash)
        {
            string hashedString = "";
            // Sixteen slots match the 16-byte MD5 digest, so the loop never indexes past the
            // array.
            string[] sTemp = new string[16];
            MD5 md5 = new MD5CryptoServiceProvider();
            // UTF-8 keeps every character, so paths that differ only in non-ASCII characters hash
            // to different cache files.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(sDataToHash);
            byte[] result = md5.ComputeHash(bytes);
            for (int i = 0; i < result.Length; i++)
            {
                // "X2" keeps the leading zero, so a byte of 0x0A becomes "0A" and every hash
                // string is 32 characters. Cache file names depend on this exact form, so changing
                // the format orphans every existing cached entry.
                sTemp[i] = result[i].ToString("X2");
                hashedString = hashedString + sTemp[i];
            }
            return hashedString;
        }

        /// <summary>
        /// Updates the memory dictionary first, then overwrites this path's cache file, since
        /// File.CreateText truncates an existing one. The file path is built by plain
        /// concatenation, with no separator added after the data directory.
        /// </summary>
        private static void SaveToCache(string filename, MetaDataHelper metadataHelper)
        {
            metadataCache[filename] = metadataHelper;
            string hashed = GenerateHash(filename);

            string dataDir = SettingsHelper.GetInstance().GetDataDirectory();
            StreamWriter sw = File.CreateText(dataDir + "Thumbs\\" + hashed + ".xml");
            if (sw != null)
            {
                // Values are escaped, so a title containing '<' or '&' still loads later.
                sw.WriteLine("<MetaData>\n");
                sw.WriteLine("  <Title>" + System.Security.SecurityElement.Escape(metadataHelper.Title) + "</Title>\n");
                sw.WriteLine("  <Subtitle>" + System.Security.SecurityElement.Escape(metadataHelper.Subtitle) + "</Subtitle>\n");
                sw.WriteLine("  <Description>" + System.Security.SecurityElement.Escape(metadataHelper.Description) + "</Description>\n");
                sw.WriteLine("  <Duration>" + System.Security.SecurityElement.Escape(metadataHelper.Duration) + "</Duration>\n");
                sw.WriteLine("  <Genre>" + System.Security.SecurityElement.Escape(metadataHelper.Genre) + "</Genre>\n");
                sw.WriteLine("  <Year>" + System.Security.SecurityElement.Escape(metadataHelper.Year) + "</Year>\n");
                sw.WriteLine("  <Rating>" + System.Security.SecurityElement.Escape(metadataHelper.Rating) + "</Rating>\n");
                // Boolean.ToString gives "True" or "False"; lowering it produces the exact "true"
                // text that GetMetaData compares against when reading the file back.
                sw.WriteLine("  <HasMetaData>" + metadataHelper.HasMetaData.ToString().ToLower() + "</HasMetaData>\n");
                sw.WriteLine("  <HasImage>" + metadataHelper.HasImage.ToString().ToLower() + "</HasImage>\n");
                sw.WriteLine("  <ImageFile>" + System.Security.SecurityElement.Escape(metadataHelper.ImageFile) + "</ImageFile>\n");
                sw.WriteLine("</MetaData>\n");
                sw.Close();
            }
        }

        /// <summary>
        /// Reads the metadata.xml alternate data stream attached to the file and returns the parsed
        /// document as OuterXml text, or null when the stream cannot be opened. A stream holding
        /// malformed XML makes Load throw, and that exception reaches the caller after the stream
        /// is closed.
        /// </summary>
        public static string GetEmbbededMetaDataXml(string filename)
        {
            string xml = null;
            // Appending ':metadata.xml' names an NTFS alternate data stream of the file, not a
            // separate file beside it.
            SafeFileHandle sfh = CreateFile(filename + ":metadata.xml", GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!sfh.IsInvalid)
            {
                FileStream fs = new FileStream(sfh, FileAccess.Read);
                XmlDocument doc = new XmlDocument();
                // With no resolver set, external DTDs and entities referenced by the document are
                // not fetched while loading.
                doc.XmlResolver = null;
                try
                {
                    doc.Load(fs);
                }
                finally
                {
                    // Closing the FileStream also releases the SafeFileHandle it wraps.
                    fs.Close();
                }
                xml = doc.OuterXml;
            }
            return xml;                
        }

        /// <summary>
        /// Removes both cache layers for the path so the next GetMetaData call rebuilds the result
        /// from the sources. The argument must be the same string used for the lookup, because both
        /// the hash and the dictionary key come from it unchanged.
        /// </summary>
        public static void ClearMetaDataCacheFor(string filename)
        {
            string hashed = GenerateHash(filename);

            string dataDir = SettingsHelper.GetInstance().GetDataDirectory();
            string hashedFilename = dataDir + "Thumbs\\" + hashed + ".xml";
            // A failed delete, such as on a locked file, is swallowed and the memory entry is
            // still removed; a cache file left behind is then loaded again by the next lookup.
            try
            {
                if (File.Exists(hashedFilename))
                {
                    File.Delete(hashedFilename);
                }
            }
            catch (Exception)
            {
            }

            if (metadataCache.ContainsKey(filename))
            {
                metadataCache.Remove(filename);
            }

        }

        /// <summary>
        /// Returns metadata for a media file or folder, trying the memory cache, then the hashed
        /// cache file, then the sources beside the media. A hit on the cache file is returned
        /// without being added to the memory dictionary, so such a path rereads its file on every
        /// call.
        /// </summary>
        public static MetaDataHelper GetMetaData(string filename)
        {
            // A null path gets a fresh empty object that is neither hashed nor cached.
            if (filename == null)
            {
                return new MetaDataHelper();
            }

            if (metadataCache.ContainsKey(filename))
            {
                return metadataCache[filename];
            }
            MetaDataHelper metadataHelper = new MetaDataHelper();
            string hashed = GenerateHash(filename);

            string dataDir = SettingsHelper.GetInstance().GetDataDirectory();
            string hashedFilename = dataDir + "Thumbs\\" + hashed + ".xml";

            // The disk cache is trusted before any sidecar file, so edits to nfo or xml files are
            // not seen until ClearMetaDataCacheFor runs.
            if (System.IO.File.Exists(hashedFilename))
            {
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(hashedFilename);
                    // Each of these nodes must exist, or InnerText throws and the whole cache file
                    // is ignored. Genre and ImageFile alone are optional.
                    metadataHelper.title = xmlDoc.SelectSingleNode("/MetaData/Title").InnerText;
                    metadataHelper.subtitle = xmlDoc.SelectSingleNode("/MetaData/Subtitle").InnerText;
                    metadataHelper.description = xmlDoc.SelectSingleNode("/MetaData/Description").InnerText;
                    metadataHelper.duration = xmlDoc.SelectSingleNode("/MetaData/Duration").InnerText;
                    metadataHelper.year = xmlDoc.SelectSingleNode("/MetaData/Year").InnerText;
                    metadataHelper.rating = xmlDoc.SelectSingleNode("/MetaData/Rating").InnerText;
                    if (xmlDoc.SelectSingleNode("/MetaData/HasImage").InnerText == "true")
                    {
                        metadataHelper.hasImage = true;
                    }
                    else
                    {
                        metadataHelper.hasImage = false;
                    }

                    if (xmlDoc.SelectSingleNode("/MetaData/HasMetaData").InnerText == "true")
                    {
                        metadataHelper.hasMetaData = true;
                    }
                    else
                    {
                        metadataHelper.hasMetaData = false;
                    }
                    // Genre and ImageFile are the only optional nodes, so cache files written
                    // without them still load.
                    if (xmlDoc.SelectSingleNode("/MetaData/Genre") != null)
                    {
                        metadataHelper.genre = xmlDoc.SelectSingleNode("/MetaData/Genre").InnerText;
                    }
                    else
                    {
                        metadataHelper.genre = "";
                    }
                    if (xmlDoc.SelectSingleNode("/MetaData/ImageFile") != null)
                    {
                        metadataHelper.imageFile = xmlDoc.SelectSingleNode("/MetaData/ImageFile").InnerText;
                    }
                    return metadataHelper;
                }
                catch (Exception)
                {
                }
            }
            
            // Reached on a cache miss or after the cache file failed to load. In the second case,
            // fields assigned before the failure stay on the same object, and the search below
            // only overwrites the fields its sources supply.
            try
            {
                // Any exception from the folder test counts as 'not a folder', which sends the
                // path through the file branch.
                bool isFolder = false;
                try
                {
                    if (System.IO.Directory.Exists(filename))
                    {
                        isFolder = true;
                    }
                }
                catch (Exception)
                {
                }

                // hasImage is kept local and copied onto the result by whichever source is read,
                // and again at the end, so an image is reported even when no text metadata is
                // found.
                bool hasImage = false;
                // tvsRecFile and imagetvsRecFile are set only for files, imageRecordingFile only
                // for folders, and showsRecFile only when no nfo or xml candidate exists; unset
                // ones stay null.
                String metaDataFilename = null;
                string tvsRecFile = null;
                string showsRecFile = null;
                string imageRecordingFile = null;
                string imagetvsRecFile = null;
                if (isFolder)
                {
                    // For a folder the nfo candidates are tvshow.nfo, movie.nfo, then
                    // video_ts\movie.nfo; the last one stays in metaDataFilename even when absent,
                    // and the later File.Exists check skips it.
                    metaDataFilename = filename + "\\tvshow.nfo";
                    if (!System.IO.File.Exists(metaDataFilename))
                    {
                        metaDataFilename = filename + "\\movie.nfo";
                    }
                    if (!System.IO.File.Exists(metaDataFilename))
                    {
                        metaDataFilename = filename + "\\video_ts\\movie.nfo";
                    }
                    if (!System.IO.File.Exists(metaDataFilename))
                    {
                        // The folder's last path segment names the per-show file, so C:\TV\Lost
                        // gives Media\Shows\Lost.xml under the data directory; a path ending in a
                        // separator gives an empty name here.
                        string folderName = filename.Substring(filename.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                        showsRecFile = SettingsHelper.GetInstance().GetDataDirectory() + "Media\\Shows\\" + folderName + ".xml";
                    }
                    // Inside the folder, folder.jpg is preferred over folder.png.
                    imageRecordingFile = filename + "\\folder.jpg";
                    if (!System.IO.File.Exists(imageRecordingFile))
                    {
                        imageRecordingFile = filename + "\\folder.png";
                    }
                    if (!System.IO.File.Exists(imageRecordingFile))
                    { 
                        // When neither folder image exists, a png and then a jpg named from the
                        // folder's last path segment are tried under the data directory's
                        // Media\Shows.
                        string title = filename;
                        if (title.EndsWith("\\") || title.EndsWith("/"))
                        {
                            title = title.Substring(0, title.Length - 1);
                        }
                        if (title.Contains("\\") || title.Contains("/"))
                        {
                            title = title.Substring(title.LastIndexOfAny(new char[] { '\\', '/' }));
                            string dataDir2 = SettingsHelper.GetInstance().GetDataDirectory();
                            if (System.IO.File.Exists(dataDir2 + "Media\\Shows\\" + title + ".png"))
                            {
                                imageRecordingFile = dataDir2 + "Media\\Shows\\" + title + ".png";
                            }
                            else if (System.IO.File.Exists(dataDir2 + "Media\\Shows\\" + title + ".jpg"))
                            {
                                imageRecordingFile = dataDir2 + "Media\\Shows\\" + title + ".jpg";
                            }
                            
                        }
                    }
                    // For folders only the flag is recorded; the found path is not stored in
                    // imageFile.
                    if (System.IO.File.Exists(imageRecordingFile))
                    {
                        hasImage = true;
                    }
                }
                else
                {
                    // Only the file's own extension is swapped, so a folder name containing the
                    // same text is kept; a name with no extension just gets the suffix added.
                    imagetvsRecFile =  Path.ChangeExtension(filename, null) + ".jpg"; ;                    
                    // Each candidate replaces the previous one only when that one is missing, in
                    // this order: .jpg, .png, .bmp, .thumb.png, .thumb.jpg and -poster.jpg beside
                    // the file, then folder.jpg and folder.png in its directory. For C:\TV\Show.ts
                    // the first try is C:\TV\Show.jpg.
                    if (!System.IO.File.Exists(imagetvsRecFile))
                    {
                        imagetvsRecFile =Path.ChangeExtension(filename, null) + ".png";
                    }
                    if (!System.IO.File.Exists(imagetvsRecFile))
                    {
                        imagetvsRecFile = Path.ChangeExtension(filename, null) + ".bmp";
                    }
                    if (!System.IO.File.Exists(imagetvsRecFile))
                    {
                        imagetvsRecFile = Path.ChangeExtension(filename, null) + ".thumb.png";
                    }
                    if (!System.IO.File.Exists(imagetvsRecFile))
                    {
                        imagetvsRecFile = Path.ChangeExtension(filename, null) + ".thumb.jpg";
                    }
                    if (!System.IO.File.Exists(imagetvsRecFile))
                    {
                        imagetvsRecFile = Path.ChangeExtension(filename, null) + "-poster.jpg";
                    }
                    if (!System.IO.File.Exists(imagetvsRecFile))
                    {
                        imagetvsRecFile = System.IO.Path.GetDirectoryName(filename) + "\\folder.jpg";
                    }
                    if (!System.IO.File.Exists(imagetvsRecFile))
                    {
                        imagetvsRecFile = System.IO.Path.GetDirectoryName(filename) + "\\folder.png";
                    }
                    // The last candidate may not exist either, so the flag and the path are set
                    // only after this final check.
                    if (System.IO.File.Exists(imagetvsRecFile))
                    {
                        hasImage = true;
                        metadataHelper.imageFile = imagetvsRecFile;
                    }

                    // The nfo beside the file, such as C:\TV\Show.nfo, wins over tvshow.nfo and
                    // then movie.nfo in the same directory; the xml beside the file wins over
                    // mymovies.xml there.
                    metaDataFilename = Path.ChangeExtension(filename, null) + ".nfo";
                    tvsRecFile = Path.ChangeExtension(filename, null) + ".xml";
                    if (!System.IO.File.Exists(tvsRecFile))
                    {
                        tvsRecFile = System.IO.Path.GetDirectoryName(filename) + "\\mymovies.xml";
                    }
                    if (!System.IO.File.Exists(metaDataFilename))
                    {
                        metaDataFilename = System.IO.Path.GetDirectoryName(filename) + "\\tvshow.nfo";
                    }
                    if (!System.IO.File.Exists(metaDataFilename))
                    {
                        metaDataFilename = System.IO.Path.GetDirectoryName(filename) + "\\movie.nfo";
                    }
                    // The per-show file is used only when neither an nfo nor an xml candidate
                    // exists, and it is named after the parent folder: C:\TV\Lost\ep1.ts gives
                    // rootDir C:\TV\Lost and so Media\Shows\Lost.xml.
                    if (!System.IO.File.Exists(metaDataFilename) && !System.IO.File.Exists(tvsRecFile))
                    {                       
                        string rootDir = System.IO.Path.GetDirectoryName(filename);
                        // GetDirectoryName keeps a trailing separator for a drive root such as
                        // C:\, so one is trimmed before the last segment is taken.
                        if (rootDir.EndsWith("\\") || rootDir.EndsWith("/"))
                        {
                            rootDir = rootDir.Substring(0, rootDir.Length - 1);
                        }
                        string title = rootDir.Substring(rootDir.LastIndexOfAny(new char[] { '\\', '/' })+1);
                        showsRecFile = SettingsHelper.GetInstance().GetDataDirectory() + "Media\\Shows\\" + title + ".xml";
                    }
                }

                // Set only when the xml has one of the three recognised roots; it then blocks the
                // nfo and every later fallback, while an xml with only a /recording root leaves it
                // false.
                bool useMetaData = false;
                if (tvsRecFile != null && System.IO.File.Exists(tvsRecFile))
                {

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    // Load errors here are not caught locally; they reach the outer catch, which
                    // logs the error and returns without caching.
                    xmlDoc.Load(tvsRecFile);

                    metadataHelper.hasImage = hasImage;

                    // The root element picks the layout, checked as /Title, then /details, then
                    // /media; each field is copied only when its node exists, so missing nodes
                    // keep the empty default.
                    if (xmlDoc.SelectSingleNode("/Title") != null)
                    {
                        useMetaData = true;
                        if (xmlDoc.SelectSingleNode("/Title/LocalTitle") != null)
                        {
                            metadataHelper.title = xmlDoc.SelectSingleNode("/Title/LocalTitle").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/Title/SubTitle") != null)
                        {
                            metadataHelper.subtitle = xmlDoc.SelectSingleNode("/Title/SubTitle").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/Title/Description") != null)
                        {
                            metadataHelper.description = xmlDoc.SelectSingleNode("/Title/Description").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/Title/RunningTime") != null)
                        {
                            metadataHelper.duration = xmlDoc.SelectSingleNode("/Title/RunningTime").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/Title/Rating") != null)
                        {
                            metadataHelper.rating = xmlDoc.SelectSingleNode("/Title/Rating").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/Title/ProductionYear") != null)
                        {
                            metadataHelper.year = xmlDoc.SelectSingleNode("/Title/ProductionYear").InnerText;
                        }
                        // Genre children are joined with ", ", so Drama and Crime give "Drama,
                        // Crime"; without such children the node's whole text is taken as one
                        // value. The join starts from the current genre, which is empty on a new
                        // object.
                        if (xmlDoc.SelectSingleNode("/Title/Genres") != null)
                        {
                            XmlNode genresNode = xmlDoc.SelectSingleNode("/Title/Genres");
                            XmlNodeList genres = genresNode.SelectNodes("Genre");
                            if (genres.Count == 0)
                            {
                                metadataHelper.genre = genresNode.InnerText;
                            }
                            else
                            {
                                foreach (XmlNode genre in genres)
                                {
                                    if (metadataHelper.genre.Length > 0)
                                    {
                                        metadataHelper.genre += ", ";
                                    }
                                    metadataHelper.genre += genre.InnerText;
                                }
                            }
                        }
                    }
                    else if (xmlDoc.SelectSingleNode("/details") != null)
                    {
                        useMetaData = true;
                        if (xmlDoc.SelectSingleNode("/details/title") != null)
                        {
                            metadataHelper.title = xmlDoc.SelectSingleNode("/details/title").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/details/episode_name") != null)
                        {
                            metadataHelper.subtitle = xmlDoc.SelectSingleNode("/details/episode_name").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/details/plot") != null)
                        {
                            metadataHelper.description = xmlDoc.SelectSingleNode("/details/plot").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/details/runtime") != null)
                        {
                            metadataHelper.duration = xmlDoc.SelectSingleNode("/details/runtime").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/details/year") != null)
                        {
                            metadataHelper.year = xmlDoc.SelectSingleNode("/details/year").InnerText;
                        }
                    }
                    else if (xmlDoc.SelectSingleNode("/media") != null)
                    {
                        // This layout supplies no subtitle or rating.
                        useMetaData = true;
                        if (xmlDoc.SelectSingleNode("/media/title") != null)
                        {
                            metadataHelper.title = xmlDoc.SelectSingleNode("/media/title").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/media/description") != null)
                        {
                            metadataHelper.description = xmlDoc.SelectSingleNode("/media/description").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/media/duration") != null)
                        {
                            try
                            {
                                int mins = int.Parse(xmlDoc.SelectSingleNode("/media/duration").InnerText);
                                // A duration of 125 gives "2" through integer division; any parse
                                // failure falls back to the raw text.
                                metadataHelper.duration = "" + (mins / 60);
                            }
                            catch (Exception)
                            {
                                metadataHelper.duration = xmlDoc.SelectSingleNode("/media/duration").InnerText;
                            }
                        }
                        if (xmlDoc.SelectSingleNode("/media/published") != null)
                        {
                            metadataHelper.year = xmlDoc.SelectSingleNode("/media/published").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/media/genres") != null)
                        {
                            XmlNode genresNode = xmlDoc.SelectSingleNode("/media/genres");
                            XmlNodeList genres = genresNode.SelectNodes("genre");
                            if (genres.Count == 0)
                            {
                                metadataHelper.genre = genresNode.InnerText;
                            }
                            else
                            {
                                foreach (XmlNode genre in genres)
                                {
                                    if (metadataHelper.genre.Length > 0)
                                    {
                                        metadataHelper.genre += ", ";
                                    }
                                    metadataHelper.genre += genre.InnerText;
                                }
                            }
                        }
                    }                    

                    // The /recording layout is read only when no title came from the layouts
                    // above. It fills the fields but leaves useMetaData false, so an existing nfo
                    // or the alternate stream can still overwrite them below.
                    if (metadataHelper.title == "")
                    {
                        if (xmlDoc.SelectSingleNode("/recording/title") != null)
                        {
                            metadataHelper.title = xmlDoc.SelectSingleNode("/recording/title").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/recording/subtitle") != null)
                        {
                            metadataHelper.subtitle = xmlDoc.SelectSingleNode("/recording/subtitle").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/recording/description") != null)
                        {
                            metadataHelper.description = xmlDoc.SelectSingleNode("/recording/description").InnerText;
                        }
                        if (xmlDoc.SelectSingleNode("/recording/startTime") != null && xmlDoc.SelectSingleNode("/recording/endTime") != null)
                        {
                            string[] formats = new string[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };
                            // ParseExact with a null provider uses the current culture. The
                            // duration is read only when both times are given. For example,
                            // 20:00:00 to 21:30:00 gives "90 minutes".
                            DateTime startTime = DateTime.ParseExact(xmlDoc.SelectSingleNode("/recording/startTime").InnerText, formats, null, System.Globalization.DateTimeStyles.None);
                            DateTime endTime = DateTime.ParseExact(xmlDoc.SelectSingleNode("/recording/endTime").InnerText, formats, null, System.Globalization.DateTimeStyles.None);
                            TimeSpan timeSpan = new TimeSpan(endTime.Ticks - startTime.Ticks);
                            // Convert.ToInt32 rounds the minute count to the nearest whole number
                            // with ties to even, and an end before the start gives a negative
                            // count; a date-only value counts from midnight.
                            metadataHelper.duration = Convert.ToInt32(timeSpan.TotalMinutes)+" minutes";
                        }
                        if (xmlDoc.SelectSingleNode("/recording/genres") != null)
                        {
                            XmlNode genresNode = xmlDoc.SelectSingleNode("/recording/genres");
                            XmlNodeList genres = genresNode.SelectNodes("genre");
                            if (genres.Count == 0)
                            {
                                metadataHelper.genre = genresNode.InnerText;
                            }
                            else
                            {
                                foreach (XmlNode genre in genres)
                                {
                                    if (metadataHelper.genre.Length > 0)
                                    {
                                        metadataHelper.genre += ", ";
                                    }
                                    metadataHelper.genre += genre.InnerText;
                                }
                            }
                        }
                    }

                    // Any xml that loads marks metadata as present, even when none of its nodes
                    // matched and every field is still empty.
                    metadataHelper.hasMetaData = true;
                }
                // The nfo is read only when the xml matched no recognised root. Title, description
                // and year each take the first match from a fixed list of layouts, and genre comes
                // only from a tvshow nfo.
                if (!useMetaData && metaDataFilename != null && System.IO.File.Exists(metaDataFilename))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(metaDataFilename);

                    metadataHelper.hasImage = hasImage;

                    if (xmlDoc.SelectSingleNode("/xml/movie/title") != null)
                    {
                        metadataHelper.title = xmlDoc.SelectSingleNode("/xml/movie/title").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/tvshow/title") != null)
                    {
                        metadataHelper.title = xmlDoc.SelectSingleNode("/tvshow/title").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/movie/title") != null)
                    {
                        metadataHelper.title = xmlDoc.SelectSingleNode("/movie/title").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/episodedetails/title") != null)
                    {
                        metadataHelper.title = xmlDoc.SelectSingleNode("/episodedetails/title").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/title") != null)
                    {
                        metadataHelper.title = xmlDoc.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/title").InnerText;
                    }

                    if (xmlDoc.SelectSingleNode("/xml/movie/outline") != null)
                    {
                        metadataHelper.description = xmlDoc.SelectSingleNode("/xml/movie/outline").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/xml/movie/plot") != null)
                    {
                        metadataHelper.description = xmlDoc.SelectSingleNode("/xml/movie/plot").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/tvshow/outline") != null && xmlDoc.SelectSingleNode("/tvshow/outline").InnerText.Length > 0)
                    {
                        metadataHelper.description = xmlDoc.SelectSingleNode("/tvshow/outline").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/tvshow/plot") != null)
                    {
                        metadataHelper.description = xmlDoc.SelectSingleNode("/tvshow/plot").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/movie/plot") != null)
                    {
                        metadataHelper.description = xmlDoc.SelectSingleNode("/movie/plot").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/episodedetails/plot") != null)
                    {
                        metadataHelper.description = xmlDoc.SelectSingleNode("/episodedetails/plot").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/plot") != null)
                    {
                        metadataHelper.description = xmlDoc.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/plot").InnerText;
                    }

                    if (xmlDoc.SelectSingleNode("/tvshow/genre") != null)
                    {
                        metadataHelper.genre = xmlDoc.SelectSingleNode("/tvshow/genre").InnerText;
                    }

                    if (xmlDoc.SelectSingleNode("/xml/movie/year") != null)
                    {
                        metadataHelper.year = xmlDoc.SelectSingleNode("/xml/movie/year").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/movie/year") != null)
                    {
                        metadataHelper.year = xmlDoc.SelectSingleNode("/movie/year").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/episodedetails/aired") != null)
                    {
                        metadataHelper.year = xmlDoc.SelectSingleNode("/episodedetails/aired").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/aired") != null)
                    {
                        metadataHelper.year = xmlDoc.SelectSingleNode("/xbmc_compatible_nfo/episodedetails/aired").InnerText;
                    }

                    metadataHelper.hasMetaData = true;
                }
                else if (!useMetaData)
                {
                    // A zero handle counts as invalid, so if CreateFile throws, the stream read
                    // below is skipped; ownsHandle false means this placeholder never closes
                    // anything.
                    SafeFileHandle sfh = new SafeFileHandle(IntPtr.Zero, false);
                    try
                    {
                        // Opens the stream just as GetEmbbededMetaDataXml does, but here the
                        // document is parsed into fields instead of returned as text.
                        sfh = CreateFile(filename + ":metadata.xml", GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                    }
                    catch (Exception)
                    {
                    }
                    if (!sfh.IsInvalid)
                    {
                        FileStream fs = new FileStream(sfh, FileAccess.Read);
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        try
                        {
                            doc.Load(fs);
                        }
                        finally
                        {
                            fs.Close();
                        }

                        metadataHelper.hasImage = hasImage;

                        // The stream is read with the /recording layout; a document with another
                        // root leaves the fields empty but is still marked as metadata.
                        if (doc.SelectSingleNode("/recording/title") != null)
                        {
                            metadataHelper.title = doc.SelectSingleNode("/recording/title").InnerText;
                        }
                        if (doc.SelectSingleNode("/recording/subtitle") != null)
                        {
                            metadataHelper.subtitle = doc.SelectSingleNode("/recording/subtitle").InnerText;
                        }
                        if (doc.SelectSingleNode("/recording/description") != null)
                        {
                            metadataHelper.description = doc.SelectSingleNode("/recording/description").InnerText;
                        }
                        if (doc.SelectSingleNode("/recording/startTime") != null && doc.SelectSingleNode("/recording/endTime") != null)
                        {
                            string[] formats = new string[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };
                            DateTime startTime = DateTime.ParseExact(doc.SelectSingleNode("/recording/startTime").InnerText, formats, null, System.Globalization.DateTimeStyles.None);
                            DateTime endTime = DateTime.ParseExact(doc.SelectSingleNode("/recording/endTime").InnerText, formats, null, System.Globalization.DateTimeStyles.None);
                            TimeSpan timeSpan = new TimeSpan(endTime.Ticks - startTime.Ticks);
                            metadataHelper.duration = Convert.ToInt32(timeSpan.TotalMinutes) + " minutes";
                        }
                        if (doc.SelectSingleNode("/recording/genres") != null)
                        {
                            XmlNode genresNode = doc.SelectSingleNode("/recording/genres");
                            XmlNodeList genres = genresNode.SelectNodes("genre");
                            if (genres.Count == 0)
                            {
                                metadataHelper.genre = genresNode.InnerText;
                            }
                            else
                            {
                                foreach (XmlNode genre in genres)
                                {
                                    if (metadataHelper.genre.Length > 0)
                                    {
                                        metadataHelper.genre += ", ";
                                    }
                                    metadataHelper.genre += genre.InnerText;
                                }
                            }
                        }

                        metadataHelper.hasMetaData = true;
                    }

                    else if (showsRecFile != null && System.IO.File.Exists(showsRecFile))
                    {

                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.XmlResolver = null;
                        // The per-show file is matched against three layouts in order,
                        // OpenSearchDescription movies, Data/Series and xml/movie, and for each
                        // field the first layout present wins.
                        xmlDoc.Load(showsRecFile);

                        metadataHelper.hasImage = hasImage;

                        if (xmlDoc.SelectSingleNode("/OpenSearchDescription/movies/movie/name") != null)
                        {
                            metadataHelper.title = xmlDoc.SelectSingleNode("/OpenSearchDescription/movies/movie/name").InnerText;
                        }
                        else if (xmlDoc.SelectSingleNode("/Data/Series/SeriesName") != null)
                        {
                            metadataHelper.title = xmlDoc.SelectSingleNode("/Data/Series/SeriesName").InnerText;
                        }
                        else if (xmlDoc.SelectSingleNode("/xml/movie/title") != null)
                        {
                            metadataHelper.title = xmlDoc.SelectSingleNode("/xml/movie/title").InnerText;
                        }

                        if (xmlDoc.SelectSingleNode("/OpenSearchDescription/movies/movie/overview") != null)
                        {
                            metadataHelper.description = xmlDoc.SelectSingleNode("/OpenSearchDescription/movies/movie/overview").InnerText;
                        }
                        else if (xmlDoc.SelectSingleNode("/Data/Series/Overview") != null)
                        {
                            metadataHelper.description = xmlDoc.SelectSingleNode("/Data/Series/Overview").InnerText;
                        }
                        else if (xmlDoc.SelectSingleNode("/xml/movie/outline") != null)
                        {
                            metadataHelper.description = xmlDoc.SelectSingleNode("/xml/movie/outline").InnerText;
                        }

                        if (xmlDoc.SelectSingleNode("/Data/Series/Genre") != null)
                        {
                            metadataHelper.genre = xmlDoc.SelectSingleNode("/Data/Series/Genre").InnerText;
                            // Outer pipes are stripped only when the text starts with one:
                            // "|Drama|Comedy|" becomes "Drama|Comedy", and inner pipes are kept.
                            if (metadataHelper.genre.StartsWith("|"))
                            {
                                metadataHelper.genre = metadataHelper.genre.Substring(1);
                                if (metadataHelper.genre.EndsWith("|"))
                                {
                                    metadataHelper.genre = metadataHelper.genre.Substring(0, metadataHelper.genre.Length - 1);
                                }
                            }

                        }

                        if (xmlDoc.SelectSingleNode("/Data/Series/Runtime") != null)
                        {
                            metadataHelper.duration = xmlDoc.SelectSingleNode("/Data/Series/Runtime").InnerText;
                        }

                        if (xmlDoc.SelectSingleNode("/Data/Series/FirstAired") != null)
                        {
                            // FirstAired is stored as given, which may be a full date rather than
                            // a year.
                            metadataHelper.year = xmlDoc.SelectSingleNode("/Data/Series/FirstAired").InnerText;
                        }
                        else if (xmlDoc.SelectSingleNode("/xml/movie/year") != null)
                        {
                            metadataHelper.year = xmlDoc.SelectSingleNode("/xml/movie/year").InnerText;
                        }

                        metadataHelper.hasMetaData = true;
                    }

                }

                // An image found earlier is reported even when no source supplied text, which
                // leaves hasMetaData false with hasImage true.
                if (metadataHelper != null)
                {
                    if (hasImage)
                    {
                        metadataHelper.hasImage = true;
                    }
                }
            }
            catch (Exception e)
            {
                // A failed read is logged and not cached, so the next lookup reads the files again.
                Logger.Error("Unable to read the metadata of '" + filename + "': " + e.Message);
                // The partly filled object is still returned, so callers get whatever fields were
                // set before the failure.
                return metadataHelper;
            }
            // Every completed lookup is written to the disk cache, so later calls see the same
            // result until cleared.
            SaveToCache(filename, metadataHelper);
            return metadataHelper;
        }
    }
}
