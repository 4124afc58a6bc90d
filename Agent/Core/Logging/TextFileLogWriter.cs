using System.IO;

namespace Agent.Core.Logging
{
    /// <summary>
    /// Appends each entry as one line to a text file.
    /// </summary>
    public class TextFileLogWriter : ILogWriter
    {
        private readonly string _path;
        private readonly object _lock = new object();

        public TextFileLogWriter(string path)
        {
            _path = path;
        }

        public void AddEntry(LogEntry entry)
        {
            lock (_lock)
                File.AppendAllText(_path, entry + System.Environment.NewLine);
        }
    }
}
