using System;

namespace Agent.Core.Logging
{
    /// <summary>
    /// Thins out an entry that is logged on every tick: the first entry of a period is written at
    /// once, the rest are counted, and one summary entry (the latest text and the count) is
    /// written when the period has passed or Flush is called.
    /// </summary>
    public class LoggingSummarizer
    {
        private readonly TimeSpan _period;
        private readonly ILogWriter _logWriter;
        private readonly object _lock = new object();
        private DateTime _periodStart;
        private bool _started;
        private LogEntry _latest;
        private int _suppressed;

        public LoggingSummarizer(int seconds, ILogWriter logWriter)
        {
            _period = TimeSpan.FromSeconds(seconds);
            _logWriter = logWriter;
        }

        public void Log(LogEntry entry)
        {
            lock (_lock)
            {
                if (!_started)
                {
                    _started = true;
                    _periodStart = DateTime.UtcNow;
                    _logWriter.AddEntry(entry);
                    return;
                }
                _latest = entry;
                _suppressed++;
                if (DateTime.UtcNow - _periodStart >= _period)
                {
                    Flush();
                }
            }
        }

        /// <summary>
        /// Writes the summary of the entries held back so far and starts a new period.
        /// </summary>
        public void Flush()
        {
            lock (_lock)
            {
                if (_suppressed > 0)
                {
                    _logWriter.AddEntry(new LogEntry(_latest.Level, _latest.Source,
                        $"{_latest.Message} ({_suppressed} like it in the last {(int)(DateTime.UtcNow - _periodStart).TotalSeconds} s)"));
                }
                _started = false;
                _latest = null;
                _suppressed = 0;
            }
        }
    }
}
