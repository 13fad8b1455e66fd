using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.IO;

namespace NUtility
{
    /// <summary>
    /// A channel of the CHANNEL table, with the capture sources that can tune it.
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// Not a CHANNEL_GROUP_NAME row: LoadForGroup maps it to every channel, so a stored group
        /// with this name would also return every channel.
        /// </summary>
        public const string AllChannelsGroup = "All Channels";

        public int OID { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        public string IconFile { get; set; }
        public List<ChannelMapping> Mappings { get; set; } = new List<ChannelMapping>();
        /// <summary>
        /// Filled by LoadGroups.
        /// </summary>
        public List<string> Groups { get; set; } = new List<string>();

        public string FormattedNumber
        {
            // No padding: 7 gives "7".
            get { return Number.ToString(); }
        }

        /// <summary>
        /// The channel logo, or null when it has none.
        /// </summary>
        public Image Icon
        {
            get
            {
                // Null when IconFile is empty or the file is missing. Each get loads a new Image,
                // and Image.FromFile keeps the file locked until that Image is disposed.
                if (string.IsNullOrEmpty(IconFile))
                    return null;
                // IconFile is relative to the data directory. A rooted IconFile makes Path.Combine
                // ignore the directory.
                string file = Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), IconFile);
                return File.Exists(file) ? Image.FromFile(file) : null;
            }
        }

        public static List<Channel> LoadAll()
        {
            // oid breaks ties between equal numbers, so the order is stable.
            return Load("select * from CHANNEL order by number, oid");
        }

        /// <summary>
        /// Null when there is no such channel.
        /// </summary>
        public static Channel LoadByOID(int oid)
        {
            List<Channel> channels = Load("select * from CHANNEL where oid = ?", oid);
            // At most one channel is returned. Any extra matching rows are dropped.
            return channels.Count > 0 ? channels[0] : null;
        }

        public static List<Channel> LoadForCaptureSource(int captureSourceOID)
        {
            // Only channels with at least one mapping to that source. The "in" lists each channel
            // once even with several mappings.
            return Load("select * from CHANNEL where oid in (select channel_oid from CHANNEL_MAPPING where capture_source_oid = ?) order by number, oid", captureSourceOID);
        }

        public static List<Channel> LoadForGroup(string group)
        {
            if (group == AllChannelsGroup)
                return LoadAll();
            // An unknown group name gives an empty list.
            return Load("select * from CHANNEL where oid in (select g.channel_oid from CHANNEL_GROUP g, CHANNEL_GROUP_NAME n where g.channel_group_name_oid = n.oid and n.name = ?) order by number, oid", group);
        }

        /// <summary>
        /// "All Channels" first, then the named groups.
        /// </summary>
        public static IEnumerable<string> GetChannelGroups()
        {
            List<string> groups = new List<string>();
            groups.Add(AllChannelsGroup);
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                // Named groups come in oid order; duplicate names are kept.
                DbDataReader reader = db.CreateCommand(connection, "select name from CHANNEL_GROUP_NAME order by oid").ExecuteReader();
                while (reader.Read())
                    groups.Add(reader.GetString(0));
                reader.Close();
            }
            finally
            {
                db.FreeConnection(connection);
            }
            return groups;
        }

        /// <summary>
        /// Replaces each channel's Groups with its group names, in CHANNEL_GROUP_NAME oid order.
        /// Rows for channels not in the list are skipped. If the list holds the same OID twice,
        /// only the last copy is filled.
        /// </summary>
        public static void LoadGroups(List<Channel> channels)
        {
            Dictionary<int, Channel> byOID = new Dictionary<int, Channel>();
            foreach (Channel c in channels)
            {
                // The list is reset so a second call does not add the names again.
                c.Groups = new List<string>();
                byOID[c.OID] = c;
            }
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                DbDataReader reader = db.CreateCommand(connection, "select g.channel_oid, n.name from CHANNEL_GROUP g, CHANNEL_GROUP_NAME n where g.channel_group_name_oid = n.oid order by n.oid").ExecuteReader();
                while (reader.Read())
                {
                    Channel c;
                    if (byOID.TryGetValue(reader.GetInt32(0), out c))
                        c.Groups.Add(reader.GetString(1));
                }
                reader.Close();
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }

        private static List<Channel> Load(string sql, params object[] values)
        {
            List<Channel> channels = new List<Channel>();
            Dictionary<int, Channel> byOID = new Dictionary<int, Channel>();
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                // values bind to the "?" placeholders in order.
                DbDataReader reader = db.CreateCommand(connection, sql, values).ExecuteReader();
                while (reader.Read())
                {
                    Channel c = new Channel();
                    c.OID = Convert.ToInt32(reader["oid"]);
                    c.Name = reader["name"].ToString();
                    c.Number = Convert.ToInt32(reader["number"]);
                    // A DBNull icon becomes null.
                    c.IconFile = reader["icon"] as string;
                    channels.Add(c);
                    byOID[c.OID] = c;
                }
                // Closed before the second reader opens, since a connection may allow only one
                // open reader.
                reader.Close();

                // Reads every mapping. Those for channels not loaded above are skipped, and each
                // channel's Mappings end up in mapping oid order.
                reader = db.CreateCommand(connection, "select * from CHANNEL_MAPPING order by oid").ExecuteReader();
                while (reader.Read())
                {
                    Channel c;
                    if (byOID.TryGetValue(Convert.ToInt32(reader["channel_oid"]), out c))
                    {
                        ChannelMapping m = new ChannelMapping();
                        m.OID = Convert.ToInt32(reader["oid"]);
                        m.ChannelOID = c.OID;
                        m.CaptureSourceOID = Convert.ToInt32(reader["capture_source_oid"]);
                        m.Type = reader["type"].ToString();
                        m.Locator = reader["locator"].ToString();
                        c.Mappings.Add(m);
                    }
                }
                reader.Close();
            }
            finally
            {
                db.FreeConnection(connection);
            }
            return channels;
        }
    }
}
