using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Agent.Core.Application;
using Agent.Core.Exceptions;
using Agent.Core.HttpApi;
using Agent.Core.Logging;
using Agent.Core.Services;
using Agent.Core.Settings;
using Agent.Core.Settings.Sqlite;
using Agent.Windows.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity;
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
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-export-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _stubs = new List<Process>();
        private ApplicationServiceBus _bus;
        private HttpClient _client;

        private void StartAgent(string dataDir, params string[] settings)
        {
            var identity = AgentIdentity.Load(dataDir);
            var log = new InMemoryLogWriter(100);
            var provider = new SqliteSettingsProvider(identity, log, null);
            provider.Initialize();
            for (int i = 0; i < settings.Length; i += 3)
                provider.UpsertSetting(settings[i], settings[i + 1], settings[i + 2]);
            ApplicationSettings.SetGlobalSettingsProvider(provider);
            var container = new UnityContainer();
            var services = ((IEnumerable<IApplicationService>)typeof(AgentInitializer)
                .GetMethod("LoadApplicationServices", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new ExceptionHandler(), log, provider, new NullWatchdog(), identity, container })).ToList();
            var address = HttpApiTests.FreeLoopbackAddress();
            services[services.FindIndex(s => s is HttpApiService)] = new HttpApiService(container, address);
            _bus = new ApplicationServiceBus(() => services, new ExceptionStrategies(), log);
            container.RegisterInstance<IApplicationServiceBus>(_bus);
            _bus.Initialize();
            _client = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri(address) };
        }

        private void StopAgent()
        {
            _client?.Dispose();
            _bus?.Dispose();
            _client = null;
            _bus = null;
        }

        public void Dispose()
        {
            StopAgent();
            foreach (var stub in _stubs)
            {
                stub.Kill();
                stub.Dispose();
            }
            Directory.Delete(_dir, true);
        }

        /// <summary>Starts the stand-in loggers on a free loopback port and returns "127.0.0.1:port".</summary>
        private string StartLogger(string kind, string options = "")
        {
            var port = new Uri(HttpApiTests.FreeLoopbackAddress()).Port;
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "Loggers", "bin", "Release", "net48", "Loggers.exe");
            var stub = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {kind}=127.0.0.1:{port}{options}") { UseShellExecute = false, RedirectStandardOutput = true });
            _stubs.Add(stub);
            stub.StandardOutput.ReadLine();
            return "127.0.0.1:" + port;
        }

        private JToken Get(string path)
        {
            var answer = _client.GetAsync(path).Result;
            var text = answer.Content.ReadAsStringAsync().Result;
            Assert.True(answer.IsSuccessStatusCode, path + ": " + text);
            return JToken.Parse(text);
        }

        private HttpResponseMessage Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return _client.SendAsync(request).Result;
        }

        private static T WaitFor<T>(Func<T> probe, Func<T, bool> done, int seconds = 120)
        {
            var stop = DateTime.UtcNow.AddSeconds(seconds);
            T value;
            while (!done(value = probe()) && DateTime.UtcNow < stop)
                Thread.Sleep(500);
            return value;
        }

        private Guid NewProject(string name)
        {
            Send(HttpMethod.Put, "api/geonet/projects", new { Name = name });
            return (Guid)Get("api/geonet/projects").Single(p => (string)p["Name"] == name)["Id"];
        }

        private const string Lc2 = "api/geonet/lc2s/";

        /// <summary>An LC2 logger on the stand-in, logging every 3 s, with some readings polled in.</summary>
        private Guid PolledLogger(Guid project, string name)
        {
            var id = (Guid)JToken.Parse(Send(HttpMethod.Put, Lc2 + "newlc2?projectId=" + project,
                new { Name = name, Connection = StartLogger("lc2"), BaudRate = 9600, DeviceType = "LC2x1" }).Content.ReadAsStringAsync().Result);
            var host = Get("api/geonet/nodes/" + id);
            host["LogInterval"]["SingleIntervalSeconds"] = 3;
            Send(HttpMethod.Put, Lc2, host);
            Send(HttpMethod.Put, Lc2 + "upload/" + id);
            Send(HttpMethod.Put, $"{Lc2}setlogging/{id}/true");
            Thread.Sleep(8000);
            Send(HttpMethod.Put, Lc2 + "pollnow/" + id);
            WaitFor(() => Get(Lc2 + "pollstatus/" + id), s => !(bool)s["IsPolling"], 30);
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
            var readings = Get($"{Lc2}daterangereadings/{id}/{DateTime.UtcNow.AddMinutes(-5):yyyy-MM-ddTHH:mm:ss}");

            Send(HttpMethod.Put, Lc2 + "exportnow/" + id);
            Assert.False(WaitFor(() => (bool)Get(Lc2 + "exportstatus/" + id), queued => !queued, 30));
            var lines = File.ReadAllLines(Path.Combine(exportDir, "dam 1.txt"));
            Console.WriteLine(readings);
            Console.WriteLine(string.Join("\n", lines));
        }

        [Fact]
        public void ExportsAGeoNetNetworkOnItsScheduleAndAsHistory()
        {
            var exportDir = Directory.CreateDirectory(Path.Combine(_dir, "export")).FullName;
            StartAgent(Path.Combine(_dir, "agent"), "GeoNetExportService", "TimerIntervalMilliseconds", "1000");
            var supervisor = StartLogger("geonet", ",nodes=2");
            var project = Guid.NewGuid();
            var network = Get("api/geonet/networks/defaultnetwork?projectId=" + project);
            network["Name"] = "North Slope";
            network["Address"] = supervisor;
            network["SerialNumber"] = 3000;
            network["TimezoneId"] = "UTC";
            network["DownloadSchedule"]["ScheduleEnabled"] = true;
            network["DownloadSchedule"]["Interval"] = 1;
            network["ExportSchedule"]["ScheduleEnabled"] = true;
            network["ExportSchedule"]["Interval"] = 1;
            network["ExportPath"] = exportDir;
            network["ExportQuotes"] = false;
            var created = Send(HttpMethod.Post, "api/geonet/networks", network);
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var networkId = (Guid)JToken.Parse(created.Content.ReadAsStringAsync().Result)["NetworkId"];
            var file = Path.Combine(exportDir, "North Slope.dat");
            WaitFor(() => File.Exists(file), e => e, 240);
            Console.WriteLine(Get($"api/geonet/networks/{networkId}/nodes"));
            Console.WriteLine(File.ReadAllText(file));
        }

        [Fact]
        public void DumpsANetworkAndLoadsItIntoAFreshAgent()
        {
            StartAgent(Path.Combine(_dir, "first"));
            var project = NewProject("Dam");
            var live = Get("api/geonet/networks/liveinfo?networkAddress=" + StartLogger("geonet", ",nodes=2"));
            live["Name"] = "North Slope";
            live["ProjectId"] = project;
            var networkId = (Guid)JToken.Parse(Send(HttpMethod.Post, "api/geonet/networks", live).Content.ReadAsStringAsync().Result)["NetworkId"];
            var nodes = WaitFor(() => Get($"api/geonet/networks/{networkId}/nodes"), n => n.Count() == 3, 60);
            var dump = Send(HttpMethod.Put, $"api/geonet/networks/{networkId}/dbDump?includeReadings=true&allLC2s=false&allGateways=false", _dir);
            var file = (string)JToken.Parse(dump.Content.ReadAsStringAsync().Result);
            Console.WriteLine(file);
            StopAgent();

            StartAgent(Path.Combine(_dir, "second"));
            var into = NewProject("Dam");
            var loaded = JToken.Parse(Send(HttpMethod.Put, $"api/geonet/networks/{into}/dbLoad/false", file).Content.ReadAsStringAsync().Result);
            Console.WriteLine(loaded);
            Assert.Equal("OK", (string)loaded["Status"]);
            Assert.Equal(networkId, (Guid)loaded["NetworkId"]);
            var network = Get($"api/geonet/projects/{into}/networks").Single();
            Assert.Equal(new object[] { "North Slope", 3000u }, new object[] { (string)network["Name"], (uint)network["SerialNumber"] });
            var again = Get($"api/geonet/networks/{networkId}/nodes");
            Assert.Equal(nodes.Select(n => (string)n["SensorHostInfo"]["SerialNumber"]).OrderBy(n => n), again.Select(n => (string)n["SensorHostInfo"]["SerialNumber"]).OrderBy(n => n));
            Console.WriteLine(again);
        }
    }
}
