using System.Collections.Generic;

namespace Agent.Core.Logging
{
    /// <summary>
    /// Keeps the latest entries in memory, at most capacity of them; the oldest go first.
    /// </summary>
    public class InMemoryLogWriter : ILogWriter
    {
        private readonly int _capacity;
        private readonly Queue<LogEntry> _entries = new Queue<LogEntry>();

        public InMemoryLogWriter(int capacity)
        {
            _capacity = capacity;
        }

        public void AddEntry(LogEntry entry)
        {
            lock (_entries)
            {
                _entries.Enqueue(entry);
                while (_entries.Count > _capacity)
                {
                    _entries.Dequeue();
                }
            }
        }
    }
}
