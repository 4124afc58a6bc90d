namespace Agent.Core.Misc
{
    /// <summary>
    /// A span of values from Min to Max.
    /// </summary>
    public class Range<T>
    {
        public T Min { get; set; }
        public T Max { get; set; }
    }

    /// <summary>
    /// The scale of a date range, as DateTimeRangeExtenstions.Magnitude classifies it.
    /// </summary>
    public enum DateTimeRangeMagnitude
    {
        Days,
        Weeks,
        Months,
        Quarters
    }
}
