using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using NUtility;

namespace LandaRia
{
    /// <summary>
    /// The scheduled and recurring recordings in one XML file, RecordingsExport.xml in the data
    /// directory. Channels are named by name and number, so an import finds them in another
    /// database. interactive: the outcome is shown in a message box.
    /// </summary>
    public static class ExportImport
    {
        public const string ExportFileName = "RecordingsExport.xml";

        public static void ExportRecordings(bool interactive)
        {
            Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
            foreach (Channel c in Channel.LoadAll())
                channels[c.OID] = c;
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("Recordings"));
            List<RecurringRecording> rules = RecurringRecording.LoadAll();
            foreach (RecurringRecording r in rules)
            {
                XmlElement e = Add(root, "RecurringRecording", channels, r.ChannelOID, r.Name, r.StartTime, r.EndTime, r.PrePadding, r.PostPadding, r.Quality);
                // The rule's OID goes out so that the recurrence attribute of scheduled recordings
                // can be relinked on import.
                e.SetAttribute("id", r.OID.ToString());
                e.SetAttribute("epgTitle", r.EPGTitle);
            }
            List<ScheduledRecording> recordings = ScheduledRecording.LoadAll();
            foreach (ScheduledRecording r in recordings)
            {
                XmlElement e = Add(root, "ScheduledRecording", channels, r.ChannelOID, r.Name, r.StartTime, r.EndTime, r.PrePadding, r.PostPadding, r.Quality);
                // This is the OID of this database; an import maps it through the rules' id
                // attributes.
                e.SetAttribute("recurrence", r.RecurrenceOID.ToString());
                e.SetAttribute("status", ((int)r.Status).ToString());
                e.SetAttribute("filename", r.Filename);
                e.SetAttribute("event", r.CachedEventDetails);
            }
            string file = Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), ExportFileName);
            doc.Save(file);
            Tell(interactive, "Exported " + recordings.Count + " recordings and " + rules.Count + " recurring recordings to " + file);
        }

        /// <summary>
        /// Adds the file's recordings that the database lacks: a recurring recording is there when
        /// one has its title and channel, a scheduled one when one has its name, channel and start.
        /// Recordings of a channel this database lacks are skipped; a pending one gets a free capture
        /// source and its file name as when it is scheduled, and is skipped when none is free.
        /// </summary>
        public static void ImportRecordings(string file, bool interactive)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(file);
            }
            catch (Exception e)
            {
                Tell(interactive, "Unable to read " + file + ": " + e.Message, true);
                return;
            }
            // Only a file whose root is Recordings is read.
            if (doc.DocumentElement.Name != "Recordings")
            {
                Tell(interactive, file + " is not an export of recordings", true);
                return;
            }

            List<Channel> channels = Channel.LoadAll();
            List<RecurringRecording> rules = RecurringRecording.LoadAll();
            Dictionary<string, int> ruleOIDs = new Dictionary<string, int>();
            int added = 0;
            foreach (XmlElement e in doc.SelectNodes("/Recordings/RecurringRecording"))
            {
                int channelOID;
                if (!FindChannel(e, channels, out channelOID))
                    continue;
                string title = e.GetAttribute("epgTitle");
                // A rule matches on EPG title and channel only; its name, times and padding are
                // not compared.
                RecurringRecording rule = rules.Find(r => r.EPGTitle == title && r.ChannelOID == channelOID);
                if (rule == null)
                {
                    rule = new RecurringRecording();
                    rule.Name = e.GetAttribute("name");
                    rule.ChannelOID = channelOID;
                    rule.EPGTitle = title;
                    rule.StartTime = Time(e, "start");
                    rule.EndTime = Time(e, "end");
                    rule.PrePadding = Int(e, "prePadding");
                    rule.PostPadding = Int(e, "postPadding");
                    rule.Quality = (RecordingQuality)Int(e, "quality");
                    rule.Save();
                    rules.Add(rule);
                    added++;
                }
                // Maps the file's rule id to this database's OID, whether the rule was found or
                // added, so scheduled recordings can be linked to it.
                ruleOIDs[e.GetAttribute("id")] = rule.OID;
            }

            List<ScheduledRecording> recordings = ScheduledRecording.LoadAll();
            foreach (XmlElement e in doc.SelectNodes("/Recordings/ScheduledRecording"))
            {
                int channelOID;
                if (!FindChannel(e, channels, out channelOID))
                    continue;
                string name = e.GetAttribute("name");
                DateTime start = Time(e, "start");
                // Recordings added from this file join the list, so duplicates within the file are
                // skipped too.
                if (recordings.Exists(r => r.Name == name && r.ChannelOID == channelOID && r.StartTime == start))
                    continue;
                ScheduledRecording recording = new ScheduledRecording();
                recording.Name = name;
                recording.ChannelOID = channelOID;
                recording.StartTime = start;
                recording.EndTime = Time(e, "end");
                recording.PrePadding = Int(e, "prePadding");
                recording.PostPadding = Int(e, "postPadding");
                recording.Quality = (RecordingQuality)Int(e, "quality");
                recording.Status = (RecordingStatus)Int(e, "status");
                recording.Filename = e.GetAttribute("filename");
                recording.CachedEventDetails = e.GetAttribute("event");
                int ruleOID;
                // An unknown or missing recurrence id leaves ruleOID at 0.
                ruleOIDs.TryGetValue(e.GetAttribute("recurrence"), out ruleOID);
                recording.RecurrenceOID = ruleOID;
                // Only pending recordings need a capture source; recordings in any other status
                // are saved as they are.
                if (recording.Status == RecordingStatus.Pending && !NShared.RecordingServiceProxy.GetInstance().ChooseSource(recording))
                {
                    Logger.Error("Import: no free capture source, skipped " + name);
                    continue;
                }
                recording.Save();
                recordings.Add(recording);
                added++;
            }
            Tell(interactive, "Imported " + added + " recordings from " + file);
        }

        private static XmlElement Add(XmlElement root, string name, Dictionary<int, Channel> channels, int channelOID, string recordingName,
            DateTime start, DateTime end, int prePadding, int postPadding, RecordingQuality quality)
        {
            XmlElement e = (XmlElement)root.AppendChild(root.OwnerDocument.CreateElement(name));
            e.SetAttribute("name", recordingName);
            Channel channel;
            // A channel missing from this database writes no channel attributes, and FindChannel
            // then imports the recording with channel 0.
            if (channels.TryGetValue(channelOID, out channel))
            {
                e.SetAttribute("channel", channel.Name);
                e.SetAttribute("number", channel.Number.ToString());
            }
            // "o" keeps the kind: Z, an offset, or none. Time turns one with Z or an offset into
            // UTC.
            e.SetAttribute("start", start.ToString("o"));
            e.SetAttribute("end", end.ToString("o"));
            e.SetAttribute("prePadding", prePadding.ToString());
            e.SetAttribute("postPadding", postPadding.ToString());
            e.SetAttribute("quality", ((int)quality).ToString());
            return e;
        }

        /// <summary>
        /// The channel of that name, else of that number; 0 (any channel) when none is named.
        /// </summary>
        private static bool FindChannel(XmlElement e, List<Channel> channels, out int channelOID)
        {
            channelOID = 0;
            // A recording with no channel attribute stands for any channel and is always accepted.
            if (!e.HasAttribute("channel"))
                return true;
            string name = e.GetAttribute("channel");
            string number = e.GetAttribute("number");
            // Names are compared exactly and win over numbers; the number is tried only when no
            // name matches.
            Channel channel = channels.Find(c => c.Name == name) ?? channels.Find(c => c.Number.ToString() == number);
            if (channel == null)
            {
                Logger.Error("Import: no channel " + name + " (" + number + "), skipped " + e.GetAttribute("name"));
                return false;
            }
            channelOID = channel.OID;
            return true;
        }

        private static DateTime Time(XmlElement e, string name)
        {
            // A missing attribute reads as an empty string, which throws FormatException here and
            // in Int. That ends the import, and what was saved so far stays.
            return DateTime.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        private static int Int(XmlElement e, string name)
        {
            return int.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture);
        }

        private static void Tell(bool interactive, string message, bool failed = false)
        {
            if (failed)
                Logger.Error(message);
            else
                Logger.Info(message);
            // The outcome is always logged; a message box shows it only when interactive.
            if (interactive)
                MessageBox.Show(message, "Recordings");
        }
    }
}
