using System;
using System.Data.Common;
using NUtility;

namespace NShared
{
    /// <summary>
    /// Where playback of a file stopped (PLAYBACK_POSITION), in seconds, keyed by file name.
    /// </summary>
    public static class PlaybackPositionHelper
    {
        /// <summary>
        /// 0, with duration 0, when the file has no stored position.
        /// </summary>
        public static int GetPlaybackPosition(string filename, out int duration)
        {
            duration = 0;
            int position = 0;
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                // Only the first matching row is read.
                DbDataReader reader = db.CreateCommand(connection, "select position, duration from PLAYBACK_POSITION where filename = ?", filename).ExecuteReader();
                if (reader.Read())
                {
                    // Convert accepts whatever numeric type the provider returns; a value outside
                    // the int range throws.
                    position = Convert.ToInt32(reader["position"]);
                    duration = Convert.ToInt32(reader["duration"]);
                }
                reader.Close();
            }
            finally
            {
                // The connection goes back even when the query throws.
                db.FreeConnection(connection);
            }
            return position;
        }

        /// <summary>
        /// When the file was last played; DateTime.MinValue when never.
        /// </summary>
        public static DateTime GetLastPlaybackDate(string filename)
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                object value = db.CreateCommand(connection, "select last_played from PLAYBACK_POSITION where filename = ?", filename).ExecuteScalar();
                // Stored in UTC by StorePlaybackPosition and returned in local time.
                return value == null ? DateTime.MinValue : Convert.ToDateTime(value).ToLocalTime();
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }

        public static void StorePlaybackPosition(string filename, int position, int duration)
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                // Replaces an earlier row for the file only where filename is a key of the table.
                // last_played is always written in UTC.
                db.CreateCommand(connection, "insert or replace into PLAYBACK_POSITION (filename, position, duration, last_played) values (?, ?, ?, ?)",
                    filename, position, duration, DateTime.UtcNow).ExecuteNonQuery();
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }

        public static void DeletePlaybackPosition(string filename)
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                db.CreateCommand(connection, "delete from PLAYBACK_POSITION where filename = ?", filename).ExecuteNonQuery();
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }
    }
}
