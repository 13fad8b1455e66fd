using System;
using System.Collections.Generic;
using System.Linq;
using NShared.Visible;
using NUtility;
using System.Xml;

namespace LandaRia.Players
{
    public class AvailableLiveChannelHelper
    {
        /// <summary>
        /// These are static, so one cache is shared by every caller and every handle.
        /// </summary>
        private static string lastServerStatusXml = null;
        private static List<Channel> lastChannelList = null;

        public static List<Channel> GetAvailableChannels(int existingHandle, out bool reloaded, out bool reducedList)
         {
             reloaded = false;
             reducedList = false;
             // The full list is loaded first so it can be returned if the server call, parsing or
             // a lookup throws.
             List<Channel> channelList = Channel.LoadAll(); // start with all of them
            try
            {
                XmlDocument xml = new XmlDocument();
                string serverStatus = ScheduleHelperFactory.GetScheduleHelper().GetServerStatus();
                Logger.Debug("GetServerStatus() returns: \n" + serverStatus);
                // Our own LiveTV element is cut out of the raw XML before parsing. Otherwise our
                // session would count as a busy tuner and shrink the list against ourselves.
                if (0 != existingHandle)
                {
                    // remove the existing handle if present, because it's possible we started this LiveTV after the handle was stored
                    string handleStr = "<LiveTV handle=\"" + existingHandle.ToString("X") + "\"";
                    if (serverStatus.Contains(handleStr))
                    {
                        int iPos = serverStatus.IndexOf(handleStr);
                        string firstHalf = serverStatus.Substring(0, iPos);
                        string secondHalf = serverStatus.Substring(iPos);
                        string terminator = "</LiveTV>";
                        int iSecondPos = secondHalf.IndexOf(terminator);
                        firstHalf += secondHalf.Substring(iSecondPos + terminator.Length);
                        serverStatus = firstHalf;
                    }
                }
                // This summary lists each device's recordings and other live sessions. It is
                // compared with the previous call to skip the analysis when nothing changed.
                string summary = "";
                xml.LoadXml(serverStatus);
                XmlNodeList captureSources = xml.SelectNodes("/Status/Device");
                foreach (XmlNode source in captureSources)
                {
                    int oid = Int32.Parse(source.Attributes["oid"].InnerText);
                    summary += "CaptureSource:" + oid;
                    foreach (XmlNode r in source.SelectNodes("Recording"))
                    {
                        summary += "\r\n" + r.InnerXml;
                    }
                    foreach (XmlNode r in source.SelectNodes("LiveTV"))
                    {
                        if ((0 == existingHandle) || (r.Attributes["handle"].InnerText != existingHandle.ToString("X")))
                        {
                            summary += "\r\n" + r.InnerXml;
                        }
                    }
                    summary += "\r\n\r\n";
                    // From here on serverStatus holds this text summary rather than the XML, and
                    // it becomes the cache key. captureSources still points into the parsed
                    // document, so the later loops read the real XML.
                    serverStatus = summary;
                }
                if (serverStatus == lastServerStatusXml)
                {
                    // Here reloaded stays false, telling the caller that the list did not change
                    // since the last call.
                    return lastChannelList; // if the server status hasn't changed, don't bother doing all the analysis again
                }
                reloaded = true;
                // The capture source OID is taken from the upper 16 bits of the handle, so a
                // handle of 0x00050003 belongs to source 5. A handle of 0 gives source 0, so every
                // device is treated as another tuner.
                int existingCaptureSourceOID = (existingHandle >> 16);
                bool trimChannels = false;
                // but first let's see if there are any recordings.
                foreach (XmlNode source in captureSources)
                {
                    int oid = Int32.Parse(source.Attributes["oid"].InnerText);
                    if (oid == existingCaptureSourceOID)
                    {
                        // this is our source, see if there's more than one recording
                        XmlNodeList recordings = source.SelectNodes("Recording");
                        if (recordings.Count > 0)
                        {
                            // there is at least one recording playing at the present time, so trim the channels
                            trimChannels = true;
                            // One busy tuner is enough to need the reduced list, so the scan stops
                            // early.
                            break;
                        }
                    }
                    else
                    {
                        // other tuners are only available for multi
                        if ((source.SelectSingleNode("Recording") != null) || (source.SelectSingleNode("LiveTV") != null))
                        {
                            // this tuner is recording or playing at the present time, so trim the channels
                            trimChannels = true;
                            break;
                        }
                    }
                }
                if (trimChannels)
                {
                    reducedList = true;  // we need to trim the channel list from what is generally available
                    // The key is the channel number, so a number carried by several sources
                    // appears once, in ascending order.
                    SortedDictionary<int, Channel> channelNumbers = new SortedDictionary<int, Channel>(); // to make sure they are unique by number and in numeric order
                    List<CaptureSource> captureSourceList = CaptureSource.LoadAll();
                    Dictionary<int, CaptureSource> captureDict = new Dictionary<int, CaptureSource>();
                    foreach (CaptureSource c in captureSourceList)
                    {
                        captureDict[c.OID] = c;
                    }
                    foreach (XmlNode source in captureSources)
                    {
                        int oid = Int32.Parse(source.Attributes["oid"].InnerText);
                        // A device that CaptureSource.LoadAll does not return throws
                        // KeyNotFoundException here. The catch then returns the full channel list
                        // without updating the cache.
                        if (captureDict[oid].Present && captureDict[oid].Enabled)
                        {
                            if (oid == existingCaptureSourceOID)
                            {
                                // this is our source, see if there's more than one recording
                                XmlNodeList recordings = source.SelectNodes("Recording");
                                // Our tuner is shared if it also records, or if it shows more than
                                // one live session. Only channels the server reports as reachable
                                // alongside the current use are then added.
                                if ((0 < recordings.Count) || (1 < source.SelectNodes("LiveTV").Count))
                                {
                                    string availStr = ScheduleHelperFactory.GetScheduleHelper().GetMultiAvailable(oid);
                                    // A null answer means this source adds no channels at all.
                                    if (null != availStr)
                                    {
                                        XmlDocument availDoc = new XmlDocument();
                                        availDoc.LoadXml(availStr);
                                        XmlNodeList availList = availDoc.SelectNodes("/Available/ChannelOID");
                                        foreach (XmlNode av in availList)
                                        {
                                            int channelOID = Int32.Parse(av.InnerText);
                                            Channel ch = Channel.LoadByOID(channelOID);
                                            // In the shared-tuner branches the first channel seen
                                            // with a given number is kept. In the idle branches a
                                            // later source overwrites it.
                                            if (!channelNumbers.ContainsKey(ch.Number))
                                            {
                                                channelNumbers[ch.Number] = ch;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // this source is only watching our live TV, add all the channels in the list for this source
                                    List<Channel> chList = Channel.LoadForCaptureSource(oid);
                                    foreach (Channel ch in chList)
                                    {
                                        channelNumbers[ch.Number] = ch;
                                    }
                                }
                            }
                            else
                            {
                                // other tuners are only available for multi
                                if ((source.SelectSingleNode("Recording") != null) || (source.SelectSingleNode("LiveTV") != null))
                                {
                                    string availStr = ScheduleHelperFactory.GetScheduleHelper().GetMultiAvailable(oid);
                                    if (null != availStr)
                                    {
                                        XmlDocument availDoc = new XmlDocument();
                                        availDoc.LoadXml(availStr);
                                        XmlNodeList availList = availDoc.SelectNodes("/Available/ChannelOID");
                                        foreach (XmlNode av in availList)
                                        {
                                            int channelOID = Int32.Parse(av.InnerText);
                                            Channel ch = Channel.LoadByOID(channelOID);
                                            if (!channelNumbers.ContainsKey(ch.Number))
                                            {
                                                channelNumbers[ch.Number] = ch;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // this source is idle, add all the channels in the list for this source
                                    List<Channel> chList = Channel.LoadForCaptureSource(oid);
                                    foreach (Channel ch in chList)
                                    {
                                        channelNumbers[ch.Number] = ch;
                                    }
                                }
                            }
                        }
                    }
                    // now put them back into a list to use
                    channelList = new List<Channel>();
                    // SortedDictionary keys come out in ascending order, so the rebuilt list is
                    // sorted by channel number.
                    foreach (int channelNumber in channelNumbers.Keys)
                    {
                        channelList.Add(channelNumbers[channelNumber]);
                    }
                }
                // The cache is written only after a full successful pass, so a failure never
                // stores a partial list.
                lastChannelList = channelList;
                lastServerStatusXml = serverStatus;
            }
            catch (Exception)
            {
                // if the server is offline or something goes wrong, we will just return the full channel list.
            }
            return channelList;
        }
    }
}
