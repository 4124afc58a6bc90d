using System;

namespace Agent.Core.Misc
{
    public static class DateTimeRangeExtenstions
    {
        /// <summary>
        /// Get the TimeSpan  of this Date Range.
        /// </summary>
        /// <param name="source"></param>
        /// <returns>The TimeSpan between the Min and Max values of the DateTime Range</returns>
        public static TimeSpan TimeSpan(this Range<DateTime> source)
        {
            // Negative when Max is before Min, and such a range classifies as Days in Magnitude.
            return source.Max - source.Min;
        }

        /// <summary>
        /// Spans the Magnitude valued on the scale of days, weeks, months or quarters.
        /// </summary>
        /// <param name="source"></param>
        /// <returns>The Magnitude ON A SCALE OF DAYS,WEEKS,MONTHS OR QUARTERS</returns>
        public static DateTimeRangeMagnitude Magnitude(this Range<DateTime> source)
        {
            // Thresholds on total days: under 14 is Days, under 60 is Weeks, under 230 is Months,
            // and anything larger is Quarters. For example, 13.9 gives Days, 14 gives Weeks and
            // 230 gives Quarters.
            double days = source.TimeSpan().TotalDays;
            if (days < 14d)
                return DateTimeRangeMagnitude.Days;
            if (days < 60)
                return DateTimeRangeMagnitude.Weeks;
            if (days < 230)              // arbitrary, there is no good rule for this one.
                return DateTimeRangeMagnitude.Months;

            return DateTimeRangeMagnitude.Quarters;
        }
    }
}
