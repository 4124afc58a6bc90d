/*
 * Splits observation storage into a write-only recorder and a repository that adds queries, so
 * code that only stores readings can depend on the narrower recorder.
 */
using Agent.Core.SensorNetworks;
using System;
using System.Collections.Generic;

namespace GarveVio.Api
{
    public interface IObservationRecorder
    {
        void UpsertObservations(IEnumerable<Observation> observations);
        void InsertObservations(IEnumerable<Observation> observations);
        /// <summary>
        /// Inserts raw full-data readings for one host, given the raw data location that maps them.
        /// </summary>
        void InsertObservations(MultiChannelReadings.RawDataLocation map, Guid hostId, ICollection<Proxy.StorageClasses.GeoNetFullDataReading> readings);
    }

    public interface IObservationRepository : IObservationRecorder
    {
        /// <summary>
        /// Filters one host's observations by time range and by both logger and sensor channel.
        /// </summary>
        List<Observation> GetSensorObservationsList(Guid sensorHostId, DateTime startTime, DateTime endTime, int loggerChannel, int sensorChannel);
        List<Observation> GetObservationsList(Guid sensorHostId, DateTime startTime, DateTime endTime);
        List<SeriesCandidate> GetSeriesCandidates(Guid assignmentNodeId, DateTime rangeStartUtc, DateTime rangeEndUtc, int sensorChannel);
        List<Observation> GetSeries(Guid assignmentNodeId, DateTime timeStamp, int sensorChannel);
    }
}
