using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;

namespace NUtility
{
    /// <summary>
    /// A row of SCHEDULED_RECORDING: one recording, pending, in progress or done. Times are UTC.
    /// </summary>
    public class ScheduledRecording
    {
        public int OID { get; set; }
        public string Name { get; set; } = "";
        public int ChannelOID { get; set; }
        public int CaptureSourceOID { get; set; }
        public int EventOID { get; set; }
        /// <summary>
        /// The RecurringRecording that made it; 0 for a one-off.
        /// </summary>
        public int RecurrenceOID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int PrePadding { get; set; }
        public int PostPadding { get; set; }
        public RecordingQuality Quality { get; set; }
        public RecordingStatus Status { get; set; }
        public string Filename { get; set; } = "";
        /// <summary>
        /// The event's XML (EPGEvent.ToXml), or "".
        /// </summary>
        public string CachedEventDetails { get; set; } = "";
        public string FailureReason { get; set; } = "";
        public bool Red { get; set; }
        public bool Green { get; set; }
        public bool Yellow { get; set; }
        public bool Blue { get; set; }

        public static List<ScheduledRecording> LoadAll()
        {
            return Load("select * from SCHEDULED_RECORDING order by start_time");
        }

        public static List<ScheduledRecording> LoadAll(bool pendingOnly)
        {
            if (!pendingOnly)
                return LoadAll();
            return Load("select * from SCHEDULED_RECORDING where status = ? order by start_time", (int)RecordingStatus.Pending);
        }

        /// <summary>
        /// The recordings that have a file: in progress or finished.
        /// </summary>
        public static List<ScheduledRecording> LoadCompleted()
        {
            // The status numbers are written into the SQL text, so they must match the integers
            // Save stores from (int)Status.
            return Load("select * from SCHEDULED_RECORDING where status in (" + (int)RecordingStatus.InProgress + ", " + (int)RecordingStatus.Available + ") order by start_time");
        }

        /// <summary>
        /// Null when there is no such recording.
        /// </summary>
        public static ScheduledRecording LoadByOID(int oid)
        {
            List<ScheduledRecording> list = Load("select * from SCHEDULED_RECORDING where oid = ?", oid);
            // Only the first row is used if several come back.
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// The recording whose file this is, compared case-insensitively; null when none.
        /// </summary>
        public static ScheduledRecording LoadFromFileName(string filename)
        {
            List<ScheduledRecording> list = Load("select * from SCHEDULED_RECORDING where lower(filename) = lower(?)", filename);
            return list.Count > 0 ? list[0] : null;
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
                // This list, the insert's column list and the values array must keep the same
                // order, because placeholders are bound by position.
                string columns = "name=?, channel_oid=?, capture_source_oid=?, event_oid=?, recurrence_oid=?, start_time=?, end_time=?, pre_padding=?, post_padding=?, quality=?, status=?, filename=?, cached_event_details=?, failure_reason=?, red=?, green=?, yellow=?, blue=?";
                string sql = OID == 0
                    ? "insert into SCHEDULED_RECORDING (name, channel_oid, capture_source_oid, event_oid, recurrence_oid, start_time, end_time, pre_padding, post_padding, quality, status, filename, cached_event_details, failure_reason, red, green, yellow, blue) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)"
                    : "update SCHEDULED_RECORDING set " + columns + " where oid=?";
                // OID comes last so that it binds to the update's "where oid=?".
                object[] values = new object[] { Name, ChannelOID, CaptureSourceOID, EventOID, RecurrenceOID, StartTime, EndTime,
                    PrePadding, PostPadding, (int)Quality, (int)Status, Filename, CachedEventDetails, FailureReason,
                    Flag(Red), Flag(Green), Flag(Yellow), Flag(Blue), OID };
                // The insert has one placeholder fewer, so the trailing OID is dropped: 19 values
                // become 18.
                if (OID == 0)
                    Array.Resize(ref values, values.Length - 1);
                db.CreateCommand(connection, sql, values).ExecuteNonQuery();
                // SQLite keeps last_insert_rowid() per connection, so it must run on this
                // connection before the connection is freed.
                if (OID == 0)
                    OID = Convert.ToInt32(db.CreateCommand(connection, "select last_insert_rowid()").ExecuteScalar());
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }

        /// <summary>
        /// Removes the recording: its file, when there is one, and its row, which is noted in
        /// RECENTLY_DELETED.
        /// </summary>
        public void Delete()
        {
            // The file goes first: if a database step then throws, the row stays but its file is
            // gone.
            if (Filename != "" && File.Exists(Filename))
                File.Delete(Filename);
            // Parsed only for UniqueID; a recording with no cached details is logged with an empty
            // unique_id.
            EPGEvent e = CachedEventDetails == "" ? null : EPGEvent.Parse(CachedEventDetails);
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                // The log row is written before the recording row is deleted, and no transaction
                // spans the two statements.
                db.CreateCommand(connection, "insert into RECENTLY_DELETED (name, filename, unique_id, deleted_time) values (?, ?, ?, ?)",
                    Name, Filename, e == null || e.UniqueID == null ? "" : e.UniqueID, DateTime.UtcNow).ExecuteNonQuery();
                db.CreateCommand(connection, "delete from SCHEDULED_RECORDING where oid = ?", OID).ExecuteNonQuery();
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }

        private static object Flag(bool value)
        {
            // A set flag is stored as "Y" and a clear one as NULL; Load reads anything but "Y" as
            // false.
            return value ? (object)"Y" : DBNull.Value;
        }

        private static List<ScheduledRecording> Load(string sql, params object[] values)
        {
            List<ScheduledRecording> list = new List<ScheduledRecording>();
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                DbDataReader reader = db.CreateCommand(connection, sql, values).ExecuteReader();
                while (reader.Read())
                {
                    ScheduledRecording r = new ScheduledRecording();
                    // Convert.ToInt32 throws on DBNull, so these integer columns must not be NULL.
                    r.OID = Convert.ToInt32(reader["oid"]);
                    // DBNull.ToString() gives "", so a NULL text column reads as "".
                    r.Name = reader["name"].ToString();
                    r.ChannelOID = Convert.ToInt32(reader["channel_oid"]);
                    r.CaptureSourceOID = Convert.ToInt32(reader["capture_source_oid"]);
                    r.EventOID = Convert.ToInt32(reader["event_oid"]);
                    r.RecurrenceOID = Convert.ToInt32(reader["recurrence_oid"]);
                    // The stored time comes back without a kind and is labelled UTC, not
                    // converted, so Save must be given UTC times.
                    r.StartTime = DateTime.SpecifyKind(Convert.ToDateTime(reader["start_time"]), DateTimeKind.Utc);
                    r.EndTime = DateTime.SpecifyKind(Convert.ToDateTime(reader["end_time"]), DateTimeKind.Utc);
                    r.PrePadding = Convert.ToInt32(reader["pre_padding"]);
                    r.PostPadding = Convert.ToInt32(reader["post_padding"]);
                    // These casts do not check that the number is a defined enum value.
                    r.Quality = (RecordingQuality)Convert.ToInt32(reader["quality"]);
                    r.Status = (RecordingStatus)Convert.ToInt32(reader["status"]);
                    r.Filename = reader["filename"].ToString();
                    r.CachedEventDetails = reader["cached_event_details"].ToString();
                    r.FailureReason = reader["failure_reason"].ToString();
                    r.Red = reader["red"].ToString() == "Y";
                    r.Green = reader["green"].ToString() == "Y";
                    r.Yellow = reader["yellow"].ToString() == "Y";
                    r.Blue = reader["blue"].ToString() == "Y";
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
    }
}
