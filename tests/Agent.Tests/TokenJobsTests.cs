using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Agent.Core.SensorNetworks;
using GarveVio.Proxy.StorageClasses;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// Hosted-data (TOKEN:) networks through the HTTP API of the services that
    /// AgentInitializer.LoadApplicationServices builds, against the stand-in web server, whose
    /// address the setting Agent/DefaultApiUrl names as a user sets it.
    /// </summary>
    public class TokenJobsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-token-" + Guid.NewGuid().ToString("N"));
        private readonly string _token = Guid.NewGuid().ToString("N");
        private readonly AgentHarness _agent = new AgentHarness();

        public TokenJobsTests()
        {
            _agent.Start(_dir);

            // The stand-in, with a token of this test's own, also serves the logger-info host.
            var web = "http://127.0.0.1:" + _agent.StartStandIn("WebServer", "{0} " + _token);
            _agent.UseWebProxy(web);
            var url = new { Owner = "Agent", AppSetting = "DefaultApiUrl", Value = web + "/", Serialized = "{}" };
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/geonet/settings/updateadvancedsettings", new[] { url }).StatusCode);
        }

        public void Dispose()
        {
            _agent.Dispose();
            // A poll that was under way may still write its last rows.
            for (int i = 0; Directory.Exists(_dir); i++)
            {
                // Each failed delete is retried after 250 ms; the filter catches only the first 20
                // IOExceptions, so a 21st one fails the test.
                try
                {
                    Directory.Delete(_dir, true);
                }
                catch (IOException) when (i < 20)
                {
                    Thread.Sleep(250);
                }
            }
        }

        private JToken Get(string path) => _agent.Get(path);

        private HttpResponseMessage Send(HttpMethod method, string path, object body) => _agent.Send(method, path, body);

        /// <summary>
        /// Adds the network of a logger the token sees, as a user does from the cloud network list.
        /// </summary>
        private HttpResponseMessage AddNetwork(uint serialNumber, string token = null)
        {
            // Every call adds a project named Hosted, then takes the default network of the first
            // listed project as the template.
            Send(HttpMethod.Put, "api/geonet/projects", new { Name = "Hosted" });
            var network = Get("api/geonet/networks/defaultnetwork?projectId=" + Get("api/geonet/projects")[0]["Id"]);
            network["Name"] = "Net " + serialNumber;
            // A null token falls back to this test's own token.
            network["Address"] = "TOKEN:" + (token ?? _token);
            network["SerialNumber"] = serialNumber;
            return Send(HttpMethod.Post, "api/geonet/networks", network);
        }

        private JToken LiveSettings(uint serialNumber)
        {
            // Returns the Settings part of what the liveinfo endpoint reports for one logger under
            // this test's token.
            return Get($"api/geonet/networks/liveinfo?networkAddress=TOKEN:{_token}&serialNumber={serialNumber}")["Settings"];
        }

        [Fact]
        public void ListsTheGatewaysAndStandaloneLoggersATokenSees()
        {
            var loggers = Get("api/geonet/networks/getcloudnetworks/" + _token);
            // Each logger is flattened to serial, node type and network serials: the gateway lists
            // three nodes and the standalone logger none.
            Assert.Equal(new[] { "100010:gateway:100011,100014,100017", "400014:standalone:" },
                loggers.Select(l => $"{l["serialId"]}:{l["properties"]["nodeType"]}:{string.Join(",", l["network"].Select(n => (string)n["serialId"]))}"));
            Assert.Equal("8940-04C", (string)loggers[1]["properties"]["model"]);
        }

        [Fact]
        public void ATokenNetworkListsItsNodesAndStoresTheirReadings()
        {
            // Adding a token network answers 201 Created.
            Assert.Equal(HttpStatusCode.Created, AddNetwork(100010).StatusCode);
            var networkId = (Guid)Get("api/geonet/projects/" + Get("api/geonet/projects")[0]["Id"] + "/networks")[0]["NetworkId"];
            var nodes = Get($"api/geonet/networks/{networkId}/nodes").Select(n => n["SensorHostInfo"]).ToList();
            Assert.Equal(new[] { "100010", "100011", "100014", "100017" }, nodes.Select(n => (string)n["SerialNumber"]).OrderBy(s => s));
            var node = nodes.Single(n => (string)n["SerialNumber"] == "100014");
            Assert.Equal("8900-04C", (string)node["Model"]);
            // Two days of readings every 10 minutes.
            Assert.InRange((int)node["ReadingsAvailable"], 288, 288 + 7);

            // Four nodes at 288 readings each make 1152, which the download count must exceed.
            Assert.True((int)Get($"api/geonet/networks/DownloadAll/{networkId}") > 4 * 288);
            var readings = _agent.Container.Resolve<ISensorHostReadingRepository>();
            var hostId = (Guid)node["HostId"];
            // The readings are stored in the background, so the test polls, with a limit of 60,
            // until at least the available count is stored.
            AgentHarness.WaitFor(() => readings.GetReadings<GeoNetFullDataReading>(hostId, DateTime.MinValue, DateTime.MaxValue, true).Length, n => n >= (int)node["ReadingsAvailable"], 60);
            var stored = readings.GetReadings<GeoNetFullDataReading>(hostId, DateTime.MinValue, DateTime.MaxValue, true);
            Assert.Equal((int)node["ReadingsAvailable"], stored.Length);
            // Four channels come in the status packet and two packets of three channels each.
            var last = stored.OrderBy(r => r.Time).Last();
            Assert.Equal(new ushort[] { 0xD0, 0xD1, 0xD2 }, last.RawDatas.Select(p => p.Code).OrderBy(c => c));
            // The newest reading's ArrayNumber must equal the number of readings stored.
            Assert.Equal((uint)stored.Length, last.ArrayNumber);

            // A chart of the node's first channel shows the readings the stand-in computed.
            Assert.True(Send(HttpMethod.Put, $"api/geonet/sensors/createsensors/{hostId}", new[] { "Reading" }).IsSuccessStatusCode);
            var chart = JToken.Parse(Send(HttpMethod.Put, "api/geonet/nodes/chart", new { NodeId = hostId, ChartName = "Pier", ChartType = "series", Visible = true }).Content.ReadAsStringAsync().Result);
            var assignment = Get($"api/geonet/nodes/{hostId}/assignmentsensors").Single()["Assignment"]["Id"];
            Assert.True(Send(HttpMethod.Put, $"api/geonet/nodes/{assignment}~{chart["Id"]}/addsensortochart", new object()).IsSuccessStatusCode);
            var data = Get($"api/geonet/nodes/{hostId}/chartdata?rangeStartParam={DateTime.UtcNow.AddHours(-2):o}&rangeEndParam={DateTime.UtcNow:o}&getMems=false");
            // Each point is a pair, and its value is at index 1. At 2256 Hz a point is 2256² /
            // 1000 = 5089.536, and sqrt(5089.536 × 1000) returns 2256.
            var points = data.Single()["Data"].Single()["Points"].Select(p => (double)p[1]).ToList();
            // Two hours at 10-minute intervals gives 12 points; 11 to 13 allows for where the
            // window edges fall.
            Assert.InRange(points.Count, 11, 13);
            // Digits f^2/1000 of the stand-in's 2256 Hz, swinging by up to 5 Hz.
            Assert.All(points, p => Assert.InRange(Math.Sqrt(p * 1000), 2251, 2261));
        }

        [Fact]
        public void ReadsAndChangesTheSettingsTimeScanRateAndDeployPeriod()
        {
            AddNetwork(100010);
            AddNetwork(400014);
            var networks = Get("api/geonet/projects/" + Get("api/geonet/projects")[0]["Id"] + "/networks").OrderBy(n => (uint)n["SerialNumber"]).ToList();
            // Both stored networks start with a scan rate of 10.
            Assert.Equal(new[] { 10, 10 }, networks.Select(n => (int)n["Settings"]["ScanRate"]));
            var mesh = LiveSettings(100010);
            // Before any change, the gateway reports scan rate 10, deployment timeout 60 and UTC
            // offset 0.
            Assert.Equal(new[] { 10, 60, 0 }, new[] { (int)mesh["ScanRate"], (int)mesh["DeploymentTimeout"], (int)mesh["UtcOffsetMinutes"] });
            Assert.Equal(179.5, (double)mesh["NormalNetworkDutySetting"]["OffTimeSeconds"]);

            // The mesh gateway's time zone and deploy period, then the standalone logger's scan rate.
            var network = networks[0];
            network["TimezoneId"] = "Eastern Time";
            // SetTime applies the network's TimezoneId. The returned time ends in -05:00 or
            // -04:00, depending on whether Eastern Time is in daylight saving time, matching an
            // offset of -300 or -240 minutes.
            var answer = Send(HttpMethod.Post, "api/geonet/networks/SetTime", network);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Matches("-0[45]:00$", (string)JToken.Parse(answer.Content.ReadAsStringAsync().Result)["NetworkTimeInNetworkTZ"]);
            Assert.Contains((int)LiveSettings(100010)["UtcOffsetMinutes"], new[] { -300, -240 });
            // The network is read again after SetTime, so the PUT carries its stored state.
            network = Get("api/geonet/networks/" + network["NetworkId"]);
            network["Settings"]["DeploymentTimeout"] = 90;
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/geonet/networks/" + network["NetworkId"], network).StatusCode);
            Assert.Equal(90, (int)LiveSettings(100010)["DeploymentTimeout"]);

            network = Get("api/geonet/networks/" + networks[1]["NetworkId"]);
            network["Settings"]["ScanRate"] = 30;
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/geonet/networks/" + network["NetworkId"], network).StatusCode);
            Assert.Equal(30, (int)LiveSettings(400014)["ScanRate"]);
            // Changing the standalone logger's scan rate leaves the gateway at 10.
            Assert.Equal(10, (int)LiveSettings(100010)["ScanRate"]);
        }

        [Fact]
        public void AWrongTokenAnswersWithTheMappedError()
        {
            // Both the cloud listing and adding a network are tried with an unknown token.
            foreach (var answer in new[] { _agent.Client.GetAsync("api/geonet/networks/getcloudnetworks/wrong").Result, AddNetwork(100010, "wrong") })
            {
                Assert.Equal(HttpStatusCode.InternalServerError, answer.StatusCode);
                // Both calls answer status 500 with the same fixed message.
                Assert.Equal("This token was not recognized by the server", (string)JToken.Parse(answer.Content.ReadAsStringAsync().Result)["ExceptionMessage"]);
            }
            // The failed add stores no network, although AddNetwork had already created the
            // project.
            Assert.Empty(Get("api/geonet/projects/" + Get("api/geonet/projects")[0]["Id"] + "/networks"));
        }
    }
}
