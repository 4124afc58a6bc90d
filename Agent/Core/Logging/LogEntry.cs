using System;

namespace Agent.Core.Logging
{
    /// <summary>
    /// Importance of a log entry, most important first, on the scale of the MaximumMessageLevel
    /// setting (Error:Warning:AppLifecycle:ComponentActivity:Performance:Detail:Verbose). Other
    /// spellings the code uses for the same level share its value.
    /// </summary>
    public enum MessageLevel
    {
        Critical = 0,
        Exception = 1,
        Error = 2,
        error = Error,
        Alert = 3,
        Warning = 4,
        warning = Warning,
        Warn = Warning,
        Important = 5,
        AppLifecycle = 6,
        Message = 7,
        Info = 8,
        ComponentActivity = 9,
        Performance = 10,
        Detail = 11,
        Verbose = 12,
        Trace = 13,
        TRACE = Trace,
        Debug = 14,
        debug = Debug,
        Debug2 = 15,
        VerboseDebug = 16,
        Main_Menu_Items = 17
    }

    /// <summary>
    /// One line of the log: when, how important, from where and what.
    /// </summary>
    public class LogEntry
    {
        public DateTime Time { get; set; }
        public MessageLevel Level { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }

        public LogEntry(MessageLevel level, string source, string message)
        {
            Time = DateTime.Now;
            Level = level;
            Source = source;
            Message = message;
        }

        public override string ToString()
        {
            return $"{Time:yyyy-MM-dd HH:mm:ss.fff} {Level} {Source}: {Message}";
        }
    }
}
