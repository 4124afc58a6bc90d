/*
 * Reads sensor-host readings and turns them into data series, wraps two observation queries,
 * decides when a schedule is due, and builds host info, readings and proxies from a host-type
 * string. Each host-type branch compares the string with a HostType enum name, and an unmatched
 * type raises ApplicationException. GetDataSeriesList loads readings for one host, then sends each
 * sensor to one of two converters depending on its logger and sensor channels. GeoNetScheduler
 * compares a candidate time with the schedule's last completion time. It either steps whole
 * intervals from a base time or matches HH:MM entries in the network's time zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Proxy.StorageClasses;
using GarveVio.LC4.Proxy;
using Agent.Core.SensorNetworks;
using Newtonsoft.Json;


namespace Agent.GeoNet.General
{
    public class ReadDataSeries
    {
        /// <summary>
        /// Loads the host's readings for the range, optionally puts the earlier reading first, then
        /// converts them. Sensors whose LoggerChannel is null, 0 or -1 go to ConvertDataArrays.
        /// Sensors with both LoggerChannel and SensorChannel set, and LoggerChannel not 0 or -1, go
        /// to ConvertObservations. A sensor with a logger channel but a null SensorChannel fits
        /// neither group and yields no series. Both converters get only the assignments whose
        /// NodeId equals the host id.
        /// </summary>
        public static IEnumerable<DataSeries> GetDataSeriesList(ISensorHostReadingRepository readingRepository,
            IGeonetSensorInfoRepository geonetSensorInfoRepository, ISensorHostInfo sensorHost,
            List<IGeoNetSeriesAssignmentInfo> assignmentInfos, IGeoNetSensorInfo[] sensorInfos, DateTime rangeStartUtc,
            DateTime rangeEndUtc, bool getPreviousReading, bool getArrayDataset)
        {
            // A direct cast, so a repository that does not also implement IObservationRepository
            // throws InvalidCastException before anything is read.
            IObservationRepository observationRepository = (IObservationRepository)readingRepository;
            SensorCollection sensorCollection = new SensorCollection();
            // The collection comes only from the first sensor's CollectionId. With no sensors, or
            // no id, an empty SensorCollection is passed to the converter.
            if (sensorInfos.Length > 0)
            {
                var rawSensor = sensorInfos.First();
                if (rawSensor.CollectionId.HasValue)
                    sensorCollection = geonetSensorInfoRepository.GetSensorCollectionById(rawSensor.CollectionId.Value);
            }
            List<ISensorHostReading> sensorHostReadings = new List<ISensorHostReading>();
            ISensorHostReading previousReading = null;

            if (sensorHost.HostType == HostType.GEONETPROXY.ToString())
            {
                // Only this branch sorts by Time. LC4 and LC2 readings keep the order the
                // repository returns.
                foreach (GeoNetFullDataReading reading in
                    readingRepository.GetReadingsList<GeoNetFullDataReading>(sensorHost.HostId, rangeStartUtc,
                        rangeEndUtc, false).OrderBy(o => o.Time).ToList())
                    sensorHostReadings.Add(reading);


                if (getPreviousReading)
                    previousReading =
                        readingRepository.GetPreviousReading<GeoNetFullDataReading>(sensorHost.HostId, rangeStartUtc);
            }
            else if (sensorHost.HostType == HostType.LC4.ToString())
            {
                foreach (var reading in
                    readingRepository.GetReadingsList<LC4DataReading>(sensorHost.HostId, rangeStartUtc, rangeEndUtc,
                        false))
                    sensorHostReadings.Add(reading);

                if (getPreviousReading)
                    previousReading =
                        readingRepository.GetPreviousReading<LC4DataReading>(sensorHost.HostId, rangeStartUtc);
            }
            else if (sensorHost.HostType == HostType.LC2.ToString())
            {
                foreach (var reading in readingRepository.GetReadingsList<GK_LC_Lib.LC2DataReading>(sensorHost.HostId,
                    rangeStartUtc, rangeEndUtc, false))
                    sensorHostReadings.Add(reading);

                if (getPreviousReading)
                    previousReading =
                        readingRepository.GetPreviousReading<GK_LC_Lib.LC2DataReading>(sensorHost.HostId, rangeStartUtc);
            }
            else
                throw new ApplicationException(
                    $"ReadDataSeries GetDataSeriesList: unknown host type '{sensorHost.HostType}' for host id '{sensorHost.HostId}'");

            // Inserting at index 0 puts the earlier reading ahead of the in-range readings, so the
            // converter sees it first.
            if (previousReading != null)
                sensorHostReadings.Insert(0, previousReading);

            List<DataSeries> retList = new List<DataSeries>();
            // With an empty sensorInfos array neither condition holds, and the method returns an
            // empty list even though readings were loaded.
            if (sensorInfos.Any(sI => sI.LoggerChannel == null || sI.LoggerChannel == 0 || sI.LoggerChannel == -1)) 
            {
                retList.AddRange(
                    GeoNetApi.GetConverter(sensorHost, sensorCollection)
                        .ConvertDataArrays(sensorHostReadings,
                            assignmentInfos.Where(aI => aI.NodeId == sensorHost.HostId),
                            sensorInfos.Where(sI => sI.LoggerChannel == null || sI.LoggerChannel == 0 || sI.LoggerChannel == -1),
                            getArrayDataset));
            }

            if (sensorInfos.Any(sI => sI.LoggerChannel != null && sI.SensorChannel != null &&
                                      sI.LoggerChannel != 0 && sI.LoggerChannel != -1))
            { //these are dynamic Observations
                retList.AddRange(
                    GeoNetApi.GetConverter(sensorHost, sensorCollection).ConvertObservations(
                        assignmentInfos.Where(aI => aI.NodeId == sensorHost.HostId),
                        sensorInfos.Where(sI => sI.LoggerChannel != null && sI.SensorChannel != null &&
                                                sI.LoggerChannel != 0 && sI.LoggerChannel != -1),
                        observationRepository, rangeStartUtc, rangeEndUtc));
            }

            return retList;
        }

        /// <summary>
        /// Passing DateTime.MaxValue as the cutoff makes the previous reading the latest one
        /// stored. LC4 and LC2 hosts are both read as LCDataReading, not as their specific reading
        /// types.
        /// </summary>
        public static ISensorHostReading GetLastHostReading(ISensorHostReadingRepository readingRepository,
            ISensorHostInfo sensorHost)
        {
            if (sensorHost.HostType == HostType.GEONETPROXY.ToString())
                return readingRepository.GetPreviousReading<GeoNetFullDataReading>(sensorHost.HostId, DateTime.MaxValue);
            if (sensorHost.HostType == HostType.LC4.ToString() || sensorHost.HostType == HostType.LC2.ToString())
                return readingRepository.GetPreviousReading<LCDataReading>(sensorHost.HostId, DateTime.MaxValue);
            throw new ApplicationException(
                $"ReadDataSeries GetLastHostReading: unknown host type '{sensorHost.HostType}' for host id '{sensorHost.HostId}'");
        }
    }

    public class ReadObservations
    {
        /// <summary>
        /// Passes straight through to the repository with the same arguments.
        /// </summary>
        public static List<SeriesCandidate> GetSeriesCandidates(IObservationRepository observationRepository,
            Guid assignmentNodeId, DateTime rangeStartUtc, DateTime rangeEndUtc, int sensorChannel)
        {
            return observationRepository.GetSeriesCandidates(assignmentNodeId, rangeStartUtc, rangeEndUtc,
                sensorChannel);
        }

        /// <summary>
        /// Passes straight through to the repository for one host, timestamp and sensor channel.
        /// </summary>
        public static List<Observation> GetSeries(IObservationRepository observationRepository, Guid sensorHostsGuid,
            DateTime timeStamp, int sensorChannel)
        {
            return observationRepository.GetSeries(sensorHostsGuid, timeStamp, sensorChannel);
        }
    }

    public class GeoNetScheduler
    {
        /// <summary>
        /// Read on every check. LastCompletionTime is its only input that moves between runs, and
        /// it is never set here.
        /// </summary>
        private readonly Schedule _schedule;
        private readonly string _timezoneId;


        public GeoNetScheduler(Schedule schedule, string timezoneId)
        {
            _schedule = schedule;
            _timezoneId = timezoneId;
        }

        /// <summary>
        /// Only INTERVAL and DETERMINISTIC are handled. Any other ScheduleType throws rather than
        /// returning false.
        /// </summary>
        public bool IsTimeToExecute(DateTime time)
        {
            switch (_schedule.ScheduleType)
            {
                case ScheduleType.INTERVAL:
                    return IntervalTimeToExecute(time);
                case ScheduleType.DETERMINISTIC:
                    return ScheduledTimeToExecute(time);
                default:
                    throw new Exception("GeoNetScheduler TimeToExecute: unknown schedule type: " +
                                        _schedule.ScheduleType);
            }
        }

        /// <summary>
        /// Parses "H:MM" or "HH:MM" into [hour, minute]. For example, "07:30" gives [7, 30]. Null,
        /// a missing or extra colon, a non-numeric part, an hour above 23 or a minute above 59 all
        /// give null instead of throwing.
        /// </summary>
        public static int[] SplitHHMM(string hhmmStr)
        {
            if (hhmmStr == null)
                return null;


            string[] flds = hhmmStr.Split(':');
            if (flds.Length != 2)
                return null;


            int[] hhmm = new int[2];
            for (int i = 0; i < 2; i++)
                try
                {
                    hhmm[i] = int.Parse(flds[i]);
                }
                catch
                {
                    return null;
                }


            if (hhmm[0] < 0
                || hhmm[0] > 23
                || hhmm[1] < 0
                || hhmm[1] > 59)
                return null;


            return hhmm;
        }

        /// <summary>
        /// Finds the next interval boundary after the last completion and reports due once time
        /// reaches it. Example with HOUR frequency, Interval 6, base 00:00 and last completion
        /// 13:20: 13 whole hours / 6 = 2, so the next boundary is base + 3 × 6 h = 18:00, and any
        /// time from 18:00 on is due.
        /// </summary>
        private bool IntervalTimeToExecute(DateTime time)
        {
            if (time < _schedule.BaseTime)
                return false;


            // Besides disabling a schedule with no interval, this also keeps the division below
            // from dividing by zero.
            if (_schedule.Interval == null || _schedule.Interval.Value == 0)
                return false;


            long numIntervalsFromBaseToLastCompletion = LastCompletionMinusBase() / _schedule.Interval.Value;
            DateTime nextCompletionTime = AddIntervalsToBase(numIntervalsFromBaseToLastCompletion + 1);
            return time >= nextCompletionTime;
        }

        private long LastCompletionMinusBase()
        {
            // Whole units between base and last completion, truncated by the long casts. WEEK
            // divides whole days by 7.
            TimeSpan sinceBase = (_schedule.LastCompletionTime.Subtract(_schedule.BaseTime));
            switch (_schedule.Frequency)
            {
                case Frequency.DAY:
                    return (long)sinceBase.TotalDays;
                case Frequency.HOUR:
                    return (long)sinceBase.TotalHours;
                case Frequency.MINUTE:
                    return (long)sinceBase.TotalMinutes;
                case Frequency.WEEK:
                    return (long)sinceBase.TotalDays / 7;
                case Frequency.MONTH:
                    // MONTH counts calendar-month differences and ignores the day. Base Jan 31 and
                    // completion Feb 1 give 1.
                    return ((_schedule.LastCompletionTime.Year - _schedule.BaseTime.Year) * 12) +
                           (_schedule.LastCompletionTime.Month - _schedule.BaseTime.Month);
                default:
                    throw new Exception("GeoNetSchedule.cs LastMinusBase: unknown frequency " +
                                        _schedule.Frequency);
            }
        }

        private DateTime AddIntervalsToBase(long numIntervals)
        {
            // numIntervals counts intervals, so multiplying by Interval gives raw frequency units.
            // For MONTH the result is cast to int for AddMonths.
            long totalIntervals = numIntervals * _schedule.Interval.Value;
            switch (_schedule.Frequency)
            {
                case Frequency.DAY:
                    return _schedule.BaseTime.AddDays(totalIntervals);
                case Frequency.HOUR:
                    return _schedule.BaseTime.AddHours(totalIntervals);
                case Frequency.MINUTE:
                    return _schedule.BaseTime.AddMinutes(totalIntervals);
                case Frequency.WEEK:
                    return _schedule.BaseTime.AddDays(totalIntervals * 7);
                case Frequency.MONTH:
                    return _schedule.BaseTime.AddMonths((int)totalIntervals);
                default:
                    throw new Exception("GeoNetSchedule.cs AddIntervalUnitsToBase: unknown frequency " +
                                        _schedule.Frequency);
            }
        }

        /// <summary>
        /// Due when the check time, in the network time zone, has reached the earliest of the check
        /// date's HH:MM times that is later than the last completion. Example with times "06:00"
        /// and "18:00" and a last completion at 06:05 that day: 17:59 gives false and 18:00 gives
        /// true. Only the check date's times are built, so a time missed on an earlier day is not
        /// considered.
        /// </summary>
        private bool ScheduledTimeToExecute(DateTime checkTimeUTC)
        {
            if (_schedule.ScheduledTimes == null)
                return false;


            // Both instants are converted with the same zone so they can be compared with the
            // local wall-clock times built below.
            DateTime checkTimeNetworkTZ =
                Core.Misc.PortalTimeZoneUtil.UtctoTZ(checkTimeUTC,
                    Core.Misc.PortalTimeZoneUtil.ReturnPortalTimezone(_timezoneId));
            // get all the execute times that we havent gotten to yet
            DateTime lastCompletedInNetworkTZ =
                Core.Misc.PortalTimeZoneUtil.UtctoTZ(_schedule.LastCompletionTime,
                    Core.Misc.PortalTimeZoneUtil.ReturnPortalTimezone(_timezoneId));
            var todaysExecuteTimes = GetNetworkTZScheduleDateTimes(checkTimeNetworkTZ.Date)
                .Where(t => t > lastCompletedInNetworkTZ).OrderBy(t => t).ToList();


            if (!todaysExecuteTimes.Any())
                return false;


            return checkTimeNetworkTZ >= todaysExecuteTimes.First();
        }

        /// <summary>
        /// Builds one DateTime per valid HH:MM entry on the given date, with Kind left Unspecified.
        /// Entries SplitHHMM rejects are skipped silently.
        /// </summary>
        private List<DateTime> GetNetworkTZScheduleDateTimes(DateTime networkZTDate)
        {
            List<DateTime> retVal = new List<DateTime>();
            foreach (string hhmmStr in this._schedule.ScheduledTimes)
            {
                int[] hhmm = SplitHHMM(hhmmStr);
                if (hhmm != null)
                {
                    DateTime networkTime = new DateTime(networkZTDate.Year, networkZTDate.Month, networkZTDate.Day,
                        hhmm[0], hhmm[1], 0, DateTimeKind.Unspecified);
                    retVal.Add(networkTime);
                }
            }

            return retVal;
        }
    }

    /// <summary>
    /// Plain data holder with an Id, an AssignmentId and a ChartId. It has no behaviour.
    /// </summary>
    public class AssignmentChart
    {
        public Guid Id { get; set; }
        public int AssignmentId  { get; set; }

        public Guid ChartId { get; set; }
    }

    public class GeoNetFactory
    {
        /// <summary>
        /// A HostType field inside the JSON overrides the hostType argument. A case-insensitive
        /// Enum.TryParse normalises the name, and then everything is compared in lower case, so
        /// "lc4" and "LC4" match. LC4 and LC2 both deserialize to LCSensorHostInfo.
        /// </summary>
        public static ISensorHostInfo SensorHostInfoFactory(string hostType, string serializedHostInfo)
        {
            Dictionary<string, object> list =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(serializedHostInfo);
            hostType = list.ContainsKey("HostType") ? (string)list["HostType"] : hostType;
            hostType = (Enum.TryParse(hostType, true, out HostType kind) ? kind.ToString() : hostType).ToLower();

            if (hostType == HostType.GEONETPROXY.ToString().ToLower())
                return JsonConvert.DeserializeObject<GeoNetSensorHostInfo>(serializedHostInfo);
            if (hostType == HostType.LC4.ToString().ToLower())
                return JsonConvert.DeserializeObject<LC4.LCSensorHostInfo>(serializedHostInfo);
            if (hostType == HostType.LC2.ToString().ToLower())
                return JsonConvert.DeserializeObject<LC4.LCSensorHostInfo>(serializedHostInfo);

            throw new ApplicationException("SensorHostInfoFactory: unknown type '" + hostType + "'");
        }

        /// <summary>
        /// Unlike SensorHostInfoFactory, this compares hostType case-sensitively with the enum
        /// names. It passes true as the last GetReadingsList argument, where GetDataSeriesList
        /// passes false.
        /// </summary>
        public static IEnumerable<ISensorHostReading> ReadingFactory(string hostType,
            ISensorHostReadingRepository repository, Guid hostId, DateTime minTime, DateTime maxTime)
        {
            if (hostType == HostType.GEONETPROXY.ToString())
                return repository.GetReadingsList<GeoNetFullDataReading>(hostId, minTime, maxTime, true);
            else if (hostType == HostType.LC4.ToString() || hostType == HostType.LC2.ToString())
                return repository.GetReadingsList<LCDataReading>(hostId, minTime, maxTime, true);
            throw new ApplicationException(
                $"ReadingFactory: unknown host type '{hostType}' for hostid '{hostId}'");
        }

        /// <summary>
        /// LC4 gets a GarveVioLC4Proxy keyed by HostId. LC2 gets an LC2Proxy built from the device
        /// type, connection, baud rate and Lc2Id. Both matches are case-sensitive.
        /// </summary>
        public static ILCProxy LCProxyFactory(LC4.LCSensorHostInfo hostInfo)
        {
            if (hostInfo.HostType == HostType.LC4.ToString())
                return new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, hostInfo.HostId);
            if (hostInfo.HostType == HostType.LC2.ToString())
                return new GK_LC_Lib.LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection,
                    hostInfo.BaudRate, hostInfo.Lc2Id);
            throw new ApplicationException(
                $"LCProxyFactory: unknown host type '{hostInfo.HostType}' for hostid '{hostInfo.HostId}'");
        }
    }
}
