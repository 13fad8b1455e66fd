/*
 * A command-line helper whose first argument picks one action on recordings: it either prints one
 * value to standard output or changes recording state. The lookup switches (-description, -title,
 * -subtitle, -uniqueid, -genre) scan completed recordings for a filename that matches without
 * regard to case, and print one field parsed from that recording's cached event details. -pending
 * lists scheduled recordings, while -cancel, -rename and -delete change them. -isrecording and
 * -isinuse print RECORDING or NOT RECORDING. Operands are read from the positions after the
 * switch, so callers must supply them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUtility;
using NShared;

namespace NScriptHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            // The log file is set before any branch runs, so every Logger call below writes to it.
            Logger.SetLogFileName(@"logs\NScriptHelper.log");
            if (args.Length == 0)
            {
                Console.WriteLine("No args supplied. Doing Nothing.");
                return;
            }

            // Only args[0] chooses the action, and it is lowercased first, so "-Title" and
            // "-title" act the same. A switch that matches no branch falls through and the program
            // exits without output.
            int index = 0;
            string arg = args[index];

            if (arg.ToLower() == @"-description")
            {
                // The filename must be at args[1]; if it is missing, array indexing throws
                // IndexOutOfRangeException.
                string filename = args[index + 1];

                List<ScheduledRecording> recs = ScheduledRecording.LoadCompleted();
                // The first matching completed recording wins. If no recording matches, nothing is
                // printed at all, which is different from the empty line printed for a match that
                // has no details.
                foreach (ScheduledRecording rec in recs)
                {
                    if (rec.Filename.ToLower() == filename.ToLower())
                    {
                        // A match with null or empty cached details still prints one empty line,
                        // so a found recording always produces exactly one output line.
                        if (rec.CachedEventDetails != null && rec.CachedEventDetails != "")
                        {
                            EPGEvent evt = EPGEvent.Parse(rec.CachedEventDetails);
                            Console.WriteLine(evt.Description);
                        } else
                        {
                            Console.WriteLine(@"");
                        }
                        break;
                    }
                }
            }
            else if (arg.ToLower() == @"-cancel")
            {
                // The OID must be numeric; int.Parse throws FormatException otherwise.
                int recordingOid = int.Parse(args[index + 1]);
                ScheduledRecording rec = ScheduledRecording.LoadByOID(recordingOid);
                RecordingServiceProxy.GetInstance().CancelRecording(rec);
            }
            else if (arg.ToLower() == @"-pending")
            {
                // Each recording becomes one tab-separated line: OID, channel number, start time
                // converted to local time in yyyy/MM/dd HH:mm:ss form, then name.
                List<ScheduledRecording> all = ScheduledRecording.LoadAll(true);
                foreach (ScheduledRecording rec in all)
                {
                    Channel chan = Channel.LoadByOID(rec.ChannelOID);
                    // Recordings whose channel cannot be loaded are skipped silently.
                    if (chan != null)
                    {
                        Console.WriteLine(rec.OID + "\t" + chan.Number + "\t" + rec.StartTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss") + "\t" + rec.Name);
                    }
                }
            }
            else if (arg.ToLower() == @"-title")
            {
                string find = args[index + 1];

                List<ScheduledRecording> recs = ScheduledRecording.LoadCompleted();
                foreach (ScheduledRecording rec in recs)
                {
                    if (rec.Filename.ToLower() == find.ToLower())
                    {
                        if (rec.CachedEventDetails != null && rec.CachedEventDetails != "")
                        {
                            EPGEvent evt = EPGEvent.Parse(rec.CachedEventDetails);
                            Console.WriteLine(evt.Title);
                        }
                        else
                        {
                            Console.WriteLine(@"");
                        }
                        break;
                    }
                }
            }
            else if (arg.ToLower() == @"-subtitle")
            {
                string find = args[index + 1];

                List<ScheduledRecording> recs = ScheduledRecording.LoadCompleted();
                foreach (ScheduledRecording rec in recs)
                {
                    if (rec.Filename.ToLower() == find.ToLower())
                    {
                        if (rec.CachedEventDetails != null && rec.CachedEventDetails != "")
                        {
                            EPGEvent evt = EPGEvent.Parse(rec.CachedEventDetails);
                            Console.WriteLine(evt.Subtitle);
                        }
                        else
                        {
                            Console.WriteLine("");
                        }
                        break;
                    }
                }
            }
            else if (arg.ToLower() == @"-uniqueid")
            {
                string find = args[index + 1];

                List<ScheduledRecording> recs = ScheduledRecording.LoadCompleted();
                foreach (ScheduledRecording rec in recs)
                {
                    if (rec.Filename.ToLower() == find.ToLower())
                    {
                        if (rec.CachedEventDetails != null && rec.CachedEventDetails != "")
                        {
                            EPGEvent evt = EPGEvent.Parse(rec.CachedEventDetails);
                            // A null UniqueID still yields an empty line rather than no output.
                            if (evt.UniqueID == null)
                            {
                                Console.WriteLine("");
                            }
                            else
                            {
                                Console.WriteLine(evt.UniqueID);
                            }
                        }
                        else
                        {
                            Console.WriteLine("");
                        }
                        break;
                    }
                }
            }
            else if (arg.ToLower() == @"-genre")
            {
                string find = args[index + 1];

                List<ScheduledRecording> recs = ScheduledRecording.LoadCompleted();
                foreach (ScheduledRecording rec in recs)
                {
                    if (rec.Filename.ToLower() == find.ToLower())
                    {
                        if (rec.CachedEventDetails != null && rec.CachedEventDetails != "")
                        {
                            EPGEvent evt = EPGEvent.Parse(rec.CachedEventDetails);
                            // Only the first genre is printed; an empty genre list prints an empty
                            // line.
                            if (evt.Genres.Count == 0)
                            {
                                Console.WriteLine("");
                            } else
                            {
                                Console.WriteLine(evt.Genres[0]);
                            }
                        }
                        else
                        {
                            Console.WriteLine("");
                        }
                        break;
                    }
                }
            }

            else if (arg.ToLower() == @"-rename")
            {
                // Both recording settings are set to false before the lookup, whether or not a
                // match is found. Nothing in this code sets them back afterwards.
                SettingsHelper.GetInstance().SetSetting("/Settings/Recording/AutoRemoveMissingRecordings", false);
                SettingsHelper.GetInstance().SetSetting("/Settings/Recording/CheckForRenamedRecordings", false);

                bool found = false;
                // Two operands are expected here: the current filename at args[1] and the new one
                // at args[2].
                string filenameCurrent = args[index + 1];
                string filenameNew = args[index + 2];

                List<ScheduledRecording> recs = ScheduledRecording.LoadCompleted();
                foreach (ScheduledRecording rec in recs)
                {
                    if (rec.Filename.ToLower() == filenameCurrent.ToLower())
                    {
                        found = true;
                        rec.Filename = filenameNew;
                        // The recording is saved under its new filename before the playback
                        // position is moved.
                        rec.Save();

                        int duration = 0;
                        // The position is read under the old name before that entry is deleted on
                        // the next lines. Reversing the order would lose the stored position and
                        // duration.
                        int position = PlaybackPositionHelper.GetPlaybackPosition(filenameCurrent, out duration);
                        PlaybackPositionHelper.StorePlaybackPosition(filenameNew, position, duration);
                        PlaybackPositionHelper.DeletePlaybackPosition(filenameCurrent);
                        Logger.Debug("Changed recording filename from " + filenameCurrent + " to " + filenameNew);
                        break;
                    }
                }
                // A rename with no matching recording only logs an error. It prints nothing and
                // the process still exits normally.
                if (!found)
                {
                    Logger.Error("Unable to find existing recording with filename: " + filenameCurrent);
                }

            }

            else if (arg.ToLower() == "-delete")
            {
                SettingsHelper.GetInstance().SetSetting("/Settings/Recording/AutoRemoveMissingRecordings", false);
                SettingsHelper.GetInstance().SetSetting("/Settings/Recording/CheckForRenamedRecordings", false);
                // The service proxy is registered as the schedule helper here, so that the
                // GetScheduleHelper call in the loop routes DeleteRecording through it. This must
                // happen before that call.
                ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());

                bool found = false;
                string filename = args[index + 1];
                // Both operands must be present, because args[2] is read here, but only the first
                // is compared against recording filenames.
                string filenameAdditional = args[index + 2];

                List<ScheduledRecording> recs = ScheduledRecording.LoadCompleted();
                foreach (ScheduledRecording rec in recs)
                {
                    if (rec.Filename.ToLower() == filename.ToLower())
                    {
                        ScheduleHelperFactory.GetScheduleHelper().DeleteRecording(rec);
                        Logger.Debug("Recording deleted: " + rec.Filename);
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    Logger.Error("Unable to find existing recording with filename: " + filename);
                }

            }
            else if (arg.ToLower() == "-isrecording")
            {
                SettingsHelper.GetInstance().SetSetting("/Settings/Recording/AutoRemoveMissingRecordings", false);
                SettingsHelper.GetInstance().SetSetting("/Settings/Recording/CheckForRenamedRecordings", false);

                // check recordings are not in progress
                List<ScheduledRecording> recs = ScheduledRecording.LoadCompleted();
                // Only the list returned by LoadCompleted is checked. The flag becomes true at the
                // first recording whose status is Recording, and the loop stops there.
                bool recordingInProgress = false;
                foreach (ScheduledRecording rec in recs)
                {
                    if (rec.Status == RecordingStatus.Recording)
                    {
                        recordingInProgress = true;
                        break;
                    }
                }

                if (recordingInProgress)
                {
                    // These two output strings are the same ones -isinuse prints, so a caller can
                    // parse either command the same way.
                    Console.WriteLine("RECORDING");
                }
                else
                {
                    Console.WriteLine("NOT RECORDING");
                }
            }
            else if (arg.ToLower() == "-isinuse")
            {
                // check if TV service is busy
                bool isInUse = false;
                // Any failure, whether from fetching the status or from parsing it as XML, is
                // caught and leaves isInUse false. A service that cannot be reached is therefore
                // reported as NOT RECORDING.
                try
                {
                    // The status string is parsed as XML. For example, a document containing
                    // /Status/Device/LiveTV makes the query return a node and sets isInUse, while
                    // one with only /Status/Recording entries leaves it false.
                    string result = RecordingServiceProxy.GetInstance().GetServerStatus();
                    // A Recording or LiveTV under a /Status/Device counts as busy; pending
                    // recordings (/Status/Recording) do not.
                    if (new System.Xml.XPath.XPathDocument(new System.IO.StringReader(result)).CreateNavigator().SelectSingleNode("/Status/Device/Recording | /Status/Device/LiveTV") != null)
                    {
                        isInUse = true;
                    }
                }
                catch (Exception)
                {
                }
                if (isInUse == true)
                {
                    Console.WriteLine("RECORDING");
                }
                else
                {
                    Console.WriteLine("NOT RECORDING");
                }
            }
        }
    }
}
