using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Globalization;
using System.Net;
using System.Xml;
using NShared.Visible;
using NUtility;

namespace NShared
{
    /// <summary>
    /// The program's schedule helper. Scheduling is done here on the database; what only the
    /// recording service knows (its status, reload, tuner availability) is asked of it over HTTP
    /// at /Settings/Recording/ServerAddress and /Settings/Recording/ServerPort.
    /// </summary>
    public class RecordingServiceProxy : IScheduleHelper
    {
        /// <summary>
        /// Created once, when the class is first used.
        /// </summary>
        private static RecordingServiceProxy instance = new RecordingServiceProxy();

        public static RecordingServiceProxy GetInstance()
        {
            return instance;
        }

        public ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, RecordingQuality quality)
        {
            Channel channel = Channel.LoadByOID(channelOID);
            if (channel == null)
                return null;
            // Unnamed recordings become "Manual Recording". Null is returned for an unknown
            // channel or when no capture source is free.
            return Schedule(name ?? "Manual Recording", channel, startTime, endTime, prePadding, postPadding, quality, null, 0);
        }

        /// <summary>
        /// A pending recording is removed; one in progress ends now. The status is the database's.
        /// </summary>
        public void CancelRecording(ScheduledRecording recording)
        {
            // Reloaded by OID so the status tested is the stored one, not the caller's copy. A
            // recording no longer stored is ignored, as is any status other than InProgress or
            // Pending.
            if (recording == null || (recording = ScheduledRecording.LoadByOID(recording.OID)) == null)
                return;
            if (recording.Status == RecordingStatus.InProgress)
            {
                recording.EndTime = DateTime.UtcNow;
                // Without this, a recording with 10 minutes of post padding would run 10 minutes
                // past now.
                recording.PostPadding = 0;
                recording.Save();
            }
            else if (recording.Status == RecordingStatus.Pending)
            {
                DatabaseHelper db = DatabaseHelper.GetInstance();
                DbConnection connection = db.GetConnection();
                try
                {
                    db.CreateCommand(connection, "delete from SCHEDULED_RECORDING where oid = ?", recording.OID).ExecuteNonQuery();
                }
                finally
                {
                    db.FreeConnection(connection);
                }
            }
        }

        public void DeleteRecording(ScheduledRecording recording)
        {
            recording.Delete();
        }

        public Dictionary<string, List<ScheduledRecording>> GetConflicts(int channelOID, DateTime startTime, DateTime endTime)
        {
            Dictionary<string, List<ScheduledRecording>> conflicts = new Dictionary<string, List<ScheduledRecording>>();
            Channel channel = Channel.LoadByOID(channelOID);
            if (channel == null)
                return conflicts;
            // The given times are taken unpadded; ChooseSource pads them before the same check.
            List<ScheduledRecording> active = LoadActive();
            foreach (CaptureSource source in GetSources(channel))
            {
                List<ScheduledRecording> overlapping = Overlapping(active, source.OID, startTime, endTime);
                if (overlapping.Count > 0)
                    conflicts[source.Name] = overlapping;
            }
            return conflicts;
        }

        public string GetServerStatus()
        {
            return Request("status");
        }

        public void ReloadSchedule()
        {
            Request("reload");
        }

        public string GetMultiAvailable(int captureSourceOID)
        {
            string available = Request("multi?source=" + captureSourceOID);
            // An empty reply becomes null.
            return available == "" ? null : available;
        }

        /// <summary>
        /// Asks the service for live TV of the channel: the stream's file and the session's
        /// handle, or null and the reason.
        /// </summary>
        public string StartLiveTV(int channelOID, out int handle, out string error)
        {
            handle = 0;
            error = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                // Network errors and non-XML replies end up in error, like a refusal.
                doc.LoadXml(Request("live?channel=" + channelOID));
                // Any root other than LiveTV is a refusal whose text is the reason.
                if (doc.DocumentElement.Name != "LiveTV")
                {
                    error = doc.DocumentElement.InnerText;
                    return null;
                }
                // The handle travels as hex both ways: "1A" parses to 26, and StopLiveTV sends 26
                // back as "1A".
                handle = int.Parse(doc.DocumentElement.GetAttribute("handle"), NumberStyles.HexNumber);
                return doc.DocumentElement.GetAttribute("file");
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
        }

        public void StopLiveTV(int handle)
        {
            // Unlike StartLiveTV, this call does not catch network errors; they reach the caller.
            Request("livestop?handle=" + handle.ToString("X"));
        }

