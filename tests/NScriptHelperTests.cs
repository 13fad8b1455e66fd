using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NShared;
using NUtility;
using Xunit;

namespace Tests
{
    public class NScriptHelperTests
    {
        private int channel;
        private ScheduledRecording completed;

        /// <summary>
        /// Each test gets fresh data and one completed recording with two genres.
        /// </summary>
        public NScriptHelperTests()
        {
            Data.Clear();
            channel = Data.AddChannel("News", 40, "IPTV", Path.Combine(Data.Root, "news.ts"));
            EPGEvent e = new EPGEvent(channel, "The Zoo", "Penguins", "Feeding time.", DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1), "EP0001");
            e.Genres.Add("Nature");
            e.Genres.Add("Family");
            completed = AddRecording("The Zoo", RecordingStatus.Available, e.ToXml(), -2);
        }

        private ScheduledRecording AddRecording(string name, RecordingStatus status, string details, int hoursFromNow)
        {
            ScheduledRecording recording = new ScheduledRecording();
            recording.Name = name;
            recording.ChannelOID = channel;
            recording.Status = status;
            recording.StartTime = DateTime.UtcNow.AddHours(hoursFromNow);
            recording.EndTime = recording.StartTime.AddHours(1);
            recording.Filename = Path.Combine(Data.RecordingDirectory(), name + ".ts");
            recording.CachedEventDetails = details;
            // Each recording gets a real file so lookups, rename and delete find one on disk.
            File.WriteAllText(recording.Filename, "video");
            recording.Save();
            return recording;
        }

        [Fact]
        public void Prints_one_event_field_of_the_recording_with_that_file()
        {
            // The name is upper-cased, so lookup by file name must match regardless of case.
            string file = completed.Filename.ToUpper();
            Assert.Equal("The Zoo", Data.Run("NScriptHelper", "-title", file).Trim());
            Assert.Equal("Penguins", Data.Run("NScriptHelper", "-subtitle", file).Trim());
            Assert.Equal("Feeding time.", Data.Run("NScriptHelper", "-description", file).Trim());
            Assert.Equal("EP0001", Data.Run("NScriptHelper", "-uniqueid", file).Trim());
            // Only the first of the two genres is printed.
            Assert.Equal("Nature", Data.Run("NScriptHelper", "-genre", file).Trim());
            // An unknown file prints nothing at all. A recording without event details prints an
            // empty line instead.
            Assert.Equal("", Data.Run("NScriptHelper", "-title", "/no/such/file.ts"));

            ScheduledRecording manual = AddRecording("Manual", RecordingStatus.Available, "", -3);
            Assert.Equal(Environment.NewLine, Data.Run("NScriptHelper", "-title", manual.Filename));
        }

        [Fact]
        public void Lists_pending_recordings()
        {
            ScheduledRecording pending = AddRecording("Later", RecordingStatus.Pending, "", 2);

            // Columns are tab separated: OID, channel number, local start time, name.
            string line = pending.OID + "\t40\t" + pending.StartTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss") + "\tLater";
            Assert.Equal(line + Environment.NewLine, Data.Run("NScriptHelper", "-pending"));
        }

        [Fact]
        public void Cancels_a_pending_recording()
        {
            ScheduledRecording pending = AddRecording("Later", RecordingStatus.Pending, "", 2);

            // An unknown OID must leave every recording in place.
            Data.Run("NScriptHelper", "-cancel", "99999");
            Data.Run("NScriptHelper", "-cancel", pending.OID.ToString());

            Assert.Null(ScheduledRecording.LoadByOID(pending.OID));
            Assert.NotNull(ScheduledRecording.LoadByOID(completed.OID));
        }

        [Fact]
        public void Rename_moves_the_file_name_and_the_playback_position()
        {
            PlaybackPositionHelper.StorePlaybackPosition(completed.Filename, 120, 3600);
            string renamed = Path.Combine(Data.RecordingDirectory(), "renamed.ts");

            Data.Run("NScriptHelper", "-rename", completed.Filename, renamed);

            Assert.Equal(renamed, ScheduledRecording.LoadByOID(completed.OID).Filename);
            int duration;
            Assert.Equal(120, PlaybackPositionHelper.GetPlaybackPosition(renamed, out duration));
            Assert.Equal(3600, duration);
            Assert.Equal(0, PlaybackPositionHelper.GetPlaybackPosition(completed.Filename, out duration));
            // Rename is expected to leave this setting at "false".
            Assert.Equal("false", SettingsHelper.GetInstance().GetSetting("/Settings/Recording/AutoRemoveMissingRecordings", ""));
        }

        [Fact]
        public void Delete_removes_the_recording_and_its_file()
        {
            // A file with no recording must delete nothing.
            Data.Run("NScriptHelper", "-delete", "/no/such/file.ts", "x");
            Assert.NotNull(ScheduledRecording.LoadByOID(completed.OID));

            Data.Run("NScriptHelper", "-delete", completed.Filename, "x");

            Assert.Null(ScheduledRecording.LoadByOID(completed.OID));
            Assert.False(File.Exists(completed.Filename));
            // Delete records the file name and the event's unique id in RECENTLY_DELETED.
            Assert.Equal(1, Data.Sql("select count(*) from RECENTLY_DELETED where filename = ? and unique_id = 'EP0001'", completed.Filename));
        }

        [Fact]
        public void Isrecording_sees_a_recording_in_progress()
        {
            Assert.Equal("NOT RECORDING", Data.Run("NScriptHelper", "-isrecording").Trim());

            AddRecording("Now", RecordingStatus.InProgress, "", 0);

            Assert.Equal("RECORDING", Data.Run("NScriptHelper", "-isrecording").Trim());
        }

        [Fact]
        public void Isinuse_asks_the_recording_service()
        {
            // The port is free, so the first query meets no service and must still answer NOT
            // RECORDING.
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ServerPort", Data.FreePort());
            Assert.Equal("NOT RECORDING", Data.Run("NScriptHelper", "-isinuse").Trim());

            RecordingService.RecordingService service = Data.StartRecordingService();
            try
            {
                Assert.Equal("NOT RECORDING", Data.Run("NScriptHelper", "-isinuse").Trim());
                AddRecording("Later", RecordingStatus.Pending, "", 2);
                // A pending recording does not count as in use.
                Assert.Equal("NOT RECORDING", Data.Run("NScriptHelper", "-isinuse").Trim());
                ScheduledRecording now = AddRecording("Now", RecordingStatus.InProgress, "", 0);
                // The in-progress recording is given the capture source mapped to its channel
                // before the service reports RECORDING.
                now.CaptureSourceOID = Data.Sql("select capture_source_oid from CHANNEL_MAPPING where channel_oid = ?", channel);
                now.Save();
                Assert.Equal("RECORDING", Data.Run("NScriptHelper", "-isinuse").Trim());
            }
            finally
            {
                service.Stop();
            }
        }
    }
}
