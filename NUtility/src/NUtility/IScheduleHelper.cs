using System;
using System.Collections.Generic;

namespace NUtility
{
    public interface IScheduleHelper
    {
        /// <summary>
        /// Times in UTC, padding in minutes. Null when the recording can't be scheduled.
        /// </summary>
        ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, RecordingQuality quality);

        void CancelRecording(ScheduledRecording recording);

        void DeleteRecording(ScheduledRecording recording);

        /// <summary>
        /// The recordings that overlap the given time on each capture source the channel uses,
        /// keyed by capture source name; only sources with overlaps are listed.
        /// </summary>
        Dictionary<string, List<ScheduledRecording>> GetConflicts(int channelOID, DateTime startTime, DateTime endTime);

        string GetServerStatus();

        /// <summary>
        /// The channels that capture source can add alongside what it already does, as
        /// &lt;Available&gt;&lt;ChannelOID&gt; XML; null when none.
        /// </summary>
        string GetMultiAvailable(int captureSourceOID);
    }
}