        /// <summary>
        /// Pending one-off recordings of a guide event follow that event when the guide moves it.
        /// </summary>
        public void UpdateOneOffRecordings()
        {
            FollowEvents(false);
        }

        /// <summary>
        /// Pending recordings of a guide event, one-off or of a rule, follow that event when the
        /// guide moves it, found again by its unique id when the guide replaced it.
        /// </summary>
        private void FollowEvents(bool ofRules)
        {
            foreach (ScheduledRecording recording in ScheduledRecording.LoadAll(true))
            {
                // Recordings with no event are skipped. ofRules picks either recordings of a rule
                // (RecurrenceOID not 0) or one-offs.
                if (recording.EventOID == 0 || (recording.RecurrenceOID != 0) != ofRules)
                    continue;
                EPGEvent e = EPGEvent.LoadByOID(recording.EventOID);
                // The event is gone or now on another channel, so it is looked up by the unique id
                // kept in the cached details, on the recording's channel.
                if (e == null || e.ChannelOID != recording.ChannelOID)
                {
                    EPGEvent cached = EPGEvent.Parse(recording.CachedEventDetails);
                    // Cleared so that an event that moved channel is not followed when no unique
                    // id match is found.
                    e = null;
                    if (cached != null && !string.IsNullOrEmpty(cached.UniqueID))
                    {
                        List<EPGEvent> found = LoadEvents("select * from EPG_EVENT where channel_oid = ? and unique_id = ?", recording.ChannelOID, cached.UniqueID);
                        e = found.Count > 0 ? found[0] : null;
                    }
                }
                if (e != null)
                    Follow(recording, e);
            }
        }

        /// <summary>
        /// Every rule gets a pending recording for each coming guide event that it matches;
        /// those it already has follow their events.
        /// </summary>
        public void UpdateAllRecurringRecordings()
        {
            FollowEvents(true);
            List<ScheduledRecording> existing = ScheduledRecording.LoadAll();
            foreach (RecurringRecording rule in RecurringRecording.LoadAll())
            {
                // Titles match without regard to case. A rule with ChannelOID 0 matches every
                // channel. Only events not yet ended count, in start order.
                List<EPGEvent> events = LoadEvents("select * from EPG_EVENT where lower(title) = lower(?) and (? = 0 or channel_oid = ?) and end_time > ? order by start_time",
                    rule.EPGTitle, rule.ChannelOID, rule.ChannelOID, DateTime.UtcNow);
                foreach (EPGEvent e in events)
                {
                    // Matching by event OID or by same channel and start keeps a second recording
                    // from being scheduled. A match that is no longer pending is left alone, not
                    // scheduled again.
                    ScheduledRecording recording = existing.Find(r => r.EventOID == e.OID || (r.ChannelOID == e.ChannelOID && r.StartTime == e.StartTime));
                    if (recording != null)
                    {
                        if (recording.Status == RecordingStatus.Pending)
                            Follow(recording, e);
                        continue;
                    }
                    Channel channel = Channel.LoadByOID(e.ChannelOID);
                    if (channel == null)
                        continue;
                    // A rule with an empty name takes each event's title.
                    ScheduledRecording scheduled = Schedule(rule.Name == "" ? e.Title : rule.Name, channel, e.StartTime, e.EndTime, rule.PrePadding, rule.PostPadding, rule.Quality, e, rule.OID);
                    if (scheduled != null)
                        existing.Add(scheduled);
                }
            }
        }

        private ScheduledRecording Schedule(string name, Channel channel, DateTime startTime, DateTime endTime, int prePadding, int postPadding, RecordingQuality quality, EPGEvent e, int recurrenceOID)
        {
            ScheduledRecording recording = new ScheduledRecording();
            recording.Name = name;
            recording.ChannelOID = channel.OID;
            recording.StartTime = startTime;
            recording.EndTime = endTime;
            recording.PrePadding = prePadding;
            recording.PostPadding = postPadding;
            recording.Quality = quality;
            recording.Status = RecordingStatus.Pending;
            recording.RecurrenceOID = recurrenceOID;
            recording.EventOID = e == null ? 0 : e.OID;
            // Cached details are always set, with a stand-alone event built from the recording
            // when there is no guide event.
            recording.CachedEventDetails = (e ?? new EPGEvent(channel.OID, name, "", "", startTime, endTime, null)).ToXml();
            // Nothing is saved when no source is free.
            if (!ChooseSource(recording))
                return null;
            recording.Save();
            return recording;
        }

