using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Xml;
using NUtility;

namespace LandaRia
{
    /// <summary>
    /// The guide (EPG_EVENT, EPG_GENRE), filled from the XMLTV file at /Settings/EPG/XMLTVFile
    /// (relative to the data directory).
    /// </summary>
    public class EPGManager
    {
        public void EmptyEPG()
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                db.CreateCommand(connection, "delete from EPG_EVENT").ExecuteNonQuery();
                db.CreateCommand(connection, "delete from EPG_GENRE").ExecuteNonQuery();
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }

        /// <summary>
        /// An XMLTV channel is the channel whose name or number is one of its display-names; the
        /// programmes of other channels are skipped. Each programme replaces the events of its
        /// channel that it overlaps. progress, when given, is told the outcome.
        /// </summary>
        public void UpdateEPG(Action<string> progress)
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            // Path.Combine keeps an absolute setting as it is and ignores the data directory.
            string file = Path.Combine(settings.GetDataDirectory(), settings.GetSetting("/Settings/EPG/XMLTVFile", "xmltv.xml"));
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(file);
            }
            catch (Exception e)
            {
                // Nothing in the guide changes, and progress is not called.
                Logger.Error("Unable to read the XMLTV file " + file + ": " + e.Message);
                return;
            }

            List<Channel> channels = Channel.LoadAll();
            Dictionary<string, int> channelOIDs = new Dictionary<string, int>();
            foreach (XmlElement xmltvChannel in doc.SelectNodes("/tv/channel"))
            {
                string id = xmltvChannel.GetAttribute("id");
                foreach (XmlNode displayName in xmltvChannel.SelectNodes("display-name"))
                {
                    string name = displayName.InnerText.Trim();
                    // Names are compared without regard to case; a display-name such as "7" also
                    // matches channel number 7. The first matching display-name wins.
                    Channel channel = channels.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) || c.Number.ToString() == name);
                    if (channel != null)
                    {
                        channelOIDs[id] = channel.OID;
                        break;
                    }
                }
                if (!channelOIDs.ContainsKey(id))
                    Logger.Info("XMLTV channel " + id + " matches no channel; its programmes are skipped");
            }

            int count = 0;
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                // All programmes are written in one transaction and committed only after the last
                // one.
                DbTransaction transaction = connection.BeginTransaction();
                foreach (XmlElement programme in doc.SelectNodes("/tv/programme"))
                {
                    int channelOID;
                    // Programmes without a stop time, or of an unmatched channel, are skipped.
                    if (!channelOIDs.TryGetValue(programme.GetAttribute("channel"), out channelOID) || programme.GetAttribute("stop") == "")
                        continue;
                    // ParseExact throws on a time matching none of the formats, which leaves
                    // UpdateEPG before Commit.
                    DateTime start = ParseTime(programme.GetAttribute("start"));
                    DateTime end = ParseTime(programme.GetAttribute("stop"));
                    List<string> genres = new List<string>();
                    foreach (XmlNode category in programme.SelectNodes("category"))
                    {
                        genres.Add(category.InnerText);
                        // A category already in EPG_GENRE is ignored, not an error.
                        db.CreateCommand(connection, "insert or ignore into EPG_GENRE (name) values (?)", category.InnerText).ExecuteNonQuery();
                    }
                    // An event on the channel overlaps when it starts before the new end and ends
                    // after the new start. For a new 20:00–21:00, events from 19:30–20:30 and
                    // 20:59–22:00 go, but one from 19:00–20:00 stays.
                    db.CreateCommand(connection, "delete from EPG_EVENT where channel_oid = ? and start_time < ? and end_time > ?", channelOID, end, start).ExecuteNonQuery();
                    db.CreateCommand(connection, "insert into EPG_EVENT (channel_oid, title, subtitle, description, start_time, end_time, unique_id, genres, first_run) values (?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        channelOID, Text(programme, "title"), Text(programme, "sub-title"), Text(programme, "desc"), start, end,
                        Text(programme, "episode-num[@system='dd_progid']"), string.Join(";", genres), programme.SelectSingleNode("new") == null ? "N" : "Y").ExecuteNonQuery();
                    count++;
                }
                transaction.Commit();
            }
            finally
            {
                db.FreeConnection(connection);
            }
            Logger.Info("Guide updated from " + file + ": " + count + " events");
            if (progress != null)
                progress(count + " events");
        }

        private static string Text(XmlNode node, string path)
        {
            XmlNode found = node.SelectSingleNode(path);
            return found == null ? "" : found.InnerText;
        }

        /// <summary>
        /// "yyyyMMddHHmmss +zzzz", or a start of its digits, to UTC; a time without an offset is taken as UTC.
        /// </summary>
        private static DateTime ParseTime(string text)
        {
            // A time with an offset is shifted to UTC; AssumeUniversal makes one without an offset
            // UTC.
            return DateTimeOffset.ParseExact(text.Trim(), new string[] { "yyyyMMddHHmmss zzz", "yyyyMMddHHmm zzz", "yyyyMMddHH zzz", "yyyyMMdd zzz", "yyyyMM zzz", "yyyy zzz",
                "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
        }
    }
}
