/*
 * Returns true at the first channel with exactly one IPTV mapping whose locator contains ".mp4" or
 * ".mkv", applying the on-demand browser's mapping and extension tests but not its group rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUtility;

namespace LandaRia.Utility {
    public class VODHelper {
        public static bool HasOnDemandChannels()
        {
            List<Channel> allChannels = Channel.LoadAll();
            Channel.LoadGroups(allChannels);

            foreach (Channel c in allChannels)
            {
                if (c.Mappings.Count != 1) continue;
                if (c.Mappings[0].ReadableType() != "IPTV") continue;
                List<string> groups = c.Groups;
                if(!c.Mappings[0].Locator.Contains(".mp4") && !c.Mappings[0].Locator.Contains(".mkv")) continue;

                return true;
            }
            return false;
        }
    }
}
