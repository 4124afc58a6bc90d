using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.Exceptions;
using Agent.Core.Settings;

namespace Agent.Core.Logging
{
    /// <summary>
    /// The process's log. GetDefault makes the application log, InitDefault applies the log filter
    /// settings to it, and SetGlobalLogger names the writer that UseGlobalLogger and QuickLog use
    /// from anywhere. Entries logged before SetGlobalLogger are dropped.
    /// </summary>
    public static class ApplicationLog
    {
        private static ILogWriter _globalLogger;
        private static DefaultApplicationLog _default;

        public static IApplicationLog GetDefault(IExceptionHandler exceptionHandler)
        {
            return _default ?? (_default = new DefaultApplicationLog(exceptionHandler));
        }

        /// <summary>
        /// Applies the settings of the filters named in SettingsDefaults: the message level filter,
        /// the white and black source filters and the communications filter. The filters read the
        /// settings as each entry is filtered, so a changed setting applies to the next entry.
        /// </summary>
        public static void InitDefault(IApplicationLog applicationLog, ISettingsProvider settings)
        {
            if (!(applicationLog is DefaultApplicationLog log))
                return;
            Func<string, string, string> get = (owner, name) => settings.GetSetting("Agent.Core.Logging." + owner, name,
                SettingsDefaults.GetSerializedSettings("Agent.Core.Logging." + owner, name)?.DefaultValue);
            Func<string, bool> enabled = owner => string.Equals(get(owner, "IsEnabled"), "true", StringComparison.OrdinalIgnoreCase);
            Func<string, string[]> tokens = owner => (get(owner, "SourceFilterTokens") ?? "")
                .Split(new[] { ',', ';', ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Func<LogEntry, string, bool> named = (e, owner) => tokens(owner).Any(t => (e.Source ?? "").Contains(t));

            log.Filters = new List<Func<LogEntry, bool>>
            {
                e => !enabled("MessageLevelLogFilter") || !Enum.TryParse(get("MessageLevelLogFilter", "MaximumMessageLevel"), out MessageLevel maximum)
                     || e.Level <= maximum,
                e => !enabled("WhiteSourceLogFilter") || named(e, "WhiteSourceLogFilter"),
                e => !new[] { "BlackSourceLogFilter", "BlackCommFilter" }.Where(enabled).Any(owner => named(e, owner))
            };
        }

        public static void SetGlobalLogger(ILogWriter logWriter)
        {
            _globalLogger = logWriter;
        }

        public static void UseGlobalLogger(LogEntry entry)
        {
            _globalLogger?.AddEntry(entry);
        }

        public static void UseGlobalLogger(MessageLevel level, string source, string message)
        {
            UseGlobalLogger(new LogEntry(level, source, message));
        }

        public static void QuickLog(string message)
        {
            UseGlobalLogger(MessageLevel.Debug, "QuickLog", message);
        }

        private class DefaultApplicationLog : IApplicationLog
        {
            private readonly IExceptionHandler _exceptionHandler;
            [ThreadStatic] private static bool _handlingWriterError;
            private readonly List<ILogWriter> _logWriters = new List<ILogWriter>();

            public DefaultApplicationLog(IExceptionHandler exceptionHandler)
            {
                _exceptionHandler = exceptionHandler;
            }

            public ICollection<ILogWriter> LogWriters => _logWriters;

            public List<Func<LogEntry, bool>> Filters { private get; set; } = new List<Func<LogEntry, bool>>();

            public void AddEntry(LogEntry entry)
            {
                if (!Filters.All(f => f(entry)))
                    return;
                ILogWriter[] writers;
                lock (_logWriters)
                    writers = _logWriters.ToArray();
                foreach (var writer in writers)
                {
                    try
                    {
                        writer.AddEntry(entry);
                    }
                    catch (Exception e) when (!_handlingWriterError)
                    {
                        // A failing writer must not stop the others, and the handler's own log
                        // entry must not loop back here.
                        _handlingWriterError = true;
                        try { _exceptionHandler?.HandleException(e); }
                        catch (Exception) { }
                        finally { _handlingWriterError = false; }
                    }
                    catch (Exception) { }
                }
            }
        }
    }

    /// <summary>
    /// Source name of communications logging; the BlackCommFilter setting filters it out by default.
    /// </summary>
    public static class BlackCommFilter
    {
        public const string Source = "CommLogging";
    }
}
