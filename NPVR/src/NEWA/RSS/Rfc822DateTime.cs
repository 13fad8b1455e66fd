using System;
using System.Diagnostics;
using System.Globalization;

namespace NEWA.RSS
{
	/// <summary>
	/// This class provides support for the Email date and time format, as described in
    /// Request for Comment (RFC) 822.
	/// </summary>
	public static class Rfc822DateTime
	{
        /// <summary>
        /// This method converts a string containing an Email date and time value into
        /// a DateTime value.
        /// </summary>
        /// <param name="date">String containing an Email date and time value.</param>
        /// <returns>A DateTime value that is the equivalent of the given string.</returns>
        public static DateTime FromString(string date)
        {
            // Returns the parsed time, shifted to UTC where an offset or zone name is recognised;
            // if none is recognised the local parse is returned unshifted.
            DateTime convertedDate;
            // first try the timezone at the end for conversion
            int offset = date.LastIndexOf(" ");
            try
            {
                convertedDate = Convert.ToDateTime(date, CultureInfo.InvariantCulture);
                // The zone token is whatever follows the last space; when there is no space offset
                // is -1 and the whole string is compared.
                if (date.Substring(offset + 1) == "Z")
                {
                    // Convert.ToDateTime gives local time, so these tokens are turned back to UTC.
                    convertedDate = convertedDate.ToUniversalTime();
                }
                else if (date.Substring(offset + 1) == "GMT")
                {
                    convertedDate = convertedDate.ToUniversalTime();
                }
                return convertedDate;
            }
            catch (Exception ex)
            {
                // A failed parse is only traced; the manual zone handling below then runs.
                Trace.WriteLine(ex.Message);
            }

            // We failed to convert it, and therefore must have a timezone which .Net doesn't understand,
            // instead convert the timezone ourselves

            convertedDate = Convert.ToDateTime(date.Substring(0, offset), CultureInfo.InvariantCulture);
            // A "+hhmm" offset is subtracted to reach UTC: "+0130" takes off 1 hour and 30
            // minutes. Fewer than four digits throws.
            if (date[offset + 1] == '+')
            {
                int timezoneOffset = Convert.ToInt32(date.Substring(offset + 2, 2));
                convertedDate = convertedDate.AddHours(-timezoneOffset);
                int timezoneOffsetMinutes = Convert.ToInt32(date.Substring(offset + 4, 2));
                convertedDate = convertedDate.AddMinutes(-timezoneOffsetMinutes);
            }
            else if (date[offset + 1] == '-')
            {
                // A "-hhmm" offset is added: "-0500" adds 5 hours.
                int timezoneOffset = Convert.ToInt32(date.Substring(offset + 2, 2));
                convertedDate = convertedDate.AddHours(timezoneOffset);
                int timezoneOffsetMinutes = Convert.ToInt32(date.Substring(offset + 4, 2));
                convertedDate = convertedDate.AddMinutes(timezoneOffsetMinutes);
            }
            else if (date.Substring(offset + 1) == "A")
                convertedDate = convertedDate.AddHours(1);
            else if (date.Substring(offset + 1) == "B")
                convertedDate = convertedDate.AddHours(2);
            else if (date.Substring(offset + 1) == "C")
                convertedDate = convertedDate.AddHours(3);
            else if (date.Substring(offset + 1) == "D")
                convertedDate = convertedDate.AddHours(4);
            else if (date.Substring(offset + 1) == "E")
                convertedDate = convertedDate.AddHours(5);
            else if (date.Substring(offset + 1) == "F")
                convertedDate = convertedDate.AddHours(6);
            else if (date.Substring(offset + 1) == "G")
                convertedDate = convertedDate.AddHours(7);
            else if (date.Substring(offset + 1) == "H")
                convertedDate = convertedDate.AddHours(8);
            else if (date.Substring(offset + 1) == "I")
                convertedDate = convertedDate.AddHours(9);
            else if (date.Substring(offset + 1) == "K")
                convertedDate = convertedDate.AddHours(10);
            else if (date.Substring(offset + 1) == "L")
                convertedDate = convertedDate.AddHours(11);
            else if (date.Substring(offset + 1) == "M")
                convertedDate = convertedDate.AddHours(12);
            else if (date.Substring(offset + 1) == "N")
                convertedDate = convertedDate.AddHours(-1);
            else if (date.Substring(offset + 1) == "O")
                convertedDate = convertedDate.AddHours(-2);
            else if (date.Substring(offset + 1) == "P")
                convertedDate = convertedDate.AddHours(-3);
            else if (date.Substring(offset + 1) == "Q")
                convertedDate = convertedDate.AddHours(-4);
            else if (date.Substring(offset + 1) == "R")
                convertedDate = convertedDate.AddHours(-5);
            else if (date.Substring(offset + 1) == "S")
                convertedDate = convertedDate.AddHours(-6);
            else if (date.Substring(offset + 1) == "T")
                convertedDate = convertedDate.AddHours(-7);
            else if (date.Substring(offset + 1) == "U")
                convertedDate = convertedDate.AddHours(-8);
            else if (date.Substring(offset + 1) == "V")
                convertedDate = convertedDate.AddHours(-9);
            else if (date.Substring(offset + 1) == "W")
                convertedDate = convertedDate.AddHours(-10);
            else if (date.Substring(offset + 1) == "X")
                convertedDate = convertedDate.AddHours(-11);
            else if (date.Substring(offset + 1) == "Y")
                convertedDate = convertedDate.AddHours(-12);
            else if (date.Substring(offset + 1) == "EST")
                convertedDate = convertedDate.AddHours(5);
            else if (date.Substring(offset + 1) == "EDT")
                convertedDate = convertedDate.AddHours(4);
            else if (date.Substring(offset + 1) == "CST")
                convertedDate = convertedDate.AddHours(6);
            else if (date.Substring(offset + 1) == "CDT")
                convertedDate = convertedDate.AddHours(5);
            else if (date.Substring(offset + 1) == "MST")
                convertedDate = convertedDate.AddHours(7);
            else if (date.Substring(offset + 1) == "MDT")
                convertedDate = convertedDate.AddHours(6);
            else if (date.Substring(offset + 1) == "PST")
                convertedDate = convertedDate.AddHours(8);
            else if (date.Substring(offset + 1) == "PDT")
                convertedDate = convertedDate.AddHours(7);

            // Military letters and US zone names shift by a fixed number of hours; any other token
            // leaves the parsed value as it is.
            return convertedDate;
        }

        /// <summary>
        /// This method converts a DateTime value to an Email date and time formatted
        /// string, with the current time zone as the timezone used for the conversion.
        /// </summary>
        /// <param name="date">DateTime structure to be converted.</param>
        /// <returns>A String containing an Email date and time value.</returns>
        public static String ToString(DateTime date)
        {
            // Produces a string like "Mon, 05 Jan 2009 14:30:00 +0100" using the machine's current
            // offset, not the offset at the given date.
            int offset = 0;
            string timezone;

            // Hours and minutes are taken apart, so a +05:30 zone is written as "+0530".
            TimeSpan utcOffset = System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            offset = utcOffset.Hours;
            int minutes = Math.Abs(utcOffset.Minutes);
            timezone = "+" + offset.ToString().PadLeft(2, '0');
            if (offset < 0)
            {
                int calc = offset * -1;
                // A negative hour count gives "-" plus its magnitude, e.g. -8 becomes "-08".
                timezone = "-" + calc.ToString().PadLeft(2, '0');
            }

            // The minutes follow the hours: "+01" becomes "+0100".
            return date.ToString("ddd, dd MMM yyyy HH:mm:ss " + timezone + minutes.ToString("00"), CultureInfo.InvariantCulture);
        }
    }
}
