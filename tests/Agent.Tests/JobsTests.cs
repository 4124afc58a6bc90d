/*
 * Drives the agent's HTTP API end to end the way a browser would, with each test on its own agent
 * started over a fresh temporary directory. The constructor starts an AgentHarness on that
 * directory, and Dispose stops it and deletes the directory; because xUnit builds a new instance
 * for every test, no test sees another test's projects, settings or alerts. Requests go through
 * Get, which returns parsed JSON, or Send, which returns the raw response so its status can be
 * checked. Some state is set up directly through repositories resolved from the harness container,
 * and some checks look at files the agent writes into the data directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Agent.Core.Alerts;
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.Core.Settings;
using Agent.GeoNet;
using Agent.GeoNet.General;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The jobs a browser does through the HTTP API, on the services and repositories that
    /// AgentInitializer.LoadApplicationServices builds over a temporary data directory.
    /// </summary>
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every test instance gets a
        /// distinct directory under the temp path.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-jobs-" + Guid.NewGuid().ToString("N"));
        private readonly AgentHarness _agent = new AgentHarness();

        public JobsTests()
        {
            // Field initializers run before the constructor body, so _dir is already set when the
            // agent starts over it.
            _agent.Start(_dir);
        }

        public void Dispose()
        {
            // The agent is stopped before its directory is removed, so the agent is no longer
            // using the files that the recursive delete takes away, including backups and the log
            // file.
            _agent.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Returns a JToken, so callers either index it by property name or enumerate it as an
        /// array.
        /// </summary>
        private JToken Get(string path) => _agent.Get(path);

        /// <summary>
        /// The body is optional, so DELETE calls can pass only a method and a path.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string path, object body = null) => _agent.Send(method, path, body);

        [Fact]
        public void ServesTheWebClientFiles()
        {
            // Each entry is "path:media type", split on the colon; for example, "app.css:text/css"
            // requests app.css and expects text/css with a non-empty body.
            foreach (var file in new[] { "app.js:application/javascript", "app.css:text/css", "modernizr.js:application/javascript" })
            {
                var answer = _agent.Client.GetAsync(file.Split(':')[0]).Result;
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Equal(file.Split(':')[1], answer.Content.Headers.ContentType.MediaType);
                Assert.NotEmpty(answer.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void ServesTheReferenceLists()
        {
            // The asserted order matters, because Assert.Equal compares the sequences element by
            // element.
            var mappings = Get("api/geonet/mappings/");
            // Each by its main name, the name hosts are stored under.
            Assert.Equal(new[] { "GeoNet", "AVW", "MEMS", "ThermString", "Node", "MUX", "LC2x1", "LC2x4", "LC2x16", "TiltTwoAxes" },
                mappings.Select(m => (string)m["deviceType"]));
            // Each flag must be true on exactly one device type; for "isMems:MEMS", the device
            // types with isMems true must be the one-element list ["MEMS"].
            foreach (var flag in new[] { "isMems:MEMS", "isAddressableThermistor:ThermString", "isSupervisor:GeoNet", "isTiltTwoAxes:TiltTwoAxes" })
                Assert.Equal(new[] { flag.Split(':')[1] }, mappings.Where(m => (bool)m[flag.Split(':')[0]]).Select(m => (string)m["deviceType"]));
            // The API lists the same zone ids as PortalTimeZoneUtil.OutputTimezones, in the same
            // order.
            Assert.Equal(PortalTimeZoneUtil.OutputTimezones().Select(z => z.Id), Get("api/geonet/timezones").Select(z => (string)z["Id"]));
            var units = Get("api/geonet/units/");
            // There is one unit type per Units value, and the category names match UnitCategory's
            // names in the order that Enum.GetNames returns them.
            Assert.Equal(Enum.GetValues(typeof(Units)).Length, units["UnitTypes"].Count());
            Assert.Equal(Enum.GetNames(typeof(UnitCategory)), units["UnitCategory"].Select(c => (string)c));
            // The same lists are checked for both logger kinds; the URL pluralises the prefix, so
            // "lc2" with "types" requests api/geonet/lc2s/lc2types.
            foreach (var lc in new[] { "lc2", "lc4" })
            {
                // Each export list must contain exactly one entry whose Meta is "V".
                foreach (var list in new[] { "lcexportfiletypes", "lcexportdateformats", "lcexporttimeformats", "lcexportseparators" })
                    Assert.Single(Get($"api/geonet/{lc}s/{list}"), t => (string)t["Meta"] == "V");
                foreach (var list in new[] { "types", "sensortypes", "thermistortypes" })
                    Assert.NotEmpty(Get($"api/geonet/{lc}s/{lc}{list}"));
                // The tolerance of one minute either side covers the time between the server
                // reading its clock and the test reading its own.
                Assert.InRange((DateTime)Get($"api/geonet/{lc}s/currenttime"), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            }
            // Only the JSON shape is checked, because the number of serial ports depends on the
            // machine.
            Assert.IsType<JArray>(Get("api/geonet/networks/local-serial-ports"));

            var projectId = Guid.NewGuid();
            // The default network carries the project id it was asked for; an empty projectId is
            // answered with 400.
            Assert.Equal(projectId, (Guid)Get("api/geonet/networks/defaultnetwork?projectId=" + projectId)["ProjectId"]);
            Assert.Equal(HttpStatusCode.BadRequest, _agent.Client.GetAsync("api/geonet/networks/defaultnetwork?projectId=").Result.StatusCode);
            var lc2 = Get($"api/geonet/lc2s/project/{projectId}/getdefaultlc2");
            var lc4 = Get($"api/geonet/lc4s/project/{projectId}/getdefaultlc4");
            // Both default loggers belong to the given project, while their host types differ.
            Assert.Equal(new[] { projectId, projectId }, new[] { (Guid)lc2["ProjectId"], (Guid)lc4["ProjectId"] });
            Assert.NotEqual((string)lc2["HostType"], (string)lc4["HostType"]);
            // There is one template per AlertType value; both sides are sorted, so the order the
            // API returns does not matter.
            Assert.Equal(Enum.GetValues(typeof(AlertType)).Cast<int>().OrderBy(t => t),
                Get("api/geonet/alerts/GetTemplates").Select(t => (int)t["Type"]).OrderBy(t => t));
        }

        [Fact]
        public void CreatesListsUpdatesAndDeletesProjectsWithTheirNetworksAndHosts()
        {
            // A PUT without Id creates a project; the PUT further down that carries Id updates it
            // in place.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/geonet/projects", new { Name = "Dam A", Description = "first" }).StatusCode);
            Send(HttpMethod.Put, "api/geonet/projects", new { Name = "Dam B" });
            var projects = Get("api/geonet/projects");
            // The names are sorted before comparing, because the listing order is not part of the
            // check.
            Assert.Equal(new[] { "Dam A", "Dam B" }, projects.Select(p => (string)p["Name"]).OrderBy(n => n));
            var id = (Guid)projects.Single(p => (string)p["Name"] == "Dam A")["Id"];
            Assert.Equal("first", (string)Get("api/geonet/projects/" + id)["Description"]);
            Send(HttpMethod.Put, "api/geonet/projects", new { Id = id, Name = "Dam A2", Description = "changed" });
            Assert.Equal("Dam A2", (string)Get("api/geonet/projects/" + id)["Name"]);
            // The update replaced "Dam A" rather than adding a third project.
            Assert.Equal(2, Get("api/geonet/projects").Count());

            // A network and an LC2 logger in the project.
            _agent.Container.Resolve<IGeoNetSensorNetworkInfoRepository>().UpsertNetworkInfo(
                new GeoNetSensorNetworkInfo { NetworkId = Guid.NewGuid(), ProjectId = id, Name = "North Slope", SerialNumber = 3000, Connection = "127.0.0.1:1" });
            // The network written through the repository appears under its project through the
            // API.
            Assert.Equal("North Slope", (string)Get($"api/geonet/projects/{id}/networks").Single()["Name"]);
            var logger = new { LC2Id = "AG1", Name = "logger 1", Connection = "127.0.0.1:1", BaudRate = 9600, DeviceType = "LC2x4" };
            // The projectId query string attaches the logger to the project.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/geonet/lc2s/detachedlc2?projectId=" + id, logger).StatusCode);
            // Host records are filtered by host type, and the logger's name sits under
            // SensorHostInfo.
            Assert.Equal("logger 1", (string)Get($"api/geonet/projects/{id}/hostrecords?hostType={HostType.LC2}").Single()["SensorHostInfo"]["Name"]);

            // Deleting the project deletes its network after a backup dump of it.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/geonet/projects/" + id).StatusCode);
            Assert.Equal("Dam B", (string)Get("api/geonet/projects").Single()["Name"]);
            Assert.Empty(Get($"api/geonet/projects/{id}/networks"));
            // The backup file is named from the network name with its space dropped, so "North
            // Slope" gives a name beginning "NorthSlope-".
            Assert.StartsWith("NorthSlope-", Path.GetFileName(Directory.GetFiles(Path.Combine(_dir, "DeletedNetworkBackups")).Single()));
        }

        [Fact]
        public void RejectsAnUnknownProjectAndAProjectWithoutName()
        {
            // An id that names no project and a value that is not a GUID both get 404.
            Assert.Equal(HttpStatusCode.NotFound, _agent.Client.GetAsync("api/geonet/projects/" + Guid.NewGuid()).Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _agent.Client.GetAsync("api/geonet/projects/not-a-guid").Result.StatusCode);
            // A project without a name is refused with 500, and the next line checks that nothing
            // was stored.
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Put, "api/geonet/projects", new { Description = "no name" }).StatusCode);
            Assert.Empty(Get("api/geonet/projects"));
        }

        [Fact]
        public void ListsAndUpdatesSettings()
        {
            var all = Get("api/geonet/settings").ToObject<Setting[]>();
            var advanced = Get("api/geonet/settings/getAdvancedSettings").ToObject<Setting[]>();
            // The advanced list holds the same settings as the full list, sorted by Owner and then
            // by AppSetting.
            Assert.Equal(all.OrderBy(s => s.Owner).ThenBy(s => s.AppSetting).Select(s => s.Owner + "/" + s.AppSetting),
                advanced.Select(s => s.Owner + "/" + s.AppSetting));
            var days = advanced.Single(s => s.AppSetting == "RecollectDataRangeDays");
            days.Value = "3";
            // The update route takes an array, so one setting is sent as a one-element array.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/geonet/settings/updateadvancedsettings", new[] { days }).StatusCode);
            Assert.Equal("3", (string)Get("api/geonet/settings").Single(s => (string)s["AppSetting"] == "RecollectDataRangeDays")["Value"]);

            // The log filter follows its settings without a restart: Verbose entries pass while
            // MaximumMessageLevel is Verbose, and stop when it is Warning again.
            var log = ApplicationLog.GetDefault(null);
            // The log file sits in the data directory, so Dispose removes it.
            var file = Path.Combine(_dir, "agentLog.txt");
            var writer = new TextFileLogWriter(file);
            log.LogWriters.Add(writer);
            // Passing the settings provider ties the default log's filter to the stored settings
            // that the PUTs below change.
            ApplicationLog.InitDefault(log, _agent.Container.Resolve<ISettingsProvider>());
            // Each pass sets MaximumMessageLevel and then logs one Verbose entry; of Warning,
            // Verbose and Warning, only the middle entry should be written.
            foreach (var level in new[] { "Warning", "Verbose", "Warning" })
            {
                var maximum = new Setting { Owner = "Agent.Core.Logging.MessageLevelLogFilter", AppSetting = "MaximumMessageLevel", Value = level, Serialized = "{}" };
                Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/geonet/settings/updateadvancedsettings", new[] { maximum }).StatusCode);
                log.AddEntry(new LogEntry(MessageLevel.Verbose, "JobsTests", "at " + level));
            }
            log.LogWriters.Remove(writer);
            // The writer was removed first, so nothing more is added to the file; the Substring
            // drops whatever precedes the source name on the line.
            Assert.Equal(new[] { "JobsTests: at Verbose" }, File.ReadAllLines(file).Select(l => l.Substring(l.IndexOf("JobsTests"))));
            // A POST to the settings route with an empty array is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/geonet/settings", new Setting[0]).StatusCode);
        }

        [Fact]
        public void PushesListsReplacesAndDeletesAlerts()
        {
            Guid s1 = Guid.NewGuid(), s2 = Guid.NewGuid();
            // Three alerts are pushed: two for s1 and one for s2.
            Send(HttpMethod.Put, "api/geonet/alerts/PushAlert", new { SensorInfoId = s1, Type = AlertType.MaxThreshold, Value = 10 });
            Send(HttpMethod.Put, "api/geonet/alerts/PushAlert", new { SensorInfoId = s1, Type = AlertType.OldData, Value = 60 });
            Send(HttpMethod.Put, "api/geonet/alerts/PushAlert", new { SensorInfoId = s2, Type = AlertType.MinThreshold, Value = -5 });
            Assert.Equal(3, Get("api/geonet/alerts").Count());
            var max = Get("api/geonet/alerts/All/" + s1).Single(a => (int)a["Type"] == (int)AlertType.MaxThreshold);
            var alertId = (Guid)max["AlertInfoId"];
            // Pushing with an existing AlertInfoId replaces that alert, changing its value from 10
            // to 12 without adding a new alert.
            Send(HttpMethod.Put, "api/geonet/alerts/PushAlert", new { AlertInfoId = alertId, SensorInfoId = s1, Type = AlertType.MaxThreshold, Value = 12 });
            Assert.Equal(12.0, (double)Get("api/geonet/alerts/" + alertId)["Value"]);
            // Counts come back in request order: s1 has 2 alerts and s2 has 1.
            var counts = Send(HttpMethod.Put, "api/geonet/sensors/getAlertCount", new[] { new { Id = s1 }, new { Id = s2 } }).Content.ReadAsStringAsync().Result;
            Assert.Equal(new[] { "2", "1" }, JArray.Parse(counts).Select(c => (string)c["AlertCount"]));

            // Deleting an alert deletes its faults.
            var faults = _agent.Container.Resolve<ISensorHostFaultRepository>();
            // Two faults, with the numbers 1 and 2, are filed under the same alert, so the delete
            // below must remove both.
            faults.UpsertFaultInfo(new SensorHostFaultInfo { Message = "high" }, 1, null, alertId);
            faults.UpsertFaultInfo(new SensorHostFaultInfo { Message = "high" }, 2, null, alertId);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/geonet/alerts/PopAlert/" + alertId).StatusCode);
            Assert.Empty(faults.GetAllFaultInfos(alertId));
            // After the delete, s1 is left with only its OldData alert.
            Assert.Single(Get("api/geonet/alerts/All/" + s1));

            // A sensor's alerts are replaced by new ones; a sensor id that is no GUID changes nothing.
            var replacement = new[] { new { SensorInfoId = s1, Type = AlertType.MaxSlope, Value = 0.5 }, new { SensorInfoId = s1, Type = AlertType.MinSlope, Value = -0.5 } };
            // s1's one remaining alert is replaced by the two slope alerts, so the total becomes 2
            // plus s2's 1, which is the 3 checked at the end.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/geonet/alerts/{s1}/PutAlertsForSensor", replacement).StatusCode);
            Assert.Equal(new[] { (int)AlertType.MaxSlope, (int)AlertType.MinSlope }, Get("api/geonet/alerts/All/" + s1).Select(a => (int)a["Type"]).OrderBy(t => t));
            // A sensor id that is not a GUID gets 500, and the total that follows shows that
            // nothing changed.
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Put, "api/geonet/alerts/not-a-guid/PutAlertsForSensor", replacement).StatusCode);
            Assert.Equal(3, Get("api/geonet/alerts").Count());
        }

        [Fact]
        public void ChecksForUpdatesAndTellsAJokeThroughTheWebStandIn()
        {
            // The port was free when it was probed, so pointing the web proxy there makes the
            // version check fail to connect.
            var noServer = HttpApiTests.FreeLoopbackAddress();
            _agent.UseWebProxy(noServer);
            Assert.Contains("unable to contact", (string)Get("api/geonet/projects/agentversion"));

            // StartStandIn then listens on that same port, so the same proxy setting now reaches a
            // server.
            _agent.StartStandIn("WebServer", "{0}", new Uri(noServer).Port);
            // Asked more often than the two connections a host gets at a time.
            for (int i = 0; i < 3; i++)
            {
                // Three rounds exceed the two connections per host, so the loop fails if earlier
                // requests keep their connections.
                Assert.Contains("is now available", (string)Get("api/geonet/projects/agentversion"));
                // The firmware version alerts route answers 204 with no body.
                Assert.Equal(HttpStatusCode.NoContent, _agent.Client.GetAsync("api/geonet/projects/firmwareversionalerts").Result.StatusCode);
            }
            // The joke route must return a non-empty string through the same proxy.
            Assert.NotEmpty((string)Get("chucknorris"));
        }
    }
}
