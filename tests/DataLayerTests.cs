using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using NShared;
using NUtility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test sets up its own rows or settings, because the settings object and the data store
    /// are shared by the whole process.
    /// </summary>
    public class DataLayerTests
    {
        [Fact]
        public void Settings_keys_ignore_case_and_overrides_stay_in_the_process()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            // SetSetting writes to the settings file on disk, which is checked below; SetOverride
            // at 19 changes only the value seen in this process.
            settings.SetSetting("/Settings/Test/Count", 7);
            settings.SetOverride("/settings/test/name", "override");

            // The path is written in a different case from the one it was stored under, so the
            // lookup must ignore case.
            Assert.Equal(7, settings.GetSetting("/settings/TEST/count", 0));
            Assert.Equal("override", settings.GetSetting("/Settings/Test/Name", "default"));
            // A path that was never set returns the default passed in, here true.
            Assert.True(settings.GetSetting("/Settings/Test/Missing", true));
            Assert.Equal(5, settings.GetSetting("/Settings/Skin", 5));
            XmlDocument saved = new XmlDocument();
            // The file is read back from disk to tell a stored setting apart from an override.
            saved.Load(Path.Combine(Data.Directory, SettingsHelper.SettingsFileName));
            Assert.Equal("7", saved.SelectSingleNode("/Settings/Test/Count").InnerText);
            // The override must never reach the file.
            Assert.Null(saved.SelectSingleNode("/Settings/Test/Name"));
        }

        [Fact]
        public void An_event_reads_back_what_it_writes()
        {
            // The "&" and "<" in the text must survive XML escaping on the way out and back. The
            // unique id is null and must come back null, not as an empty string.
            EPGEvent e = new EPGEvent(3, "Zoo & Co", "Penguins", "Feeding <time>.", new DateTime(2030, 1, 2, 20, 0, 0, DateTimeKind.Utc), new DateTime(2030, 1, 2, 21, 0, 0, DateTimeKind.Utc), null);
            e.Genres.Add("Nature");
            e.Season = 2;
            e.Episode = 5;

            EPGEvent read = EPGEvent.Parse(e.ToXml());

            Assert.Equal("Zoo & Co", read.Title);
            Assert.Equal("Feeding <time>.", read.Description);
            Assert.Equal(e.StartTime, read.StartTime);
            // The UTC kind must be kept, not only the clock value.
            Assert.Equal(DateTimeKind.Utc, read.EndTime.Kind);
            Assert.Null(read.UniqueID);
            Assert.Equal(new List<string> { "Nature" }, read.Genres);
            Assert.Equal(5, read.Episode);
            // Empty input gives null rather than throwing.
            Assert.Null(EPGEvent.Parse(""));
        }

        [Fact]
        public void Conflicts_list_the_overlapping_recordings_of_each_capture_source()
        {
            // Clears out the channels and recordings left by earlier tests, so they don't show up
            // as conflicts.
            Data.Clear();
            int news = Data.AddChannel("News", 40, "IPTV", "/tmp/news.ts");
            int films = Data.AddChannel("Films", 41, "DVB-T", "514000");
            DateTime start = new DateTime(2030, 1, 2, 20, 0, 0, DateTimeKind.Utc);
            RecordingServiceProxy proxy = RecordingServiceProxy.GetInstance();
            // The 10 keeps the source busy past the end: 20:00-21:00 plus 10 minutes is busy until
            // 21:10. A query from 21:11 (start + 71 minutes) finds nothing, and one from 21:09
            // (start + 69 minutes) finds this recording.
            ScheduledRecording first = proxy.ScheduleRecording("First", news, start, start.AddHours(1), 0, 10, RecordingQuality.Standard);
            // Same times on a channel with another capture source, so it must not be listed among
            // the conflicts of "News".
            proxy.ScheduleRecording("Other source", films, start, start.AddHours(1), 0, 0, RecordingQuality.Standard);

            Assert.Empty(proxy.GetConflicts(news, start.AddMinutes(71), start.AddHours(2)));
            Dictionary<string, List<ScheduledRecording>> conflicts = proxy.GetConflicts(news, start.AddMinutes(69), start.AddHours(2));
            Assert.Equal(first.OID, Assert.Single(Assert.Single(conflicts).Value).OID);
            // Scheduling over a conflict returns null rather than a recording.
            Assert.Null(proxy.ScheduleRecording("Second", news, start.AddMinutes(30), start.AddHours(2), 0, 0, RecordingQuality.Standard));

            proxy.CancelRecording(first);
            // Once the blocking recording is cancelled, the same request succeeds.
            Assert.NotNull(proxy.ScheduleRecording("Second", news, start.AddMinutes(30), start.AddHours(2), 0, 0, RecordingQuality.Standard));
        }

        [Fact]
        public void Recurring_rules_schedule_coming_events_and_recordings_follow_moved_events()
        {
            Data.Clear();
            int news = Data.AddChannel("News", 40, "IPTV", "/tmp/news.ts");
            // Tomorrow at 20:00 UTC, so the matching event always lies in the future.
            DateTime start = DateTime.UtcNow.Date.AddDays(1).AddHours(20);
            // The rule title is lower case and the events say "The Zoo", so the match must ignore
            // case. The rule has an empty name, so the recording takes the event title (see 88).
            Data.Sql("insert into RECURRING_RECORDING (name, channel_oid, epg_title, start_time, end_time) values ('', ?, 'the zoo', ?, ?)", news, start, start.AddHours(1));
            // A past event with a matching title must not be scheduled.
            Data.Sql("insert into EPG_EVENT (channel_oid, title, start_time, end_time) values (?, 'The Zoo', ?, ?)", news, start.AddDays(-2), start.AddDays(-2).AddHours(1));
            // For an insert, Sql returns the new row's oid, which is compared with EventOID below.
            int coming = Data.Sql("insert into EPG_EVENT (channel_oid, title, unique_id, start_time, end_time) values (?, 'The Zoo', 'EP1', ?, ?)", news, start, start.AddHours(1));
            Data.Sql("insert into EPG_EVENT (channel_oid, title, start_time, end_time) values (?, 'News', ?, ?)", news, start.AddHours(1), start.AddHours(2));
            RecordingServiceProxy proxy = RecordingServiceProxy.GetInstance();

            // Run twice: the second run must not add a second recording for the same event.
            proxy.UpdateAllRecurringRecordings();
            proxy.UpdateAllRecurringRecordings();

            ScheduledRecording recording = Assert.Single(ScheduledRecording.LoadAll(true));
            Assert.Equal(coming, recording.EventOID);
            Assert.Equal("The Zoo", recording.Name);
            Assert.Equal("EP1", EPGEvent.Parse(recording.CachedEventDetails).UniqueID);

            // The event is replaced by a new row with the same unique id, starting 15 minutes
            // later. The recording must move to the new oid and time.
            Data.Sql("delete from EPG_EVENT where oid = ?", coming);
            int moved = Data.Sql("insert into EPG_EVENT (channel_oid, title, unique_id, start_time, end_time) values (?, 'The Zoo', 'EP1', ?, ?)", news, start.AddMinutes(15), start.AddMinutes(75));
            proxy.UpdateAllRecurringRecordings();
            recording = Assert.Single(ScheduledRecording.LoadAll(true));
            Assert.Equal(moved, recording.EventOID);
            Assert.Equal(start.AddMinutes(15), recording.StartTime);

            ScheduledRecording oneOff = ScheduledRecording.LoadByOID(recording.OID);
            // RecurrenceOID 0 turns it into a one-off recording, which UpdateOneOffRecordings must
            // also keep in step with its event.
            oneOff.RecurrenceOID = 0;
            oneOff.Save();
            Data.Sql("delete from EPG_EVENT where oid = ?", moved);
            int reloaded = Data.Sql("insert into EPG_EVENT (channel_oid, title, unique_id, start_time, end_time) values (?, 'The Zoo', 'EP1', ?, ?)", news, start.AddMinutes(30), start.AddMinutes(90));
            proxy.UpdateOneOffRecordings();
            oneOff = ScheduledRecording.LoadByOID(recording.OID);
            Assert.Equal(reloaded, oneOff.EventOID);
            // The end follows the moved event: start + 90 minutes.
            Assert.Equal(start.AddMinutes(90), oneOff.EndTime);
        }
    }
}
