/*
 * Turns logger readings or stored observations into one DataSeries per series assignment, choosing
 * a converter from each sensor's calculation type. ConvertDataArrays filters readings to each
 * assignment's time window. Its GetSeries overload then groups them by Version and writes each
 * version into the shared host before running that group's converter. ConvertObservations instead
 * clamps each window to a caller range and fetches observations from a repository before calling
 * its own GetSeries overload. Both return series in assignment order and skip assignments whose
 * sensor is absent from the supplied sensor infos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using GarveVio.Api.Converters;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Proxy.StorageClasses;

namespace GarveVio.Api
{
    public class GeoNetConverter
    {
        /// <summary>
        /// Host info handed to every converter; GetSeries for readings overwrites its Version per
        /// group, so after a call it holds the version of the last group processed.
        /// </summary>
        private readonly ISensorHostInfo _sensorHost;
        /// <summary>
        /// Used only by MEMSAxisConverter for Angle and Deflection series.
        /// </summary>
        private readonly SensorCollection _sensorCollection;
        private readonly Object _syncLock = new object();

        public GeoNetConverter(ISensorHostInfo sensorHost, SensorCollection sensorCollection)
        {
            _sensorHost = sensorHost;
            _sensorCollection = sensorCollection;
        }

        /// <summary>
        /// Spin through the readings gathering readings that belong to our assignement.
        /// </summary>
        /// <param name="fullDataReadings">All the readings</param>
        /// <param name="seriesAssignmentInfos">Assignements.</param>
        /// <param name="sensorInfos">Sensor definitions</param>
        /// <param name="arrayNumDataSet">Flag that causes the DataSeries for arrayNumbers to be returned.</param>
        /// <returns>The data series for the assigned sensors.</returns>
        public List<DataSeries> ConvertDataArrays(IEnumerable<ISensorHostReading> fullDataReadings,
            IEnumerable<IGeoNetSeriesAssignmentInfo> seriesAssignmentInfos,
            IEnumerable<IGeoNetSensorInfo> sensorInfos,
            bool arrayNumDataSet)
        {
            // Decided from the first reading alone; an empty sequence gives false, so no filtering
            // is done.
            bool taggedConversion = fullDataReadings.Any() && fullDataReadings.First() is GeoNetFullDataReading;

            var allDataSeries = new List<DataSeries>();

            // Before we start, remove any readings which have gaps (partial readings)
            // Some converters require full readings.
            List<ISensorHostReading> dataReadings = (taggedConversion) ? RemoveIncompleteReadings(fullDataReadings) : 
                fullDataReadings.ToList();

            // Reuses the input when it already is an array, otherwise materializes it once so the
            // loop below does not re-enumerate a lazy source.
            IGeoNetSeriesAssignmentInfo[] sais = (seriesAssignmentInfos as IGeoNetSeriesAssignmentInfo[]) ?? 
                seriesAssignmentInfos.ToArray();

            IGeoNetSensorInfo[] sensorInfosArray = (sensorInfos as IGeoNetSensorInfo[]) ?? sensorInfos.ToArray();

            foreach (IGeoNetSeriesAssignmentInfo assignmentInfo in sais)
            {
                // Assignments whose SensorId matches no sensor info produce no series at all; with
                // duplicate ids the first sensor info wins.
                if (sensorInfosArray.Any(n => n.SensorInfoId == assignmentInfo.SensorId))
                {
                    // get readings that apply to this series assignment
                    IGeoNetSensorInfo sensorInfo = sensorInfosArray.First(n => n.SensorInfoId == assignmentInfo.SensorId);
                    // An EndDate of DateTime.MinValue marks an open assignment, so the window runs
                    // to DateTime.MaxValue; both bounds are inclusive in the filter below.
                    DateTime endTime = assignmentInfo.EndDate == DateTime.MinValue
                        ? DateTime.MaxValue
                        : assignmentInfo.EndDate.ToUniversalTime();
                    DateTime startTime = assignmentInfo.StartDate.ToUniversalTime();
                    // Filters the list that already had incomplete readings removed, so those
                    // readings never reach any series.
                    var readingsArray = dataReadings.Where(o => o.Time >= startTime && o.Time <= endTime).ToArray();

                    var series = GetSeries(assignmentInfo.Id, sensorInfo, readingsArray) ??
                                 new DataSeries(sensorInfo.SeriesDescript);

                    allDataSeries.Add(series);
                }
            }

            // Runs after all assignment series exist, because the array-number series is built
            // from their timestamps.
            if (arrayNumDataSet)
            {
                AddArrayNumberDataSet(allDataSeries, dataReadings);
            }

            return allDataSeries;
        }

        private void AddArrayNumberDataSet(List<DataSeries> allDataSeries, IEnumerable<ISensorHostReading> dataReadings)
        {
            // Collects every timestamp in every series' history; array numbers are emitted only
            // for these times.
            HashSet<DateTime> arrayTimes = new HashSet<DateTime>();
            foreach (var ds in allDataSeries)
            {
                foreach (var dp in ds.History)
                {
                    arrayTimes.Add(dp.TimeStamp);
                }
            }

            Dictionary<DateTime, double> arrays = new Dictionary<DateTime, double>();

            // Get the array numbers to correspond with the arrays in allDataSeries.
            // Doing it this way will ensure that no arrays are skipped in the array number plots.
             foreach (var dataReading in dataReadings)
            {
                // When several readings share a time, the last one in the list sets the value.
                if (arrayTimes.Contains(dataReading.Time))
                {
                    arrays[dataReading.Time] = dataReading.ArrayNumber;
                }
            }

            var dataSeries = new DataSeries(SeriesDescriptionFactory.CreateArrayNumberDescription(_sensorHost.HostId));

            // Sorted by time; the array number is stored both as ArrayNumber and as Data.
            dataSeries.History = arrays.OrderBy(t => t.Key).Select(t => new DataPoint()
            {
                ArrayNumber = (long)t.Value,
                Data = t.Value,
                TimeStamp = t.Key,
                ReadingId = 0
            }).ToList();

            // Inserted at index 0, so the array-number series comes before all assignment series
            // in the result.
            allDataSeries.Insert(0, dataSeries);
        }

        private DataSeries GetSeries(int id, IGeoNetSensorInfo sensorInfo, IEnumerable<ISensorHostReading> readings)
        {
            var dataSeries = new DataSeries(sensorInfo.SeriesDescript);

            // GroupBy keeps the order in which each version first appears, so history is appended
            // group by group rather than strictly by time; readings with versions 2, 3, 2 give
            // both version-2 points, then the version-3 point.
            var versionGroups = readings.GroupBy(o => o.Version).ToList();
            foreach (var group in versionGroups)
            {
                // Converters are given the host, so its Version must be set before each group's
                // converter is created and used.
                _sensorHost.Version = group.Key;

                // Create the converter and generate its history
                switch (sensorInfo.SeriesDescript.Id)
                {
                    case SeriesDescriptors.Calculation.Battery:

                        dataSeries.History.AddRange(new BatteryVoltageConverter(_sensorHost, sensorInfo).GetHistory(_sensorHost,
                            group.ToArray()));
                        break;

                    case SeriesDescriptors.Calculation.SignalStrength:

                        // A model starting with "8920" or a version above 1000 selects the
                        // cellular converter; version 1001 uses it whatever the model.
                        if ((_sensorHost != null && _sensorHost.Model != null && _sensorHost.Model.StartsWith("8920")) || 
                            _sensorHost.Version > 1000)
                        {
                            dataSeries.History.AddRange(new CellularLoggerSignalConverter(_sensorHost, sensorInfo).GetHistory(_sensorHost,
                                group.ToArray()));
                        }
                        else
                        {
                            dataSeries.History.AddRange(new SignalStrengthConverter(_sensorHost, sensorInfo).GetHistory(_sensorHost,
                                group.ToArray()));
                        }
                        break;                                        

                    case SeriesDescriptors.Calculation.NodeTemp:

                        dataSeries.History.AddRange(new NodeTemperatureConverter(_sensorHost, sensorInfo).GetHistory(_sensorHost,
                            group.ToArray()));
                        break;

                    case SeriesDescriptors.Calculation.AuxBat:

                        dataSeries.History.AddRange(new AuxBatteryConverter(_sensorHost, sensorInfo).GetHistory(_sensorHost,
                            group.ToArray()));
                        break;

                    case SeriesDescriptors.Calculation.Reading:

                        // Only History is taken; the DataSeries that GetReadingSeries builds
                        // around it is discarded.
                        var readingSeries = GetReadingSeries(sensorInfo, group.ToArray());
                        dataSeries.History.AddRange(readingSeries.History);
                        break;

                    case SeriesDescriptors.Calculation.MemsTherm:
                    case SeriesDescriptors.Calculation.Therm:
                    case SeriesDescriptors.Calculation.AVWTherm:

                        // Picks digital, AVW or sensor thermistor conversion by calculation type,
                        // then applies any overrides from the sensor description.
                        var cvtr = GetAppropriateConverter(_sensorHost, sensorInfo);

                        dataSeries.History.AddRange(cvtr.GetHistory(_sensorHost,
                            group.ToArray()));
                        break;

                    // Angle and Deflection use the same converter, which also receives the sensor
                    // collection.
                    case SeriesDescriptors.Calculation.Angle:

                        dataSeries.History.AddRange(new MEMSAxisConverter(_sensorHost, sensorInfo, _sensorCollection).GetHistory(_sensorHost,
                            group.ToArray()));

                        break;

                    case SeriesDescriptors.Calculation.Deflection:

                        dataSeries.History.AddRange(new MEMSAxisConverter(_sensorHost, sensorInfo, _sensorCollection).GetHistory(_sensorHost,
                            group.ToArray()));

                        break;

                    default:

                        // Any other calculation type aborts the whole ConvertDataArrays call, not
                        // just this series.
                        throw new ApplicationException(
                            string.Format("GetSeries: Unhandled conversion '{0}' for sensor '{1}'",
                            sensorInfo.SeriesDescript.Id, sensorInfo.SensorInfoId));
                }
            }

            // TryParse leaves 0 when the text is not a valid uint, so a bad serial number also
            // gives 0; NodeSerialNumber is not set on this path.
            dataSeries.SensorSerialNumber = 0;
            if (sensorInfo.SerialNumber != null)
            {
                uint.TryParse(sensorInfo.SerialNumber, out dataSeries.SensorSerialNumber);
            }

            // With no readings in the window the series still comes back, empty, carrying the
            // assignment id and serial number.
            dataSeries.Id = id;
            return dataSeries;
        }

        /// <summary>
        /// Builds a temperature converter for the calculation type, then applies overrides written
        /// as key=value in sensorInfo.Description; "value=8200 res=12.5" selects Therm8200 and a
        /// resistance offset of 12.5.
        /// </summary>
        private TemperatureConverterBase GetAppropriateConverter(ISensorHostInfo hostInfo, IGeoNetSensorInfo sensorInfo)
        {
            TemperatureConverterBase converter;

            switch (sensorInfo.SeriesDescript.Id)
            {
                case SeriesDescriptors.Calculation.MemsTherm:
                    converter = new DigitalTemperatureConverter(hostInfo, sensorInfo);
                    break;

                case SeriesDescriptors.Calculation.AVWTherm:
                    converter = new AVWTemperatureConverter(hostInfo, sensorInfo);
                    break;

                default:
                    converter = new SensorTemperatureConverter(hostInfo, sensorInfo);
                    break;
            }

            // Without any '=' the description holds no overrides and the base converter is
            // returned unchanged.
            if (sensorInfo.Description == null ||
                !sensorInfo.Description.Contains("="))
            {
                return converter;
            }

            // There are some overrides in the Description field, see if we have some.
            if (sensorInfo.Description.IndexOf("value=", 0, StringComparison.OrdinalIgnoreCase) != -1)
            {
                // Match case insensitive.
                Match result = Regex.Match(sensorInfo.Description, "value=([^\\s]+)", RegexOptions.IgnoreCase);
                // IndexOf can find the key while the regex fails, as in "value= 8200": the pattern
                // needs at least one non-whitespace character right after '='.
                if (!result.Success)
                {
                    throw new ApplicationException("Couldn't parse a value override in sensor description = '" +
                                                   sensorInfo.Description + "'");
                }

                // The capture runs to the next whitespace and is tested, case-sensitively, as a
                // substring of the enum names: "8200" selects Therm8200. Text contained in both
                // names, such as "Therm", ends as Therm10000 because that test runs second, and
                // text matching neither leaves the default.
                string reqThermistor = result.Groups[1].Value;
                if (ThermistorType.Therm8200.ToString().Contains(reqThermistor))
                {
                    converter.DefaultThermistor = ThermistorType.Therm8200;
                }

                if (ThermistorType.Therm10000.ToString().Contains(reqThermistor))
                {
                    converter.DefaultThermistor = ThermistorType.Therm10000;
                }
            }

            if (sensorInfo.Description.IndexOf("res=", 0, StringComparison.OrdinalIgnoreCase) != -1)
            {
                // Match case insensitive.
                Match result = Regex.Match(sensorInfo.Description, "res=([^\\s]+)", RegexOptions.IgnoreCase);
                if (!result.Success)
                {
                    throw new ApplicationException(
                        "Couldn't parse a resistance offset override in sensor description = '" +
                        sensorInfo.Description + "'");
                }

                converter.ResistanceOffset = Convert.ToDouble(result.Groups[1].Value);
            }

            return converter;
        }

        /// <summary>
        /// Checks in order: Digits units, Hertz units, linear enabled, polynomial enabled. A sensor
        /// with Digits output and linear enabled therefore still gets digits; when none applies the
        /// method throws.
        /// </summary>
        private DataSeries GetReadingSeries(IGeoNetSensorInfo sensorInfo, ISensorHostReading[] dataReadings)
        {
            // Reading will take the first valid conversion based on output units.

            if (sensorInfo.OutputUnits == Units.Digits)
            {
                return new DataSeries(sensorInfo.SeriesDescript)
                {
                    History = new DigitsConverter(_sensorHost, sensorInfo).GetHistory(_sensorHost, dataReadings)
                };
            }

            if (sensorInfo.OutputUnits == Units.Hertz)
            {
                return new DataSeries(sensorInfo.SeriesDescript)
                {
                    History = new FrequencyConverter(_sensorHost, sensorInfo).GetHistory(_sensorHost, dataReadings)
                };
            }

            if (sensorInfo.LinearEnabled)
            {
                return new DataSeries(sensorInfo.SeriesDescript)
                {
                    History = new LinearConverter(_sensorHost, sensorInfo).GetHistory(_sensorHost, dataReadings)
                };
            }

            if (sensorInfo.PolynomialEnabled)
            {
                return new DataSeries(sensorInfo.SeriesDescript)
                {
                    History = new PolynomialConverter(_sensorHost, sensorInfo).GetHistory(_sensorHost, dataReadings)
                };
            }

            throw new ApplicationException(string.Format("GetReadingSeries: sensor not handled: '{0}'", sensorInfo.SensorInfoId));
        }

        /// <summary>
        /// Keeps readings whose HasBaseArray() is true, in input order; it casts each element to
        /// GeoNetFullDataReading.
        /// </summary>
        private List<ISensorHostReading> RemoveIncompleteReadings(IEnumerable<ISensorHostReading> readings)
        {
            var returnReadings = new List<ISensorHostReading>();
            foreach (GeoNetFullDataReading reading in readings)
            {
                if (reading.HasBaseArray())
                {
                    returnReadings.Add(reading);
                }
            }
            return returnReadings;
        }

        /// <summary>
        /// Works like ConvertDataArrays but fetches observations per assignment from the
        /// repository, limited to the caller's range, and never adds an array-number series.
        /// </summary>
        public List<DataSeries> ConvertObservations(IEnumerable<IGeoNetSeriesAssignmentInfo> seriesAssignmentInfos, IEnumerable<IGeoNetSensorInfo> sensorInfos,
            IObservationRepository observationRepository,
            DateTime rangeStartUtc, DateTime rangeEndUtc)
        {
            var allDataSeries = new List<DataSeries>();

            IGeoNetSeriesAssignmentInfo[] sais = (seriesAssignmentInfos as IGeoNetSeriesAssignmentInfo[]) ?? seriesAssignmentInfos.ToArray();

            IGeoNetSensorInfo[] sensorInfosArray = (sensorInfos as IGeoNetSensorInfo[]) ?? sensorInfos.ToArray();

            foreach (IGeoNetSeriesAssignmentInfo assignmentInfo in sais)
            {
                if (sensorInfosArray.Any(n => n.SensorInfoId == assignmentInfo.SensorId))
                {
                    // get readings that apply to this series assignment
                    IGeoNetSensorInfo sensorInfo = sensorInfosArray.First(n => n.SensorInfoId == assignmentInfo.SensorId);
                    DateTime endTime = assignmentInfo.EndDate == DateTime.MinValue
                        ? DateTime.MaxValue
                        : assignmentInfo.EndDate.ToUniversalTime();
                    DateTime startTime = assignmentInfo.StartDate.ToUniversalTime();

                    // An open assignment's DateTime.MaxValue is cut to rangeEndUtc, and an
                    // assignment starting before rangeStartUtc is moved up to it.
                    if (endTime > rangeEndUtc)
                    {
                        endTime = rangeEndUtc;
                    }

                    if (startTime < rangeStartUtc)
                    {
                        startTime = rangeStartUtc;
                    }

                    // LoggerChannel and SensorChannel must have values here; Nullable.Value throws
                    // InvalidOperationException otherwise.
                    List<Observation> observations = observationRepository.GetSensorObservationsList(assignmentInfo.NodeId, 
                        startTime, endTime, sensorInfo.LoggerChannel.Value, sensorInfo.SensorChannel.Value);

                    var series = GetSeries(assignmentInfo.Id, sensorInfo, observations) ??
                                 new DataSeries(sensorInfo.SeriesDescript);

                    allDataSeries.Add(series);
                }
            }

            return allDataSeries;
        }

        /// <summary>
        /// Handles only MemsTherm, Angle and Deflection; there is no version grouping, so the
        /// host's Version is left as it is.
        /// </summary>
        private DataSeries GetSeries(int id, IGeoNetSensorInfo sensorInfo, List<Observation> observations)
        {
            var dataSeries = new DataSeries(sensorInfo.SeriesDescript);

            switch (sensorInfo.SeriesDescript.Id)
            {
                case SeriesDescriptors.Calculation.MemsTherm:

                    dataSeries.History.AddRange(new ObservationTemperatureConverter(_sensorHost, 
                        sensorInfo).GetHistory(_sensorHost, observations));
                    break;

                case SeriesDescriptors.Calculation.Angle:                    
                case SeriesDescriptors.Calculation.Deflection:

                    dataSeries.History.AddRange(new MEMSAxisConverter(_sensorHost, sensorInfo, _sensorCollection).GetHistory(_sensorHost,
                        observations));
                    break;

                default:

                    throw new ApplicationException(
                        string.Format("GetSeries: Unhandled conversion '{0}' for sensor '{1}'",
                        sensorInfo.SeriesDescript.Id, sensorInfo.SensorInfoId));
            }            

            // Unlike the reading path, this also fills NodeSerialNumber from the host serial; both
            // fall back to 0 when the serial is absent or not a valid uint.
            dataSeries.SensorSerialNumber = 0;
            dataSeries.NodeSerialNumber = 0;
            if (_sensorHost.SerialNumber != null)
            {
                uint.TryParse(_sensorHost.SerialNumber, out dataSeries.NodeSerialNumber);
            }

            if (sensorInfo.SerialNumber != null)
            {
                uint.TryParse(sensorInfo.SerialNumber, out dataSeries.SensorSerialNumber);
            }

            dataSeries.Id = id;
            return dataSeries;
        }
    }
}
