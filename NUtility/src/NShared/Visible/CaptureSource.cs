using System;
using System.Collections.Generic;
using System.Data.Common;
using NUtility;

namespace NShared.Visible
{
    /// <summary>
    /// A tuner or other source the recording service records from (CAPTURE_SOURCE).
    /// </summary>
    public class CaptureSource
    {
        public int OID { get; set; }
        public string Name { get; set; }
        public string RecorderType { get; set; }
        public bool Present { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// A DigitalRecorder for a source with a DIGITAL_RECORDER row, else null.
        /// </summary>
        public object Recorder { get; set; }

        /// <summary>
        /// One entry per capture source, in oid order. The left join yields one row per
        /// DIGITAL_RECORDER match, so a source with two recorder rows is listed twice.
        /// </summary>
        public static List<CaptureSource> LoadAll()
        {
            List<CaptureSource> list = new List<CaptureSource>();
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                DbDataReader reader = db.CreateCommand(connection, "select c.*, d.oid as digital_recorder_oid, d.device from CAPTURE_SOURCE c left join DIGITAL_RECORDER d on d.capture_source_oid = c.oid order by c.oid").ExecuteReader();
                while (reader.Read())
                {
                    CaptureSource c = new CaptureSource();
                    c.OID = Convert.ToInt32(reader["oid"]);
                    c.Name = reader["name"].ToString();
                    c.RecorderType = reader["recorder_type"].ToString();
                    // The flags are stored as integers, and any nonzero value counts as true.
                    c.Present = Convert.ToInt32(reader["present"]) != 0;
                    c.Enabled = Convert.ToInt32(reader["enabled"]) != 0;
                    // When no DIGITAL_RECORDER row joins, the left join gives DBNull here and
                    // Recorder stays null.
                    if (!(reader["digital_recorder_oid"] is DBNull))
                        c.Recorder = new DigitalRecorder { CaptureSourceOID = c.OID, Device = reader["device"].ToString() };
                    list.Add(c);
                }
                reader.Close();
            }
            finally
            {
                // Runs even when the query throws, so the connection always goes back to the
                // helper.
                db.FreeConnection(connection);
            }
            return list;
        }
    }
}
