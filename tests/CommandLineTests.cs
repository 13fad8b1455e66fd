using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LandaRia;
using LandaRia.Settings;
using NUtility;
using Xunit;

namespace Tests
{
    public class CommandLineTests
    {
        private int news, films;

        public CommandLineTests()
        {
            // xUnit makes a new instance for every test, so this setup runs before each one.
            Data.Clear();
            news = Data.AddChannel("News", 40, "IPTV", "/tmp/news.ts");
            films = Data.AddChannel("Films", 41, "DVB-T", "514000");
            // Worked times: "20300102200000 +0100" is 19:00 UTC. "203001022100 +0100" and
            // "2030010222 +0100" give 20:00–21:00 UTC. Programmes without an offset are read as
            // UTC, and "20300103" means midnight. "sport.example" matches no channel.
            File.WriteAllText(Path.Combine(Data.Directory, "xmltv.xml"), @"<tv>
  <channel id='news.example'><display-name>NEWS</display-name></channel>
  <channel id='c41'><display-name>Film Four</display-name><display-name>41</display-name></channel>
  <channel id='sport.example'><display-name>Sport</display-name></channel>
  <programme start='20300102200000 +0100' stop='20300102210000 +0100' channel='news.example'><title>Evening News</title><desc>Today.</desc>
    <category>News</category><category>Current affairs</category><episode-num system='dd_progid'>EP0001.0002</episode-num><new/></programme>
  <programme start='203001022100 +0100' stop='2030010222 +0100' channel='news.example'><title>Late News</title><category>News</category></programme>
  <programme start='203001022000' stop='20300103' channel='c41'><title>The Film</title><category>Film</category></programme>
  <programme start='20300102200000 +0000' stop='20300102210000 +0000' channel='sport.example'><title>Match</title><category>Sport</category></programme>
</tv>");
        }

        private static EPGEvent Event(string title)
        {
            // The tests expect null from this when no event has the title.
            return EPGEvent.LoadByOID(Data.Sql("select oid from EPG_EVENT where title = ?", title));
        }

        private static DateTime Utc(int hour, int minute)
        {
            return new DateTime(2030, 1, 2, hour, minute, 0, DateTimeKind.Utc);
        }

        private void AddEvent(int channel, string title, DateTime start, DateTime end)
        {
            Data.Sql("insert into EPG_EVENT (channel_oid, title, start_time, end_time) values (?, ?, ?, ?)", channel, title, start, end);
        }

        /// <summary>
        /// CaptureSourceOID stays 0 and Filename stays "" on these rows.
        /// </summary>
        private ScheduledRecording AddRecording(string name, int channel, RecordingStatus status, int hoursFromNow)
        {
            ScheduledRecording r = new ScheduledRecording();
            r.Name = name;
            r.ChannelOID = channel;
            r.Status = status;
            r.StartTime = DateTime.UtcNow.AddHours(hoursFromNow);
            r.EndTime = r.StartTime.AddHours(1);
            r.Save();
            return r;
        }

        [Fact]
        public void Emptyepg_removes_the_guide_only()
        {
            AddEvent(news, "One", Utc(19, 0), Utc(20, 0));
            AddEvent(films, "Two", Utc(19, 0), Utc(20, 0));
            Data.Sql("insert into EPG_GENRE (name) values ('News'), ('Film')");

            Data.Run("LandaRia", "-emptyepgonly");

            Assert.Equal(0, Data.Sql("select count(*) from EPG_EVENT"));
            Assert.Equal(0, Data.Sql("select count(*) from EPG_GENRE"));
            Assert.Equal(2, Data.Sql("select count(*) from CHANNEL"));
        }

        [Fact]
        public void Updateepg_fills_the_guide_from_XMLTV_skipping_unknown_channels_then_exports()
        {
            File.Delete(Path.Combine(Data.Directory, ExportImport.ExportFileName));

            Data.Run("LandaRia", "-updateepgonly");

            // Three events, because Match's channel is unknown and is skipped.
            Assert.Equal(3, Data.Sql("select count(*) from EPG_EVENT"));
            EPGEvent evening = Event("Evening News");
            Assert.Equal(news, evening.ChannelOID);
            Assert.Equal(Utc(19, 0), evening.StartTime);
            Assert.Equal(Utc(20, 0), evening.EndTime);
            Assert.Equal("Today.", evening.Description);
            Assert.Equal(new List<string> { "News", "Current affairs" }, evening.Genres);
            Assert.True(evening.FirstRun);
            Assert.Equal("EP0001.0002", evening.UniqueID);
            Assert.Equal(Utc(20, 0), Event("Late News").StartTime);
            Assert.Equal(Utc(21, 0), Event("Late News").EndTime);
            Assert.Equal(films, Event("The Film").ChannelOID);
            Assert.Equal(Utc(20, 0), Event("The Film").StartTime);
            Assert.Equal(Utc(20, 0).Date.AddDays(1), Event("The Film").EndTime);
            Assert.Equal(0, Data.Sql("select count(*) from EPG_EVENT where title = 'Match'"));
            Assert.Equal(3, Data.Sql("select count(*) from EPG_GENRE where name in ('News', 'Current affairs', 'Film')"));
            // "News" appears in two programmes, but only one genre row is added for it.
            Assert.Equal(3, Data.Sql("select count(*) from EPG_GENRE"));
            Assert.True(File.Exists(Path.Combine(Data.Directory, ExportImport.ExportFileName)));
        }

        [Fact]
        public void A_programme_replaces_only_the_events_it_overlaps()
        {
            // The new programmes are News 19:00–20:00 and 20:00–21:00, and Films 20:00–midnight.
            // Only Overlapped crosses one of them. Before and Touching merely share an endpoint,
            // which must not count as overlap. The count is 3 kept plus 3 added.
            AddEvent(news, "Overlapped", Utc(18, 30), Utc(19, 30));
            AddEvent(news, "Before", Utc(17, 0), Utc(19, 0));
            AddEvent(news, "Touching", Utc(21, 0), Utc(22, 0));
            AddEvent(films, "Other channel", Utc(19, 0), Utc(19, 45));

            new EPGManager().UpdateEPG(null);

            Assert.Null(Event("Overlapped"));
            Assert.NotNull(Event("Before"));
            Assert.NotNull(Event("Touching"));
            Assert.NotNull(Event("Other channel"));
            Assert.Equal(6, Data.Sql("select count(*) from EPG_EVENT"));
        }

        [Fact]
        public void Import_adds_back_the_exported_recordings_that_are_missing()
        {
            RecurringRecording rule = new RecurringRecording();
            rule.Name = "Zoo weekly";
            rule.EPGTitle = "The Zoo";
            rule.ChannelOID = news;
            rule.StartTime = Utc(19, 0);
            rule.EndTime = Utc(20, 0);
            rule.Save();
            ScheduledRecording zoo = AddRecording("The Zoo", news, RecordingStatus.Pending, 2);
            zoo.RecurrenceOID = rule.OID;
            zoo.PostPadding = 5;
            zoo.Save();
            // LoadAll orders by start time, so this row (three hours ago) comes before The Zoo.
            AddRecording("Film", films, RecordingStatus.Recorded, -3);
            Data.Run("LandaRia", "-export");

            Data.Sql("delete from RECURRING_RECORDING");
            Data.Sql("delete from SCHEDULED_RECORDING where name = 'The Zoo'");
            Data.Sql("delete from CHANNEL where oid = ?", news);
            // The channel comes back with a new OID, so the import must find it by something other
            // than the exported OID.
            int newNews = Data.AddChannel("News", 40, "IPTV", "/tmp/news.ts");
            string export = Path.Combine(Data.Directory, ExportImport.ExportFileName);
            Data.Run("LandaRia", "-import", export);
            // A second import of the same file must not duplicate the rule or the recording.
            Data.Run("LandaRia", "-import", export);
            // A missing file and an XML file that is not an export must each be tolerated and add
            // nothing.
            Data.Run("LandaRia", "-import", Path.Combine(Data.Directory, "missing.xml"));
            Data.Run("LandaRia", "-import", Path.Combine(Data.Directory, "xmltv.xml"));

            List<RecurringRecording> rules = RecurringRecording.LoadAll();
            Assert.Single(rules);
            Assert.Equal("The Zoo", rules[0].EPGTitle);
            Assert.Equal(newNews, rules[0].ChannelOID);
            List<ScheduledRecording> recordings = ScheduledRecording.LoadAll();
            Assert.Equal(new[] { "Film", "The Zoo" }, recordings.ConvertAll(r => r.Name));
            ScheduledRecording restored = recordings[1];
            Assert.Equal(newNews, restored.ChannelOID);
            Assert.Equal(rules[0].OID, restored.RecurrenceOID);
            Assert.Equal(zoo.StartTime, restored.StartTime);
            Assert.Equal(5, restored.PostPadding);
            Assert.Equal(Data.Sql("select capture_source_oid from CHANNEL_MAPPING where channel_oid = ?", newNews), restored.CaptureSourceOID);
            Assert.StartsWith(Data.RecordingDirectory(), restored.Filename);
        }

        [Fact]
        public void Importing_ts_files_adds_completed_recordings_timed_by_the_files()
        {
            string evening = Path.Combine(Data.Root, "Evening News.ts");
            string film = Path.Combine(Data.Root, "Film.ts");
            File.WriteAllText(evening, "video");
            File.WriteAllText(film, "video");
            // The Evening News file keeps its own write time; Film's is set so that its end time
            // can be checked.
            File.SetLastWriteTimeUtc(film, Utc(21, 0));
            Data.Run("LandaRia", "-import", evening);
            Data.Run("LandaRia", "-import", film);
            // Importing the same file twice must still give one recording.
            Data.Run("LandaRia", "-import", film);
            Data.Run("LandaRia", "-import", Path.Combine(Data.Root, "missing.ts"));

            List<ScheduledRecording> recordings = ScheduledRecording.LoadCompleted();
            Assert.Equal(new[] { "Evening News", "Film" }, recordings.ConvertAll(r => r.Name).ToArray());
            Assert.Equal(Utc(21, 0), recordings[1].EndTime);
            Assert.True(recordings[1].StartTime <= recordings[1].EndTime);
            Assert.Equal(RecordingStatus.Recorded, recordings[0].Status);
            Assert.Equal(evening, recordings[0].Filename);
            Assert.Equal("Evening News", EPGEvent.Parse(recordings[0].CachedEventDetails).Title);
        }

        [Fact]
        public void Upgrade_adds_missing_tables_and_columns_keeping_the_data()
        {
            Data.Sql("drop table EPG_GENRE");
            Data.Sql("drop table RECENTLY_DELETED");
            // The old table has only a name column; the upgrade must add filename and unique_id
            // defaulting to '', and deleted_time as NULL.
            Data.Sql("create table RECENTLY_DELETED (oid integer primary key autoincrement, name text not null default '')");
            Data.Sql("insert into RECENTLY_DELETED (name) values ('Old')");
            // SQLite's user_version is set to 0 so that the upgrade runs every step.
            Data.Sql("pragma user_version = 0");

            Data.Run("LandaRia", "-upgrade");

            Assert.Equal(UpdateManager.SchemaVersion, Data.Sql("pragma user_version"));
            Assert.Equal(1, Data.Sql("select count(*) from RECENTLY_DELETED where name = 'Old' and filename = '' and unique_id = '' and deleted_time is null"));
            Assert.Equal(0, Data.Sql("select count(*) from EPG_GENRE"));
        }

        [Fact]
        public void Testids_recurring_removehistory_and_emptygenre_act_on_the_database()
        {
            ScheduledRecording done = AddRecording("Zoo", news, RecordingStatus.Recorded, -3);
            done.CachedEventDetails = new EPGEvent(news, "Zoo", "", "", done.StartTime, done.EndTime, "EP0007.0003").ToXml();
            done.Save();
            Data.Sql("insert into RECURRING_RECORDING (name, channel_oid, epg_title, start_time, end_time) values ('', ?, 'Late News', ?, ?)", news, Utc(21, 0), Utc(22, 0));
            AddEvent(news, "Late News", Utc(21, 0), Utc(22, 0));
            // This row is deleted just now, yet -removehistory must still clear it.
            Data.Sql("insert into RECENTLY_DELETED (name, deleted_time) values ('Old', ?)", DateTime.UtcNow);
            Data.Sql("insert into EPG_GENRE (name) values ('News')");

            Data.Run("LandaRia", "-testids");
            Data.Run("LandaRia", "-recurring");
            Data.Run("LandaRia", "-removehistory");
            Data.Run("LandaRia", "-emptygenre", "-export");

            // The log text is matched exactly, including the space before the colon.
            Assert.Contains("Already has completed episode : EP0007.0003", string.Concat(Array.ConvertAll(Directory.GetFiles(Path.Combine(Data.Directory, "logs")), File.ReadAllText)));
            Assert.Equal(1, Data.Sql("select count(*) from SCHEDULED_RECORDING where name = 'Late News' and status = 0"));
            Assert.Equal(0, Data.Sql("select count(*) from RECENTLY_DELETED"));
            Assert.Equal(0, Data.Sql("select count(*) from EPG_GENRE"));
        }

        /// <summary>
        /// Depth-first; the first control of type T wins.
        /// </summary>
        private static T Find<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T ?? Find<T>(c);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Each node's text and then its children, one line each, every line ending in "\n".
        /// </summary>
        private static string Lines(TreeNodeCollection nodes)
        {
            string text = "";
            foreach (TreeNode node in nodes)
                text += node.Text + "\n" + Lines(node.Nodes);
            return text;
        }

        [Fact]
        public void Settings_dialog_shows_both_pages_lists_the_service_status_and_saves_on_OK()
        {
            AddRecording("The Zoo", news, RecordingStatus.Pending, 2);
            AddRecording("The Film", films, RecordingStatus.Pending, 3);
            RecordingService.RecordingService service = Data.StartRecordingService();
            // unreachable starts as null, so the final check fails if the Shown handler never ran.
            string tabs = "", tree = "", unreachable = null;
            try
            {
                SettingsForm form = new SettingsForm();
                // This handler runs inside ShowDialog's message loop; DoEvents lets the form
                // process its status updates while the handler waits.
                form.Shown += delegate
                {
                    TabControl tabControl = Find<TabControl>(form);
                    foreach (TabPage tab in tabControl.TabPages)
                        tabs += tab.Text + " ";
                    tabControl.SelectedIndex = 1;
                    TreeView view = Find<TreeView>(form);
                    // Waits up to 100 × 50 ms = 5 s for at least two top-level nodes.
                    for (int i = 0; i < 100 && view.Nodes.Count < 2; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }
                    tree = Lines(view.Nodes);
                    service.Stop();
                    // After the service stops, the tree must empty within 40 × 50 ms = 2 s.
                    for (int i = 0; i < 40 && view.Nodes.Count > 0; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }
                    unreachable = Lines(view.Nodes);
                    // The check on AutoRemoveMissingRecordings assumes that the first CheckBox
                    // found is that setting's box.
                    Find<CheckBox>(form).Checked = true;
                    ((Button)form.AcceptButton).PerformClick();
                };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                form.Dispose();
            }
            finally
            {
                // This also runs after the handler has already stopped the service, so it relies
                // on Stop tolerating a second call.
                service.Stop();
            }

            // The trailing space comes from how the tab titles are joined.
            Assert.Equal("Recording Status ", tabs);
            Assert.Contains("IPTV 40\n", tree);
            Assert.Contains("DVB-T 41\n", tree);
            // Only the prefix is checked, because the time that follows depends on the current
            // time.
            Assert.Contains("The Zoo (News: ", tree);
            Assert.Contains("The Film (Films: ", tree);
            Assert.Equal("", unreachable);
            Assert.True(SettingsHelper.GetInstance().GetSetting("/Settings/Recording/AutoRemoveMissingRecordings", false));
        }
    }
}
