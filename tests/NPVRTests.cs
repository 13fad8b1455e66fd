using System;
using System.Collections;
using System.IO;
using NEWA.RSS;
using NPVR.RSS;
using NUtility;
using Xunit;

namespace Tests
{
    public class NPVRTests
    {
        /// <summary>
        /// Every recording falls on the same 2030 UTC date, so only the hour tells them apart.
        /// </summary>
        private static ScheduledRecording Recording(string name, RecordingStatus status, int channelOID, int eventOID, int hour)
        {
            ScheduledRecording r = new ScheduledRecording();
            r.Name = name;
            r.Status = status;
            r.ChannelOID = channelOID;
            r.EventOID = eventOID;
            r.StartTime = new DateTime(2030, 1, 2, hour, 0, 0, DateTimeKind.Utc);
            return r;
        }

        [Fact]
        public void RecordingComparer_sorts_by_each_key_in_turn()
        {
            Data.Clear();
            Hashtable channels = new Hashtable();
            channels[1] = new Channel { OID = 1, Number = 40 };
            channels[2] = new Channel { OID = 2, Number = 7 };
            int withSubtitle = Data.Sql("insert into EPG_EVENT (channel_oid, title, subtitle, start_time, end_time) values (1, 'Zoo', 'Penguins', ?, ?)", DateTime.UtcNow, DateTime.UtcNow);
            int plain = Data.Sql("insert into EPG_EVENT (channel_oid, title, start_time, end_time) values (1, 'Zoo', ?, ?)", DateTime.UtcNow, DateTime.UtcNow);
            ScheduledRecording failed = Recording("a", RecordingStatus.Failed, 1, withSubtitle, 20);
            ScheduledRecording pending = Recording("b", RecordingStatus.Pending, 2, 0, 21);
            ScheduledRecording inProgress = Recording("c", RecordingStatus.InProgress, 3, plain, 19);
            ArrayList list = new ArrayList { failed, pending, inProgress };

            list.Sort(new RecordingComparer(new ArrayList { "status" }, channels));
            // Status orders Failed, then InProgress, then Pending.
            Assert.Equal(new object[] { failed, inProgress, pending }, list.ToArray());
            // Descending channel number puts 40 before 7. The in-progress recording's channel 3 is
            // absent from the table and sorts last.
            list.Sort(new RecordingComparer(new ArrayList { "channel desc" }, channels));
            Assert.Equal(new object[] { failed, pending, inProgress }, list.ToArray());
            list.Sort(new RecordingComparer(new ArrayList { "title", "datetime desc" }, channels));
            // Pending has no EPG event and comes first. The two "Zoo" events differ only by
            // subtitle, and the plain one comes first although it starts earlier, so "datetime
            // desc" never decides here.
            Assert.Equal(new object[] { pending, inProgress, failed }, list.ToArray());
        }

        [Fact]
        public void RecurringRecordingComparer_sorts_by_time_of_day_and_channel()
        {
            Hashtable channels = new Hashtable();
            channels[1] = new Channel { OID = 1, Number = 40 };
            // Morning is dated a year later but still sorts first, because "datetime" compares
            // time of day only.
            RecurringRecording morning = new RecurringRecording { EPGTitle = "B", ChannelOID = 1, StartTime = new DateTime(2031, 1, 1, 8, 0, 0) };
            RecurringRecording evening = new RecurringRecording { EPGTitle = "A", ChannelOID = 2, StartTime = new DateTime(2030, 1, 1, 21, 0, 0) };
            ArrayList list = new ArrayList { evening, morning };

            list.Sort(new RecurringRecordingComparer(new ArrayList { "datetime" }, channels));
            Assert.Equal(new object[] { morning, evening }, list.ToArray());
            list.Sort(new RecurringRecordingComparer(new ArrayList { "channel" }, channels));
            // Channel 2 is not in the table and sorts before channel 1.
            Assert.Equal(new object[] { evening, morning }, list.ToArray());
        }

        [Fact]
        public void Rfc822DateTime_reads_zones_as_UTC_and_writes_the_local_offset_in_any_culture()
        {
            Assert.Equal(new DateTime(2009, 1, 5, 14, 30, 0), Rfc822DateTime.FromString("Mon, 05 Jan 2009 14:30:00 GMT"));
            // EST is read as UTC-5, so 14:30 EST becomes 19:30.
            Assert.Equal(new DateTime(2009, 1, 5, 19, 30, 0), Rfc822DateTime.FromString("Mon, 05 Jan 2009 14:30:00 EST"));
            // Output carries the local offset as a sign and four digits.
            Assert.Matches(@"^Mon, 05 Jan 2009 14:30:00 [+-]\d{4}$", Rfc822DateTime.ToString(new DateTime(2009, 1, 5, 14, 30, 0)));

            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under de-DE, day and month names must stay English and parsing must still succeed.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.StartsWith("Mon, 05 Jan 2009 14:30:00 ", Rfc822DateTime.ToString(new DateTime(2009, 1, 5, 14, 30, 0)));
                Assert.Equal(new DateTime(2009, 1, 5, 14, 30, 0), Rfc822DateTime.FromString("Mon, 05 Jan 2009 14:30:00 GMT"));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
