using System;
using System.Collections.Generic;
using System.IO;
using NUtility;
using Xunit;

namespace Tests
{
    public class ScheduleTests
    {
        public ScheduleTests()
        {
            Data.Clear();
            Data.AddChannel("News", 40, "IPTV", Path.Combine(Data.Root, "news.ts"));
        }

        [Fact]
        public void Schedules_a_one_off_recording_on_the_channel_number()
        {
            int exitCode;
            string output = Data.Run("Schedule", new string[] { "-channel", "40", "-start", "2030-1-2 20:00", "-minutes", "30", "-name", "The Zoo", "-pre", "1", "-post", "5" }, out exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("Recording successfully scheduled", output);
            ScheduledRecording recording = Assert.Single(ScheduledRecording.LoadAll(true));
            Assert.Equal("The Zoo", recording.Name);
            Assert.Equal(new DateTime(2030, 1, 2, 20, 0, 0).ToUniversalTime(), recording.StartTime);
            Assert.Equal(recording.StartTime.AddMinutes(30), recording.EndTime);
            Assert.Equal(1, recording.PrePadding);
            Assert.Equal(5, recording.PostPadding);
            Assert.StartsWith(Data.RecordingDirectory(), recording.Filename);
        }

        [Fact]
        public void Bad_input_gives_minus_one_and_no_arguments_minus_five()
        {
            int exitCode;
            Assert.Contains("Unable to find channel 99", Data.Run("Schedule", new string[] { "-channel", "99", "-start", "2030-1-2 20:00", "-minutes", "30" }, out exitCode));
            Assert.Equal(-1, exitCode);
            Assert.Contains("Either stop time or duration", Data.Run("Schedule", new string[] { "-channel", "40", "-start", "2030-1-2 20:00" }, out exitCode));
            Assert.Equal(-1, exitCode);
            Assert.Contains("Stop time must be after start time", Data.Run("Schedule", new string[] { "-channel", "40", "-start", "2030-1-2 20:00", "-stop", "2030-1-2 19:00" }, out exitCode));
            Assert.Equal(-1, exitCode);
            Assert.Contains("Failed to schedule recording.", Data.Run("Schedule", new string[] { "-channel", "40", "-start", "tomorrow", "-minutes", "30" }, out exitCode));
            Assert.Equal(-1, exitCode);
            Assert.Contains("Usage", Data.Run("Schedule", new string[0], out exitCode));
            Assert.Equal(-5, exitCode);
            Assert.Empty(ScheduledRecording.LoadAll());
        }

        [Fact]
        public void A_missing_start_is_reported_west_of_UTC()
        {
            int exitCode;
            string output = Data.RunProcess("Schedule", "TZ", "America/New_York", new string[] { "-channel", "40", "-minutes", "30" }, out exitCode);

            Assert.Contains("Start time was not specified", output);
            Assert.Equal(255, exitCode);
            Assert.Empty(ScheduledRecording.LoadAll());
        }

        [Fact]
        public void A_duration_counts_from_the_start_read_before_it()
        {
            int exitCode;
            Assert.Contains("Stop time must be after start time", Data.Run("Schedule", new string[] { "-channel", "40", "-minutes", "30", "-start", "2030-1-2 20:00" }, out exitCode));
            Assert.Equal(-1, exitCode);

            Data.Run("Schedule", new string[] { "-channel", "40", "-start", "2030-1-2 20:00", "-seconds", "90" }, out exitCode);
            Assert.Equal(0, exitCode);
            ScheduledRecording recording = Assert.Single(ScheduledRecording.LoadAll(true));
            Assert.Equal(90, (recording.EndTime - recording.StartTime).TotalSeconds);
        }

        [Fact]
        public void A_busy_capture_source_declines_with_minus_two()
        {
            int exitCode;
            Data.Run("Schedule", new string[] { "-channel", "40", "-start", "2030-1-2 20:00", "-minutes", "60" }, out exitCode);
            Assert.Equal(0, exitCode);

            Assert.Contains("Failed to schedule recording.", Data.Run("Schedule", new string[] { "-channel", "40", "-start", "2030-1-2 20:30", "-minutes", "60" }, out exitCode));
            Assert.Equal(-2, exitCode);

            Data.Run("Schedule", new string[] { "-channel", "40", "-start", "2030-1-2 21:00", "-minutes", "60" }, out exitCode);
            Assert.Equal(0, exitCode);
        }
    }
}
