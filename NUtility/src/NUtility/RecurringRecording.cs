using System;
using System.Collections.Generic;
using System.Data.Common;

namespace NUtility
{
    /// <summary>
    /// A rule of RECURRING_RECORDING: record every guide event titled EPGTitle on the channel
    /// (ChannelOID 0: on any channel). Times are UTC; StartTime gives the usual time of day.
    /// </summary>
    public class RecurringRecording
    {
        public int OID { get; set; }
        public string Name { get; set; } = "";
        public int ChannelOID { get; set; }
        public string EPGTitle { get; set; } = "";
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int PrePadding { get; set; }
        public int PostPadding { get; set; }
        public RecordingQuality Quality { get; set; }

        public static List<RecurringRecording> LoadAll()
        {
            List<RecurringRecording> list = new List<RecurringRecording>();
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                DbDataReader reader = db.CreateCommand(connection, "select * from RECURRING_RECORDING order by oid").ExecuteReader();
                while (reader.Read())
                {
                    RecurringRecording r = new RecurringRecording();
                    r.OID = Convert.ToInt32(reader["oid"]);
                    r.Name = reader["name"].ToString();
                    r.ChannelOID = Convert.ToInt32(reader["channel_oid"]);
                    r.EPGTitle = reader["epg_title"].ToString();
                    // Marked as UTC without shifting, as for EPGEvent.
                    r.StartTime = DateTime.SpecifyKind(Convert.ToDateTime(reader["start_time"]), DateTimeKind.Utc);
                    r.EndTime = DateTime.SpecifyKind(Convert.ToDateTime(reader["end_time"]), DateTimeKind.Utc);
                    r.PrePadding = Convert.ToInt32(reader["pre_padding"]);
                    r.PostPadding = Convert.ToInt32(reader["post_padding"]);
                    // A number with no named value is kept as it is, since the cast does not check
                    // it.
                    r.Quality = (RecordingQuality)Convert.ToInt32(reader["quality"]);
                    list.Add(r);
                }
                reader.Close();
            }
            finally
            {
                db.FreeConnection(connection);
            }
            return list;
        }

        /// <summary>
        /// Inserts the row when OID is 0, and sets OID; otherwise updates it.
        /// </summary>
        public void Save()
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                // OID 0 means the rule is not yet in the table. Both statements take the same
                // parameters in the same order, with oid last.
                string sql = OID == 0
                    ? "insert into RECURRING_RECORDING (name, channel_oid, epg_title, start_time, end_time, pre_padding, post_padding, quality, oid) values (?, ?, ?, ?, ?, ?, ?, ?, nullif(?, 0))"
                    : "update RECURRING_RECORDING set name=?, channel_oid=?, epg_title=?, start_time=?, end_time=?, pre_padding=?, post_padding=?, quality=? where oid=?";
                db.CreateCommand(connection, sql, Name, ChannelOID, EPGTitle, StartTime, EndTime, PrePadding, PostPadding, (int)Quality, OID).ExecuteNonQuery();
                // last_insert_rowid is per connection, so it is read on the same connection before
                // the connection is freed.
                if (OID == 0)
                    OID = Convert.ToInt32(db.CreateCommand(connection, "select last_insert_rowid()").ExecuteScalar());
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }
    }
}
