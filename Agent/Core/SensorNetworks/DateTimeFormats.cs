namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// Date layout of an LC2 array line; the number is what the logger's DF command takes.
    /// </summary>
    public static class DateFormat
    {
        public enum Type
        {
            /// <summary>
            /// yyyy,ddd (year and day of the year)
            /// </summary>
            Julian = 0,
            yyyy_ddd = Julian,

            /// <summary>
            /// yyyy,MM,dd
            /// </summary>
            MonthDayYear = 1,
            yyyy_MM_dd = MonthDayYear,

            /// <summary>
            /// MMdd,yyyy (a Logview archive line)
            /// </summary>
            MMDDYY = 2
        }
    }

    /// <summary>
    /// Time layout of an LC2 array line; the number is what the logger's TF command takes.
    /// </summary>
    public static class TimeFormat
    {
        public enum Type
        {
            /// <summary>
            /// HHmm,ss
            /// </summary>
            HHMMSS = 0,

            /// <summary>
            /// HH,mm,ss
            /// </summary>
            HH_MM_SS = 1,
            HHmmss = HH_MM_SS
        }
    }
}
