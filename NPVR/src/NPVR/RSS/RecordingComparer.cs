/*
 * Orders ScheduledRecording objects for sorting by a list of sort keys, tried in order until one
 * of them tells the two apart. Each key names a field and may end in " desc" to reverse it.
 * getRecordingValue turns that field into a comparable value, using the shared channel cache to
 * look up channel numbers.
 */
using System;
using System.Collections;

using NUtility;

namespace NPVR.RSS {
    class RecordingComparer : System.Collections.IComparer {
        IList sortKeys;
        Hashtable channelCache;
        
        public RecordingComparer(IList SortKeys, Hashtable ChannelCache) {
            this.sortKeys = SortKeys;
            channelCache = ChannelCache;
        }
        
        /// <summary>
        /// Status is compared by its label text, so the order is alphabetical: Available, Conflict,
        /// Deleted, Failed, In Progress, Pending, Recurring. Unknown keys give String.Empty for
        /// both sides, so they tie.
        /// </summary>
        private IComparable getRecordingValue(Object obj, String key) {
            ScheduledRecording rec = (ScheduledRecording) obj;
            
            switch (key) {
                case "status":
                    switch (rec.Status) {
                        case RecordingStatus.Pending:
                            return "Pending";
                        case RecordingStatus.InProgress:
                            return "In Progress";
                        case RecordingStatus.Available:
                            return "Available";
                        case RecordingStatus.Failed:
                            return "Failed";
                        case RecordingStatus.Conflict:
                            return "Conflict";
                        case RecordingStatus.Recurring:
                            return "Recurring";
                        case RecordingStatus.Deleted:
                            return "Deleted";
                        default:
                            return "NONE!!";
                    }
                case "datetime":
                    // One-off recordings (RecurrenceOID 0) compare by full start ticks. Recurring
                    // ones compare by time of day only, so a 20:00 slot sorts after an 08:00 one
                    // whatever their dates.
                    if (rec.RecurrenceOID == 0)
                        return rec.StartTime.Ticks;
                    return rec.StartTime.TimeOfDay.Ticks;
                case "channel":
                    // A channel missing from the cache sorts as number 0.
                    Channel ch = (Channel) channelCache[rec.ChannelOID];
                    if (ch == null)
                        return 0;
                    return ch.Number;
                case "title":
                    // The event is loaded each time a value is requested, so each comparison on
                    // this key loads one event per side.
                    EPGEvent ev = EPGEvent.LoadByOID(rec.EventOID);
                    if (rec.RecurrenceOID == 0) {
                    if (ev == null)
                        return "Manual Recording";
                    if (ev.Subtitle.Length > 0)
                        return ev.Title + ": " + ev.Subtitle;
                    return ev.Title;
                    }
                    return rec.Name;
                default:
                    return String.Empty;
            }
        }

        public int Compare(Object x, Object y) {
            for (int keyIndex=0; keyIndex<sortKeys.Count; keyIndex++) {
                String key = sortKeys[keyIndex].ToString();
                int factor=1;
                // " desc" is five characters, so "title desc" becomes "title" with factor -1,
                // which flips the sign of the result.
                if (key.EndsWith(" desc")) {
                    key = key.Substring(0, key.Length - 5);
                    factor = -1;
                }
                
                int compareResult = getRecordingValue(x, key).CompareTo(getRecordingValue(y, key));
                
                if (compareResult != 0)
                    return compareResult * factor;
            }
            // Equal on every key, or no keys at all, gives 0.
            return 0;
        }
    }
}
