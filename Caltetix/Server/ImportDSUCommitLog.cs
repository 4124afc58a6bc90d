/*
 * Reads a comma-separated commit log into a list of CommitLogEntry objects, one for each line
 * after the first two. Columns are mapped by position into eleven properties. Malformed numbers or
 * short rows throw, which abandons the whole import.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Caltetix.Server
{
    public static class ImportDSUCommitLog
    {
        public static List<CommitLogEntry> ImportCommitLogs(string filePath)
        {
            var result = new List<CommitLogEntry>();
            var lines = File.ReadAllLines(filePath);
            // Starting at index 2 skips the first two lines, so a file with two or fewer lines
            // gives an empty list.
            for (int i = 2; i < lines.Length; i++)
            {
                // The split has no quote handling, so a comma inside a field shifts the later
                // columns. A row with fewer than eleven fields throws IndexOutOfRangeException,
                // and extra fields are ignored.
                var logEntryDetails = lines[i].Split(new char[] { ',' });

                // The number parses use the current culture. Any LongAddressing value other than
                // exactly "off" becomes "on", so "Off" becomes "on".
                var logEntry = new CommitLogEntry()
                {
                    DropAddress = int.Parse(logEntryDetails[0]),
                    ModelNumber = logEntryDetails[1],
                    SerialNumber = logEntryDetails[2],
                    Transpose = logEntryDetails[3],
                    Invert = logEntryDetails[4],
                    GForceLimit = double.Parse(logEntryDetails[5]),
                    TwoPassLimit = int.Parse(logEntryDetails[6]),
                    SamplePeriod = int.Parse(logEntryDetails[7]),
                    BusIdleTime = int.Parse(logEntryDetails[8]),
                    LongAddressing = logEntryDetails[9] == "off" ? "off" : "on",
                    SoftStart = int.Parse(logEntryDetails[10])
                };

                result.Add(logEntry);
            }

            return result;
        }
    }

    /// <summary>
    /// Holds one row's values. String columns are kept as read, except LongAddressing, which is
    /// normalized.
    /// </summary>
    public class CommitLogEntry
    {
        public int DropAddress { get; set; }

        public string ModelNumber { get; set; }

        public string SerialNumber { get; set; }

        public string Transpose { get; set; }

        public string Invert { get; set; }

        public double GForceLimit { get; set; }

        public int TwoPassLimit { get; set; }

        public int SamplePeriod { get; set; }

        public int BusIdleTime { get; set; }

        public string LongAddressing { get; set; }

        public int SoftStart { get; set; }
    }
}
