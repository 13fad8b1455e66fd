/*
 * Orders RecurringRecording objects for sorting. Sort keys are tried in order, and each may end in
 * " desc" to reverse it. Channel numbers are looked up in the shared cache.
 */
using System;
using System.Collections;

using NUtility;

namespace NPVR.RSS {
    public class RecurringRecordingComparer : System.Collections.IComparer {
        IList sortKeys;
        Hashtable channelCache;
        
        public RecurringRecordingComparer(IList SortKeys, Hashtable ChannelCache) {
            this.sortKeys = SortKeys;
            channelCache = ChannelCache;
        }
        
        private IComparable getRecordingValue(Object obj, String key) {
            RecurringRecording rec = (RecurringRecording) obj;
            
            switch (key) {
                case "datetime":
                    // Only the time of day counts, so recordings at the same clock time tie
                    // whatever their dates.
                    return rec.StartTime.TimeOfDay.Ticks;
                case "channel":
                    // A channel missing from the cache sorts as 0.
                    Channel ch = (Channel) channelCache[rec.ChannelOID];
                    if (ch != null)
                        return ch.Number;
                    return 0;
                case "title":
                    return rec.EPGTitle;
            }
            // Keys other than these three, "status" included, give String.Empty for both sides, so
            // they tie and the next key decides.
            return String.Empty;
        }

        public int Compare(Object x, Object y) {
            for (int keyIndex=0; keyIndex<sortKeys.Count; keyIndex++) {
                String key = sortKeys[keyIndex].ToString();
                int factor=1;
                if (key.EndsWith(" desc")) {
                    key = key.Substring(0, key.Length - 5);
                    factor = -1;
                }
                
                int compareResult = getRecordingValue(x, key).CompareTo(getRecordingValue(y, key));
                
                if (compareResult != 0)
                    return compareResult * factor;
            }
            return 0;
        }
    }
}
