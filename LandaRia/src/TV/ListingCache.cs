/*
 * Builds and caches per-channel programme-guide listings. On the first request for a channel,
 * LoadChannelListings reads its EPG_EVENT rows in start order, fills gaps and the stretch up to
 * eight days ahead with placeholder events, and stores the result in channelListingCache keyed by
 * channel OID. Both GetListings overloads load the channel on a cache miss and then read from that
 * dictionary, and the ranged overload keeps only events that overlap a window. Nothing in this
 * class removes or refreshes an entry once it is stored.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

using NUtility;

namespace LandaRia.TV
{
  public class ListingCache
	{
    /// <summary>
    /// Maps channel OID to its full listing, real rows and placeholders in start order;
    /// GetListings(Channel) hands out this same list object, so changes made by a caller show up in
    /// later calls.
    /// </summary>
    Dictionary<int, List<EPGEvent>> channelListingCache = new Dictionary<int, List<EPGEvent>>();

    void LoadChannelListings(Channel channel)
    {
      Logger.Debug("LoadChannelListings(channel=" + channel.OID + ")");
      List<EPGEvent> events = new List<EPGEvent>();
      DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
      DbConnection connection = databaseHelper.GetConnection();
      DbCommand command = null;
      DbDataReader reader = null;
      try
      {
        command = connection.CreateCommand();
        // Rows come sorted by start_time, which the placeholder pass below relies on when it
        // compares each event with the end of the one before it.
        command.CommandText = "select * from EPG_EVENT where channel_oid = @channel_oid order by start_time";
        DbParameter channelParameter = command.CreateParameter();
        channelParameter.ParameterName = "@channel_oid";
        channelParameter.Value = channel.OID;
        command.Parameters.Add(channelParameter);
        reader = command.ExecuteReader();
        int oidOrdinal = reader.GetOrdinal("oid");
        int channelOidOrdinal = reader.GetOrdinal("channel_oid");
        int titleOrdinal = reader.GetOrdinal("title");
        int subtitleOrdinal = reader.GetOrdinal("subtitle");
        int descriptionOrdinal = reader.GetOrdinal("description");
        int startTimeOrdinal = reader.GetOrdinal("start_time");
        int endTimeOrdinal = reader.GetOrdinal("end_time");
        int uniqueIdOrdinal = reader.GetOrdinal("unique_id");
        int seasonOrdinal = reader.GetOrdinal("season");
        int episodeOrdinal = reader.GetOrdinal("episode");
        int ratingOrdinal = reader.GetOrdinal("rating");
        int genresOrdinal = reader.GetOrdinal("genres");
        int firstRunOrdinal = reader.GetOrdinal("first_run");
        int qualityOrdinal = reader.GetOrdinal("quality");
        int aspectOrdinal = reader.GetOrdinal("aspect");
        int audioOrdinal = reader.GetOrdinal("audio");
        int starRatingOrdinal = reader.GetOrdinal("star_rating");
        int originalAirDateOrdinal = reader.GetOrdinal("original_air_date");
        while (reader.Read())
        {
          EPGEvent epgEvent = new EPGEvent();
          epgEvent.OID = reader.GetInt32(oidOrdinal);
          epgEvent.ChannelOID = reader.GetInt32(channelOidOrdinal);
          epgEvent.Title = reader.GetString(titleOrdinal);
          epgEvent.Subtitle = reader.GetString(subtitleOrdinal);
          epgEvent.Description = reader.GetString(descriptionOrdinal);
          // Stored times are tagged as UTC without conversion, which matches the UTC baseline and
          // the window comparisons later.
          epgEvent.StartTime = DateTime.SpecifyKind(reader.GetDateTime(startTimeOrdinal), DateTimeKind.Utc);
          epgEvent.EndTime = DateTime.SpecifyKind(reader.GetDateTime(endTimeOrdinal), DateTimeKind.Utc);
          epgEvent.UniqueID = reader.GetString(uniqueIdOrdinal);
          epgEvent.Season = reader.GetInt32(seasonOrdinal);
          epgEvent.Episode = reader.GetInt32(episodeOrdinal);
          epgEvent.Rating = reader.GetString(ratingOrdinal);
          if (!reader.IsDBNull(firstRunOrdinal))
          {
            // Only a leading 'Y' counts as a first run; any other first character sets FirstRun to
            // false.
            epgEvent.FirstRun = reader.GetString(firstRunOrdinal)[0] == 'Y';
          }
          if (!reader.IsDBNull(qualityOrdinal))
          {
            epgEvent.Quality = reader.GetString(qualityOrdinal);
          }
          if (!reader.IsDBNull(aspectOrdinal))
          {
            epgEvent.Aspect = reader.GetString(aspectOrdinal);
          }
          if (!reader.IsDBNull(audioOrdinal))
          {
            epgEvent.Audio = reader.GetString(audioOrdinal);
          }
          if (!reader.IsDBNull(starRatingOrdinal))
          {
            epgEvent.StarRating = reader.GetString(starRatingOrdinal);
          }
          if (!reader.IsDBNull(originalAirDateOrdinal))
          {
            DateTime originalAirDate = reader.GetDateTime(originalAirDateOrdinal);
            // DateTime.MinValue is treated like no date and leaves OriginalAirDate unset.
            if (originalAirDate != DateTime.MinValue)
            {
              epgEvent.OriginalAirDate = originalAirDate;
            }
          }
          if (!reader.IsDBNull(genresOrdinal))
          {
            string genres = reader.GetString(genresOrdinal);
            // Split keeps empty segments, so "Drama;Comedy" adds two genres, while "Drama;" adds
            // Drama plus an empty string.
            foreach (string genre in genres.Split(new char[] { ';' }))
            {
              epgEvent.Genres.Add(genre);
            }
          }
          events.Add(epgEvent);
        }
        reader.Close();
        command.Dispose();
      }
      catch (Exception ex)
      {
        // On any failure the reader and command are released here and the rows read so far stay in
        // events. Loading then carries on, so that partial list plus placeholders is still cached
        // and is not queried again.
        Logger.Error("Unexpected error emptying EPG: " + ex.ToString());
        if (reader != null)
        {
          reader.Close();
        }
        if (command != null)
        {
          command.Dispose();
        }
      }
      // The connection is returned on both success and failure, before the placeholder pass, which
      // does not use the database.
      databaseHelper.FreeConnection(connection);

      {
        #region add dummy entries for unknown program details

        DateTime baseTime = DateTime.Now.AddDays(-1);
        // Placeholders are measured from yesterday's local time truncated to the hour and
        // converted to UTC; at 14:37 local this is 14:00 local one day earlier.
        DateTime prevTime = new DateTime(baseTime.Year, baseTime.Month, baseTime.Day, baseTime.Hour, 0, 0).ToUniversalTime();
        DateTime endTime = prevTime;
        for (int i = 0; i < events.Count; i++)
        {
          EPGEvent epgEvent = events[i];
          // Gaps of five minutes or less are ignored: if endTime is 20:00, an event starting at
          // 20:04 just moves endTime to its own end.
          if (epgEvent.StartTime > endTime.AddMinutes(5))
          {
            TimeSpan ts = new TimeSpan(epgEvent.StartTime.Ticks - endTime.Ticks);
            // A gap of up to two hours gets one placeholder. With endTime 20:00 and a 20:30 start,
            // 20:00–20:30 is inserted ahead of the event, and the next loop step reaches the real
            // event, whose start now equals endTime.
            if (ts.TotalMinutes <= 120)
            {
              //add this one missing event
              EPGEvent dummyEvent = new EPGEvent();
              dummyEvent.OID = -1;
              dummyEvent.Title = "(no show details)";
              dummyEvent.ChannelOID = channel.OID;
              dummyEvent.StartTime = endTime;
              dummyEvent.EndTime = epgEvent.StartTime;
              events.Insert(i, dummyEvent);
              endTime = dummyEvent.EndTime;
            }
            else
            {
              //the gap is too big, so fill it with dummy events
              DateTime gapEnd = epgEvent.StartTime;
              // Each pass inserts a placeholder from endTime to gapEnd and steps i past it.
              // prevTime and endTime then both equal gapEnd, so after one insertion the loop
              // condition fails.
              while (prevTime < gapEnd)
              {
                EPGEvent dummyEvent = new EPGEvent();
                dummyEvent.OID = -1;
                dummyEvent.Title = "(no show details)";
                dummyEvent.ChannelOID = channel.OID;
                dummyEvent.StartTime = endTime;
                dummyEvent.EndTime = epgEvent.StartTime;
                if (dummyEvent.EndTime > gapEnd)
                {
                  dummyEvent.EndTime = gapEnd;
                }
                events.Insert(i, dummyEvent);
                i++;
                prevTime = dummyEvent.EndTime;
                endTime = dummyEvent.EndTime;
              }
              // endTime takes the real event's end here because the outer i++ moves past that
              // event without examining it.
              endTime = epgEvent.EndTime;
            }
          }
          else
          {
            endTime = epgEvent.EndTime;
          }
        }
        prevTime = endTime;

        // After the last event, 30-minute placeholders run until eight days past the current UTC
        // time. A channel with no rows gets them from the baseline onward, roughly 430 entries.
        DateTime dtEndEpg = DateTime.UtcNow.AddDays(8);
        while (prevTime < dtEndEpg)
        {
          EPGEvent dummyEvent = new EPGEvent();
          dummyEvent.OID = -1;
          dummyEvent.Title = "(no show details)";
          dummyEvent.ChannelOID = channel.OID;
          dummyEvent.StartTime = prevTime;
          dummyEvent.EndTime = prevTime.AddMinutes(30);
          events.Add(dummyEvent);
          prevTime = prevTime.AddMinutes(30);
        }

        #endregion

        Logger.Debug("LoadChannelListings done  (listings = " + events.Count + ")");
        // The list is stored only after the placeholder pass, so it is cached with its filler
        // entries.
        channelListingCache[channel.OID] = events;
      }
    }

    public List<EPGEvent> GetListings(Channel channel)
    {
      // A missing key triggers a synchronous database load; the cached list itself is returned,
      // not a copy.
      if (!channelListingCache.ContainsKey(channel.OID))
        LoadChannelListings(channel);
      return channelListingCache[channel.OID];
    }

    public List<EPGEvent> GetListings(Channel channel, DateTime visibleStartTime, DateTime visibleEndTime)
    {
      // Window bounds are converted to UTC so they compare with the UTC-tagged event times; values
      // already of Utc kind pass through unchanged.
      visibleStartTime = visibleStartTime.ToUniversalTime();
      visibleEndTime = visibleEndTime.ToUniversalTime();

      if (!channelListingCache.ContainsKey(channel.OID))
        LoadChannelListings(channel);
      List<EPGEvent> events = new List<EPGEvent>();

      bool add;
      foreach (EPGEvent epgEvent in channelListingCache[channel.OID])
      {
        add = false;
        // An event is kept if it starts in the window, ends in it, or spans it. For an 18:00–20:00
        // window, 17:30–18:30 matches by its end and 17:00–21:00 matches by spanning. An event
        // ending exactly at 18:00 is also kept, because the end test includes the window start.
        if (epgEvent.StartTime >= visibleStartTime && epgEvent.StartTime < visibleEndTime)
        {
          add = true;
        }
        else if (epgEvent.EndTime >= visibleStartTime && epgEvent.EndTime < visibleEndTime)
        {
          add = true;
        }
        else if (epgEvent.StartTime <= visibleStartTime && epgEvent.EndTime >= visibleEndTime)
        {
          add = true;
        }
        if (add)
        {
          events.Add(epgEvent);
        }
      }

      return events;
    }
  }
}
