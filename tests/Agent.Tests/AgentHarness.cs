using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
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
using Agent.GeoNet;
using Agent.Windows.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The agent of a jobs test: the services that AgentInitializer.LoadApplicationServices builds
    /// over a data directory, in this process, with the HTTP API on a loopback port of the test's
    /// own, a client on that API, and the stand-ins (stubs/Loggers, stubs/WebServer) started as
    /// processes. Disposing stops the stand-ins and the services; the data directory stays.
    /// </summary>
    internal sealed class AgentHarness : IDisposable
    {
        private readonly List<Process> _standIns = new List<Process>();
        private IWebProxy _savedProxy;
        private bool _proxied;

        public UnityContainer Container { get; private set; }

        public ApplicationServiceBus Bus { get; private set; }

        public HttpClient Client { get; private set; }

        /// <summary>
        /// Starts the services over <paramref name="dataDir"/>. The settings, (owner, name, value)
        /// triples, are written before the services load.
        /// </summary>
        public void Start(string dataDir, params string[] settings)
        {
            var identity = AgentIdentity.Load(dataDir);
            var log = new InMemoryLogWriter(100);
            var provider = new SqliteSettingsProvider(identity, log, null);
            provider.Initialize();
            for (int i = 0; i < settings.Length; i += 3)
                provider.UpsertSetting(settings[i], settings[i + 1], settings[i + 2]);
            ApplicationSettings.SetGlobalSettingsProvider(provider);
            Container = new UnityContainer();
            var services = ((IEnumerable<IApplicationService>)typeof(AgentInitializer)
                .GetMethod("LoadApplicationServices", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new ExceptionHandler(), log, provider, new NullWatchdog(), identity, Container })).ToList();
            // The same HTTP API service on a port of this test's own.
            var address = HttpApiTests.FreeLoopbackAddress();
            services[services.FindIndex(s => s is HttpApiService)] = new HttpApiService(Container, address);
            Bus = new ApplicationServiceBus(() => services, new ExceptionStrategies(), log);
            // As AgentInitializer.LoadServiceBus does: the network services get the log writer.
            GeoNetSensorNetworkService.RefreshGeoNetNetworkServices(Bus, log);
            Container.RegisterInstance<IApplicationServiceBus>(Bus);
            Bus.Initialize();
            Client = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri(address) };
        }

        /// <summary>
        /// Stops the services and the client (a later <see cref="Start"/> starts a new agent).
        /// </summary>
        public void Stop()
        {
            Client?.Dispose();
            Bus?.Dispose();
            Client = null;
            Bus = null;
        }

        public void Dispose()
        {
            foreach (var standIn in _standIns)
            {
                standIn.Kill();
                standIn.Dispose();
            }
            Stop();
            if (_proxied)
            {
                WebRequest.DefaultWebProxy = _savedProxy;
                Environment.SetEnvironmentVariable("http_proxy", null);
            }
        }

        /// <summary>
        /// Sends the agent's outside web requests through <paramref name="proxy"/> until Dispose
        /// (WebRequest takes the default proxy, HttpClient the environment's).
        /// </summary>
        public void UseWebProxy(string proxy)
        {
            if (!_proxied)
                _savedProxy = WebRequest.DefaultWebProxy;
            _proxied = true;
            WebRequest.DefaultWebProxy = new WebProxy(proxy);
            Environment.SetEnvironmentVariable("http_proxy", proxy);
        }

        /// <summary>
        /// Starts stubs/&lt;name&gt; under mono with the arguments ({0} the port) on the given port,
        /// or else on a free loopback port, waits for its first line and returns the port.
        /// </summary>
        public int StartStandIn(string name, string arguments, int port = 0)
        {
            if (port == 0)
                port = FreePort();
            // The stand-ins take readings on the clock's 10-minute marks; a test that counts them
            // starts clear of the next mark.
            var toMark = 600 - DateTime.UtcNow.TimeOfDay.TotalSeconds % 600;
            if (toMark < 45)
                Thread.Sleep(TimeSpan.FromSeconds(toMark + 1));
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", name, "bin", "Release", "net48", name + ".exe");
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" " + string.Format(arguments, port)) { UseShellExecute = false, RedirectStandardOutput = true });
            _standIns.Add(process);
            process.StandardOutput.ReadLine();
            return port;
        }

        public static int FreePort() => new Uri(HttpApiTests.FreeLoopbackAddress()).Port;

        public JToken Get(string path) => Read(Client.GetAsync(path).Result, path);

        public HttpResponseMessage Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return Client.SendAsync(request).Result;
        }

        /// <summary>
        /// The JSON of a successful answer (null for none); a failure answer fails the test.
        /// </summary>
        public static JToken Read(HttpResponseMessage answer, string path)
        {
            var text = answer.Content.ReadAsStringAsync().Result;
            Assert.True(answer.IsSuccessStatusCode, path + ": " + text);
            return text.Length == 0 || text == "null" ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Probes every half second until <paramref name="done"/> or the seconds are up, and
        /// returns the last value.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, Func<T, bool> done, int seconds = 120)
        {
            var stop = DateTime.UtcNow.AddSeconds(seconds);
            T value;
            while (!done(value = probe()) && DateTime.UtcNow < stop)
                Thread.Sleep(500);
            return value;
        }
    }
}