        /// <summary>
        /// Gives the recording the first capture source of its channel that is free for its padded
        /// times, and its file name; false when none is free.
        /// </summary>
        public bool ChooseSource(ScheduledRecording recording)
        {
            Channel channel = Channel.LoadByOID(recording.ChannelOID);
            if (channel == null)
                return false;
            List<ScheduledRecording> active = LoadActive();
            CaptureSource free = null;
            foreach (CaptureSource source in GetSources(channel))
            {
                // The first free source in mapping order wins. Windows that only touch do not
                // clash: one ending at 21:00 with no post padding leaves a source free for one
                // starting at 21:00 with none.
                if (Overlapping(active, source.OID, recording.StartTime.AddMinutes(-recording.PrePadding), recording.EndTime.AddMinutes(recording.PostPadding)).Count == 0)
                {
                    free = source;
                    break;
                }
            }
            if (free == null)
                return false;

            // Defaults to the recordings folder under the data directory; the folder is created if
            // missing.
            string directory = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), "recordings"));
            Directory.CreateDirectory(directory);
            string fileName = recording.Name;
            // Invalid characters become '_': "A/B" on channel number 5 gives "A_B", then the local
            // start as yyyy-MM-dd HH-mm, then "5.ts".
            foreach (char c in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(c, '_');
            recording.CaptureSourceOID = free.OID;
            recording.Filename = Path.Combine(directory, fileName + " " + recording.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH-mm") + " " + channel.Number + ".ts");
            return true;
        }

        private void Follow(ScheduledRecording recording, EPGEvent e)
        {
            // A recording already matching its event is not saved again.
            if (recording.EventOID == e.OID && recording.StartTime == e.StartTime && recording.EndTime == e.EndTime)
                return;
            recording.EventOID = e.OID;
            recording.StartTime = e.StartTime;
            recording.EndTime = e.EndTime;
            recording.CachedEventDetails = e.ToXml();
            recording.Save();
        }

        /// <summary>
        /// The enabled, present capture sources that the channel is mapped to.
        /// </summary>
        private List<CaptureSource> GetSources(Channel channel)
        {
            List<CaptureSource> sources = new List<CaptureSource>();
            List<CaptureSource> all = CaptureSource.LoadAll();
            foreach (ChannelMapping mapping in channel.Mappings)
            {
                CaptureSource source = all.Find(s => s.OID == mapping.CaptureSourceOID);
                // A source mapped more than once, or disabled or absent, is added at most once or
                // not at all.
                if (source != null && source.Enabled && source.Present && !sources.Contains(source))
                    sources.Add(source);
            }
            return sources;
        }

        private List<ScheduledRecording> LoadActive()
        {
            return ScheduledRecording.LoadAll().FindAll(r => r.Status == RecordingStatus.Pending || r.Status == RecordingStatus.InProgress);
        }

        /// <summary>
        /// The recordings on the source whose padded times overlap the given ones.
        /// </summary>
        private List<ScheduledRecording> Overlapping(List<ScheduledRecording> recordings, int captureSourceOID, DateTime startTime, DateTime endTime)
        {
            // Both sides are padded, and the strict comparisons let back-to-back windows share a
            // source.
            return recordings.FindAll(r => r.CaptureSourceOID == captureSourceOID
                && r.StartTime.AddMinutes(-r.PrePadding) < endTime && r.EndTime.AddMinutes(r.PostPadding) > startTime);
        }

        private List<EPGEvent> LoadEvents(string sql, params object[] values)
        {
            List<EPGEvent> events = new List<EPGEvent>();
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                DbDataReader reader = db.CreateCommand(connection, sql, values).ExecuteReader();
                while (reader.Read())
                    events.Add(EPGEvent.FromDbReaderRow(reader));
                reader.Close();
            }
            finally
            {
                db.FreeConnection(connection);
            }
            return events;
        }

        private string Request(string path)
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            using (WebClient client = new WebClient())
            {
                // Defaults to localhost:8866. Network errors propagate to callers.
                return client.DownloadString("http://" + settings.GetSetting("/Settings/Recording/ServerAddress", "localhost") + ":"
                    + settings.GetSetting("/Settings/Recording/ServerPort", 8866) + "/" + path);
            }
        }
    }
}
