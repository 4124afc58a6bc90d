/*
 * Splits storage of host readings into two interfaces. ISensorHostReadingRecorder only writes, so
 * code that just records readings can depend on it alone. ISensorHostReadingRepository adds
 * queries by host, time range, neighbouring time and reading id.
 */
using System;
using System.Collections.Generic;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// Writes host readings, replacing a stored reading of the same host and time.
    /// </summary>
    public interface ISensorHostReadingRecorder
    {
        void UpsertReadings<TReading>(IEnumerable<TReading> readings) where TReading : ISensorHostReading;
    }

    /// <summary>
    /// Stored host readings, read by host and time range (bounds inclusive, oldest first).
    /// </summary>
    public interface ISensorHostReadingRepository : ISensorHostReadingRecorder
    {
        /// <summary>
        /// Every query here except GetReadingsAfterReadingId requires new() of TReading, so an
        /// implementation can create the objects it returns. GetReadingsAfterReadingId lacks that
        /// constraint, so it cannot call new TReading() and has to obtain its readings some other
        /// way.
        /// </summary>
        List<TReading> GetReadingsList<TReading>(Guid sensorHostId, DateTime startTime, DateTime endTime, bool includeUnusable = false)
            where TReading : ISensorHostReading, new();
        TReading[] GetReadings<TReading>(Guid sensorHostId, DateTime startTime, DateTime endTime, bool includeUnusable)
            where TReading : ISensorHostReading, new();
        TReading[] GetReadings<TReading>(Guid sensorHostId) where TReading : ISensorHostReading, new();
        TReading GetMostRecentUsableReading<TReading>(Guid nodeId, DateTime startTime) where TReading : ISensorHostReading, new();
        TReading GetPreviousReading<TReading>(Guid nodeId, DateTime startTime) where TReading : ISensorHostReading, new();
        TReading GetFirstNodeReading<TReading>(Guid nodeId) where TReading : ISensorHostReading, new();
        List<TReading> GetReadingsAfterReadingId<TReading>(ulong readingId, List<Guid> nodeIds) where TReading : ISensorHostReading;
        ulong? GetMaxReadingId();
        List<DateTime> GetDateTimesForHost(Guid nodeId, DateTime startTime, DateTime endTime);
        int GetVersion();
    }
}
