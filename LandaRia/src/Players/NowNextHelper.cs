/*
 * Keeps a per-channel cache, keyed by channel OID, of the EPG event airing at a given time and the
 * one after it, read from the EPG_EVENT table through DatabaseHelper. Each call first drops a
 * cached event that no longer covers the requested time. It then reloads from the database only if
 * no channel query has been made in the last five seconds. Finally it answers from the cache. The
 * three dictionaries are shared state that every call reads and updates.
 */
#pragma warning disable 1718
namespace LandaRia.Players
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using NUtility;
    using System.Data;
    using System.Windows.Forms;
    using System.Data.Common;

    public class NowNextHelper
    {
        /// <summary>
        /// Event found airing at the requested time for each channel; evicted together with its
        /// nextList entry once it stops covering the time asked about.
        /// </summary>
        private Dictionary<int, EPGEvent> nowList = new Dictionary<int, EPGEvent>();
        /// <summary>
        /// Following event per channel; only looked up when a now event was found, so a channel
        /// with no next stays without one until its now entry is evicted.
        /// </summary>
        private Dictionary<int, EPGEvent> nextList = new Dictionary<int, EPGEvent>();
        /// <summary>
        /// Time of the last query per channel, stamped whether the query found rows, found nothing
        /// or threw; used to limit queries to one every five seconds.
        /// </summary>
        private Dictionary<int, DateTime> lastLoadAttempt = new Dictionary<int, DateTime>();

        /// <summary>
        /// Returns the airing event or null, with the following event (or null) in next; both can
        /// come from the cache without touching the database.
        /// </summary>
        public EPGEvent GetCachedNow(DateTime atTime, Channel channel, out EPGEvent next)
        {
            EPGEvent retVal = null;

            next = null;

            // Check if we have anything cached
            if (this.nowList.ContainsKey(channel.OID))
            {
                // If the cached event is no longer now, remove the now/next events from the cache so they get reloaded
                if (this.nowList[channel.OID].EndTime < atTime
                    || this.nowList[channel.OID].StartTime > atTime)
                {
                    this.nowList.Remove(channel.OID);
                    this.nextList.Remove(channel.OID);
                }
            }

            if (!this.nowList.ContainsKey(channel.OID))
            {
                // Throttle uses the wall clock, not atTime: if a query at 20:00:00 found nothing,
                // calls until 20:00:05 return null without querying.
                if (!this.lastLoadAttempt.ContainsKey(channel.OID) || this.lastLoadAttempt[channel.OID] < DateTime.Now.AddSeconds(-5))
                {
                    DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
                    DbConnection dbConnection = dbHelper.GetConnection();
                    DbCommand dbCommand = null;
                    DbDataReader dbReader = null;

                    try
                    {
                        // Values are set by index in the order the parameters are added below,
                        // matching the three positional placeholders.
                        dbCommand = dbHelper.CreateCommand(dbConnection,
                            "select * from EPG_EVENT where start_time<? and end_time>? and channel_oid=?");
                        dbCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@start_time", DbType.DateTime));
                        dbCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@end_time", DbType.DateTime));
                        dbCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                        // Rebuilding the DateTime drops milliseconds; both bounds get the same
                        // instant, so only events with start before and end after it match, not
                        // one starting exactly then.
                        dbCommand.Parameters[0].Value = new DateTime(atTime.Year, atTime.Month, atTime.Day, atTime.Hour, atTime.Minute, atTime.Second);
                        dbCommand.Parameters[0].DbType = DbType.DateTime;
                        dbCommand.Parameters[1].Value = new DateTime(atTime.Year, atTime.Month, atTime.Day, atTime.Hour, atTime.Minute, atTime.Second);
                        dbCommand.Parameters[1].DbType = DbType.DateTime;
                        dbCommand.Parameters[2].Value = channel.OID;
                        dbCommand.Parameters[2].DbType = DbType.Int32;

                        dbReader = dbCommand.ExecuteReader();

                        // Only the first row is used; if several rows match, the database's row
                        // order decides which one.
                        if (dbReader.Read())
                        {
                            string title = dbReader.GetString(dbReader.GetOrdinal("title"));
                            string subtitle = dbReader.GetString(dbReader.GetOrdinal("subtitle"));
                            string description = dbReader.GetString(dbReader.GetOrdinal("description"));
                            DateTime startTime = dbReader.GetDateTime(dbReader.GetOrdinal("start_time"));
                            DateTime endTime = dbReader.GetDateTime(dbReader.GetOrdinal("end_time"));
                            string id = dbReader.GetString(dbReader.GetOrdinal("unique_id"));

                            retVal = new EPGEvent(channel.OID, title, subtitle, description, startTime, endTime, id);
                            retVal.OID = dbReader.GetInt32(dbReader.GetOrdinal("oid"));
                            // Cached before the next lookup, so a failure there still leaves the
                            // now event cached.
                            this.nowList[channel.OID] = retVal;
                        }
                        dbReader.Close();

                        if (retVal != null)
                        {
                            // The next event is found by probing one minute after now ends: now
                            // ending 21:00 probes 21:01:00, which matches an event running
                            // 21:00–21:30 but not one starting exactly at 21:01.
                            DateTime shortlyAfterEnd = retVal.EndTime.AddMinutes(1);

                            // Same command is reused; the channel parameter keeps its earlier
                            // value.
                            dbCommand.Parameters[0].Value = new DateTime(shortlyAfterEnd.Year, shortlyAfterEnd.Month, shortlyAfterEnd.Day, shortlyAfterEnd.Hour, shortlyAfterEnd.Minute, shortlyAfterEnd.Second);
                            dbCommand.Parameters[0].DbType = DbType.DateTime;
                            dbCommand.Parameters[1].Value = new DateTime(shortlyAfterEnd.Year, shortlyAfterEnd.Month, shortlyAfterEnd.Day, shortlyAfterEnd.Hour, shortlyAfterEnd.Minute, shortlyAfterEnd.Second);
                            dbCommand.Parameters[1].DbType = DbType.DateTime;

                            dbReader = dbCommand.ExecuteReader();

                            if (dbReader.Read())
                            {
                                string title = dbReader.GetString(dbReader.GetOrdinal("title"));
                                string subtitle = dbReader.GetString(dbReader.GetOrdinal("subtitle"));
                                string description = dbReader.GetString(dbReader.GetOrdinal("description"));
                                DateTime startTime = dbReader.GetDateTime(dbReader.GetOrdinal("start_time"));
                                DateTime endTime = dbReader.GetDateTime(dbReader.GetOrdinal("end_time"));
                                string id = dbReader.GetString(dbReader.GetOrdinal("unique_id"));

                                next = new EPGEvent(channel.OID, title, subtitle, description, startTime, endTime, id);
                                next.OID = dbReader.GetInt32(dbReader.GetOrdinal("oid"));
                                this.nextList[channel.OID] = next;
                            }
                            dbReader.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and not rethrown, so the method still returns whatever
                        // the cache holds.
                        Logger.Error("Unexpected error loading now/next: " + ex.ToString());
                        if (dbReader != null)
                        {
                            dbReader.Close();
                        }
                        if (dbCommand != null)
                        {
                            dbCommand.Dispose();
                        }
                    }
                    // Runs on both success and failure paths, so a failing query is also
                    // throttled.
                    dbHelper.FreeConnection(dbConnection);
                    this.lastLoadAttempt[channel.OID] = DateTime.Now;
                }
            }

            // Final answer always comes from the cache, covering both freshly loaded and throttled
            // calls.
            if (this.nowList.ContainsKey(channel.OID))
            {
                retVal = this.nowList[channel.OID];
            }
            if (this.nextList.ContainsKey(channel.OID))
            {
                next = this.nextList[channel.OID];
            }

            return retVal;
        }
    }
}

#pragma warning restore 1718
