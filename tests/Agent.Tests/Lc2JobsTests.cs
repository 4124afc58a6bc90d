/*
 * Tests the LC2 logger jobs in two layers. Lc2JobsTests drives the HTTP routes under
 * api/geonet/lc2s of an agent that AgentHarness starts over a temporary directory, each test
 * talking to a logger process that StartStandIn launches on a loopback port. Lc2RulesTests calls
 * the parsing, back-conversion and scheduling classes directly, with no agent running. The HTTP
 * tests share the private helpers: NewLogger creates a host, Configure gives it gage types and a
 * scan interval and uploads them, Terminal sends raw commands, and WaitForPoll repeats the
 * poll-status request until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using GarveVio.Api;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The LC2 jobs through the HTTP API, on the services that AgentInitializer builds over a
    /// temporary data directory, against the stand-in LC2 logger started as a process.
    /// </summary>
    public class Lc2JobsTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a fresh directory and a fresh project id, so hosts and files
        /// from one test never show up in another.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-lc2-" + Guid.NewGuid().ToString("N"));
        private readonly AgentHarness _agent = new AgentHarness();
        private readonly Guid _project = Guid.NewGuid();

        public Lc2JobsTests()
        {
            _agent.Start(_dir);
            // Jobs that talk to the logger can take longer than HttpClient's default timeout, so
            // the limit is raised to two minutes.
            _agent.Client.Timeout = TimeSpan.FromMinutes(2);
        }

        public void Dispose()
        {
            // The harness is disposed before the directory is deleted, because the agent it
            // started works inside that directory.
            _agent.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Starts a stand-in LC2 logger and gives its connection string.
        /// </summary>
        private string StartLogger(string options = "") => "127.0.0.1:" + _agent.StartStandIn("Loggers", "lc2=127.0.0.1:{0}" + options);

        /// <summary>
        /// Thin wrappers, so that every test parses answers the same way AgentHarness does.
        /// </summary>
        private JToken Get(string path) => _agent.Get(path);

        private JToken Put(string path, object body = null) => AgentHarness.Read(_agent.Send(HttpMethod.Put, path, body), path);

        private const string Lc2 = "api/geonet/lc2s/";

        private Guid NewLogger(string connection, string deviceType = "LC2x1", string name = "dam 1")
        {
            // The answer body is the new host's id; the logger at the connection must already be
            // running, since the tests later read the id it was given back from the logger.
            return (Guid)Put(Lc2 + "newlc2?projectId=" + _project, new { Name = name, Connection = connection, BaudRate = 9600, DeviceType = deviceType });
        }

        private JToken Sensors(Guid id) => Get($"api/geonet/nodes/{id}/assignmentsensors");

        /// <summary>
        /// Gives the reading sensors a gage type, sets the scan interval and uploads the host to
        /// the logger.
        /// </summary>
        private void Configure(Guid id, uint scanSeconds, JObject schedule = null)
        {
            // Only sensors whose mapping name starts with "Reading" get a gage type; thermistor
            // sensors are left as they are.
            var gages = Sensors(id).Where(s => ((string)s["Sensor"]["Mapping"]["Name"]).StartsWith("Reading"))
                .Select(s => new { IsSensor = true, SensorId = (Guid)s["Assignment"]["SensorId"], SensorName = "4500" });
            // Gage types and the host record are saved before the upload, so the upload sends the
            // new values; reversing these steps would upload the previous configuration.
            Put(Lc2 + "lcsensortypes", gages);
            var host = Get("api/geonet/nodes/" + id);
            host["LogInterval"]["SingleIntervalSeconds"] = scanSeconds;
            if (schedule != null)
                host["DownloadSchedule"] = schedule;
            // The modified host is PUT back whole, which is how the update route takes it.
            Put(Lc2, host);
            Put(Lc2 + "upload/" + id);
        }

        private JToken CurrentData(Guid id) => Get(Lc2 + "lc2currentdata/" + id);

        private void Terminal(Guid id, string command)
        {
            Put(Lc2 + "sendcmd/" + id, command);
            // Gives the logger time to answer before the next request, which may read its reply or
            // close the terminal.
            System.Threading.Thread.Sleep(300);
        }

        private JToken WaitForPoll(Guid id, Func<JToken, bool> done)
        {
            // Repeats the pollstatus request until done returns true, with 30 passed to WaitFor as
            // its limit, and returns the last status read.
            return AgentHarness.WaitFor(() => Get(Lc2 + "pollstatus/" + id), done, 30);
        }

        [Fact]
        public void CreatesGetsUpdatesAndDeletesALoggerWithItsDefaultSensors()
        {
            // The ",channels=4" option makes the logger report four channels, which matches the
            // LC2x4 type given to the host.
            var id = NewLogger(StartLogger(",channels=4"), "LC2x4");
            var host = Get("api/geonet/nodes/" + id);
            Assert.Equal("dam 1", (string)host["Name"]);
            // Creation writes the host's Lc2Id to the logger, so the id the logger reports
            // afterwards must be the same.
            Assert.Equal((string)host["Lc2Id"], (string)CurrentData(id)["Id"]);
            var sensors = Sensors(id).Select(s => (string)s["Sensor"]["Mapping"]["Name"]).ToList();
            // A four-channel type gets one Reading and one Therm sensor per channel: 4 of each.
            Assert.Equal(4, sensors.Count(n => n.StartsWith("Reading")));
            Assert.Equal(4, sensors.Count(n => n.StartsWith("Therm")));

            host["Name"] = "dam 2";
            Assert.Equal(id, (Guid)Put(Lc2, host));
            Assert.Equal("dam 2", (string)Get($"api/geonet/projects/{_project}/hostrecords?hostType=LC2").Single()["SensorHostInfo"]["Name"]);
            // Renaming keeps the sensor set; it is neither rebuilt nor duplicated.
            Assert.Equal(sensors.Count, Sensors(id).Count());
            host["DeviceType"] = "LC2x16";
            // Changing the device type of an existing host is refused with a 500 status, so the
            // raw client is used here instead of Put.
            Assert.Equal(HttpStatusCode.InternalServerError, _agent.Client.PutAsync(Lc2, new StringContent(host.ToString(), Encoding.UTF8, "application/json")).Result.StatusCode);

            Assert.Equal(HttpStatusCode.OK, _agent.Client.DeleteAsync(Lc2 + id).Result.StatusCode);
            Assert.Empty(Get($"api/geonet/projects/{_project}/hostrecords?hostType=LC2"));

            // PUT without a host id creates one, with an id of its own and its default sensors.
            var dto = Get($"{Lc2}project/{_project}/getdefaultlc2");
            // Port 1 has no logger behind it; creation through this route succeeds without
            // reaching a device.
            dto["Name"] = "dam 3"; dto["Connection"] = "127.0.0.1:1"; dto["DeviceType"] = "LC2x16";
            var created = (Guid)Put(Lc2, dto);
            Assert.StartsWith("AG", (string)Get("api/geonet/nodes/" + created)["Lc2Id"]);
            // An LC2x16 gets 16 default Reading sensors.
            Assert.Equal(16, Sensors(created).Count(s => ((string)s["Sensor"]["Mapping"]["Name"]).StartsWith("Reading")));
        }

        [Fact]
        public void CreatesDetachedAttachedAndFromADownload()
        {
            var connection = StartLogger(",channels=4,id=OLD1");
            // A detached host is stored without being written to the logger, which keeps its own
            // id OLD1, and it is marked as having pending changes.
            var detached = (Guid)Put($"{Lc2}detachedlc2?projectId={_project}", new { LC2Id = "AG5", Name = "detached", Connection = connection, BaudRate = 9600, DeviceType = "LC2x4" });
            Assert.True((bool)Get("api/geonet/nodes/" + detached)["PendingChanges"]);
            // Detect makes the agent read the type from the logger itself, so LC2x4 here comes
            // from the device and not from any host record.
            var found = Get($"{Lc2}newloggerdata?connection={connection}&baudRate=9600&lc2Type=Detect");
            Assert.Equal(new[] { "OLD1", "LC2x4" }, new[] { (string)found["LC2Id"], (string)found["DeviceType"] });

            // Attaching writes the host's id (DL becomes AG) to the logger; a wrong type is refused.
            var dto = Get($"{Lc2}project/{_project}/getdefaultlc2");
            dto["Name"] = "attached"; dto["Connection"] = connection; dto["BaudRate"] = 9600; dto["Lc2Id"] = "DL123"; dto["DeviceType"] = "LC2x1";
            // The logger reports four channels, so attaching it as an LC2x1 is refused.
            Assert.Equal(HttpStatusCode.InternalServerError, _agent.Client.PutAsync(Lc2 + "attachlc2", new StringContent(dto.ToString(), Encoding.UTF8, "application/json")).Result.StatusCode);
            dto["DeviceType"] = "LC2x4";
            var attached = Put(Lc2 + "attachlc2", dto);
            Assert.Equal("AG123", (string)attached["Lc2Id"]);
            // After attaching, detection at the same connection finds the host that now owns the
            // logger.
            Assert.Equal((Guid)attached["HostId"], (Guid)Get($"{Lc2}newloggerdata?connection={connection}&baudRate=9600&lc2Type=Detect")["HostId"]);

            // The attached host's configuration goes up; a host made from the logger reads it back.
            Configure((Guid)attached["HostId"], 30);
            // createfromdownload builds a new host from the configuration the logger holds, so the
            // 30 s interval and the 4500 gage types uploaded just above must come back.
            var copy = (Guid)Put($"{Lc2}createfromdownload?projectId={_project}", new { LC2Id = "AG9", Name = "copy", Connection = connection, BaudRate = 9600, DeviceType = "LC2x4", R1R0 = new[] { true, true, true, true } });
            Assert.Equal(30, (int)Get("api/geonet/nodes/" + copy)["LogInterval"]["SingleIntervalSeconds"]);
            Assert.All(Sensors(copy).Where(s => ((string)s["Sensor"]["Mapping"]["Name"]).StartsWith("Reading")), s => Assert.Equal("4500", (string)s["Sensor"]["LCSensorType"]));
        }

        [Fact]
        public void SetsTheClockTheIdLoggingAndBaudRate()
        {
            var id = NewLogger(StartLogger());
            // The terminal's CS command sets the logger's clock to a date in 2020, giving settime
            // something to correct.
            Terminal(id, "CS01/01/20/00:00:00");
            // closereceive ends the terminal session so that the next jobs can use the connection.
            Put(Lc2 + "closereceive/" + id);
            Assert.Equal(2020, ((DateTime)CurrentData(id)["lcRtc"]).Year);
            Put(Lc2 + "settime/" + id);
            // lcRtc is compared with local time, within one minute either way.
            Assert.InRange((DateTime)CurrentData(id)["lcRtc"], DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            Put(Lc2 + "clearid/" + id);
            var connection = (string)Get("api/geonet/nodes/" + id)["Connection"];
            // After clearid, detection at the logger's connection reports no id at all.
            Assert.Null((string)Get($"{Lc2}newloggerdata?connection={connection}&baudRate=9600&lc2Type=Detect")["LC2Id"]);
            Put(Lc2 + "setid/" + id);
            Assert.Equal((string)Get("api/geonet/nodes/" + id)["Lc2Id"], (string)CurrentData(id)["Id"]);

            Put($"{Lc2}setlogging/{id}/true");
            Assert.True((bool)CurrentData(id)["logging"]);
            Put($"{Lc2}setlogging/{id}/false");
            Assert.False((bool)CurrentData(id)["logging"]);

            Put($"{Lc2}setbaudrate/{id}?baudRate=115200");
            // Both the stored host and the logger change rate; the firmware read that follows
            // works only if the agent reaches the logger at the new rate.
            Assert.Equal(115200, (int)Get("api/geonet/nodes/" + id)["BaudRate"]);
            Assert.Equal(new[] { 5, 9, 0 }, CurrentData(id)["firmwareVersion"].Select(v => (int)v));
        }

        [Fact]
        public void TakesTestAndXReadingsAndServesTheTerminalAndMonitor()
        {
            var id = NewLogger(StartLogger());
            Configure(id, 60);
            var test = Get(Lc2 + "testreading/" + id);
            // A single test reading of the first channel should be close to 3000, the range the
            // logger is expected to produce.
            Assert.InRange((double)test.Single(s => (string)s["Descriptor"]["Id"] == "Reading")["History"].Single()["Data"], 2900, 3100);
            var batteries = Get(Lc2 + "batteries/" + id).Select(b => (double)b).ToList();
            // The first value is the main battery and the second is the one reported separately;
            // each must fall in its narrow band.
            Assert.InRange(batteries[0], 3.5, 3.7);
            Assert.InRange(batteries[1], 3.0, 3.1);

            Terminal(id, "sc");
            // The sc command prints the logger's settings, showing that Configure's 60 s interval
            // reached the device.
            Assert.Contains("Scan interval: 60 seconds", (string)Get(Lc2 + "receiveddata/" + id));
            Put(Lc2 + "closereceive/" + id);

            // With monitoring on, each x command takes one reading, which is collected into the
            // monitor arrays.
            Put(Lc2 + "monitorenable/" + id);
            Terminal(id, "x");
            Terminal(id, "x");
            var monitored = Get(Lc2 + "monitorarrays/" + id);
            // Two x commands give exactly two points in the Reading series.
            Assert.Equal(2, monitored.Single(s => (string)s["Descriptor"]["Id"] == "Reading")["History"].Count());
            Put(Lc2 + "monitordisable/" + id);
            // Disabling the monitor must leave no LC2 listener behind in the library.
            Assert.False(GK_LC_Lib.SimplifiedComm.LC2Listener.HaveCurrentListener());
        }

        [Fact]
        public void PollsNowShowsTheReadingsAndResetsTheMemory()
        {
            var id = NewLogger(StartLogger());
            // A 3 s scan and an 8 s wait leave the logger a few arrays to download; the range 2 to
            // 8 allows for timing slack on either side.
            Configure(id, 3);
            Put($"{Lc2}setlogging/{id}/true");
            System.Threading.Thread.Sleep(8000);
            Put(Lc2 + "pollnow/" + id);
            var status = WaitForPoll(id, s => !(bool)s["IsPolling"]);
            Assert.Equal("polling complete", (string)status["Message"]);
            var read = (int)status["LastReadArray"];
            Assert.InRange(read, 2, 8);

            var last = Get(Lc2 + "lastreadings/" + id).Single(s => (string)s["Descriptor"]["Id"] == "Reading")["History"];
            // lastreadings returns at most five points per series: 7 arrays read give 5 points, 3
            // arrays give 3.
            Assert.Equal(Math.Min(read, 5), last.Count());
            Assert.All(last, p => Assert.InRange((double)p["Data"], 2900, 3100));
            var range = Get($"{Lc2}daterangereadings/{id}/{DateTime.UtcNow.AddMinutes(-5):yyyy-MM-ddTHH:mm:ss}");
            // The ArrayNumber series of the date-range query counts 1, 2, ... up to the number of
            // arrays read, so no array is lost or read twice.
            Assert.Equal(Enumerable.Range(1, read), range.Single(s => (string)s["Descriptor"]["Id"] == "ArrayNumber")["History"].Select(p => (int)p["Data"]));

            Put(Lc2 + "resetmemory/" + id);
            // resetmemory sets the download pointer back to zero and also stops logging.
            Assert.Equal(0, (int)Get(Lc2 + "pollstatus/" + id)["LastReadArray"]);
            Assert.False((bool)CurrentData(id)["logging"]);
        }

        [Fact]
        public void PollsOnTheDownloadSchedule()
        {
            // This test uses a project it creates through the API and does not use _project; the
            // single project it then lists is the one it just made.
            Put("api/geonet/projects", new { Name = "site" });
            var project = (Guid)Get("api/geonet/projects").Single()["Id"];
            var id = (Guid)Put(Lc2 + "newlc2?projectId=" + project, new { Name = "scheduled", Connection = StartLogger(), BaudRate = 9600, DeviceType = "LC2x1" });
            // The schedule is passed as numeric enum values, so Configure sends it exactly as the
            // JSON API receives it.
            Configure(id, 3, JObject.FromObject(new { ScheduleType = 1, Frequency = 1, Interval = 1, ScheduleEnabled = true, ScheduledTimes = new string[0] }));
            Put($"{Lc2}setlogging/{id}/true");
            // No pollnow is sent, so any array read here comes from the scheduled poll alone.
            var status = WaitForPoll(id, s => (int)s["LastReadArray"] > 0);
            // The status is added to the message so that a timeout shows what the agent last
            // reported.
            Assert.True((int)status["LastReadArray"] > 0, status.ToString());
        }

        [Fact]
        public void CancelsAQueuedPoll()
        {
            var id = NewLogger(StartLogger());
            // While the terminal is open the polling service leaves queued hosts alone.
            Terminal(id, "s");
            // The open terminal holds the logger, so the queued poll cannot start and IsPolling
            // stays true until the cancel.
            Put(Lc2 + "pollnow/" + id);
            Assert.True((bool)Get(Lc2 + "pollstatus/" + id)["IsPolling"]);
            Put(Lc2 + "cancelpoll/" + id);
            Assert.False((bool)Get(Lc2 + "pollstatus/" + id)["IsPolling"]);
            // The terminal is closed only after the cancel, so the poll never gets to run.
            Put(Lc2 + "closereceive/" + id);
        }

        [Fact]
        public void ImportsALogviewProject()
        {
            // The archive is built inside the test's directory, so Dispose removes it with
            // everything else.
            var file = Path.Combine(_dir, "site.lctz");
            using (var zip = System.IO.Compression.ZipFile.Open(file, System.IO.Compression.ZipArchiveMode.Create))
            {
                void Add(string name, string text)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(text);
                }
                // The project file lists logger LC7, whose folder holds the logger, gage and data
                // files that the importer reads.
                Add("site.proj", "<configuration><dataLoggers><dataLogger><id>LC7</id></dataLogger></dataLoggers></configuration>");
                Add("LC7\\LC7.logger", "<configuration><id>LC7</id><name>north</name><model>LC2x4</model><useSingleInterval>true</useSingleInterval>"
                    + "<singleInterval>600</singleInterval><connType>Serial</connType><connDirectPort>COM3</connDirectPort>"
                    + "<sensor><id>G1</id></sensor><sensor><id>G2</id></sensor></configuration>");
                // Only gage G2 is described, as sensor index 1 (the second reading), with zero
                // 9000 and linear factor -0.01.
                Add("LC7\\G2\\.gage", "<configuration><name>P2</name><model>4500</model><sensorIndex>1</sensorIndex><conversionFactor>1</conversionFactor>"
                    + "<zeroReading>9000</zeroReading><gageFactor>-0.01</gageFactor><offset>0</offset><isLinear>true</isLinear><outputCalcType>G(R1 - R0)</outputCalcType>"
                    + "<inputUnits>Digits</inputUnits><outputUnits>cmH2O</outputUnits></configuration>");
                // Each data line carries an array number, a date, a time, two values, then
                // readings (-999999 in the first reading), followed by thermistors.
                Add("LC7\\data\\LC7.dat", "1,03062016,15:44:50,3.6,21.5,-999999,60,0,0,20.1,20.2,20.3,20.4\n"
                    + "2,03062016,16:44:50,3.6,21.4,-999999,50,0,0,20.0,20.2,20.3,20.4\n");
            }
                        // The first import creates the LC2 host.
                        Assert.StartsWith("Imported 1 LC2 from Logview.", (string)Put($"{Lc2}logviewimport/{_project}?baudRate=9600", file));
            // A second import of the same file creates nothing, because LC7 already exists in the
            // project.
            Assert.StartsWith("Imported 0 LC2s from Logview.", (string)Put($"{Lc2}logviewimport/{_project}?baudRate=9600", file));
            var host = Get($"api/geonet/projects/{_project}/hostrecords?hostType=LC2").Single()["SensorHostInfo"];
            Assert.Equal(new[] { "LC7", "north", "LC2x4", "COM3" }, new[] { "Lc2Id", "Name", "DeviceType", "Connection" }.Select(k => (string)host[k]));
            Assert.Equal(600, (int)host["LogInterval"]["SingleIntervalSeconds"]);
            // The gage's engineering units come back from the stored frequencies.
            var series = Get($"{Lc2}daterangereadings/{host["HostId"]}/2016-03-06T00:00:00");
            var p2 = series.Single(s => (string)s["Descriptor"]["DisplayName"] == "Reading_02")["History"];
            // The stored values are turned back into frequencies and then into engineering units
            // again, so the file's 60 and 50 return, rounded to three places.
            Assert.Equal(new[] { 60.0, 50.0 }, p2.Select(p => Math.Round((double)p["Data"], 3)));
            // 03062016 is read month first, giving 6 March 2016, and the timestamps match the
            // file's times once converted to local time.
            Assert.Equal(new[] { new DateTime(2016, 3, 6, 15, 44, 50), new DateTime(2016, 3, 6, 16, 44, 50) }, p2.Select(p => ((DateTime)p["TimeStamp"]).ToLocalTime()));
            // The -999999 entry in the first reading comes back as null values rather than as
            // numbers.
            Assert.All(series.Single(s => (string)s["Descriptor"]["DisplayName"] == "Reading_01")["History"], p => Assert.Null((double?)p["Data"]));
        }
    }

    /// <summary>
    /// The rules the LC2 jobs rest on: reading an array line, turning readings back into
    /// frequencies, and deciding when a scheduled poll is due.
    /// </summary>
    public class Lc2RulesTests
    {
        [Fact]
        public void ParsesArrayLinesInEachDateAndTimeFormat()
        {
            // The line starts with an id and uses a Julian date: day 32 of 2024 is 1 February, and
            // 1405 with 09 gives 14:05:09.
            var a = new GK_LC_Lib.LC2ArrayData("LOG1,2024,32,1405,09,3.61,21.5,3012.5,-999999,20.1,-99.0",
                DateFormat.Type.Julian, TimeFormat.Type.HHMMSS, true, 2, 7);
            Assert.Equal(new object[] { "LOG1", (ushort)7, new DateTime(2024, 2, 1, 14, 5, 9), 3.61f, 21.5f },
                new object[] { a.Id, a.ArrayNum, a.GetReadingDateTimeUtc().ToLocalTime(), a.GetBatteryVoltage(), a.GetHostTemperatureC() });
            // -999999 as a reading and -99.0 as a thermistor are both returned as null.
            Assert.Equal(new float?[] { 3012.5f, null, 20.1f, null }, new[] { a.GetReading(0), a.GetReading(1), a.GetThermistorC(0), a.GetThermistorC(1) });

            // No id, year-month-day and hour,minute,second; the trailing field is the array
            // number; 9 V and more is the auxiliary battery.
            var b = new GK_LC_Lib.LC2ArrayData("2024,02,01,14,05,09,12.4,21.5,3012.5,20.1,17", DateFormat.Type.MonthDayYear, TimeFormat.Type.HH_MM_SS, false, 1);
            Assert.Equal(new object[] { (ushort)17, new DateTime(2024, 2, 1, 14, 5, 9), null, 12.4f },
                new object[] { b.ArrayNum, b.GetReadingDateTimeUtc().ToLocalTime(), b.GetBatteryVoltage(), b.GetAuxBatteryVoltage() });

            // A Logview archive line, as the importer rewrites it.
            var line = Agent.GeoNet.LC2.LogviewImporter.FixDataLine("1,03062016,15:44:50,3.6,21.5,3000,20.1", "LC7");
            // The rewritten line now carries the id LC7, which is why the third argument is true,
            // and it parses with month-first dates.
            var c = new GK_LC_Lib.LC2ArrayData(line, DateFormat.Type.MMDDYY, TimeFormat.Type.HHmmss, true, 1);
            Assert.Equal(new DateTime(2016, 3, 6, 15, 44, 50), c.GetReadingDateTimeUtc().ToLocalTime());
            Assert.Equal(3000f, c.GetReading(0));

            // Four channels are requested, but the line has fields for fewer, so parsing throws.
            Assert.Throws<ApplicationException>(() => new GK_LC_Lib.LC2ArrayData("2024,32,1405,09,3.61,21.5,3012.5", DateFormat.Type.Julian, TimeFormat.Type.HHMMSS, false, 4));
        }

        /// <summary>
        /// Builds an LC2x1 host and the default sensor for its first reading location, with zero
        /// reading 9000 and linear factor -0.01 for the engineering-unit cases.
        /// </summary>
        private static (Agent.GeoNet.LC4.LCSensorHostInfo, GeoNetSensorInfo) Host(string lc2Id)
        {
            var host = new Agent.GeoNet.LC4.LCSensorHostInfo { HostId = Guid.NewGuid(), Lc2Id = lc2Id, DeviceType = "LC2x1" };
            var location = global::GarveVio.Api.MultiChannelReadings.ChannelMaps.GetDeviceMap(DeviceType.LC2x1).Single(l => l.IsReading());
            var sensor = GeoNetSensorInfo.GetDefaultSensorInfo(host, location);
            sensor.ZeroReading = 9000;
            sensor.LinearGageFactor = -0.01;
            return (host, sensor);
        }

        private static double? BackConvert(Agent.GeoNet.LC4.LCSensorHostInfo host, IGeoNetSensorInfo sensor, double? value)
        {
            // One reading plus a 20 °C thermistor value, run through LC2BackConverter, which
            // returns the converted first reading.
            var reading = new LCDataReading { Readings = new List<double?> { value }, Thermistors = new List<float?> { 20 } };
            return new Agent.GeoNet.LC2.LC2BackConverter(new List<IGeoNetSensorInfo> { sensor }, host).BackConvert(reading).Readings[0];
        }

        [Fact]
        public void BackConvertsDigitsAndImportedEngineeringUnitsToFrequency()
        {
            // A logger read directly stores digits: f = sqrt(1000 digits).
            var (direct, sensor) = Host("AG1");
            // 2500 digits gives sqrt(2,500,000), about 1581.14 Hz.
            Assert.Equal(Math.Sqrt(2500000), BackConvert(direct, sensor, 2500).Value, 2);
            Assert.Null(BackConvert(direct, sensor, null));

            // A Logview host (id LC...) stores engineering units: digits = zero + units / factor,
            // the sign turned when the gage was not read as R1 - R0.
            var (imported, gage) = Host("LC7");
            // 60 units give 9000 + 60 / -0.01 = 3000 digits, which is sqrt(3,000,000) Hz.
            Assert.Equal(Math.Sqrt(3000000), BackConvert(imported, gage, 60).Value, 2);
            gage.LC_R1_R0 = false;
            // With the sign turned, 9000 + 6000 = 15000 digits, which is sqrt(15,000,000) Hz.
            Assert.Equal(Math.Sqrt(15000000), BackConvert(imported, gage, 60).Value, 2);
            gage.LinearEnabled = false;
            // A non-linear gage cannot be inverted here, so the converter throws.
            Assert.Throws<ApplicationException>(() => BackConvert(imported, gage, 60));
        }

        [Fact]
        public void DecidesWhenAScheduledPollIsDue()
        {
            var start = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);
            // Every 15 minutes from the base time, with the last run at minute 40, the next run
            // falls at minute 45.
            var schedule = new Schedule { ScheduleEnabled = true, ScheduleType = ScheduleType.INTERVAL, Frequency = Frequency.MINUTE, Interval = 15, BaseTime = start, LastCompletionTime = start.AddMinutes(40) };
            var scheduler = new Agent.GeoNet.General.GeoNetScheduler(schedule, TimeZoneInfo.Local.Id);
            Assert.False(scheduler.IsTimeToExecute(start.AddMinutes(44)));
            Assert.True(scheduler.IsTimeToExecute(start.AddMinutes(45)));
            // A time before the base time is never due.
            Assert.False(scheduler.IsTimeToExecute(start.AddMinutes(-1)));
            schedule.Interval = 0;
            // An interval of zero is never due, even a day later.
            Assert.False(scheduler.IsTimeToExecute(start.AddDays(1)));

            // Times of day in the agent's own zone, as LCPollingService asks.
            var today = DateTime.Now.Date;
            // One run at 06:00 local time, last completed yesterday.
            var deterministic = new Schedule { ScheduleEnabled = true, ScheduleType = ScheduleType.DETERMINISTIC, ScheduledTimes = new List<string> { "06:00" }, LastCompletionTime = today.AddDays(-1).ToUniversalTime() };
            scheduler = new Agent.GeoNet.General.GeoNetScheduler(deterministic, TimeZoneInfo.Local.Id);
            // 05:54 is before today's 06:00 slot, so the poll is not yet due; 06:06 is after it.
            Assert.False(scheduler.IsTimeToExecute(today.AddHours(5.9).ToUniversalTime()));
            Assert.True(scheduler.IsTimeToExecute(today.AddHours(6.1).ToUniversalTime()));
            deterministic.LastCompletionTime = today.AddHours(6.05).ToUniversalTime();
            // After a completion at 06:03 today, today's slot counts as done.
            Assert.False(scheduler.IsTimeToExecute(today.AddHours(6.1).ToUniversalTime()));
        }
    }
}
