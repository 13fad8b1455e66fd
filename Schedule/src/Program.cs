/*
 * Schedules one recording from command-line key/value pairs. Main reads the pairs into local
 * times, channel number, name and pre/post values, then converts the times to UTC. It then finds
 * the channel by number in Channel.LoadAll(), checks the inputs and passes them to the schedule
 * helper at standard quality. The exit code tells callers the outcome: -5 means usage was shown,
 * -1 means bad input, -2 means the helper returned null, -4 means an exception was thrown and 0
 * means success.
 */
using System;
using System.Collections.Generic;
using NUtility;
using NShared;

namespace Schedule
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: \r\n");
                Console.WriteLine("-channel 40 -start \"2011-03-12 10:30\" -minutes 30 -name \"The Zoo\"\r\n");
                Console.WriteLine("-channel 40 -start \"2011-03-12 10:30\" -stop \"2011-03-12 11:00\" -name \"The Zoo\"  -pre 1 -post 5\r\n");
                Console.WriteLine("-channel 40 -start \"2011-03-12 10:30\" -seconds 180 -name \"The Zoo\"\r\n");
                Console.WriteLine("-channel 40 -start now -seconds 240 -name \"The Zoo\" -pre 1 -post 3\r\n");
                return -5;
            }

            // Default values
            int channel = 0;
            DateTime start = DateTime.MinValue;
            DateTime stop = DateTime.MinValue;
            int pre = 0;
            int post = 0;
            string name = null;

            // Parse the command line arguments.
            try
            {
                // Arguments are read as pairs, so a trailing key with no value is ignored. Unknown
                // keys fall through the switch silently, and a repeated key keeps its last value.
                for (int i = 0; i < args.Length - 1; i += 2)
                {
                    string key = args[i];
                    string value = args[i + 1];
                    // Keys are compared in lower case, so "-Channel" and "-channel" both match.
                    switch (key.ToLower())
                    {
                        case "-channel":
                        case "-c":
                            channel = Int32.Parse(value);
                            break;

                        case "-start":
                            // "now" is matched in any case and takes the current local time,
                            // including seconds.
                            if (value.ToLower() == "now")
                                start = DateTime.Now;
                            else
                                start = DateTime.ParseExact(value, "yyyy-M-d H:m", null);
                            break;

                        case "-stop":
                            stop = DateTime.ParseExact(value, "yyyy-M-d H:m", null);
                            break;

                        case "-seconds":
                            // Stop is built from whatever start holds at this point, so -start
                            // must come first. For example, "-start 2011-03-12 10:30 -seconds 180"
                            // gives a stop of 10:33. If -seconds comes before -start, stop is
                            // based on MinValue and later fails the stop-after-start check.
                            stop = start.AddSeconds(Int32.Parse(value));
                            break;

                        case "-minutes":
                            stop = start.AddMinutes(Int32.Parse(value));
                            break;

                        case "-name":
                            name = value;
                            break;

                        case "-pre":
                            pre = Int32.Parse(value);
                            break;

                        case "-post":
                            post = Int32.Parse(value);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A value that is no number or date is invalid input.
                Console.WriteLine("Failed to schedule recording. " + ex.Message);
                return -1;
            }

            // Convert time to UTC.
            if (start != DateTime.MinValue)
                start = start.ToUniversalTime();
            // Both times are treated as local. An unset start or stop stays MinValue for the
            // checks below, since converting it would move it forward west of UTC.
            if (stop != DateTime.MinValue)
                stop = stop.ToUniversalTime();

            // Channel OID needed by schedule helper
            Channel chan = null;
            // When -channel is not given, the number searched for is 0. The first channel with a
            // matching Number is used.
            List<Channel> channels = Channel.LoadAll();
            foreach (Channel c in channels)
            {
                if (c.Number == channel)
                {
                    chan = c;
                    break;
                }
            }

            // Verify we have all the needed variables.
            if (chan == null)
            {
                Console.WriteLine("Failed to schedule recording. Unable to find channel " + channel + ".");
                return -1;
            }
            if (start == DateTime.MinValue)
            {
                Console.WriteLine("Failed to schedule recording. Start time was not specified");
                return -1;
            }
            if (stop == DateTime.MinValue)
            {
                Console.WriteLine("Failed to schedule recording. Either stop time or duration must be specified.");
                return -1;
            }
            // Equal times are rejected, so a recording must last at least some time.
            if (stop <= start)
            {
                Console.WriteLine("Failed to schedule recording. Stop time must be after start time.");
                return -1;
            }

            // Call schedule helper.
            try
            {
                // The helper has to be set before GetScheduleHelper is called on the next line.
                ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
                ScheduledRecording scheduled = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(name, chan.OID, start, stop, pre, post, RecordingQuality.Standard);
                if (scheduled != null)
                {
                    Console.WriteLine("Recording successfully scheduled");
                    return 0;
                }
                else
                {
                    Console.WriteLine("Failed to schedule recording.");
                    return -2;
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, is printed here, while the
                // argument parser prints only the message.
                Console.WriteLine("Unexpected error scheduling recording: " + ex.ToString());
                return -4;
            }
        }
    }
}
