/*
 * Shows a popup listing channels with the programme on now and the one on next, taken from the
 * EPG_EVENT table, and plays the chosen channel. The constructor reads settings, picks the channel
 * group, then calls LoadCurrentListings before LoadList, because LoadList reads the channel list
 * and the now/next dictionaries that LoadCurrentListings fills. In client mode the list is built
 * without listings, and UpdateOnRenderElement queries each channel as its item is rendered.
 * GetRenderList reloads everything once the earliest shown "now" programme has ended, and
 * Left/Right cycle through channel groups and reload.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.Data.Common;

using NUtility;
using NUtility.Base;
using NUtility.Controls;

namespace LandaRia.Players
{
    class NowNextPlugin2 : SimplePopup, UiList.IUiListCallback, IPluginCallback, SkinHelper.IUpdateOnRenderElement
    {

        protected UiList uiList;
        private List<Channel> channels;

        /// <summary>
        /// Keyed by channel OID; each holds the first and second listing found for that channel,
        /// replaced wholesale by LoadCurrentListings.
        /// </summary>
        private Dictionary<int, EPGEvent> nowEvents = new Dictionary<int, EPGEvent>();
        private Dictionary<int, EPGEvent> nextEvents = new Dictionary<int, EPGEvent>();
        /// <summary>
        /// Local time of the last staleness test in GetRenderList, used to run that test at most
        /// every five seconds.
        /// </summary>
        private DateTime lastStaleCheck = DateTime.Now;
        /// <summary>
        /// UTC end time of the earliest-ending "now" programme shown so far; it is only ever
        /// lowered, and MaxValue means no end time is known yet.
        /// </summary>
        private DateTime nextExpiry = DateTime.MaxValue;
        private UiStatic channelGroupStatic;
        /// <summary>
        /// The list passed to the constructor, restored whenever group index 0 is selected; other
        /// groups replace channels with a loaded group.
        /// </summary>
        private List<Channel> originalChannels;
        private List<String> groups;
        private int groupIndex;
        private bool clientMode;

        public NowNextPlugin2(List<Channel> availableChannels,int currentChannelIndex) : base(new SkinHelper("Popups\\NowNext.xml"), "NowNext", new System.Collections.Hashtable(), null)
        {
            channels = availableChannels;
            originalChannels = availableChannels;
            // In client mode listings are not loaded up front; UpdateOnRenderElement fetches them
            // per channel instead.
            if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false))
            {
                clientMode = true;
            }
            groups = new List<string>();
            groups.AddRange(Channel.GetChannelGroups());
            // Restores the last used group if it still exists; otherwise groupIndex keeps its
            // default of 0.
            if (groups.Contains(SettingsHelper.GetInstance().GetSetting("/Settings/General/LastChannelGroup", Channel.AllChannelsGroup)))
            {
                groupIndex = groups.IndexOf(SettingsHelper.GetInstance().GetSetting("/Settings/General/LastChannelGroup", Channel.AllChannelsGroup));
            }
            System.Collections.Hashtable channelGroupArgs = new System.Collections.Hashtable();
            channelGroupArgs["@channelGroup"] = groups[groupIndex];
            channelGroupStatic = new UiStatic("ChannelGroup", channelGroupArgs, skinHelper);
            

            System.Collections.Hashtable backgroundArgs = new System.Collections.Hashtable();
            backgroundArgs["@title"] = "Now Playing";
            this.backgroundUiStatic.Args = backgroundArgs;

            uiList = new UiList(this, "View", "Item", new System.Collections.Hashtable(), skinHelper, UiList.ViewMode.HorizontalView);
            uiList.Selected = true;
            LoadCurrentListings();
            LoadList(currentChannelIndex);
        }

       

        /// <summary>
        /// Reads every listing overlapping the window [startTime, endTime], grouped by channel OID
        /// in start order, keeping at most maxPerChannel per channel (0 means no limit). A null ids
        /// list means all channels; a single id narrows the SQL itself, while larger lists are
        /// filtered row by row in the loop. On any error the exception is logged and whatever was
        /// read so far is returned, and the connection is given back to the helper on both paths.
        /// </summary>
        Dictionary<int, List<EPGEvent>> GetChannelListings(List<int> ids, DateTime startTime, DateTime endTime, int maxPerChannel)
        {
            Dictionary<int, List<EPGEvent>> channelListings = new Dictionary<int, List<EPGEvent>>();
            Logger.Debug("GetChannelListings");
           DatabaseHelper instance = DatabaseHelper.GetInstance();
           DbConnection connection = instance.GetConnection();
           DbCommand query = null;
           DbDataReader rs = null;
           try
           {
               // The placeholders are positional, so parameters must be added in the order they
               // appear: end_time > start of window, then start_time < end of window. For a window
               // 20:00–01:00, a show 19:30–20:30 matches, while one ending at exactly 20:00 does
               // not.
               string sql = "select * from EPG_EVENT where (end_time>? and start_time<?)  order by channel_oid, start_time";
               if (ids != null && ids.Count ==1)
               {
                   sql = "select * from EPG_EVENT where (end_time>? and start_time<?) and channel_oid = ? order by channel_oid, start_time";
               }
               query = instance.CreateCommand(connection,sql);
               query.Parameters.Add(instance.GetDatabaseParameter("@start_time", DbType.DateTime));
               query.Parameters.Add(instance.GetDatabaseParameter("@end_time", DbType.DateTime));

               // Rebuilding the DateTime drops the fractional seconds and leaves the Kind
               // unspecified.
               query.Parameters[0].Value = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, startTime.Second);
               query.Parameters[0].DbType = DbType.DateTime;
               query.Parameters[1].Value = new DateTime(endTime.Year, endTime.Month, endTime.Day, endTime.Hour, endTime.Minute, endTime.Second);
               query.Parameters[1].DbType = DbType.DateTime;
               if (ids != null && ids.Count == 1)
               {
                   query.Parameters.Add(instance.GetDatabaseParameter("@channel_oid", DbType.Int32));
                   query.Parameters[2].Value = ids[0];
                   query.Parameters[2].DbType = DbType.Int32;
               }

               rs = query.ExecuteReader();


               while (rs.Read())
               {
                   int channelID = rs.GetInt32(rs.GetOrdinal("channel_oid"));
                   if (ids == null || ids.Contains(channelID))
                   {
                       if (!channelListings.ContainsKey(channelID))
                       {
                           channelListings[channelID] = new List<EPGEvent>();
                       }
                       // Rows come ordered by start time, so keeping the first two per channel
                       // gives the earliest overlapping programme and the one after it.
                       if (maxPerChannel == 0 || channelListings[channelID].Count < maxPerChannel)
                       {
                           channelListings[channelID].Add(EPGEvent.FromDbReaderRow(rs));
                       }
                   }
               }

               rs.Close();
           }
           catch (Exception e)
           {
               Logger.Error("Unexpected error loading now/next: " + e.ToString());
               if (rs != null)
               {
                   rs.Close();
               }
               if (query != null)
               {
                   query.Dispose();
               }
           }
           instance.FreeConnection(connection);
           Logger.Debug("GetChannelListings@exit");
           return channelListings;
        }

        /// <summary>
        /// Single-channel variant that fetches all of the channel's rows and applies the overlap
        /// test and limit in code rather than in SQL. The channel's key is added before the reader
        /// runs, so a caller indexing by channelOID finds at least an empty list once the command
        /// has been built.
        /// </summary>
        Dictionary<int, List<EPGEvent>> GetChannelListings(int channelOID, DateTime startTime, DateTime endTime, int maxPerChannel)
        {
            Dictionary<int, List<EPGEvent>> channelListings = new Dictionary<int, List<EPGEvent>>();
            Logger.Debug("GetChannelListings");
            DatabaseHelper instance = DatabaseHelper.GetInstance();
            DbConnection connection = instance.GetConnection();
            DbCommand query = null;
            DbDataReader rs = null;
            try
            {
                string sql = "select * from EPG_EVENT where channel_oid = ? order by start_time";
                query = instance.CreateCommand(connection, sql);
                query.Parameters.Add(instance.GetDatabaseParameter("@channel_oid", DbType.Int32));

                query.Parameters[0].Value = channelOID;
                query.Parameters[0].DbType = DbType.Int32;
                channelListings[channelOID] = new List<EPGEvent>();
                rs = query.ExecuteReader();


                int startTimeOrdinal = rs.GetOrdinal("start_time");
                int endTimeOrdinal = rs.GetOrdinal("end_time");
                while (rs.Read())
                {
                        DateTime eventStartTime = rs.GetDateTime(startTimeOrdinal);
                        DateTime eventEndTime = rs.GetDateTime(endTimeOrdinal);
                        // Same overlap rule as the SQL form: the event must end after the window
                        // starts and start before it ends.
                        if (eventEndTime > startTime && eventStartTime < endTime)
                        {
                            if (maxPerChannel == 0 || channelListings[channelOID].Count < maxPerChannel)
                            {
                                channelListings[channelOID].Add(EPGEvent.FromDbReaderRow(rs));
                            }
                        }

                    
                }

                rs.Close();
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error loading now/next: " + e.ToString());
                if (rs != null)
                {
                    rs.Close();
                }
                if (query != null)
                {
                    query.Dispose();
                }
            }
            instance.FreeConnection(connection);
            Logger.Debug("GetChannelListings@exit");
            return channelListings;
        }


        /// <summary>
        /// Builds one list item per channel and selects currentChannelIndex. Outside client mode it
        /// fills the now/next text from the dictionaries and lowers nextExpiry to the earliest
        /// "now" end time, which drives the reload check in GetRenderList.
        /// </summary>
        private void LoadList(int currentChannelIndex)
        {
            Dictionary<int, Channel> channelMapping = new Dictionary<int, Channel>();
            List<NUtility.Controls.UiList.ListObject> listObjects = new List<NUtility.Controls.UiList.ListObject>();
            foreach (Channel channel in channels)
            {
                NUtility.Controls.UiList.ListItem item = new NUtility.Controls.UiList.ListItem();
                item["@channel"] = channel;
                item["@channelName"] = channel.Name;
                item["@channelNumber"] = channel.FormattedNumber;
                // Registers this popup as the item's render callback; in client mode that callback
                // is where "@now" and "@next" get filled.
                item["@callbackOnRender"] = this;
                item["@description"] = "";
                if (!clientMode)
                {
                    if (nowEvents.ContainsKey(channel.OID))
                    {
                        EPGEvent now = nowEvents[channel.OID];
                        item["@now"] = now.Title + " (" + now.StartTime.ToLocalTime().ToShortTimeString() + " - " + now.EndTime.ToLocalTime().ToShortTimeString() + ")";
                        item["@description"] = now.Description;
                        if (nextExpiry > now.EndTime)
                        {
                            nextExpiry = now.EndTime;
                        }
                    }
                    else
                    {
                        item["@now"] = "No Listings for this time";
                    }

                    if (nextEvents.ContainsKey(channel.OID))
                    {
                        EPGEvent next = nextEvents[channel.OID];
                        item["@next"] = LanguageServices.GetInstance().GetTranslation("next:") + " " + next.Title;
                        item["@nextDescription"] = next.Description;
                    }
                    else
                    {
                        item["@next"] = "next: No Listings for this time";
                    }
                    
                    
                }
                channelMapping[channel.OID] = channel;
                listObjects.Add(item);
            }

            // An index past the end of the list falls back to the first channel.
            if (currentChannelIndex > listObjects.Count)
            {
                currentChannelIndex = 0;
            }
            uiList.SetListObjects(listObjects, currentChannelIndex);
        }

        /// <summary>
        /// Refills nowEvents and nextEvents for the channels of the current group, using a
        /// five-hour window from now and asking for two events per channel. Group index 0 uses the
        /// constructor's channel list and passes null ids so all channels are read; any other group
        /// loads its channels and filters to their OIDs.
        /// </summary>
        private void LoadCurrentListings()
        {
            nowEvents = new Dictionary<int, EPGEvent>();
            nextEvents = new Dictionary<int, EPGEvent>();
            int eventsNeeded = 2;
            DateTime startTime = DateTime.Now.ToUniversalTime();
            DateTime endTime = startTime.AddHours(5);
            if (groupIndex == 0)
            {
                channels = originalChannels;
            }
            List<int> channelIDs = null;
            if (groupIndex != 0)
            {
                channelIDs = new List<int>();
                channels = Channel.LoadForGroup(groups[groupIndex]);
                foreach (Channel channel in channels)
                {
                    channelIDs.Add(channel.OID);
                }
                
            }
            Dictionary<int, List<EPGEvent>> channelListings = GetChannelListings(channelIDs, startTime, endTime, eventsNeeded);
            foreach (int id in channelListings.Keys)
            {
                List<EPGEvent> events = channelListings[id];
                // With only one event in five hours, the next programme may start later. For
                // example, at 23:00 a show ending at 01:00 followed by one at 06:00 gives one hit,
                // so the channel is queried again over two days to find a "next".
                if (events.Count == 1)
                {
                    // lets look for a tomorrow event
                    startTime = DateTime.Now.ToUniversalTime();
                    endTime = startTime.AddDays(2);
                    List<int> listIDs = new List<int>();
                    listIDs.Add(id);
                    Dictionary<int, List<EPGEvent>> tomorrowEvents = GetChannelListings(listIDs, startTime, endTime, eventsNeeded);
                    events = tomorrowEvents[id];
                }
                if (events.Count > 0)
                {
                    nowEvents[id] = events[0];
                }
                if (events.Count > 1)
                {
                    nextEvents[id] = events[1];
                }
            }
            



        }

        /// <summary>
        /// NeedsRendering always returns true, so this runs every frame; the staleness test is
        /// throttled to once per five seconds and reloads only after the earliest shown programme
        /// has ended. The reload keeps the current selection index.
        /// </summary>
        public override List<UiElement> GetRenderList()
        {

            // test for a need to reload
            if (lastStaleCheck.AddSeconds(5) < DateTime.Now)
            {
                // Listing times are compared in UTC here and converted to local time only for
                // display.
                if (nextExpiry < DateTime.Now.ToUniversalTime())
                {

                    LoadCurrentListings();
                    LoadList(uiList.GetSelectionIndex());
                }
                lastStaleCheck = DateTime.Now;
            }
            List<UiElement> renderList = base.GetRenderList();
            renderList.AddRange(uiList.GetRenderList());
            renderList.AddRange(channelGroupStatic.GetRenderList());
            return renderList;
        }

        /// <summary>
        /// Escape closes the popup through the callback. Left and Right step through the groups
        /// with wraparound, update the group label, reload the listings and select the first
        /// channel. For example, with three groups, Left from index 0 goes to 2. Other keys go to
        /// the list first, then to the base popup.
        /// </summary>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                callback.PluginCallback(this, "ClearPopup", null);
                return true;
            }
            if (e.KeyCode == Keys.Left)
            {
                groupIndex--;
                if (groupIndex < 0)
                {
                    groupIndex = groups.Count - 1;
                }
                System.Collections.Hashtable channelGroupArgs = new System.Collections.Hashtable();
                channelGroupArgs["@channelGroup"] = groups[groupIndex];
                channelGroupStatic.Args = channelGroupArgs;
                LoadCurrentListings();
                LoadList(0);
                return true;
            }
            else if (e.KeyCode == Keys.Right)
            {
                groupIndex++;
                if (groupIndex > groups.Count - 1)
                {
                    groupIndex = 0;
                }
                System.Collections.Hashtable channelGroupArgs = new System.Collections.Hashtable();
                channelGroupArgs["@channelGroup"] = groups[groupIndex];
                channelGroupStatic.Args = channelGroupArgs;
                LoadCurrentListings();
                LoadList(0);
                return true;
            }
            if (uiList.OnKeyDown(e))
            {
                return true;
            }
            
            
            return base.OnKeyDown(e);
        }

        public override bool OnClick(System.Drawing.PointF location)
        {
            if (uiList.OnClick(location))
            {
                return true;
            }
            return base.OnClick(location);
        }

        public override bool OnDblClick(System.Drawing.PointF location)
        {
            if (uiList.OnDblClick(location))
            {
                return true;
            }
            return base.OnDblClick(location);
        }

        /// <summary>
        /// Wheel movement is turned into Up/Down key presses so it follows the list's keyboard
        /// navigation; a zero delta does nothing.
        /// </summary>
        public override void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Up));
            }
            else if (e.Delta < 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        public override bool NeedsRendering()
        {
            return true;
        }


        #region NUtility.Controls.UiList.IUiListCallback Members

        /// <summary>
        /// Starts live playback of the chosen channel and then asks the owner to clear this popup.
        /// </summary>
        public void ActivateItem(NUtility.Controls.UiList.ListObject selectedObject)
        {
            Channel channel = (Channel)selectedObject.properties["@channel"];
            PluginHelperFactory.GetPluginHelper().PlayLiveTV(channel);
            callback.PluginCallback(this, "ClearPopup", null);
        }

        public void SelectedItem(NUtility.Controls.UiList.ListObject selectedObject)
        {
            
        }

        public void ExitLeft()
        {
            
        }

        public void ExitRight()
        {
            
        }

        public void ExitUp()
        {
            
        }

        public void ExitDown()
        {
            
        }

        public override void Dispose()
        {
            base.Dispose();
            uiList.Dispose();
        }
        #endregion

        /// <summary>
        /// A "DropOut" command makes this popup active again. Any other command disposes the list
        /// and base popup, clears the active popup, and passes the command on to this popup's own
        /// callback if one is set.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (command == "DropOut")
            {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
                return;
            }
            uiList.Dispose();
            base.Dispose();
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            if (callback != null)
            {
                callback.PluginCallback(source, command, args);
            }
        }




        #region IUpdateOnRenderElement Members

        public System.Collections.Hashtable UpdateOnRenderElement(System.Collections.Hashtable parameters)
        {
            Channel channel = (Channel)parameters["@channel"];
            parameters["@channelIcon"] = channel.Icon;
            if (channel.Icon == null)
            {
                parameters["@hasChannelIcon"] = false;
            }
            else
            {
                parameters["@hasChannelIcon"] = true;
            }
            

            // Setting "@now" right away, even to an empty string, means the query is skipped on
            // later calls that receive these same parameters, even if no listings were found.
            if (clientMode && !parameters.ContainsKey("@now"))
            {
                parameters["@now"] = "";
                parameters["@next"] = "";
                int eventsNeeded = 2;
                DateTime startTime = DateTime.Now.ToUniversalTime();
                DateTime endTime = startTime.AddHours(5);
                Dictionary<int, List<EPGEvent>> channelListings = GetChannelListings(channel.OID,startTime, endTime, eventsNeeded);
                List<EPGEvent> events = channelListings[channel.OID];
                if (events.Count > 0)
                {
                    if (nextExpiry > events[0].EndTime)
                    {
                        nextExpiry = events[0].EndTime;
                    }
                    parameters["@now"] = events[0].Title + " (" + events[0].StartTime.ToLocalTime().ToShortTimeString() + " - " + events[0].EndTime.ToLocalTime().ToShortTimeString() + ")";
                    parameters["@description"] = events[0].Description;
                }
                // With a single event in the window, "@next" stays empty; unlike
                // LoadCurrentListings, there is no wider retry here.
                if (events.Count > 1)
                {
                    parameters["@next"] = LanguageServices.GetInstance().GetTranslation("next:") + " " + events[1].Title;
                }

            }
            return parameters;
        }

        #endregion
    }


}
