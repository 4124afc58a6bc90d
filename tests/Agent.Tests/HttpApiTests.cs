using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Agent.Core.Exceptions;
using Agent.Core.HttpApi;
using Agent.Core.Misc;
using Agent.Core.Services;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace Agent.Tests
{
    public class HttpApiTests
    {
        /// <summary>
        /// A loopback address on a port that nothing listens on, so each test has its own.
        /// </summary>
        internal static string FreeLoopbackAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://localhost:" + port + "/";
        }

        [Fact]
        public void ServesTheWebClientAndTheTimezoneList()
        {
            var address = FreeLoopbackAddress();
            var service = new HttpApiService(new UnityContainer(), address);
            using (var bus = new ApplicationServiceBus(() => new IApplicationService[] { service }, new ExceptionStrategies(), null))
            using (var client = new HttpClient { BaseAddress = new Uri(address) })
            {
                bus.Initialize();

                var page = client.GetAsync("").Result;
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
                Assert.Contains("src=\"app.js\"", page.Content.ReadAsStringAsync().Result);

                var zones = JArray.Parse(client.GetStringAsync("api/geonet/timezones").Result);
                Assert.Equal(PortalTimeZoneUtil.OutputTimezones().Select(z => z.Id), zones.Select(z => (string)z["Id"]));
            }
        }
    }
}
