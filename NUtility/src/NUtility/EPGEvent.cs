using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Xml;

namespace NUtility
{
    /// <summary>
    /// One programme of the guide (EPG_EVENT). Times are UTC. ToXml writes the &lt;Event&gt; form
    /// that ScheduledRecording.CachedEventDetails holds, and Parse reads it back.
    /// </summary>
    public class EPGEvent
    {
        public int OID { get; set; }
        public int ChannelOID { get; set; }
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Description { get; set; } = "";
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string UniqueID { get; set; }
        public int Season { get; set; }
        public int Episode { get; set; }
        public string Rating { get; set; } = "";
        public List<string> Genres { get; set; } = new List<string>();
        public bool FirstRun { get; set; }
        public string Quality { get; set; } = "";
        public string Aspect { get; set; } = "";
        public string Audio { get; set; } = "";
        public string StarRating { get; set; } = "";
        public DateTime OriginalAirDate { get; set; } = DateTime.MinValue;

        public EPGEvent()
        {
        }

        public EPGEvent(int channelOID, string title, string subtitle, string description, DateTime startTime, DateTime endTime, string uniqueID)
        {
            ChannelOID = channelOID;
            Title = title;
            Subtitle = subtitle;
            Description = description;
            StartTime = startTime;
            EndTime = endTime;
            UniqueID = uniqueID;
        }

        /// <summary>
        /// Null when there is no such event.
        /// </summary>
        public static EPGEvent LoadByOID(int oid)
        {
            EPGEvent result = null;
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                DbDataReader reader = db.CreateCommand(connection, "select * from EPG_EVENT where oid = ?", oid).ExecuteReader();
                if (reader.Read())
                    result = FromDbReaderRow(reader);
                reader.Close();
            }
            finally
            {
                db.FreeConnection(connection);
            }
            return result;
        }

        /// <summary>
        /// The event at the reader's current row of EPG_EVENT.
        /// </summary>
        public static EPGEvent FromDbReaderRow(DbDataReader reader)
        {
            EPGEvent e = new EPGEvent();
            e.OID = Convert.ToInt32(reader["oid"]);
            e.ChannelOID = Convert.ToInt32(reader["channel_oid"]);
            e.Title = reader["title"].ToString();
            e.Subtitle = reader["subtitle"].ToString();
            e.Description = reader["description"].ToString();
            // SpecifyKind marks the stored time as UTC without shifting it; the column is taken to
            // hold UTC.
            e.StartTime = DateTime.SpecifyKind(Convert.ToDateTime(reader["start_time"]), DateTimeKind.Utc);
            e.EndTime = DateTime.SpecifyKind(Convert.ToDateTime(reader["end_time"]), DateTimeKind.Utc);
            e.UniqueID = reader["unique_id"].ToString();
            // Convert.ToInt32 throws on DBNull, so season and episode must not be null in the row.
            e.Season = Convert.ToInt32(reader["season"]);
            e.Episode = Convert.ToInt32(reader["episode"]);
            e.Rating = reader["rating"].ToString();
            e.Genres = SplitGenres(reader["genres"].ToString());
            // True only when the text starts with "Y"; a null column reads as empty text and gives
            // false.
            e.FirstRun = reader["first_run"].ToString().StartsWith("Y");
            e.Quality = reader["quality"].ToString();
            e.Aspect = reader["aspect"].ToString();
            e.Audio = reader["audio"].ToString();
            e.StarRating = reader["star_rating"].ToString();
            // A null air date stays MinValue, which ToXml leaves out. This value is not marked as
            // UTC.
            if (!(reader["original_air_date"] is DBNull))
                e.OriginalAirDate = Convert.ToDateTime(reader["original_air_date"]);
            return e;
        }

