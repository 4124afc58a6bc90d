/*
 * Parses "HH:MM" strings and moves them between local time and UTC by placing them on today's
 * date, then returns zero-padded "HH:MM". Both converters return null or empty input unchanged and
 * rely on HHMMtoArray for parsing.
 */
using System;

namespace Agent.Core.Misc
{
    public class HHMM
    {
        public static ushort[] HHMMtoArray(string hhmm)
        {
            ushort[] time = new ushort[2];
            // Null or empty input returns {0, 0} instead of throwing.
            if (!string.IsNullOrEmpty(hhmm))
            {
                string[] bits = hhmm.Split(new char[] { ':' });
                // A missing colon makes bits[1] throw, and a non-numeric, negative or over-65535
                // part makes Parse throw; both become ApplicationException. Anything after a
                // second colon is ignored.
                try
                {
                    time[0] = ushort.Parse(bits[0]);
                    time[1] = ushort.Parse(bits[1]);
                }
                catch
                {
                    throw new ApplicationException("LC4Uploader HHMMtoArray: invalid HH:MM '" + hhmm + "'");
                }
            }
            return (time);
        }

        public static string localToUtc(string hhmmString)
        {
            if(string.IsNullOrEmpty(hhmmString))
            {
                return hhmmString;
            }

            ushort[] hhmm = HHMM.HHMMtoArray(hhmmString);

            DateTime now = DateTime.Now;
            // Hours above 23 or minutes above 59 make this constructor throw, and that is not
            // caught. The date is dropped, so at UTC+2 "01:30" gives "23:30".
            DateTime timeToConvert = new DateTime(now.Year, now.Month, now.Day, hhmm[0], hhmm[1], now.Second, DateTimeKind.Local);
            DateTime ourTimeConverted = timeToConvert.ToUniversalTime();
            TimeSpan timespanUtc = ourTimeConverted.TimeOfDay;
            return string.Format("{0:D2}:{1:D2}", timespanUtc.Hours, timespanUtc.Minutes);
        }

        public static string utcToLocal(string hhmmString)
        {
            if (string.IsNullOrEmpty(hhmmString))
            {
                return hhmmString;
            }

            ushort[] hhmm = HHMM.HHMMtoArray(hhmmString);

            DateTime now = DateTime.Now;
            DateTime timeToConvert = new DateTime(now.Year, now.Month, now.Day, hhmm[0], hhmm[1], now.Second, DateTimeKind.Utc);
            DateTime ourTimeConverted = timeToConvert.ToLocalTime();
            TimeSpan localTimeOfDay = ourTimeConverted.TimeOfDay;
            return string.Format("{0:D2}:{1:D2}", localTimeOfDay.Hours, localTimeOfDay.Minutes);
        }
    }
}
