/*
 * Unit tests of the agent's schedulers, its reading aggregation, its conversion of stored values
 * back to frequencies and its two export writers. Every test builds its objects in memory and
 * compares results with literal values. The class makes a temp directory for each instance and
 * forces the invariant culture, so the export files' numbers and dates can be checked as fixed
 * strings. The helpers Partial, ReadingSensor, Reading and Series build the smallest inputs these
 * checks need.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.GeoNet;
using Agent.GeoNet.ExportWriter;
using Agent.GeoNet.General;
using Agent.GeoNet.LC2;
using Agent.GeoNet.LC4;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;
using GarveVio.Proxy.StorageClasses;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so every test gets its
    /// own empty directory.
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// T0 is the last day of January in a leap year, so a one-month step from it has to land on
        /// February 29.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 1, 31, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The Guid makes the directory name unique, so concurrent or repeated runs never share
        /// export files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));

        public AgentTests()
        {
            Directory.CreateDirectory(_dir);
            // Culture is set only on the test thread; the expected strings such as "12.50" and
            // "2000.123" assume a '.' decimal separator.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            // The recursive delete also removes the CSV and .dat files the export tests write.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void IntervalScheduleIsDueAtTheFirstBoundaryAfterTheLastRun()
        {
            // Trace: the base is T0 with 15-minute steps and the last run was at T0+40, so the
            // first boundary after it is T0+45. That gives false at T0+44 and true at T0+45, and a
            // time before the base is never due.
            var schedule = new Schedule { ScheduleType = ScheduleType.INTERVAL, Frequency = Frequency.MINUTE, Interval = 15, BaseTime = T0, LastCompletionTime = T0.AddMinutes(40) };
            var scheduler = new GeoNetScheduler(schedule, "UTC");
            Assert.False(scheduler.IsTimeToExecute(T0.AddMinutes(44)));
            Assert.True(scheduler.IsTimeToExecute(T0.AddMinutes(45)));
            Assert.False(scheduler.IsTimeToExecute(T0.AddMinutes(-1)));

            // Months are counted by the calendar; Jan 31 plus one month is the last day of February.
            schedule.Frequency = Frequency.MONTH;
            schedule.Interval = 1;
            schedule.LastCompletionTime = T0;
            Assert.False(scheduler.IsTimeToExecute(new DateTime(2024, 2, 28, 23, 59, 0, DateTimeKind.Utc)));
            Assert.True(scheduler.IsTimeToExecute(new DateTime(2024, 2, 29, 0, 0, 0, DateTimeKind.Utc)));

            // A zero interval gives no next boundary, so the schedule is not due even a year on.
            schedule.Interval = 0;
            Assert.False(scheduler.IsTimeToExecute(T0.AddYears(1)));
            schedule.ScheduleType = ScheduleType.Once;
            // Assert.Throws matches the exact type, so ScheduleType.Once must raise a plain
            // Exception and not a subclass of it.
            Assert.Throws<Exception>(() => scheduler.IsTimeToExecute(T0));
        }

        [Fact]
        public void DailyScheduleIsDueAtTheFirstTimeOfTheDayNotYetDone()
        {
            // The times are unsorted and include the out-of-range "25:00". The last run at 06:05
            // on May 1 has covered 6:00 that day, so 18:30 is next, then 6:00 on May 2.
            var schedule = new Schedule
            {
                ScheduleType = ScheduleType.DETERMINISTIC,
                ScheduledTimes = new List<string> { "18:30", "6:00", "25:00" },
                LastCompletionTime = new DateTime(2024, 5, 1, 6, 5, 0, DateTimeKind.Utc)
            };
            var scheduler = new GeoNetScheduler(schedule, "UTC");
            Assert.False(scheduler.IsTimeToExecute(new DateTime(2024, 5, 1, 18, 29, 0, DateTimeKind.Utc)));
            Assert.True(scheduler.IsTimeToExecute(new DateTime(2024, 5, 1, 18, 30, 0, DateTimeKind.Utc)));
            Assert.False(scheduler.IsTimeToExecute(new DateTime(2024, 5, 2, 5, 59, 0, DateTimeKind.Utc)));
            Assert.True(scheduler.IsTimeToExecute(new DateTime(2024, 5, 2, 6, 0, 0, DateTimeKind.Utc)));
            // With no times listed, the schedule is never due.
            schedule.ScheduledTimes = null;
            Assert.False(scheduler.IsTimeToExecute(new DateTime(2024, 5, 2, 6, 0, 0, DateTimeKind.Utc)));
        }

        private static PartialRawData Partial(uint serialNumber, DateTime time, ushort code)
        {
            return new PartialRawData { SerialNumber = serialNumber, SampleTime = time, Code = code };
        }

        [Fact]
        public void HostProxyAggregatesItsOwnReadingsAndMergesThemWithStoredOnes()
        {
            // Logger 7 has two codes at T0 and one at T0+1 minute, and logger 8 has one partial at
            // T0. Only logger 7's partials belong to the proxy's host.
            var shared = new List<PartialRawData> { Partial(7, T0, 0xD0), Partial(7, T0, 0xD1), Partial(7, T0.AddMinutes(1), 0xD0), Partial(8, T0, 0xD0) };
            var proxy = new GeoNetSensorHostProxy((firstHost, host) => shared, new InMemoryLogWriter(100))
            {
                HostInfo = new GeoNetSensorHostInfo { SerialNumber = "7", HostId = Guid.NewGuid(), ReadingsAvailable = 5 }
            };
            // The delegate hands over the shared list itself, so taking logger 7's partials out of
            // it shows in the next assertion.
            proxy.GetReading(true);

            // The other logger's partials stay in the shared list; 0xD0 arrays count off the available ones.
            Assert.Equal(8u, shared.Single().SerialNumber);
            // Trace: 5 available minus the two 0xD0 partials (at T0 and T0+1 min) leaves 3.
            Assert.Equal(3u, proxy.HostInfo.ReadingsAvailable);
            // Every code has reached T0, only 0xD0 has reached T0 + 1 min.
            Assert.Equal(T0, proxy.HostInfo.LastGoodDataTime);
            // Two sample times give two aggregates. After the one call to GetNextAggregate has
            // taken them, a second call returns null.
            Assert.Equal(2, proxy.Aggregator.CurrentCount);
            var fresh = proxy.Aggregator.GetNextAggregate().OrderBy(r => r.Time).ToArray();
            Assert.Null(proxy.Aggregator.GetNextAggregate());
            // Ordered by time: T0 holds the 0xD0 and 0xD1 partials, and T0+1 min holds only 0xD0.
            Assert.Equal(new[] { 2, 1 }, fresh.Select(r => r.RawDatas.Count));
            Assert.All(fresh, r => Assert.Equal(proxy.HostInfo.HostId, r.HostId));

            // Stored and new readings of one time become one reading holding each code once.
            var stored = GeoNetMultiChannelReadingAggregator.AddToExistingFullDataReadings(new List<GeoNetFullDataReading>(),
                new[] { Partial(7, T0, 0xD0), Partial(7, T0, 0xD2) }).ToArray();
            var merged = proxy.Aggregator.MergeReadings(stored, fresh).OrderBy(r => r.Time).ToArray();
            Assert.Equal(new[] { T0, T0.AddMinutes(1) }, merged.Select(r => r.Time));
            // 0xD0 is both stored and fresh at T0 but appears once, next to 0xD1 from the fresh
            // reading and 0xD2 from the stored one.
            Assert.Equal(new ushort[] { 0xD0, 0xD1, 0xD2 }, merged[0].RawDatas.Select(p => (ushort)p.Code).OrderBy(c => c));
            var otherLogger = GeoNetMultiChannelReadingAggregator.AddToExistingFullDataReadings(new List<GeoNetFullDataReading>(),
                new[] { Partial(8, T0, 0xD0) }).ToArray();
            // The stored readings come from logger 8 and the fresh ones from logger 7, so merging
            // them is refused.
            Assert.Throws<ArgumentException>(() => proxy.Aggregator.MergeReadings(otherLogger, fresh));
        }

        private static GeoNetSensorInfo ReadingSensor()
        {
            // Multiplier 1 and Offset 0 keep scaling out of the traced numbers below.
            return new GeoNetSensorInfo { MappingRawDataLocation = new RawDataLocation("Reading", 0), Multiplier = 1, Offset = 0 };
        }

        private static LCDataReading Reading(params double?[] readings)
        {
            // An empty thermistor list keeps the checks on the readings alone.
            return new LCDataReading { Readings = readings.ToList(), Thermistors = new List<float?>() };
        }

        [Fact]
        public void BackConverterTurnsStoredValuesIntoFrequencies()
        {
            // Logger readings are digits: f = sqrt(digits * 1000).
            var logger = new LCSensorHostInfo { Name = "logger" };
            // Trace: 4000 digits times 1000 is 4,000,000, whose square root is 2000 Hz. A null
            // reading stays null.
            Assert.Equal(new double?[] { 2000, null }, new LC2BackConverter(new List<IGeoNetSensorInfo>(), logger).BackConvert(Reading(4000, null)).Readings);

            // Logview imports hold engineering units, undone through the sensor's linear or polynomial calculation.
            var imported = new LCSensorHostInfo { Name = "imported", Lc2Id = "LC1" };
            var linear = ReadingSensor();
            linear.LinearEnabled = true;
            linear.LC_R1_R0 = true;
            linear.LinearGageFactor = 2;
            linear.ZeroReading = 1000;
            // Trace: 6000 = 2 × (R − 1000) gives R = 4000 digits, and sqrt(4000 × 1000) = 2000 Hz.
            Assert.Equal(2000, new LC2BackConverter(new List<IGeoNetSensorInfo> { linear }, imported).BackConvert(Reading(6000)).Readings[0].Value, 3);

            // x^2 - 5000x + 4000000 = 0 has roots 4000 and 1000; the one in the sensor model's digits range (160-1440) wins.
            var polynomial = ReadingSensor();
            polynomial.PolynomialEnabled = true;
            polynomial.PolynomialA = 1;
            polynomial.PolynomialB = -5000;
            polynomial.PolynomialC = 4000000;
            polynomial.LCSensorType = "4000";
            // The reading 0 makes the polynomial equal to zero. The chosen root of 1000 digits
            // then gives sqrt(1000 × 1000) = 1000 Hz.
            Assert.Equal(1000, new LC2BackConverter(new List<IGeoNetSensorInfo> { polynomial }, imported).BackConvert(Reading(0)).Readings[0].Value, 3);

            // For an imported logger, a sensor with neither calculation enabled cannot be undone,
            // and the call throws.
            Assert.Throws<ApplicationException>(() => new LC2BackConverter(new List<IGeoNetSensorInfo> { ReadingSensor() }, imported).BackConvert(Reading(1)));
        }

        private static DataSeries Series(Calculation id, string name, Units units, params (DateTime time, double value)[] points)
        {
            // NodeSerialNumber 7 is where the "7_" prefix of the GeoNet column names in the later
            // test comes from.
            var series = new DataSeries(new SeriesDisplayDescription { Id = id, DisplayName = name, Units = units, DisplayDecimalPlaces = 1 }) { NodeSerialNumber = 7 };
            series.History.AddRange(points.Select(p => new DataPoint { TimeStamp = p.time, Data = p.value }));
            return series;
        }

        [Fact]
        public void LCExportWriterWritesMetadataHeaderAndOneRowPerTime()
        {
            var t1 = T0;
            var t2 = T0.AddHours(1);
            var series = new List<DataSeries>
            {
                Series(Calculation.Battery, "Battery", Units.V, (t1, 12.5)),
                Series(Calculation.AuxBat, "Aux", Units.V, (t1, 3.25)),
                Series(Calculation.NodeTemp, "Temp", Units.C, (t1, 21)),
                Series(Calculation.Reading, "Gage 1", Units.Hz, (t1, 2000.1234), (t2, 2001)),
                Series(Calculation.Therm, "Therm 1", Units.C, (t1, 20.5)),
                Series(Calculation.ArrayNumber, "Array", Units.Count, (t1, 41), (t2, 42))
            };
            var path = Path.Combine(_dir, "LC-A.csv");
            new LCExportWriter("Dam", new LCSensorHostInfo { Name = "LC-A" }, 60, true, true, LCExportService.FileFormat.CSV,
                LCExportService.DateFormat.YEAR_MON_DAY, LCExportService.TimeFormat.HHCommaMM, ",", false, path, true).WriteDataFile(series);

            // The rows are expected in local time, in the layout that DateFormat.YEAR_MON_DAY
            // together with TimeFormat.HHCommaMM produces.
            Func<DateTime, string> when = t => t.ToLocalTime().ToString("yyyy,M,d,HH,mm,ss");
            var lines = File.ReadAllLines(path);
            Assert.Equal(new[] { "Workspace:none", "Project:Dam", "Scan Interval:60" }, lines.Take(3));
            Assert.Equal("Number of Sensors:1", lines[4]);
            Assert.Equal("Logger Name,Year,Month,Day,Hour,Minute,Seconds,Battery Voltage(v),Aux Battery Voltage(v),Internal Temp(C),Gage 1 (Hz),Therm 1 (C),Array", lines[5]);
            // Voltages and temperatures have two decimals, the frequency three (2000.1234 becomes
            // 2000.123), and the array number none.
            Assert.Equal("LC-A," + when(t1) + ",12.50,3.25,21.00,2000.123,20.50,41", lines[6]);
            // At t2 only the gage and the array have points, so the other columns are left empty
            // rather than dropped.
            Assert.Equal("LC-A," + when(t2) + ",,,,2001.000,,42", lines[7]);
            // Eight lines: the three metadata lines, one unchecked line, the sensor count, the
            // column header and two rows.
            Assert.Equal(8, lines.Length);

            // Appending resumes after the last row, read back from the file.
            var again = new LCExportWriter("Dam", new LCSensorHostInfo { Name = "LC-A" }, 60, true, true, LCExportService.FileFormat.CSV,
                LCExportService.DateFormat.YEAR_MON_DAY, LCExportService.TimeFormat.HHCommaMM, ",", false, path, true);
            // The writer reads the last row's time (t2) from the file and starts one second after
            // it.
            Assert.Equal(t2.AddSeconds(1), again.Start);

            // Quoted, ISO dated files quote every field.
            var quoted = Path.Combine(_dir, "LC-B.csv");
            new LCExportWriter("Dam", new LCSensorHostInfo { Name = "LC-B" }, 60, false, false, LCExportService.FileFormat.CSV,
                LCExportService.DateFormat.ISO, LCExportService.TimeFormat.HHMM, ";", true, quoted, true).WriteDataFile(series.Skip(3).ToList());
            // Skipping the first three series still leaves three empty quoted fields for the
            // battery and temperature columns. The file's first line is already a data row.
            Assert.Equal("\"LC-B\";\"" + t1.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\";\"\";\"\";\"\";\"2000.123\";\"20.50\";\"41\"", File.ReadLines(quoted).First());
        }

        [Fact]
        public void GeoNetExportWriterWritesTheHeaderOnceAndNumbersTheRecords()
        {
            var t1 = T0;
            var t2 = T0.AddMinutes(10);
            var path = Path.Combine(_dir, "Network.dat");
            Func<List<DataSeries>> series = () => new List<DataSeries>
            {
                Series(Calculation.Reading, "VW", Units.Hz, (t1, 1.5), (t2, 2.25)),
                Series(Calculation.Therm, "T", Units.C, (t1, 20), (t2, 21))
            };
            new GeoNetExportWriter(false, path, true, t1, t2, "UTC").WriteDataFile(series());
            // The records are numbered 1 and 2 in time order. The units line takes its values from
            // each series' Units.
            Assert.Equal(new[]
            {
                "TOA5,GEONET,,",
                "TIMESTAMP,RECORD,7_VW,7_T",
                "TS,RN,,",
                ",,Hz,C",
                "2024-01-31 00:00:00,1,1.500,20.000",
                "2024-01-31 00:10:00,2,2.250,21.000"
            }, File.ReadAllLines(path));

            // Appending the same columns adds only later rows, numbered on from the file.
            var later = series();
            later[0].History.Add(new DataPoint { TimeStamp = t2.AddMinutes(10), Data = 3 });
            later[1].History.Add(new DataPoint { TimeStamp = t2.AddMinutes(10), Data = 22 });
            new GeoNetExportWriter(false, path, true, t1, t2, "UTC").WriteDataFile(later);
            // Only the 00:20 row is new. It is numbered 3, after the two records already in the
            // file.
            Assert.Equal(new[] { "2024-01-31 00:20:00,3,3.000,22.000" }, File.ReadAllLines(path).Skip(6));

            // A column the file does not have cannot be appended.
            var wider = series();
            wider.Add(Series(Calculation.Battery, "B", Units.V, (t2.AddMinutes(20), 12)));
            // The extra Battery series adds a column the header lacks, so the append throws
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => new GeoNetExportWriter(false, path, true, t1, t2, "UTC").WriteDataFile(wider));
        }
    }
}