        /// <summary>
        /// Reads the &lt;Event&gt; XML that ToXml writes; null when the text is not such XML.
        /// </summary>
        public static EPGEvent Parse(string xml)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                // Any load failure gives null rather than an exception.
                doc.LoadXml(xml);
            }
            catch (Exception)
            {
                return null;
            }
            XmlNode root = doc.SelectSingleNode("/Event");
            if (root == null)
                return null;
            EPGEvent e = new EPGEvent();
            // A missing or non-numeric value reads as 0.
            e.OID = ParseInt(root, "OID");
            e.ChannelOID = ParseInt(root, "ChannelOID");
            e.Title = Text(root, "Title") ?? "";
            // Spelled SubTitle, as ToXml writes it.
            e.Subtitle = Text(root, "SubTitle") ?? "";
            e.Description = Text(root, "Description") ?? "";
            e.StartTime = ParseTime(root, "StartTime");
            e.EndTime = ParseTime(root, "EndTime");
            // Stays null when absent, matching ToXml, which leaves it out when null.
            e.UniqueID = Text(root, "UniqueID");
            e.Season = ParseInt(root, "Season");
            e.Episode = ParseInt(root, "Episode");
            e.Rating = Text(root, "Rating") ?? "";
            foreach (XmlNode genre in root.SelectNodes("Genres/Genre"))
                e.Genres.Add(genre.InnerText);
            // Only the exact text "true" counts, as written by ToXml.
            e.FirstRun = Text(root, "FirstRun") == "true";
            e.Quality = Text(root, "Quality") ?? "";
            e.Aspect = Text(root, "Aspect") ?? "";
            e.Audio = Text(root, "Audio") ?? "";
            e.StarRating = Text(root, "StarRating") ?? "";
            // Absent means MinValue, the value ToXml does not write.
            e.OriginalAirDate = Text(root, "OriginalAirDate") == null ? DateTime.MinValue : ParseTime(root, "OriginalAirDate");
            return e;
        }

        public string ToXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Event");
            doc.AppendChild(root);
            Add(root, "OID", OID.ToString());
            Add(root, "ChannelOID", ChannelOID.ToString());
            Add(root, "Title", Title);
            Add(root, "SubTitle", Subtitle);
            Add(root, "Description", Description);
            // Round-trip format: ParseTime turns a Z or an offset back into UTC and takes a time
            // without either as UTC.
            Add(root, "StartTime", StartTime.ToString("o"));
            Add(root, "EndTime", EndTime.ToString("o"));
            if (UniqueID != null)
                Add(root, "UniqueID", UniqueID);
            Add(root, "Season", Season.ToString());
            Add(root, "Episode", Episode.ToString());
            Add(root, "Rating", Rating);
            // Always written, empty when there are no genres.
            XmlElement genres = Add(root, "Genres", null);
            foreach (string genre in Genres)
                Add(genres, "Genre", genre);
            Add(root, "FirstRun", FirstRun ? "true" : "false");
            Add(root, "Quality", Quality);
            Add(root, "Aspect", Aspect);
            Add(root, "Audio", Audio);
            Add(root, "StarRating", StarRating);
            if (OriginalAirDate != DateTime.MinValue)
                Add(root, "OriginalAirDate", OriginalAirDate.ToString("o"));
            return doc.OuterXml;
        }

        /// <summary>
        /// The genres column holds the genres separated by ';'.
        /// </summary>
        public static List<string> SplitGenres(string genres)
        {
            // Empty entries are dropped: "a;;b;" gives two genres.
            return new List<string>(genres.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static XmlElement Add(XmlElement parent, string name, string value)
        {
            XmlElement e = parent.OwnerDocument.CreateElement(name);
            // A null value leaves the element empty, as for the Genres container.
            if (value != null)
                e.InnerText = value;
            parent.AppendChild(e);
            return e;
        }

        private static string Text(XmlNode root, string name)
        {
            XmlNode n = root.SelectSingleNode(name);
            return n == null ? null : n.InnerText;
        }

        private static int ParseInt(XmlNode root, string name)
        {
            int value;
            // TryParse leaves 0 when it fails.
            int.TryParse(Text(root, name), out value);
            return value;
        }

        private static DateTime ParseTime(XmlNode root, string name)
        {
            DateTime value;
            // The result is always of UTC kind; text that cannot be read gives MinValue.
            if (!DateTime.TryParse(Text(root, name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
                return DateTime.MinValue;
            return value;
        }
    }
}
