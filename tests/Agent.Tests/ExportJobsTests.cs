/*
 * Integration tests that run the agent through AgentHarness and drive it only through its HTTP
 * API. An LC2 logger and a GeoNet network are set up on stub loggers, and their readings are
 * polled or downloaded. The tests then check export files, the history download, and a database
 * dump reloaded into a second agent. The helpers run in a fixed order: NewProject makes the
 * project, PolledLogger and NetworkWithReadings attach devices to it and wait until readings are
 * stored, and only then do the tests read or export. Each test instance owns a unique temporary
 * directory, which Dispose removes after the harness shuts down.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// Exports, history and transfer files through the HTTP API of the services that
    /// AgentInitializer.LoadApplicationServices builds over a temporary data directory, with the
    /// stand-in loggers bringing the readings in.
    /// </summary>
    public class ExportJobsTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's data directories apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-export-" + Guid.NewGuid().ToString("N"));
        private readonly AgentHarness _agent = new AgentHarness();

        private void StartAgent(string dataDir, params string[] settings) => _agent.Start(dataDir, settings);

        private void StopAgent() => _agent.Stop();

        public void Dispose()
        {
            // The harness is disposed first, so the agent stops before its directory is deleted
            // recursively.
            _agent.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>Starts the stand-in loggers on a free loopback port and returns "127.0.0.1:port".</summary>
        private string StartLogger(string kind, string options = "") => "127.0.0.1:" + _agent.StartStandIn("Loggers", kind + "=127.0.0.1:{0}" + options);

        private JToken Get(string path) => _agent.Get(path);

        private HttpResponseMessage Send(HttpMethod method, string path, object body = null) => _agent.Send(method, path, body);

        private Guid NewProject(string name)
        {
            // The PUT returns no id, so the project is looked up again by name, and Single throws
            // if two projects share that name.
            Send(HttpMethod.Put, "api/geonet/projects", new { Name = name });
            return (Guid)Get("api/geonet/projects").Single(p => (string)p["Name"] == name)["Id"];
        }

        private const string Lc2 = "api/geonet/lc2s/";

        /// <summary>An LC2 logger on the stand-in, logging every 3 s, with some readings polled in.</summary>
        private Guid PolledLogger(Guid project, string name)
        {
            // The response body is the new logger's id as a JSON string.
            var id = (Guid)JToken.Parse(Send(HttpMethod.Put, Lc2 + "newlc2?projectId=" + project,
                new { Name = name, Connection = StartLogger("lc2"), BaudRate = 9600, DeviceType = "LC2x1" }).Content.ReadAsStringAsync().Result);
            var host = Get("api/geonet/nodes/" + id);
            // Only sensors whose mapping name starts with Reading count as gages, and they are
            // given sensor type 4500.
            var gages = Get($"api/geonet/nodes/{id}/assignmentsensors").Where(g => ((string)g["Sensor"]["Mapping"]["Name"]).StartsWith("Reading"));
            Send(HttpMethod.Put, Lc2 + "lcsensortypes", gages.Select(g => new { IsSensor = true, SensorId = (Guid)g["Assignment"]["SensorId"], SensorName = "4500" }));
            // A 3 s log interval together with the 8 s sleep below lets the logger record some
            // arrays before the poll.
            host["LogInterval"]["SingleIntervalSeconds"] = 3;
            Send(HttpMethod.Put, Lc2, host);
            // The edited settings are saved first, then uploaded to the logger, and only then is
            // logging switched on.
            Send(HttpMethod.Put, Lc2 + "upload/" + id);
            Send(HttpMethod.Put, $"{Lc2}setlogging/{id}/true");
            Thread.Sleep(8000);
            Send(HttpMethod.Put, Lc2 + "pollnow/" + id);
            // Waits until pollstatus reports that polling has ended.
            AgentHarness.WaitFor(() => Get(Lc2 + "pollstatus/" + id), s => !(bool)s["IsPolling"], 30);
            return id;
        }

        [Fact]
        public void ExportsAnLC2LoggerNowInTheChosenFormat()
        {
            var exportDir = Directory.CreateDirectory(Path.Combine(_dir, "export")).FullName;
            StartAgent(Path.Combine(_dir, "agent"));
            var id = PolledLogger(NewProject("Dam"), "dam 1");
            var host = Get("api/geonet/nodes/" + id);
            host["ExportPath"] = exportDir;
            host["ExportDateFormat"] = "YEAR_DOY";
            host["ExportTimeFormat"] = "HHMM";
            host["ExportFieldSeparator"] = ";";
            host["ExportFileFormat"] = "TXT";
            host["ExportQuotes"] = false;
            host["ExportMetaData"] = false;
            Send(HttpMethod.Put, Lc2, host);
            // The readings are fetched before the export, so the expected lines are built from the
            // same stored data the export uses.
            var readings = Get($"{Lc2}daterangereadings/{id}/{DateTime.UtcNow.AddMinutes(-5):yyyy-MM-ddTHH:mm:ss}");
            Send(HttpMethod.Put, Lc2 + "exportnow/" + id);
            // WaitFor returns the last value it read, so false means the export queue emptied
            // within the limit.
            Assert.False(AgentHarness.WaitFor(() => (bool)Get(Lc2 + "exportstatus/" + id), queued => !queued, 30));

            // One line a reading: year, day of year, HHMM and seconds in local time, then the
            // logger's battery, aux battery and temperature, the gage, the thermistor and the array.
            var lines = File.ReadAllLines(Path.Combine(exportDir, "dam 1.txt"));
            // The header lists the logger name, the date and time fields, the logger's own values,
            // the gage with its units, the thermistor and the array.
            Assert.StartsWith("Logger Name;Year;Julian Day;Hours and Minutes;Seconds;Battery Voltage(v);Aux Battery Voltage(v);Internal Temp(C);Reading (", lines[0]);
            Assert.EndsWith(");Thermistor (C);Array", lines[0]);
            // Formats a series point the way the export does: Reading with three decimals,
            // ArrayNumber with none and the rest with two. A null becomes an empty field.
            Func<string, int, string> value = (series, n) => (double?)readings.Single(r => (string)r["Descriptor"]["Id"] == series)["History"][n]["Data"] is double v
                ? v.ToString(series == "Reading" ? "F3" : series == "ArrayNumber" ? "F0" : "F2") : "";
            // The times come from the ArrayNumber series and are converted to local time, matching
            // the export.
            var times = readings.Single(r => (string)r["Descriptor"]["Id"] == "ArrayNumber")["History"].Select(p => ((DateTime)p["TimeStamp"]).ToLocalTime()).ToList();
            Assert.NotEmpty(times);
            Assert.Equal(times.Select((t, n) => $"dam 1;{t:yyyy};{t.DayOfYear};{t:HHmm};{t:ss};" + string.Join(";", new[] { "Battery", "AuxBat", "NodeTemp", "Reading", "Therm", "ArrayNumber" }.Select(series => value(series, n)))),
                lines.Skip(1));
        }

        /// <summary>A network on the stand-in supervisor, its nodes found and its readings downloaded.</summary>
        private Guid NetworkWithReadings(Guid project, Action<JToken> settings = null)
        {
            string port;
            // Draws ports again while the address contains 8910. The stub is started with nodes=2,
            // and the wait below needs two nodes with fresh readings.
            do port = StartLogger("geonet", ",nodes=2"); while (port.Contains("8910"));
            // The live settings read from the address become the body that creates the network,
            // and the optional callback edits them before the POST.
            var live = Get("api/geonet/networks/liveinfo?networkAddress=" + port);
            live["Name"] = "North Slope";
            live["ProjectId"] = project;
            settings?.Invoke(live);
            var networkId = (Guid)JToken.Parse(Send(HttpMethod.Post, "api/geonet/networks", live).Content.ReadAsStringAsync().Result)["NetworkId"];
            // DownloadAll starts the download. The wait then polls the node list until at least
            // two nodes report readings from the last two hours.
            Get($"api/geonet/networks/DownloadAll/{networkId}");
            AgentHarness.WaitFor(() => Get($"api/geonet/networks/{networkId}/nodes"), n => n.Count(h => (DateTime)h["LastDateTime"] > DateTime.UtcNow.AddHours(-2)) >= 2);
            return networkId;
        }

        [Fact]
        public void ExportsAGeoNetNetworkOnItsScheduleAndAsHistory()
        {
            var exportDir = Directory.CreateDirectory(Path.Combine(_dir, "export")).FullName;
            // The extra arguments set the export service's timer to 1000 ms, so the schedule is
            // checked every second.
            StartAgent(Path.Combine(_dir, "agent"), "GeoNetExportService", "TimerIntervalMilliseconds", "1000");
            var networkId = NetworkWithReadings(NewProject("Dam"), live =>
            {
                live["TimezoneId"] = "UTC";
                live["ExportPath"] = exportDir;
                live["ExportQuotes"] = false;
                live["ExportSchedule"]["ScheduleEnabled"] = true;
                // The network exports in UTC, with no quotes, to the temporary directory, with its
                // schedule switched on at interval 1.
                live["ExportSchedule"]["Interval"] = 1;
            });
            // A vibrating-wire gage and its thermistor on node 3001; the node export routes put them in the export.
            var nodeId = (Guid)Get($"api/geonet/networks/{networkId}/nodes").Single(n => (string)n["SensorHostInfo"]["SerialNumber"] == "3001")["SensorHostInfo"]["HostId"];
            // Creates the gage and thermistor sensors on node 3001.
            Send(HttpMethod.Put, $"api/geonet/sensors/createsensors/{nodeId}", new[] { "Reading", "Thermistor" });
            // Lists the sensors of the network with serial 3000 that can join the export. Each
            // candidate carries its node serial and its sensor record.
            var candidates = Get($"api/geonet/nodes/{networkId}/3000/sensorsforaddingtoexport");
            var node = candidates.Where(c => (string)c["nodeSerialNumber"] == "3001").Select(c => c["sensorInfoDto"]).ToList();
            // Sensors are added to the export as SensorId~NodeId strings.
            Send(HttpMethod.Put, $"api/geonet/nodes/{networkId}/addsensorstoexport", node.Select(c => c["SensorId"] + "~" + c["NodeId"]));
            Assert.Equal(node.Select(c => (string)c["SensorId"]), Get($"api/geonet/nodes/{networkId}/sensorsforexport").Select(d => (string)d["sensorInfoDto"]["SensorId"]));

            var file = Path.Combine(exportDir, "North Slope.dat");
            // Waits until the scheduled file holds more than its four header lines.
            var lines = AgentHarness.WaitFor(() => File.Exists(file) ? File.ReadAllLines(file) : new string[0], l => l.Length > 4, 60);
            // The header has four lines: the format line, the column names built from node serial
            // and series, TS and RN markers for the first two columns, and the units.
            Assert.Equal(new[] { "TOA5,GEONET,,", "TIMESTAMP,RECORD,3001_Reading_01,3001_Therm_01", "TS,RN,,", ",,Unknown,C" }, lines.Take(4));
            Assert.All(lines.Skip(4).Select((l, n) => l.Split(',')), (f, n) =>
            {
                // Record numbers count up from 1, and every gage value lies between 1000 and
                // 20000.
                Assert.Equal((n + 1).ToString(), f[1]);
                Assert.InRange(double.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture), 1000, 20000);
            });

            // The history of the same range, downloaded and saved, holds the same lines.
            var from = DateTime.UtcNow.AddDays(-1).ToString("o");
            var to = DateTime.UtcNow.AddDays(1).ToString("o");
            Func<string> history = () =>
            {
                // The history job is started by asking historyTotal, which must report 3. The text
                // is downloaded only after historyProgress reaches that same count.
                Assert.Equal(3, (int)Get($"api/geonet/networks/{networkId}/historyTotal?rangeStartUtc={from}&rangeEndUtc={to}"));
                AgentHarness.WaitFor(() => (int)Get("api/geonet/networks/historyProgress"), done => done == 3, 30);
                return _agent.Client.GetStringAsync($"api/geonet/networks/{networkId}/history?rangeStartUtc={from}&rangeEndUtc={to}").Result;
            };
            // The exported lines, joined by newlines, form the start of the history text.
            Assert.StartsWith(string.Join(Environment.NewLine, lines), history());
            var saved = Path.Combine(_dir, "saved.csv");
            // The history job is run again and awaited before saveexport writes it to the escaped
            // path.
            Get($"api/geonet/networks/{networkId}/historyTotal?rangeStartUtc={from}&rangeEndUtc={to}");
            AgentHarness.WaitFor(() => (int)Get("api/geonet/networks/historyProgress"), done => done == 3, 30);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/geonet/networks/saveexport?path=" + Uri.EscapeDataString(saved)).StatusCode);
            Assert.Equal(lines, File.ReadAllLines(saved).Take(lines.Length));

            // A gage named with a letter of two bytes in UTF-8 comes back whole.
            var gage = Get($"api/geonet/sensors/{nodeId}/getSensorsForNode").First(s => (string)s["SeriesDescript"]["Id"] == "Reading");
            // Both the sensor name and the descriptor's display name are changed, and é takes two
            // bytes in UTF-8.
            gage["Name"] = gage["SeriesDescript"]["DisplayName"] = "Piézo";
            Send(HttpMethod.Put, "api/geonet/sensors/updateSensor", gage);
            var renamed = history();
            Assert.Contains("3001_Piézo", renamed);
            Assert.DoesNotContain("\0", renamed);
        }

        [Fact]
        public void DumpsANetworkAndTheLC2sOfAProjectAndLoadsThemIntoAFreshAgent()
        {
            StartAgent(Path.Combine(_dir, "first"));
            var project = NewProject("Dam");
            var networkId = NetworkWithReadings(project);
            var loggerId = PolledLogger(project, "dam 1");
            // The nodes are reduced to [serial, LastDateTime] pairs sorted by serial, so the two
            // agents compare by JToken equality whatever order they list them in.
            Func<JToken> nodes = () => Get($"api/geonet/networks/{networkId}/nodes").Select(n => new JArray(n["SensorHostInfo"]["SerialNumber"], n["LastDateTime"])).OrderBy(n => (string)n[0]).Aggregate(new JArray(), (a, n) => { a.Add(n); return a; });
            // Collects each series history of the LC2 logger over the last day.
            Func<JToken> readings = () => Get($"{Lc2}daterangereadings/{loggerId}/{DateTime.UtcNow.AddDays(-1):yyyy-MM-ddTHH:mm:ss}").Select(r => r["History"]).Aggregate(new JArray(), (a, h) => { a.Add(h); return a; });
            var (nodesBefore, readingsBefore) = (nodes(), readings());
            Assert.NotEmpty(readingsBefore[0]);
            // Makes two dumps: the network alone without LC2s, and the whole project with all of
            // its LC2s. The request body is the temporary directory, and each response is a string
            // that dbLoad takes back later.
            var dumps = new[] { $"{networkId}/dbDump?includeReadings=true&allLC2s=false", $"{project}/dbDump?includeReadings=true&allLC2s=true" }
                .Select(d => (string)JToken.Parse(Send(HttpMethod.Put, $"api/geonet/networks/{d}&allGateways=false", _dir).Content.ReadAsStringAsync().Result)).ToList();
            // The first agent stops before the second one starts over a fresh directory.
            StopAgent();

            StartAgent(Path.Combine(_dir, "second"));
            var into = NewProject("Dam");
            // Each dump is loaded into the new project and must report OK.
            foreach (var dump in dumps)
                Assert.Equal("OK", (string)JToken.Parse(Send(HttpMethod.Put, $"api/geonet/networks/{into}/dbLoad/false", dump).Content.ReadAsStringAsync().Result)["Status"]);
            var network = Get($"api/geonet/projects/{into}/networks").Single();
            // The network keeps its id, its name and its serial 3000 through the dump and load.
            Assert.Equal(new object[] { networkId, "North Slope", 3000u }, new object[] { (Guid)network["NetworkId"], (string)network["Name"], (uint)network["SerialNumber"] });
            Assert.Equal(nodesBefore, nodes());
            Assert.Equal("dam 1", (string)Get($"api/geonet/projects/{into}/hostrecords?hostType=LC2").Single()["SensorHostInfo"]["Name"]);
            Assert.Equal(readingsBefore, readings());
        }
    }
}
