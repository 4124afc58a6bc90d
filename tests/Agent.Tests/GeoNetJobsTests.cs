/*
 * Integration tests of the GeoNet jobs. Each test instance starts its own agent through
 * AgentHarness over a temporary directory and starts stub logger processes on free ports. It then
 * drives networks, nodes, sensors, charts, MEMS strings and host records through the HTTP API, and
 * a few checks go straight to repositories resolved from the Unity container. CreateNetwork reads
 * the live settings of an address and posts them. Nodes and Node list the nodes and pick one by
 * serial. DownloadAll starts a download and waits until node 3001 holds recent readings. Tests
 * that need logger models or calibration sheets first route the agent's web requests to the
 * WebServer stub.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.Core.Settings;
using Agent.GeoNet;
using Agent.GeoNet.General;
using GarveVio.Proxy.StorageClasses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The GeoNet network, node, sensor and chart jobs through the HTTP API of the services that
    /// AgentInitializer builds, against the stand-in supervisor (stubs/Loggers) and, for the
    /// logger and calibration look-ups, the stand-in web server.
    /// </summary>
    public class GeoNetJobsTests : IDisposable
    {
        /// <summary>
        /// A unique directory per test instance keeps the agents' data apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-geonet-" + Guid.NewGuid().ToString("N"));
        private readonly AgentHarness _agent = new AgentHarness();

        public GeoNetJobsTests()
        {
            // xUnit makes a new instance for each test, so every test runs against a freshly
            // started agent.
            _agent.Start(_dir);
        }

        public void Dispose()
        {
            // The agent is disposed before its directory is removed.
            _agent.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Starts stubs/&lt;name&gt; with the arguments ({0} a free loopback port) and returns the port.
        /// </summary>
        private int StartStandIn(string name, string arguments)
        {
            int port;
            do
            {
                // Draws a free port again while the number contains 8910, then hands the kept port
                // to the harness.
                port = AgentHarness.FreePort();
            } while (port.ToString().Contains("8910"));
            return _agent.StartStandIn(name, arguments, port);
        }

        /// <summary>
        /// Web requests of the agent go to the stand-in web server.
        /// </summary>
        private void StartWebStandIn()
        {
            _agent.UseWebProxy("http://127.0.0.1:" + StartStandIn("WebServer", "{0}"));
        }

        private JToken Get(string path) => _agent.Get(path);

        private HttpResponseMessage Send(HttpMethod method, string path, object body = null) => _agent.Send(method, path, body);

        /// <summary>
        /// A null body is sent as an empty object, and AgentHarness.Read turns the response into
        /// JSON.
        /// </summary>
        private JToken Put(string path, object body = null) => AgentHarness.Read(Send(HttpMethod.Put, path, body ?? new object()), path);

        /// <summary>
        /// A network made as the web client makes one: the live settings of the address, a name
        /// and a project, posted. Returns the created network.
        /// </summary>
        private JToken CreateNetwork(string address, string name = "North")
        {
            // Creates the project Dam only when there is none, so every network lands in the first
            // project listed.
            if (!Get("api/geonet/projects").Any())
                Put("api/geonet/projects", new { Name = "Dam" });
            // The address is escaped because it may be a file URI.
            var live = Get("api/geonet/networks/liveinfo?networkAddress=" + Uri.EscapeDataString(address));
            live["Name"] = name;
            live["ProjectId"] = Get("api/geonet/projects")[0]["Id"];
            var created = Send(HttpMethod.Post, "api/geonet/networks", live);
            // Creation must answer 201 Created, and the body is the stored network with its
            // NetworkId.
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            return JToken.Parse(created.Content.ReadAsStringAsync().Result);
        }

        private JToken Nodes(JToken network)
        {
            return Get($"api/geonet/networks/{network["NetworkId"]}/nodes");
        }

        private static JToken Node(JToken nodes, string serial)
        {
            // Returns null when no node has that serial, which the tests use to check that a node
            // was removed.
            return nodes.SingleOrDefault(n => (string)n["SensorHostInfo"]["SerialNumber"] == serial);
        }

        /// <summary>
        /// Downloads all the network holds and waits until the polling and recording services have
        /// stored readings of node 3001. Returns its listing record.
        /// </summary>
        private JToken DownloadAll(JToken network)
        {
            // The number of readings that DownloadAll reports must lie between 40 and 50.
            Assert.InRange((int)Get($"api/geonet/networks/DownloadAll/{network["NetworkId"]}"), 40, 50);
            // Waits, with a limit of 60, until node 3001's LastDateTime falls within the last two
            // hours, and returns that node's record.
            return AgentHarness.WaitFor(() => Node(Nodes(network), "3001"), n => (DateTime)n["LastDateTime"] >= DateTime.UtcNow.AddHours(-2), 60);
        }

        private static string Range(string from, DateTime start, DateTime end)
        {
            // Both times are sent in UTC round-trip form. The caller names the start parameter,
            // while the end parameter's name is fixed.
            return $"{from}={start.ToUniversalTime():o}&rangeEndParam={end.ToUniversalTime():o}";
        }

        [Fact]
        public void ANetworkOnTheStandInShowsItsNodesAndTheReadingsPolledFromThem()
        {
            StartWebStandIn();
            // The stub serves supervisor 3000 with nodes 3001 to 3003.
            var network = CreateNetwork("127.0.0.1:" + StartStandIn("Loggers", "geonet=127.0.0.1:{0}"));
            var id = network["NetworkId"];
            var nodes = Nodes(network);
            Assert.Equal(new[] { "3000", "3001", "3002", "3003" }, nodes.Select(n => (string)n["SensorHostInfo"]["SerialNumber"]).OrderBy(s => s));
            Assert.True((bool)Node(nodes, "3000")["SensorHostInfo"]["IsNetworkSupervisor"]);
            Assert.Equal("3000", (string)Get($"api/geonet/networks/{id}/nodes/supervisor")["SerialNumber"]);
            // The logger information comes from the web stand-in.
            Assert.Equal("8900-01C", (string)Node(nodes, "3001")["SensorHostInfo"]["Model"]);

            // Once the download is done, discovery reports all four loggers.
            var node = DownloadAll(network);
            Assert.Equal("Discovered 4 Loggers", (string)Get($"api/geonet/networks/DiscoveryStatus/{id}")["DiscoveryStatus"]);
            // After the download, no manual download is listed and no readings remain available.
            Assert.Null(Get("api/geonet/networks/manualdownload"));
            Assert.Equal(0, (int)Get($"api/geonet/networks/DownloadProgress/{id}")["CurrentReadingsAvailable"]);
            Assert.True((bool)node["Live"]);
            // Battery points carry their value in y.
            Assert.InRange((double)node["DataPoints"].Single(d => (string)d["Description"]["Id"] == "Battery")["History"][0]["y"], 3.4, 3.8);
            var nodeId = node["SensorHostInfo"]["HostId"];
            // The node has six reading times in the last two hours, and the first of them equals
            // the node's first time.
            var times = Get($"api/geonet/nodes/datetimesbynode?hostId={nodeId}&date={DateTime.UtcNow.AddHours(-2):o}").Select(t => (DateTime)t).ToList();
            Assert.Equal(6, times.Count);
            Assert.Equal(times[0], (DateTime)Get($"api/geonet/nodes/{nodeId}/getFirstNodeTime"));
        }

        [Fact]
        public void AManualDownloadReportsItsProgressAndCanBeCancelled()
        {
            var network = CreateNetwork("127.0.0.1:" + StartStandIn("Loggers", "geonet=127.0.0.1:{0}"));
            var id = network["NetworkId"];
            // Here DownloadAll reports 42. Both the manual download record and the progress show
            // the same count until the download is cancelled, and after that no manual download is
            // listed.
            Assert.Equal(42, (int)Get($"api/geonet/networks/DownloadAll/{id}"));
            Assert.Equal(42, (int)Get("api/geonet/networks/manualdownload")["ReadingsAvailable"]);
            Assert.Equal(42, (int)Get($"api/geonet/networks/DownloadProgress/{id}")["CurrentReadingsAvailable"]);
            Put($"api/geonet/networks/canceldownload/{id}");
            Assert.Null(Get("api/geonet/networks/manualdownload"));
        }

        [Fact]
        public void ReadsUpdatesAndDeletesANetworkAndSetsItsClockAndSettingsLive()
        {
            var port = StartStandIn("Loggers", "geonet=127.0.0.1:{0}");
            var network = CreateNetwork("127.0.0.1:" + port);
            var id = network["NetworkId"];
            var projectId = network["ProjectId"];
            Assert.Equal("North", (string)Get($"api/geonet/projects/{projectId}/networks").Single()["Name"]);
            // The supervisor's scan rate reads 10 before any update.
            Assert.Equal(10, (int)Get($"api/geonet/networks/settings/{id}")["Settings"]["ScanRate"]);

            // The clock is set in another time zone and read back from the supervisor.
            network["TimezoneId"] = "Tokyo Standard Time";
            // SetTime uses the network's TimezoneId and returns the supervisor's clock in that
            // zone.
            var set = Send(HttpMethod.Post, "api/geonet/networks/SetTime", network);
            var tokyo = (string)JToken.Parse(set.Content.ReadAsStringAsync().Result)["NetworkTimeInNetworkTZ"];
            Assert.EndsWith("+09:00", tokyo);
            // The returned time lies within a minute of now in UTC.
            Assert.InRange(DateTimeOffset.Parse(tokyo).UtcDateTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            var live = Get($"api/geonet/networks/liveinfo?networkAddress=127.0.0.1:{port}&serialNumber=3000");
            // The supervisor now holds an offset of 9 * 60 = 540 minutes.
            Assert.Equal(540, (int)live["Settings"]["UtcOffsetMinutes"]);
            // A network that can't be reached is no success.
            network["Address"] = "127.0.0.1:1";
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/geonet/networks/SetTime", network).StatusCode);

            // An update renames the network and writes its new scan rate to the supervisor.
            live["Name"] = "South";
            // The PUT body is the live settings read from the supervisor, after editing.
            live["Settings"]["ScanRate"] = 20;
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/geonet/networks/{id}", live).StatusCode);
            Assert.Equal("South", (string)Get($"api/geonet/networks/{id}")["Name"]);
            // The new scan rate is read back live from the supervisor.
            Assert.Equal(20, (int)Get($"api/geonet/networks/liveinfo?networkAddress=127.0.0.1:{port}&serialNumber=3000")["Settings"]["ScanRate"]);
            // An off time past what the supervisor's register holds (655.35 s) is held at that, and
            // the deploy duty cycle given is the one written.
            live["Settings"]["NormalNetworkDutySetting"]["OffTimeSeconds"] = 700;
            // 700 s comes back as 655.35 s, while 20 s is kept as written.
            live["Settings"]["DeployNetworkDutySetting"]["OffTimeSeconds"] = 20;
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/geonet/networks/{id}", live).StatusCode);
            var duty = Get($"api/geonet/networks/liveinfo?networkAddress=127.0.0.1:{port}&serialNumber=3000")["Settings"];
            Assert.Equal(655.35, (double)duty["NormalNetworkDutySetting"]["OffTimeSeconds"], 2);
            Assert.Equal(20, (double)duty["DeployNetworkDutySetting"]["OffTimeSeconds"], 2);

            var radio = Get($"api/geonet/networks/{id}/radio");
            // An accepted radio PUT returns null, and a value of 99999 is refused with a message
            // that mentions range.
            Assert.Null(Put($"api/geonet/networks/{id}/radio", radio));
            radio["STValue"]["Value"] = 99999;
            Assert.Contains("range", (string)Put($"api/geonet/networks/{id}/radio", radio));

            // Autopolling is switched on and then off, and the stored schedule is checked after
            // each change.
            foreach (var on in new[] { true, false })
            {
                live["DownloadSchedule"]["ScheduleEnabled"] = on;
                Put("api/geonet/networks/autopolling", live);
                Assert.Equal(on, (bool)Get($"api/geonet/networks/{id}")["DownloadSchedule"]["ScheduleEnabled"]);
            }

            // Deleting removes the network, its entry in the project, and the host records stored
            // as GeoNet under 3000.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, $"api/geonet/networks/{id}").StatusCode);
            Assert.Null(Get($"api/geonet/networks/{id}"));
            Assert.Empty(Get($"api/geonet/projects/{projectId}/networks"));
            Assert.Empty(_agent.Container.Resolve<ISensorHostInfoRepository>().GetHostInfos(HostType.GeoNet.ToString(), "3000"));
        }

        [Fact]
        public void ANetworkOnAMemoryImageIsReadTheSameWay()
        {
            var image = Path.Combine(_dir, "image");
            Directory.CreateDirectory(image);
            // The stub writes a memory image of supervisor 5000 with two nodes into the directory,
            // and the network's address is a file URI to that image.
            StartStandIn("Loggers", "geonet=127.0.0.1:{0},serial=5000,nodes=2,image=" + image);
            var network = CreateNetwork("file:///" + Path.Combine(image, "5000_ram.bin"));
            Assert.Equal(5000u, (uint)network["SerialNumber"]);
            Assert.Equal(new[] { "5000", "5001", "5002" }, Nodes(network).Select(n => (string)n["SensorHostInfo"]["SerialNumber"]).OrderBy(s => s));
            Get($"api/geonet/networks/DownloadAll/{network["NetworkId"]}");
            AgentHarness.WaitFor(() => Node(Nodes(network), "5002"), n => (DateTime)n["LastDateTime"] >= DateTime.UtcNow.AddHours(-2), 60);
            // The last reading time of node 5002 lies within the last hour.
            Assert.InRange((DateTime)Node(Nodes(network), "5002")["LastDateTime"], DateTime.UtcNow.AddHours(-1), DateTime.UtcNow);
        }

        [Fact]
        public void NodesAreUpdatedKeptAsTemplatesMovedAddedAndDeleted()
        {
            var network = CreateNetwork("127.0.0.1:" + StartStandIn("Loggers", "geonet=127.0.0.1:{0}"));
            // A second network, supervisor 5000 with one node, is the target of the move.
            var other = CreateNetwork("127.0.0.1:" + StartStandIn("Loggers", "geonet=127.0.0.1:{0},serial=5000,nodes=1"), "East");
            var nodes = Nodes(network);
            // The host ids are kept to show that a move and a re-add keep the same node.
            Guid n1 = (Guid)Node(nodes, "3001")["SensorHostInfo"]["HostId"], n2 = (Guid)Node(nodes, "3002")["SensorHostInfo"]["HostId"];

            // A node keeps its kind when it is updated.
            var dto = Get($"api/geonet/nodes/{n1}");
            dto["Name"] = "Pier 1";
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/geonet/nodes/{n1}", dto).StatusCode);
            Assert.Equal("Pier 1", (string)Node(Nodes(network), "3001")["SensorHostInfo"]["Name"]);

            // A template is made of a node and restored onto another: its sensors are copied.
            Put($"api/geonet/sensors/createsensors/{n1}", new[] { "Reading" });
            // The path joins the host id and the template name with ~.
            Get($"api/geonet/nodes/{n1}~Pier/createTemplate");
            // The template made from node 3001 is listed for node 3002.
            Assert.Equal("Pier", (string)Get($"api/geonet/nodes/templates/{n2}").Single()["Name"]);
            // Restoring from 3001 gives node 3002 a copy of the Reading sensor.
            Get($"api/geonet/nodes/{n2}~{n1}/restoreTemplate");
            Assert.Equal("Reading", (string)Get($"api/geonet/sensors/{n2}/getSensorsForNode").Single()["SeriesDescript"]["Id"]);

            // Node 3002 moves to the other network.
            Put("api/geonet/networks/move-network-loggers-to-new-gateway?oldGatewaySn=3000&newGatewaySn=5000", new[] { "3002" });
            // Serial 3002 moves from gateway 3000 to gateway 5000.
            Assert.Null(Node(Nodes(network), "3002"));
            // The moved node keeps its HostId in the other network.
            Assert.Equal(n2, (Guid)Node(Nodes(other), "3002")["SensorHostInfo"]["HostId"]);

            // A deleted node stays away from discovery; adding the loggers again brings back
            // one that is allowed.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, $"api/geonet/nodes/{n1}").StatusCode);
            // Adding the loggers again leaves the deleted node 3001 out.
            Get($"api/geonet/networks/addLoggers?networkId={network["NetworkId"]}&serialNumber=3000");
            Assert.Null(Node(Nodes(network), "3001"));
            // Once 3001 is listed under AllowDeletedNode for the service of network 3000, the next
            // add brings it back with its old HostId.
            _agent.Container.Resolve<ISettingsProvider>().UpsertSetting("GeoNetSensorNetworkService_3000", "AllowDeletedNode", "3001");
            Get($"api/geonet/networks/addLoggers?networkId={network["NetworkId"]}&serialNumber=3000");
            Assert.Equal(n1, (Guid)Node(Nodes(network), "3001")["SensorHostInfo"]["HostId"]);
        }

        [Fact]
        public void SensorsAndChartsShowTheRecordedReadings()
        {
            StartWebStandIn();
            var network = CreateNetwork("127.0.0.1:" + StartStandIn("Loggers", "geonet=127.0.0.1:{0}"));
            var nodeId = DownloadAll(network)["SensorHostInfo"]["HostId"];
            // The default sensor for location Reading has the Reading descriptor.
            Assert.Equal("Reading", (string)Get($"api/geonet/nodes/defaultsensor?hostId={nodeId}&rawLocationName=Reading")["SeriesDescript"]["Id"]);
            Put($"api/geonet/sensors/createsensors/{nodeId}", new[] { "Reading", "Thermistor" });
            var assignments = Get($"api/geonet/nodes/{nodeId}/assignmentsensors");
            Assert.Equal(2, assignments.Count());
            var reading = assignments.Single(a => (string)a["Sensor"]["SeriesDescript"]["Id"] == "Reading");
            Assert.Equal((string)reading["Sensor"]["SensorId"], (string)Get($"api/geonet/sensors/getsensor?sensorId={reading["Sensor"]["SensorId"]}")["SensorId"]);

            // A chart with both sensors shows the readings of the last hour; one is taken off.
            var chart = Put("api/geonet/nodes/chart", new { NodeId = nodeId, ChartName = "Pier", ChartType = "series", Visible = true });
            // Each assignment is added to the chart by joining the assignment id and the chart id
            // with ~.
            foreach (var a in assignments)
                Put($"api/geonet/nodes/{a["Assignment"]["Id"]}~{chart["Id"]}/addsensortochart");
            // Chart data for the last two hours holds six points for each of the two sensors.
            var data = Get($"api/geonet/nodes/{nodeId}/chartdata?" + Range("rangeStartParam", DateTime.UtcNow.AddHours(-2), DateTime.UtcNow) + "&getMems=false").Single();
            Assert.Equal(new[] { 6, 6 }, data["Data"].Select(d => d["Points"].Count()));
            Send(HttpMethod.Delete, $"api/geonet/nodes/{reading["Assignment"]["Id"]}~{chart["Id"]}/deletesensorfromchart");
            // After one sensor is removed, the node's single chart keeps one assignment sensor.
            Assert.Single(Get($"api/geonet/nodes/{nodeId}/chartsensors").Single()["AssignmentSensors"]);
            Assert.NotNull(Get($"api/geonet/nodes/{nodeId}/getRange")["StartDate"]);
            var from = DateTime.UtcNow.AddHours(-1);
            Put($"api/geonet/nodes/{nodeId}/putslider?rangeStartUtc={from:o}");
            // The slider start is stored and read back to within a second.
            Assert.Equal(from, (DateTime)Get($"api/geonet/nodes/{nodeId}/getslider")["StartDate"], TimeSpan.FromSeconds(1));

            // The raw readings of a day, and the batch zero taken from its first reading.
            var raw = Get($"api/geonet/nodes/sensorrawdata?hostId={nodeId}&sensorId={reading["Sensor"]["SensorId"]}&date={DateTime.UtcNow.AddHours(-2):o}")["History"];
            Assert.Equal(6, raw.Count());
            // A batch zero as of two hours ago sets ZeroReading from the first raw reading,
            // compared to four places.
            Put($"api/geonet/nodes/{nodeId}/{DateTime.UtcNow.AddHours(-2):yyyy-MM-ddTHH:mm:ssZ}/putBatchZeroSensors", new[] { reading["Sensor"] });
            Assert.Equal(Math.Round((double)raw[0]["Data"], 4), (double)Get($"api/geonet/sensors/getsensor?sensorId={reading["Sensor"]["SensorId"]}")["ZeroReading"], 4);

            Put("api/geonet/nodes/chart", new { Id = (Guid)chart["Id"], NodeId = nodeId, ChartName = "Pier", ChartType = "series", Visible = false });
            // A chart set as not visible gives no chart data.
            Assert.Empty(Get($"api/geonet/nodes/{nodeId}/chartdata?" + Range("rangeStartParam", DateTime.UtcNow.AddHours(-2), DateTime.UtcNow) + "&getMems=false"));
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, $"api/geonet/nodes/{chart["Id"]}/deletechart").StatusCode);

            // A sensor is read by its key, updated, and put in a collection that it goes with.
            var sensor = Get("api/geonet/sensors/" + reading["Sensor"]["SensorKey"]);
            // Changes the description on the sensor as read by its key.
            sensor["Description"] = "upstream";
            var collection = Put($"api/geonet/nodes/{nodeId}/sensorcollection", new { NodeId = nodeId, Name = "String 1", Type = "Axis", MemsCollection = new { Calculation = "1" } });
            sensor["CollectionId"] = collection["CollectionId"];
            // Setting CollectionId on the sensor and updating it puts the sensor into the
            // collection.
            Put("api/geonet/sensors/updateSensor", sensor);
            Assert.Equal("String 1", (string)Get($"api/geonet/sensors/{nodeId}/getCollectionsForNode").Single()["Name"]);
            Assert.Equal("upstream", (string)Get($"api/geonet/sensors/{collection["CollectionId"]}/getSensorsForCollection").Single()["Description"]);
            Send(HttpMethod.Delete, $"api/geonet/nodes/{collection["CollectionId"]}/sensorcollection");
            // Deleting the collection also removes its sensor, leaving only the thermistor on the
            // node.
            Assert.Equal("Therm", (string)Get($"api/geonet/sensors/{nodeId}/getSensorsForNode").Single()["SeriesDescript"]["Id"]);

            // A sensor's calibration sheet comes from the web stand-in.
            Assert.Equal("PZ-4500", (string)Get("api/geonet/sensors/1236/calibration")["Model"]);
        }

        [Fact]
        public void AMemsStringIsZeroedAtOneOfItsReadings()
        {
            // The stub runs with mems=1, and node 3003 is the node read.
            var network = CreateNetwork("127.0.0.1:" + StartStandIn("Loggers", "geonet=127.0.0.1:{0},mems=1"));
            DownloadAll(network);
            var nodeId = Node(Nodes(network), "3003")["SensorHostInfo"]["HostId"];
            // A string of two drops, its axes made as the web client makes them: default sensors
            // put in a collection with drop numbers and spacing, then stored with their assignments.
            var collection = Put($"api/geonet/nodes/{nodeId}/sensorcollection", new { NodeId = nodeId, Name = "String 1", Type = "Axis",
                MemsCollection = new { Calculation = "1", DropDirection = "0", DeflectionCalculationDirection = "0", SegmentCalculationType = "0", DropCount = "2", StringSpacing = "500", SpacingUnits = "mm", SensorUnits = "mm" } });
            // Sets up two axes on each of two drops, all in the one collection.
            var axes = new[] { "AxisA_1", "AxisB_1", "AxisA_2", "AxisB_2" }.Select(name =>
            {
                var sensor = Get($"api/geonet/nodes/defaultsensor?hostId={nodeId}&rawLocationName={name}");
                // SensorId is cleared on each default sensor before the batch store.
                sensor["SensorId"] = null;
                sensor["CollectionId"] = collection["CollectionId"];
                // The drop number is the digit after the underscore. For example, "AxisA_2"[6] is
                // '2', so the drop number is 2.
                sensor["DropNumber"] = name[6] - '0';
                sensor["Spacing"] = 500;
                sensor["OutputUnits"] = "mm";
                return sensor;
            }).ToArray();
            // The batch store takes a start of one day ago and 0001-01-01 as its second date.
            Put($"api/geonet/sensors/{DateTime.UtcNow.AddDays(-1):yyyy-MM-ddTHH:mm:ssZ}/0001-01-01T00:00:00Z/batchNewSensorUpdate?copy=false", axes);
            var memsReadings = $"api/geonet/nodes/{nodeId}/initialmemsreadings?collectionId={collection["CollectionId"]}";
            var lines = Get(memsReadings);
            // The string has six reading lines.
            Assert.Equal(6, lines.Count());
            // Zeroed at the third reading, the drops read 0 there and not elsewhere.
            var zeroes = Put($"api/geonet/nodes/{nodeId}/putmemszeroes?collectionId={collection["CollectionId"]}&asOfDate={(DateTime)lines[2]["SensorTime"]:o}");
            // Four zeroes come back, as many as there are axis sensors.
            Assert.Equal(4, zeroes.Count());
            lines = Get(memsReadings);
            // Every point on the zeroed line reads 0 to three places, while the first line still
            // has a deflection above 0.01.
            Assert.All(lines[2]["Points"], p => Assert.Equal(0, (double)p["Deflection"], 3));
            Assert.Contains(lines[0]["Points"], p => Math.Abs((double)p["Deflection"]) > 0.01);
        }

        [Fact]
        public void AGeoNetHostStoredUnderAnyOfItsNamesIsReadAsAGeoNetNode()
        {
            // Each of these host type names, written in the case shown, yields a
            // GeoNetSensorHostInfo that keeps the serial.
            foreach (var name in new[] { "Geonet", "GEONETPROXY", "Node", "General", "gateway" })
            {
                var host = (GeoNetSensorHostInfo)GeoNetFactory.SensorHostInfoFactory(name, JsonConvert.SerializeObject(new { HostType = name, SerialNumber = "7" }));
                Assert.Equal("7", host.SerialNumber);
            }
            // Deleted is not accepted as a host type and throws.
            Assert.Throws<ApplicationException>(() => GeoNetFactory.SensorHostInfoFactory("Deleted", "{}"));

            // A network's nodes are found whatever project a transfer gave them.
            var hosts = _agent.Container.Resolve<ISensorHostInfoRepository>();
            // The node is stored with type Geonet and an unrelated project id, yet it is still
            // listed under type Node with subtype 3000.
            hosts.UpsertHostInfo(new GeoNetSensorHostInfo { HostId = Guid.NewGuid(), HostType = HostType.Geonet.ToString(), HostSubType = "3000", SerialNumber = "3001", ProjectId = Guid.NewGuid() });
            Assert.Equal("3001", hosts.GetHostInfos(HostType.Node.ToString(), "3000").Single().SerialNumber);
        }

        [Fact]
        public void AtStartTheNodesOfAHostedNetworkGoBackADayToCollectAgain()
        {
            var hosts = _agent.Container.Resolve<ISensorHostInfoRepository>();
            // A network with a TOKEN: connection string.
            var network = new GeoNetSensorNetworkInfo { NetworkId = Guid.NewGuid(), Name = "Cloud", SerialNumber = 100010, Connection = "TOKEN:demotoken" };
            _agent.Container.Resolve<IGeoNetSensorNetworkInfoRepository>().UpsertNetworkInfo(network);
            var last = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            var node = new GeoNetSensorHostInfo { HostId = Guid.NewGuid(), NetworkId = network.NetworkId, HostType = HostType.Geonet.ToString(), HostSubType = "100010", SerialNumber = "100011", LastGoodDataTime = last };
            // The node was last read at noon, and one reading is stored at that same time.
            hosts.UpsertHostInfo(node);
            ((ISensorHostReadingRepository)hosts).UpsertReadings(new[] { new GeoNetFullDataReading { HostId = node.HostId, Time = last, RawDatas = { new PartialRawData { Code = 0xD0, SerialNumber = 100011, SampleTime = last } } } });

            // A new repository over the same host store. Its Initialize moves the node's
            // LastGoodDataTime back by one day.
            new Agent.GeoNet.Sqlite.GeoNetSqliteNetworkRepository(AgentIdentity.Load(_dir), new InMemoryLogWriter(10), hosts).Initialize();
            Assert.Equal(last.AddDays(-1), hosts.GetHostInfo(node.HostId).LastGoodDataTime);
        }

        [Fact]
        public void RefusesASecondNetworkWithTheSameSerialAndAnUnknownNetwork()
        {
            var address = "127.0.0.1:" + StartStandIn("Loggers", "geonet=127.0.0.1:{0}");
            // The first network from this address is created, so the second post meets a serial
            // already in use.
            CreateNetwork(address);
            var live = Get("api/geonet/networks/liveinfo?networkAddress=" + address);
            live["Name"] = "Again";
            // A second network with the same supervisor serial is refused with an already-exists
            // message.
            Assert.Contains("already exists", Send(HttpMethod.Post, "api/geonet/networks", live).Content.ReadAsStringAsync().Result);
            // An unknown network id answers 404, both for its nodes and for a delete.
            Assert.Equal(HttpStatusCode.NotFound, _agent.Client.GetAsync($"api/geonet/networks/{Guid.NewGuid()}/nodes").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, $"api/geonet/networks/{Guid.NewGuid()}").StatusCode);
            // liveinfo on a freshly chosen free loopback port fails.
            Assert.False(_agent.Client.GetAsync("api/geonet/networks/liveinfo?networkAddress=127.0.0.1:" + new Uri(HttpApiTests.FreeLoopbackAddress()).Port).Result.IsSuccessStatusCode);
        }
    }
}
