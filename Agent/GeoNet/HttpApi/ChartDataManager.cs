/*
 * Builds chart payloads for one sensor node: time-series lines for deviation and displacement
 * charts, and depth-profile lines for MEMS sensor strings, each with alert markers. The
 * time-series methods read series through ReadDataSeries, turn each point into a JavaScript-tick
 * and value pair, and attach faults from the alert repository. The MEMS profile methods first find
 * the node's deflection collection. In averaging mode they build lines from snapshot observations
 * chosen across up to eight time intervals. Otherwise they line up per-sensor series with
 * ChartIndexMgr and emit one line per aligned time. Results are appended to the DTO passed in,
 * except for GetInitialMemsData and GetAlertsForSensor, which return lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Common.TypeExtensions;
using Agent.Core.Alerts;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using Agent.GeoNet.HttpApi.DTO;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;

namespace Agent.GeoNet.HttpApi
{
    /// <summary>
    /// Holds only the injected repositories and keeps no state between calls.
    /// </summary>
    public class ChartDataManager
    {
        /// <summary>
        /// Pairs a DataSeries with the sensor and the assignment whose Id equals the series Id.
        /// </summary>
        public class DataSeriesWithSensor
        {
            public DataSeries DataSeries { get; set; }
            public IGeoNetSensorInfo Sensor { get; set; }
            public Assignment Assignment { get; set; }

            /// <summary>
            /// Read by GetElevationFaults as the x coordinate and grouping key for a sensor's
            /// faults.
            /// </summary>
            public double Elevation { get; set; }
            /// <summary>
            /// Set to the full History count when the pairing is built.
            /// </summary>
            public int NumberOfPoints { get; set; }
        }

        /// <summary>
        /// Pairs a snapshot observation with the sensor in the deflection collection on the same
        /// logger and sensor channel; Sensor is null when no such sensor exists.
        /// </summary>
        public class ObservationWithSensor
        {
            public Observation Observation { get; set; }
            public IGeoNetSensorInfo Sensor { get; set; }
        }

        /// <summary>
        /// Radians times this gives arcseconds (180 × 3600 / π); used for Arcsecond output units in
        /// calcDeflection.
        /// </summary>
        public const double ArcSecondsPerRadian = 206264.80625;
        /// <summary>
        /// 180 / π; calcDeflection divides degrees by it to get radians.
        /// </summary>
        public const double DegreesPerRadian = 57.29577951308232;

        private readonly ISensorHostInfo _sensorHost;
        private readonly ISensorHostReadingRepository _geoNetReadingRepository;
        private readonly IGeonetSensorInfoRepository _sensorInfoRepository;
        private readonly ISensorHostAlertInfoRepository _alertsRepository;
        /// <summary>
        /// Same object as the reading repository, seen through its observation interface.
        /// </summary>
        private readonly IObservationRepository _geoNetObservationRepository;

        public ChartDataManager(ISensorHostInfo sensorHost, ISensorHostReadingRepository geoNetReadingRepository,
            IGeonetSensorInfoRepository sensorInfoRepository, ISensorHostAlertInfoRepository alertsRepository)
        {
            _sensorHost = sensorHost;
            _geoNetReadingRepository = geoNetReadingRepository;
            _sensorInfoRepository = sensorInfoRepository;
            _alertsRepository = alertsRepository;
            // The explicit cast throws InvalidCastException at construction if the reading
            // repository does not also implement IObservationRepository.
            _geoNetObservationRepository = (IObservationRepository)geoNetReadingRepository;
        }

        /// <summary>
        /// Emits one ChartLineDataDto per series, with zero readings applied, points limited to
        /// times at or after rangeStartUtc, and alerts limited the same way.
        /// </summary>
        public void GetDeviationSeriesData(Guid nodeId, ChartSeriesDto chartSeriesDto, DateTime rangeStartUtc, DateTime rangeEndUtc, bool omitNulls)
        {
            var dataSeriesList = GetDataSeriesList(chartSeriesDto.ChartWithSensors.AssignmentSensors, rangeStartUtc, rangeEndUtc, true);

            foreach (var series in dataSeriesList)
            {
                // With omitNulls, points without data are dropped; otherwise they stay and chart
                // as null gaps.
                var allPoints = omitNulls ?
                    series.History.Where(p => p.Data != null && p.TimeStamp >= rangeStartUtc).ToList() :
                    series.History.Where(p => p.TimeStamp >= rangeStartUtc).ToList();
                // Null and NaN values become null, and non-null values are rounded when the
                // descriptor sets DisplayDecimalPlaces. For example, 1.23456 with 2 places becomes
                // 1.23.
                var points = new ChartLineDataDto
                {
                    AssignmentId = series.Id,
                    Points = allPoints.Select(p => new [] {(double?)p.TimeStamp.GetJavascriptTicks(), p.Data.HasValue && !double.IsNaN(p.Data.Value) ? series.Descriptor.DisplayDecimalPlaces != null ? Math.Round(p.Data.Value, series.Descriptor.DisplayDecimalPlaces.Value) : p.Data : null}).ToList()
                };
                // The sensor is looked up by assignment id, because the alert rules belong to the
                // sensor.
                var sensor = chartSeriesDto.ChartWithSensors.GetSensorByAssignmentId(points.AssignmentId);
                // Faults are checked over the whole history, including points before the range,
                // without duplicate filtering. Only those at or after the range start are kept,
                // and GetAlertsForSensor has already cut them to at most 99.
                points.Alerts = GetAlertsForSensor(sensor, series.History, false)
                                .Where(a => a.X >= rangeStartUtc.GetJavascriptTicks())
                                .ToList();
                chartSeriesDto.Data.Add(points);
            }
        }

        /// <summary>
        /// Produces one line per sensor of a MEMS string. Every line uses only the timestamps
        /// shared by all series, and each line can optionally be the running sum of the lines
        /// before it.
        /// </summary>
        public void GetDisplacementSeriesData(Guid nodeId, ChartSeriesDto chartSeriesDto, DateTime rangeStartUtc, DateTime rangeEndUtc, bool omitNulls, bool accumulate)
        {
            var dataSeriesList = GetDataSeriesList(chartSeriesDto.ChartWithSensors.AssignmentSensors, rangeStartUtc, rangeEndUtc, true).ToList();
            var dataSeriesWithSensors = BuildDataSeriesWithSensors(dataSeriesList, chartSeriesDto.ChartWithSensors.AssignmentSensors);
            // Throws ApplicationException unless all sensors are in one collection and have drop
            // numbers and spacings. The list is ordered by DropNumber, so the lines follow drop
            // order.
            var deflectionCollection = GetCollection(dataSeriesWithSensors);
            // When the calculation direction differs from the drop direction, the order is
            // reversed so accumulation starts from the opposite end of the string.
            if (deflectionCollection.MemsCollection.DeflectionCalculationDirection != deflectionCollection.MemsCollection.DropDirection)
            {
                dataSeriesWithSensors.Reverse();
            }
            var datapointsList = new List<List<DataPoint>>();
            foreach (var dataSeries in dataSeriesWithSensors)
            {
                // With omitNulls, only non-null points take part in the intersection, so a null in
                // any series removes that timestamp from every line.
                datapointsList.Add(omitNulls ? dataSeries.DataSeries.History.Where(p => p.Data != null).ToList() : dataSeries.DataSeries.History);
            }
            // Aggregate with no seed needs at least one series. Pairwise Intersect by timestamp
            // leaves the times present in every series; for example, {1,2,3} and {2,3,4} give
            // {2,3}.
            var intersectDatapoints = datapointsList.Aggregate((a, b) => a.Intersect(b, new DataPointComparer()).ToList());
            // Starts empty so the first series is never summed with anything.
            var previousPoints = new ChartLineDataDto();

            foreach (var dataSeries in dataSeriesWithSensors)
            {
                // Intersect yields this series' own points, with duplicates of a timestamp
                // collapsed, limited to the common times.
                var allPoints = omitNulls ?
                    dataSeries.DataSeries.History.Intersect(intersectDatapoints, new DataPointComparer()).Where(p => p.Data != null && p.TimeStamp >= rangeStartUtc).ToList() :
                    dataSeries.DataSeries.History.Intersect(intersectDatapoints, new DataPointComparer()).Where(p => p.TimeStamp >= rangeStartUtc).ToList();
                // Unlike the deviation chart, these values are not rounded to the descriptor's
                // decimal places.
                var points = new ChartLineDataDto
                {
                    AssignmentId = dataSeries.DataSeries.Id,
                    Points = allPoints.Select(p => new[] { (double?)p.TimeStamp.GetJavascriptTicks(), p.Data != null && !double.IsNaN(p.Data.Value) ? p.Data : null }).ToList()
                };
                // Zip pairs points by position and stops at the shorter list. previousPoints is
                // already accumulated, so per-series values 1, 2, 3 at one time become 1, 3, 6; a
                // null on either side stays null for every later series at that time.
                if (accumulate && previousPoints.Points.Count > 0)
                    points.Points = points.Points.Zip(previousPoints.Points, (first, second) => new[] { first[0], (first[1] != null && second[1] != null) ? first[1] + second[1] : null }).ToList();
                var sensor = chartSeriesDto.ChartWithSensors.GetSensorByAssignmentId(points.AssignmentId);
                // Alerts use the raw per-series history, not the accumulated values.
                points.Alerts = GetAlertsForSensor(sensor, dataSeries.DataSeries.History, false)
                                .Where(a => a.X >= rangeStartUtc.GetJavascriptTicks())
                                .ToList();
                chartSeriesDto.Data.Add(points);
                // Keeps the line just built, so the next series adds onto the running total.
                previousPoints = points;
            }
        }

        /// <summary>
        /// Asks each alert definition of the sensor to check the points in the sensor's output
        /// units, optionally collapses duplicates per day, and sorts by X ascending. At most 99
        /// faults are returned, the ones with the largest X: 150 faults skip 51, and exactly 100
        /// skip 1.
        /// </summary>
        public List<FaultDto> GetAlertsForSensor(IGeoNetSensorInfo sensor, List<DataPoint> points, bool filterAlerts)
        {
            var faults = new List<FaultDto>();
            var alertInfos = _alertsRepository.GetAlertInfos(sensor.SensorInfoId);
            foreach (var alertInfo in alertInfos)
            {
                var faultInfos = alertInfo.CheckFaults(sensor.OutputUnits, points);
                faults.AddRange(faultInfos.Select(f => new FaultDto(f)));
            }
            if (filterAlerts)
                faults = FilterFaults(faults);
            faults.Sort((f1, f2) => f1.X > f2.X ? 1 : f1.X < f2.X ? -1 : 0);
            var numFaults = faults.Count;
            return numFaults < 100 ? faults : faults.Skip(numFaults - 99).ToList();
        }

        /// <summary>
        /// Groups faults by calendar day of their X ticks. For each day, the duplicates among
        /// faults sharing that DateString are counted with Distinct, which depends on FaultDto
        /// equality, and only the distinct ones are kept. For example, 5 faults with 3 distinct
        /// append ". The fault occured 2 times." to the day's first fault.
        /// </summary>
        private List<FaultDto> FilterFaults(List<FaultDto> faults)
        {
            var faultsFiltered = new List<FaultDto>();
            foreach (var fault in faults.GroupBy(a => ((long)a.X).FromJavascriptTicks().Date).Select(group => group.First()).ToList())
            {
                var totalFaults = faults.Where(a => a.DateString.Equals(fault.DateString)).ToList();
                var faultsFilteredByDay = totalFaults.Distinct().ToList();
                var difference = totalFaults.Count - faultsFilteredByDay.Count;
                if (difference > 0)
                    fault.Message = fault.Message + ". The fault occured " + difference + " times.";
                foreach (var filteredFault in faultsFilteredByDay)
                {
                    faultsFiltered.Add(filteredFault);
                }
            }
            return faultsFiltered;
        }

        /// <summary>
        /// Builds displacement profile lines with zero readings subtracted. It needs at least one
        /// assignment sensor, whose node supplies the collections. It also needs a collection with
        /// the deflection calculation; otherwise Find returns null and the next line throws.
        /// </summary>
        public void GetMemsDisplacementData(Guid nodeId, ChartMemsDto chartMemsDto, DateTime rangeStartUtc, 
                   DateTime rangeEndUtc, int numberOfLines, bool accumulate)
        {
            chartMemsDto.Data = new List<MemsLineDataDto>();
            var deflectionCollection = GetSensorCollections(chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId).Find(x => x.MemsCollection.Calculation == MemsCollection.CALCULATION_DEFLECTION);
            // The units and ground elevation are copied from the collection before either branch
            // runs, so they are set even when no lines are produced.
            chartMemsDto.UnitsString = deflectionCollection.MemsCollection.SpacingUnits;
            chartMemsDto.SensorUnitsString = deflectionCollection.MemsCollection.SensorUnits;
            chartMemsDto.groundElevation = deflectionCollection.MemsCollection.GroundElevation;

            // Averaging mode builds lines from whole-string snapshot observations instead of
            // per-sensor series.
            if (deflectionCollection.MemsCollection.SegmentCalculationType == MemsCollection.SEGMENTCALCULATIONTYPE_AVERAGING)
            {
                // SensorChannel.Value throws if the first sensor has no channel.
                var seriesCandidates = GetSeriesCandidates(chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId,
                    rangeStartUtc, rangeEndUtc, chartMemsDto.ChartWithSensors.AssignmentSensors[0].Sensor.SensorChannel.Value);

                if (!seriesCandidates.Any())
                {
                    return;
                }

                var observationsForLines = SelectSeries(chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId, seriesCandidates,
                    chartMemsDto.ChartWithSensors.AssignmentSensors[0].Sensor.SensorChannel.Value, true);

                if (!observationsForLines.Any())
                {
                    return;
                }
                var observationsWithSensors = BuildObservationWithSensors(observationsForLines,
                    chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId,
                    deflectionCollection);

                // The final true makes AddMemsLine subtract each sensor's zero reading before
                // averaging.
                BuildLines(chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId, observationsWithSensors, chartMemsDto, deflectionCollection.MemsCollection, accumulate, true);
                
            }
            else
            {
                // Per-sensor series are read with zero readings applied and aligned by
                // ChartIndexMgr.
                var dataSeriesList = GetDataSeriesList(chartMemsDto.ChartWithSensors.AssignmentSensors, rangeStartUtc, rangeEndUtc, true).ToList();
                if (!dataSeriesList.Any())
                {
                    return;
                }

                var dataSeriesWithSensors = BuildDataSeriesWithSensors(dataSeriesList,
                    chartMemsDto.ChartWithSensors.AssignmentSensors);

                BuildLines(dataSeriesWithSensors, chartMemsDto, numberOfLines, deflectionCollection.MemsCollection, accumulate);
                // Elevation faults are only filled in on the series path; the averaging path
                // leaves them unset.
                chartMemsDto.ElevationFaults = GetElevationFaults(dataSeriesWithSensors);

            }
        }
        /// <summary>
        /// Same flow as GetMemsDisplacementData, but zero readings are not applied: false goes to
        /// GetDataSeriesList and to the averaging BuildLines.
        /// </summary>
        public void GetMemsDeviationData(Guid nodeId, ChartMemsDto chartMemsDto, DateTime rangeStartUtc,
            DateTime rangeEndUtc, int numberOfLines, bool accumulate)
        {
            chartMemsDto.Data = new List<MemsLineDataDto>();
            var deflectionCollection = GetSensorCollections(chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId).Find(x => x.MemsCollection.Calculation == MemsCollection.CALCULATION_DEFLECTION);
            chartMemsDto.UnitsString = deflectionCollection.MemsCollection.SpacingUnits;
            chartMemsDto.SensorUnitsString = deflectionCollection.MemsCollection.SensorUnits;
            chartMemsDto.groundElevation = deflectionCollection.MemsCollection.GroundElevation;

            if (deflectionCollection.MemsCollection.SegmentCalculationType == MemsCollection.SEGMENTCALCULATIONTYPE_AVERAGING)
            {
                var seriesCandidates = GetSeriesCandidates(chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId,
                    rangeStartUtc, rangeEndUtc, chartMemsDto.ChartWithSensors.AssignmentSensors[0].Sensor.SensorChannel.Value);

                if (!seriesCandidates.Any())
                {
                    return;
                }

                var observationsForLines = SelectSeries(chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId, seriesCandidates,
                    chartMemsDto.ChartWithSensors.AssignmentSensors[0].Sensor.SensorChannel.Value, false);

                if (!observationsForLines.Any())
                {
                    return;
                }
                var observationsWithSensors = BuildObservationWithSensors(observationsForLines,
                    chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId,
                    deflectionCollection);

                BuildLines(chartMemsDto.ChartWithSensors.AssignmentSensors[0].Assignment.NodeId, observationsWithSensors, chartMemsDto, deflectionCollection.MemsCollection, accumulate, false);

            }
            else
            {
                var dataSeriesList = GetDataSeriesList(chartMemsDto.ChartWithSensors.AssignmentSensors, rangeStartUtc, rangeEndUtc, false).ToList();
                if (!dataSeriesList.Any())
                {
                    return;
                }

                var dataSeriesWithSensors = BuildDataSeriesWithSensors(dataSeriesList,
                    chartMemsDto.ChartWithSensors.AssignmentSensors);

                BuildLines(dataSeriesWithSensors, chartMemsDto, numberOfLines, deflectionCollection.MemsCollection, accumulate);
                chartMemsDto.ElevationFaults = GetElevationFaults(dataSeriesWithSensors);

            }
        }
        /// <summary>
        /// Makes one repository query per observation, for the sensors on its logger and sensor
        /// channel, and keeps the one in the deflection collection or null. The nesting of the
        /// snapshot lists is preserved.
        /// </summary>
        private List<List<ObservationWithSensor>> BuildObservationWithSensors(List<List<Observation>> observationsForLines, Guid nodeId, SensorCollection deflectionCollection)
        {
            var observationWithSensorsList = new List<List<ObservationWithSensor>>();
            foreach (var set in observationsForLines)
            {
                var observationWithSensors = new List<ObservationWithSensor>();
                foreach (var item in set)
                {
                    var sensorsOnChannels = _sensorInfoRepository.GetSensorInfosByChannels(nodeId, item.LoggerChannel, item.SensorChannel);
                    observationWithSensors.Add(new ObservationWithSensor {Observation = item, Sensor = sensorsOnChannels.Find(sensorInfo => sensorInfo.CollectionId == deflectionCollection.CollectionId) });
                }
                observationWithSensorsList.Add(observationWithSensors);
            }
            return observationWithSensorsList;
        }
        /// <summary>
        /// Reads every series over the full DateTime range with zero readings applied. It steps one
        /// aligned index per line, without accumulation, and returns an empty list when there are
        /// no series.
        /// </summary>
        public List<MemsLineDataDto> GetInitialMemsData(Guid nodeId, List<AssignmentSensorDto> assignmentSensors, int numberOfLines)
        {
            var dataSeriesList = GetDataSeriesList(assignmentSensors, DateTime.MinValue, DateTime.MaxValue, true).ToList();
            if (!dataSeriesList.Any())
            {
                return new List<MemsLineDataDto>();
            }
            var dataSeriesWithSensors = BuildDataSeriesWithSensors(dataSeriesList, assignmentSensors);
            // Validates the collection membership and throws ApplicationException on a mismatch
            // before any line is built.
            var collection = GetCollection(dataSeriesWithSensors);
            return BuildInitialLines(dataSeriesWithSensors, numberOfLines, collection.MemsCollection);
        }

        /// <summary>
        /// Each series is matched to the assignment sensor with the same Id, and First throws if
        /// none matches. The result is ordered by DropNumber, with null drop numbers first.
        /// </summary>
        private List<DataSeriesWithSensor> BuildDataSeriesWithSensors(List<DataSeries> dataSeriesList,
            List<AssignmentSensorDto> assignmentSensors)
        {
            return dataSeriesList
                .Select(ds => new DataSeriesWithSensor
                {
                    DataSeries = ds,
                    Sensor = assignmentSensors
                        .Where(a => a.Assignment.Id == ds.Id)
                        .Select(a => a.Sensor.ToSensorInfo()).First(),
                    Assignment = assignmentSensors
                        .Where(a => a.Assignment.Id == ds.Id)
                        .Select(a => a.Assignment).First(),
                    NumberOfPoints = ds.History.Count,
                })
                .OrderBy(i => i.Sensor.DropNumber)
                .ToList();
        }

        /// <summary>
        /// Converts the DTOs to sensor and assignment infos for ReadDataSeries. When useZeroReading
        /// is false, it clears ZeroReading on the sensor infos passed in, so no zero offset comes
        /// from them.
        /// </summary>
        private IEnumerable<DataSeries> GetDataSeriesList(List<AssignmentSensorDto> assignmentSensors,
            DateTime rangeStartUtc, DateTime rangeEndUtc, bool useZeroReading)
        {
            var sensors = assignmentSensors
                .Select(a => (IGeoNetSensorInfo)a.Sensor.ToSensorInfo())
                .ToList();
            var assignments = assignmentSensors
                .Select(a => ToAssignmentInfo(a.Assignment))
                .ToList();
            if (!useZeroReading)
            {
                foreach (var sensor in sensors)
                {
                    sensor.ZeroReading = 0;
                }
            }
            return ReadDataSeries.GetDataSeriesList(_geoNetReadingRepository, _sensorInfoRepository, _sensorHost,
                assignments, sensors.ToArray(), rangeStartUtc, rangeEndUtc, true, false);
        }

        /// <summary>
        /// Returns the collection shared by all sensors. It throws InvalidOperationException for an
        /// empty list, and ApplicationException if the first sensor has no collection, any sensor
        /// is in another collection, or any sensor lacks a drop number or spacing.
        /// </summary>
        private SensorCollection GetCollection(List<DataSeriesWithSensor> dataSeriesWithSensors)
        {
            var firstSensor = dataSeriesWithSensors.First().Sensor;
            if (firstSensor.CollectionId == null)
            {
                throw new ApplicationException($"MEMS Sensor '{firstSensor.SensorInfoId}' is not a member of a collection");
            }
            var wrongSensor = dataSeriesWithSensors
                .Where(d => d.Sensor.CollectionId != firstSensor.CollectionId)
                .Select(d => d.Sensor).FirstOrDefault();
            if (wrongSensor != null)
            {
                throw new ApplicationException($"MEMS Sensor '{wrongSensor.SensorInfoId}' should be a member of collection '{firstSensor.CollectionId.Value}' but is not");
            }

            wrongSensor = dataSeriesWithSensors
                .Where(d => d.Sensor.DropNumber == null)
                .Select(d => d.Sensor).FirstOrDefault();
            if (wrongSensor != null)
            {
                throw new ApplicationException($"MEMS Sensor '{wrongSensor.SensorInfoId}' does not have a drop number");
            }

            wrongSensor = dataSeriesWithSensors
                .Where(d => d.Sensor.Spacing == null)
                .Select(d => d.Sensor).FirstOrDefault();
            if (wrongSensor != null)
            {
                throw new ApplicationException($"MEMS Sensor '{wrongSensor.SensorInfoId}' does not have a spacing value");
            }
            return _sensorInfoRepository.GetSensorCollectionById(firstSensor.CollectionId.Value);
        }

        private List<SensorCollection> GetSensorCollections(Guid nodeId)
        {
            return _sensorInfoRepository.GetSensorCollectionsForNode(nodeId);
        }

        /// <summary>
        /// Adds up to numberOfLines profile lines. It stops early when ChartIndexMgr leaves its
        /// range or cannot line up the series. After each line it passes the count still to add, so
        /// with 8 requested the first advance gets 7.
        /// </summary>
        private void BuildLines(List<DataSeriesWithSensor> dataSeriesWithSensors, ChartMemsDto chartMemsDto, 
                                int numberOfLines, MemsCollection memsCollection, bool accumulate)
        {
            var linesAdded = 0;
            var mgr = new ChartIndexMgr(dataSeriesWithSensors, memsCollection);
            while (mgr.InRange())
            {
                if (!mgr.LineUpDataSeries())
                    break;
                AddMemsLine(mgr, chartMemsDto.Data, memsCollection, accumulate);
                if (++linesAdded >= numberOfLines)
                    break;
                mgr.AdvanceAllIndices(numberOfLines - linesAdded);
            }
        }

        /// <summary>
        /// Builds one profile line from the current value of every drop manager, timed by the first
        /// one. CurrentValue().Value throws if a current value is null.
        /// </summary>
        private void AddMemsLine(ChartIndexMgr chartIndexMgr, List<MemsLineDataDto> data, MemsCollection memsCollection, bool accumulate)
        {
            var deflectionDirectionMultiplier = memsCollection.DeflectionCalculationDirection == "0" ? -1 : 1;
            var pointsAndSensor = new MemsLineDataDto();
            // The line is added before its points are filled; later changes still show because the
            // list holds the same object.
            data.Add(pointsAndSensor);
            pointsAndSensor.SensorTime = chartIndexMgr.DropMgrs.First().CurrentDropTime();
            var dropValues = new List<DropValue>();
            foreach (var dropMgr in chartIndexMgr.DropMgrs)
            {
                dropValues.Add(new DropValue(dropMgr.Elevation(), dropMgr.CurrentValue().Value, dropMgr.CurrentSensorInfo()));
            }
            // Reversing makes the running sum start from the other end of the string when the
            // calculation direction differs from the drop direction.
            if (memsCollection.DeflectionCalculationDirection != memsCollection.DropDirection)
            {
                dropValues.Reverse();
            }
            var totalDeviation = 0.0;
            // Accumulation example: deflections 0.1, 0.2 and -0.05 become 0.1, 0.3 and 0.25.
            foreach (var droppedNode in dropValues)
            {
                totalDeviation += droppedNode.deflection;
                var point = new PointAndSensor
                {
                    SensorId = droppedNode.sensorInfo.SensorInfoId,
                    Elevation = droppedNode.elevation,
                    Deflection = accumulate ? totalDeviation : droppedNode.deflection
                };
                pointsAndSensor.Points.Add(point);
            }
            // A zero-deflection anchor is placed one sensor spacing beyond the first drop. With
            // elevation 100 and spacing 2, it sits at 98 for direction "1" and at 102 for
            // direction "0".
            var firstDropValue = dropValues.FirstOrDefault();
            if (firstDropValue.sensorInfo.Spacing != null)
            {
                var adjBefore = -(firstDropValue.sensorInfo.Spacing.Value * deflectionDirectionMultiplier);
                var point = new PointAndSensor
                {
                    Elevation = firstDropValue.elevation + adjBefore,
                    Deflection = 0
                };
                // The anchor is added only when it lies more than 0.1 from the first drop, that
                // is, when the spacing magnitude exceeds 0.1.
                if (Math.Abs(point.Elevation - firstDropValue.elevation) > 0.1)
                    pointsAndSensor.Points.Add(point);
            }
            // Points are sorted by ascending elevation, whatever order the drops were summed in.
            pointsAndSensor.Points.Sort((p1, p2) => p1.Elevation > p2.Elevation ? 1 : p1.Elevation < p2.Elevation ? -1 : 0);
        }

        /// <summary>
        /// Collects each sensor's faults over its non-null history, regardless of the requested
        /// range, and keys them by the sensor's Elevation. It returns one entry per elevation in
        /// ascending order; sensors with equal Elevation share an entry.
        /// </summary>
        private List<MemsElevationFaultsDto> GetElevationFaults(List<DataSeriesWithSensor> dataSeriesWithSensors)
        {
            var elevationFaults = new Dictionary<double, List<FaultDto>>();
            foreach (var dataSeriesWithSensor in dataSeriesWithSensors)
            {
                var points = dataSeriesWithSensor.DataSeries.History.Where(p => p.Data != null).ToList();
                var faults = GetAlertsForSensor(dataSeriesWithSensor.Sensor, points, false);
                foreach (var fault in faults)
                {
                    // this is a little tricky because the x coords are set to elevation, not javascript ticks
                    fault.X = dataSeriesWithSensor.Elevation;
                    if (!elevationFaults.ContainsKey(dataSeriesWithSensor.Elevation))
                    {
                        elevationFaults[dataSeriesWithSensor.Elevation] = new List<FaultDto>();
                    }
                    elevationFaults[dataSeriesWithSensor.Elevation].Add(fault);
                }
            }
            var result = new List<MemsElevationFaultsDto>();
            foreach (var key in elevationFaults.Keys.OrderBy(k => k))
            {
                result.Add(new MemsElevationFaultsDto
                {
                    Elevation = key,
                    Faults = elevationFaults[key]
                });
            }
            return result;
        }

        /// <summary>
        /// Same loop as the series BuildLines, but it always advances by one index, never
        /// accumulates, and returns a new list instead of filling a DTO.
        /// </summary>
        private List<MemsLineDataDto> BuildInitialLines(List<DataSeriesWithSensor> dataSeriesWithSensors, int numberOfLines,
                                           MemsCollection memsCollection)
        {
            var data = new List<MemsLineDataDto>();
            var linesAdded = 0;
            var mgr = new ChartIndexMgr(dataSeriesWithSensors, memsCollection);
            while (mgr.InRange())
            {
                if (!mgr.LineUpDataSeries())
                    break;
                AddMemsLine(mgr, data, memsCollection, false);
                if (++linesAdded >= numberOfLines)
                    break;
                mgr.AdvanceIndicesByOne();
            }

            return data;
        }

        /// <summary>
        /// Copies the assignment fields one to one, with Chart set to 0 and ChartName set to null.
        /// </summary>
        private IGeoNetSeriesAssignmentInfo ToAssignmentInfo(Assignment assignment)
        {
            return new GeoNetSeriesAssignmentInfo
            {
                Id = assignment.Id,
                Chart = 0,
                ChartName = null,
                CurrentlyAttached = assignment.CurrentlyAttached,
                EndDate = assignment.EndDate,
                NodeId = assignment.NodeId,
                SensorId = assignment.SensorId,
                SensorKey = assignment.SensorKey,
                StartDate = assignment.StartDate
            };
        }

        private List<SeriesCandidate> GetSeriesCandidates(Guid assignmentNodeId, DateTime rangeStartUtc,
            DateTime rangeEndUtc, int sensorChannel)
        {
            return ReadObservations.GetSeriesCandidates(_geoNetObservationRepository, assignmentNodeId, rangeStartUtc, rangeEndUtc,
                sensorChannel);
        }

        private List<List<Observation>> SelectSeries(Guid assignmentNodeId, List<SeriesCandidate> seriesCandidates,
            int sensorChannel, bool useZeroReading)
        {
            var observationsForLines = new List<List<Observation>>();
            var rangeStartUtc = seriesCandidates.Min(o => o.TimeStamp);
            var rangeEndUtc = seriesCandidates.Max(o => o.TimeStamp);
            // Math.Max keeps the interval at least one tick. When all candidates share one
            // timestamp, the first window [t, t+1) still holds them and the others are empty.
            var targetInterval = new TimeSpan(Math.Max(1, (rangeEndUtc.Ticks - rangeStartUtc.Ticks) / 8));
            for (var lineIndex = 0; lineIndex < 8; lineIndex++)
            {
                var targetTime = rangeStartUtc.AddTicks(targetInterval.Ticks * lineIndex);
                var bestCandidates = seriesCandidates
                    .Where(t => t.TimeStamp >= targetTime && t.TimeStamp < targetTime + targetInterval).ToList();
                if (!bestCandidates.Any())
                {
                    continue;
                }
                // Up to 5 attempts are made per interval. The retarget moves halfway toward the
                // last candidate, and a candidate that gave an invalid series is not tried again.
                for (var retryCount = 0; retryCount < 5; retryCount++)
                {
                    // The candidate nearest the current target time is tried first. For example,
                    // with target 03:00, a 03:40 candidate that fails moves the target to 03:20.
                    // Only candidates from the original window are ever tried.
                    var bestCandidate = bestCandidates.OrderBy(t => Math.Abs((t.TimeStamp - targetTime).Ticks))
                        .First();
                    var observations = ReadObservations.GetSeries(_geoNetObservationRepository, assignmentNodeId,
                        bestCandidate.TimeStamp, sensorChannel);
                    if (IsValidSeries(observations))
                    {
                        observationsForLines.Add(observations);
                        break;
                    }

                    bestCandidates.Remove(bestCandidate);
                    if (!bestCandidates.Any())
                    {
                        break;
                    }

                    // Try again with new target time midway between this try and original target time
                    targetTime = new DateTime((targetTime.Ticks + bestCandidate.TimeStamp.Ticks) / 2);
                }
            }

            return observationsForLines;
        }

        /// <summary>
        /// A snapshot counts only if it has at least two observations and one on logger channel 1;
        /// a null channel is treated as 0.
        /// </summary>
        private bool IsValidSeries(List<Observation> seriesToCheck)
        {
            if (seriesToCheck.Count < 2) return false;
            return seriesToCheck.Any(o => o.LoggerChannel.GetValueOrDefault() == 1);
        }

        /// <summary>
        /// One line per selected snapshot; AddMemsLine skips snapshots with no usable observations.
        /// </summary>
        private void BuildLines(Guid hostId, List<List<ObservationWithSensor>> observationWithSensors, ChartMemsDto chartMemsDto,
            MemsCollection memsCollection, bool accumulate, bool useZeroReading)
        {
            foreach (var lineSet in observationWithSensors)
            {
                AddMemsLine(hostId, chartMemsDto.Data, lineSet, memsCollection, accumulate, useZeroReading);
            }
        }

        /// <summary>
        /// Turns one snapshot into a profile line. Each neighbouring pair of observations gives a
        /// mean tilt angle, which becomes one deflection at an elevation derived from its logger
        /// channel; the rest follows the same accumulation and anchoring as the series overload.
        /// </summary>
        private void AddMemsLine(Guid hostId, List<MemsLineDataDto> data, List<ChartDataManager.ObservationWithSensor> observationWithSensors, MemsCollection memsCollection, bool accumulate, bool useZeroReading)
        {
            var deflectionDirectionMultiplier = memsCollection.DeflectionCalculationDirection == "0" ? -1 : 1;
            var dropDirectionMultiplier = memsCollection.DropDirection == "0" ? 1 : -1;
            // Drops NaN readings and observations with no matching sensor; what remains sets the
            // line's time.
            observationWithSensors = observationWithSensors.Where(o =>
                !double.IsNaN(o.Observation.Value) && o.Sensor != null).ToList();
            if (!observationWithSensors.Any())
            {
                return;
            }
            var pointsAndSensor = new MemsLineDataDto {SensorTime = observationWithSensors.First().Observation.Time};
            data.Add(pointsAndSensor);

            var dropValues = new List<DropValue>();
            // This runs Count - 1 times. With 4 observations, direction "1" pairs (0,1), (1,2),
            // (2,3), and direction "0" pairs (3,2), (2,1), (1,0).
            for (var idx = 0; idx < observationWithSensors.Count - 1; idx++)
            {
                var i = memsCollection.DeflectionCalculationDirection == "1" ? idx : observationWithSensors.Count - 1 - idx;
                // Drop direction "0" keeps the logger channel; otherwise the channel is counted
                // from the other end, so with 10 observations channel 3 becomes 7. Calculation
                // direction "0" then shifts it by one.
                var loggerChannel = memsCollection.DropDirection == "0" ? observationWithSensors[i].Observation.LoggerChannel : observationWithSensors.Count - observationWithSensors[i].Observation.LoggerChannel;
                if (memsCollection.DeflectionCalculationDirection == "0")
                {
                    if (memsCollection.DropDirection == "0")
                    {
                        loggerChannel = loggerChannel - 1;
                    } else
                    {
                        loggerChannel = loggerChannel + 1;
                    }
                }
                // The channel gap between the partners sets how many spacings the segment spans;
                // channels 4 and 6 give 2. Value throws if either channel is null.
                var deviationDropDelta = observationWithSensors[i + deflectionDirectionMultiplier].Observation.LoggerChannel - observationWithSensors[i].Observation.LoggerChannel;
                var intermediateLoggerChannels = Math.Abs(deviationDropDelta.Value);
                // Missing gage and zero values default to 1 and 0. With zero applied, gage 2, raw
                // 1.5 and zero 0.5 give 2.0.
                var firstSensorTiltGage = observationWithSensors[i].Sensor.TiltGage ?? 1;
                var firstSensorZero = observationWithSensors[i].Sensor.ZeroReading ?? 0.0;
                var firstObservationValue = observationWithSensors[i].Observation.Value;
                var secondObservationValue = observationWithSensors[i + deflectionDirectionMultiplier].Observation.Value;
                
                if (useZeroReading)
                {
                    firstObservationValue = firstSensorTiltGage * (firstObservationValue - firstSensorZero);
                } else
                {
                    firstObservationValue = firstSensorTiltGage * firstObservationValue;
                }

                var secondSensorTiltGage = observationWithSensors[i + deflectionDirectionMultiplier].Sensor.TiltGage ?? 1;
                var secondSensorZero = observationWithSensors[i + deflectionDirectionMultiplier].Sensor.ZeroReading ?? 0.0;

                if (useZeroReading)
                {
                    secondObservationValue = secondSensorTiltGage * (secondObservationValue - secondSensorZero);
                } else
                {
                    secondObservationValue = secondSensorTiltGage * secondObservationValue;
                }

                // The mean of the two converted readings is treated as degrees; 1.0 and 2.0 give
                // 1.5.
                var angleDegrees = (firstObservationValue + secondObservationValue) / 2.0;
                var deflection = calcDeflection(hostId, angleDegrees, intermediateLoggerChannels, observationWithSensors[i] , memsCollection);

                // For example, ElevationDropOne 100, Spacing 0.5, channel 3, gap 1 and drop "0"
                // give 100 - 0.5 × 2 = 99. A null deflection makes the (double) cast throw.
                dropValues.Add(
                    new DropValue(
                        (double)(memsCollection.ElevationDropOne - ((memsCollection.Spacing * (loggerChannel + intermediateLoggerChannels -2)) * dropDirectionMultiplier)),
                        (double)deflection,
                        observationWithSensors[i].Sensor
                        ));
            }
            // Reversed so the running sum starts from the pair computed last.
            dropValues.Reverse();
            var totalDeviation = 0.0;

            foreach (var droppedNode in dropValues)
            {
                totalDeviation += droppedNode.deflection;
                var dropPoint = new PointAndSensor
                {
                    SensorId = droppedNode.sensorInfo.SensorInfoId,
                    Elevation = droppedNode.elevation,
                    Deflection = accumulate ? totalDeviation : droppedNode.deflection
                };
                pointsAndSensor.Points.Add(dropPoint);
            }
            // A snapshot with one usable observation yields no pairs, so FirstOrDefault gives a
            // default value with null sensorInfo and no anchor is added. Unlike the series
            // overload, this anchor has no minimum distance.
            var firstDropValue = dropValues.FirstOrDefault();
            if (firstDropValue.sensorInfo != null && firstDropValue.sensorInfo.Spacing != null)
            {
                var adjBefore = -(firstDropValue.sensorInfo.Spacing.Value * deflectionDirectionMultiplier);
                var point = new PointAndSensor
                {
                    Elevation = firstDropValue.elevation + adjBefore,
                    Deflection = 0
                };
                pointsAndSensor.Points.Add(point);
            }
            pointsAndSensor.Points.Sort((p1, p2) => p1.Elevation.CompareTo(p2.Elevation));
        }
        /// <summary>
        /// Angle-type sensors return the angle itself in their output units, ignoring spacing; 1.5°
        /// gives 5400 arcseconds. Other sensors return spacing × multiplier × sin(angle), converted
        /// from the collection's spacing units to the sensor's units. Spacing 0.5, multiplier 1 and
        /// 1.5° give about 0.01309 before conversion. A null spacing gives null, and so does any
        /// exception, such as a missing unit pair.
        /// </summary>
        private double? calcDeflection(Guid HostId, double degrees, int spacingMultiplier, ObservationWithSensor observationWithSensor, MemsCollection memsCollection)
        {
            double? result;
            var angleInRad = degrees / DegreesPerRadian;
            if (observationWithSensor.Sensor.SeriesDescript.Id == Calculation.Angle)
            {
                return observationWithSensor.Sensor.OutputUnits switch
                {
                    Units.Radian => angleInRad,
                    Units.Arcsecond => angleInRad * ArcSecondsPerRadian,
                    _ => degrees
                };
            }
            try
            {
                var conversionFactor = UnitsExtensions.ConversionFactor[memsCollection.SpacingUnits.ToUnitValue()][observationWithSensor.Sensor.OutputUnits];
                var segmentSpacing = observationWithSensor.Sensor.Spacing * spacingMultiplier;
                var sineOfAngle = Math.Sin(angleInRad);
                var distance = segmentSpacing * sineOfAngle;
                result = distance * conversionFactor;
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Treats points as equal when their timestamps match, whatever their values, so Intersect
        /// aligns series by time; the hash uses the timestamp too, so it stays consistent with
        /// Equals.
        /// </summary>
        public class DataPointComparer : EqualityComparer<DataPoint>
        {
            public override bool Equals(DataPoint x, DataPoint y)
            {
                return x.TimeStamp.Equals(y.TimeStamp);
            }

            public override int GetHashCode(DataPoint x)
            {
                return x.TimeStamp.GetHashCode();
            }
        }

        /// <summary>
        /// One profile point before accumulation: elevation, deflection and the sensor that
        /// produced it. The default value has a null sensorInfo, which AddMemsLine checks after
        /// FirstOrDefault.
        /// </summary>
        private struct DropValue
        {
            public readonly double elevation;
            public readonly double deflection;
            public readonly IGeoNetSensorInfo sensorInfo;

            public DropValue(double elevation, double deflection, IGeoNetSensorInfo sensorInfo)
            {
                this.elevation = elevation;
                this.deflection = deflection;
                this.sensorInfo = sensorInfo;
            }
        }
    }
}
