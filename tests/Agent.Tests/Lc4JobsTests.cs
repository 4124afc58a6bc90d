/*
 * Tests the LC4 logger jobs under api/geonet/lc4s and the LC polling service against a logger
 * process that AgentHarness launches on a loopback port. The constructor creates a project and one
 * LC4 host from the route's default DTO, and every test works on that host; Call replaces {0} in a
 * route with the host's id and checks whether the request succeeded or failed as expected. Tests
 * read and change the host straight through the container's repositories, and open their own
 * GarveVioLC4Proxy to check what a job left on the logger. Log and PollNow chain the upload,
 * logging and download steps that the polling tests need.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Agent.Core.SensorNetworks;
using Agent.GeoNet;
using Agent.GeoNet.General;
using Agent.GeoNet.HttpApi.DTO;
using Agent.GeoNet.LC4;
using GarveVio.LC4.Proxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The LC4 jobs of api/geonet/lc4s and the LC polling service, on the services that
    /// LoadApplicationServices builds over a temporary directory, against the stand-in LC4 logger.
    /// </summary>
    public class Lc4JobsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-lc4-" + Guid.NewGuid().ToString("N"));
        private readonly AgentHarness _agent = new AgentHarness();
        private readonly Guid _host;
        private readonly LCSensorHostDto _dto;

        public Lc4JobsTests()
        {
            _agent.Start(_dir);

            // The stand-in LC4 (serial 4001, VW4_TH4) on a loopback port of this test's own.
            var port = _agent.StartStandIn("Loggers", "lc4=127.0.0.1:{0}");

            // The host as the lc4s default makes it, filled in and created through PUT lc4s.
            Call(HttpMethod.Put, "api/geonet/projects", new { Name = "Dam" });
            // Only the project created just above exists, so Single picks it.
            var projectId = (Guid)Get("api/geonet/projects").Single()["Id"];
            // The default DTO is filled in and sent back through PUT lc4s, so the host is built
            // exactly as a client would build it.
            _dto = JsonConvert.DeserializeObject<LCSensorHostDto>(Get($"api/geonet/lc4s/project/{projectId}/getdefaultlc4").ToString());
            _dto.Name = "lc4";
            // 4001 is the serial number the logger reports; the last test changes the configured
            // number to see a mismatch refused.
            _dto.SerialNumber = "4001";
            _dto.DeviceType = DeviceType.LC4_VW4_TH4.ToString();
            _dto.Connection = "127.0.0.1:" + port;
            // The answer body is the new host's id as JSON.
            _host = JsonConvert.DeserializeObject<Guid>(Call(HttpMethod.Put, "api/geonet/lc4s", _dto));
        }

        public void Dispose()
        {
            _agent.Dispose();
            Directory.Delete(_dir, true);
        }

        private JToken Get(string path)
        {
            return JToken.Parse(Call(HttpMethod.Get, path));
        }

        /// <summary>
        /// Calls an lc4s route of this test's host ({0}) and returns the answer's text; a failure
        /// answer fails the test unless <paramref name="fails"/>.
        /// </summary>
        private string Call(HttpMethod method, string path, object body = null, bool fails = false)
        {
            // {0} in the path becomes this test's host id, so routes can be written once.
            var answer = _agent.Send(method, string.Format(path, _host), body);
            var text = answer.Content.ReadAsStringAsync().Result;
            // The test fails whenever success and fails agree, and the message holds the path and
            // the answer's text.
            Assert.True(answer.IsSuccessStatusCode != fails, path + ": " + text);
            return text;
        }

        private string Put(string path) => Call(HttpMethod.Put, "api/geonet/lc4s/" + path);

        /// <summary>
        /// Expects a refusal and returns the Message field of the error body.
        /// </summary>
        private string Refused(string path) => (string)JToken.Parse(Call(HttpMethod.Put, "api/geonet/lc4s/" + path, fails: true))["Message"];

        private JToken Lc4(string path) => Get("api/geonet/lc4s/" + path);

        /// <summary>
        /// Reads the host from the repository and not over HTTP, so tests can see and change fields
        /// that the routes do not expose.
        /// </summary>
        private LCSensorHostInfo Host() => (LCSensorHostInfo)_agent.Container.Resolve<ISensorHostInfoRepository>().GetHostInfo(_host);

        /// <summary>
        /// The project's own proxy on the stand-in, to see what a job left on the logger.
        /// </summary>
        private GarveVioLC4Proxy Device() => new GarveVioLC4Proxy(Host(), Host().Connection, false, Guid.Empty);

        /// <summary>
        /// Uploads a 3 s scan interval, starts logging and waits for the logger's first arrays.
        /// </summary>
        private void Log()
        {
            var host = Host();
            host.LogInterval.SingleIntervalSeconds = 3;
            // The interval is saved straight to the repository before the upload, so the upload
            // carries the 3 s scan.
            _agent.Container.Resolve<ISensorHostInfoRepository>().UpsertHostInfo(host);
            Put("upload/{0}");
            Put("setlogging/{0}/true");
            // About 6.5 s of logging at 3 s gives the one to three arrays that the polling tests
            // allow for.
            Thread.Sleep(6500);
        }

        private JToken PollNow()
        {
            Put("pollnow/{0}");
            // Waits, with 10 as the limit, until the poll has finished, and returns that final
            // status.
            return AgentHarness.WaitFor(() => Lc4("pollstatus/{0}"), s => !(bool)s["IsPolling"], 10);
        }

        [Fact]
        public void ReadsTheLoggersDataAndSetsItsClock()
        {
            using (var device = Device())
                device.SetCurrentTime(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            var data = Lc4("lc4currentdata/{0}");
            // Setting the clock through the proxy gives settime a 2020 date to correct.
            Assert.Equal(new DateTime(2020, 1, 1), ((DateTime)data["lcRtc"]).Date);
            Assert.Equal(new[] { 2, 3, 0 }, data["firmwareVersion"].Select(v => (int)v));
            Put("settime/{0}");
            // LC4 clock times are compared with UTC now, within one minute either way.
            Assert.InRange((DateTime)Lc4("lc4currentdata/{0}")["lcRtc"], DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        [Fact]
        public void StartsAndStopsLoggingAndRefusesTheClockWhileLogging()
        {
            // The id is written first, since the logger is expected to be claimed before logging
            // starts.
            Put("setid/{0}");
            Put("setlogging/{0}/true");
            Assert.True((bool)Lc4("lc4currentdata/{0}")["logging"]);
            // While logging, settime is refused with a USERREMINDER message rather than changing
            // the clock.
            Assert.StartsWith("USERREMINDER Time cannot be set while LC4 is logging", Refused("settime/{0}"));
            Put("setlogging/{0}/false");
            Assert.False((bool)Lc4("lc4currentdata/{0}")["logging"]);
        }

        [Fact]
        public void SetsAndClearsTheIdThatCurrentDataChecks()
        {
            Put("setid/{0}");
            using (var device = Device())
                Assert.Equal(_host, device.GetId());
            Put("clearid/{0}");
            using (var device = Device())
                Assert.Equal(Guid.Empty, device.GetId());
            // A blank ID is this host's until a download record exists; then it is bad.
            Assert.Equal("match", (string)Lc4("lc4currentdata/{0}")["idStatus"]);
            _agent.Container.Resolve<IDownloadRepository>().UpsertDownloadInfo(new Download(_host));
            // Saving a download record for the host is enough to turn a blank id from match to
            // bad.
            Assert.Equal("bad", (string)Lc4("lc4currentdata/{0}")["idStatus"]);
        }

        [Fact]
        public void UploadsTheConfigurationOnceTheLoggerCarriesTheHostsId()
        {
            var host = Host();
            host.LogInterval.SingleIntervalSeconds = 90;
            host.PendingChanges = true;
            _agent.Container.Resolve<ISensorHostInfoRepository>().UpsertHostInfo(host);
            var sensors = _agent.Container.Resolve<IGeonetSensorInfoRepository>().GetSensorInfoForNode(_host);
            // Gage 2 and thermistor 3 are picked by channel number, so the uploaded type arrays
            // show exactly which slots changed.
            var gage2 = sensors.Single(s => s.MappingRawDataLocation.IsReading() && s.LCChannelNumber == 2).SensorInfoId;
            var therm3 = sensors.Single(s => s.MappingRawDataLocation.IsThermistor() && s.LCChannelNumber == 3).SensorInfoId;
            Call(HttpMethod.Put, "api/geonet/lc4s/lcsensortypes", new object[] { new { IsSensor = true, SensorId = gage2, SensorName = "4100" }, new { IsSensor = false, SensorId = therm3, ThermType = 2 } });
            Put("upload/{0}");
            using (var device = Device())
            {
                Assert.Equal(90, device.GetCommonData().ScanRate());
                Assert.Equal(_host, device.GetId());
                // Gage type 4100 on channel 2 shows up as 1 at index 1 and thermistor type 2 on
                // channel 3 at index 2, so channels are numbered from 1.
                Assert.Equal(new ushort[] { 0, 1, 0, 0 }, device.GageTypes.SensorTypes.Take(4));
                Assert.Equal(new ushort[] { 0, 0, 2, 0 }, device.ThermTypes.SensorTypes.Take(4));
            }
            // A successful upload clears both PendingChanges and NeverUploaded.
            Assert.False(Host().PendingChanges || Host().NeverUploaded);

            // A later upload finds another ID on the logger and writes nothing.
            using (var device = Device())
                device.SetID(Guid.NewGuid());
            host = Host();
            host.LogInterval.SingleIntervalSeconds = 30;
            host.PendingChanges = true;
            _agent.Container.Resolve<ISensorHostInfoRepository>().UpsertHostInfo(host);
            // The logger now carries another host's id, so the upload is refused, the change stays
            // pending and the logger keeps its 90 s scan.
            Assert.Contains("Agent host expected ID " + _host, Refused("upload/{0}"));
            Assert.True(Host().PendingChanges);
            using (var device = Device())
                Assert.Equal(90, device.GetCommonData().ScanRate());
        }

        [Fact]
        public void RunsTheDeviceCommandsAndTakesATestReading()
        {
            Put("setid/{0}");
            // logdebug answers with an empty JSON string.
            Assert.Equal("\"\"", Put("logdebug/{0}"));
            var series = Lc4("testreading/{0}");
            // Each of the four channels returns one test reading above 1000.
            Assert.Equal(4, series.Count(s => (string)s["Descriptor"]["Id"] == "Reading" && (double)s["History"].Single()["Data"] > 1000));
            Put("terminalmode/{0}");
            Put("resetlc/{0}");
            // resetlc leaves the logger not logging.
            Assert.False((bool)Lc4("lc4currentdata/{0}")["logging"]);
        }

        [Fact]
        public void PollsNowIntoLastAndDateRangeReadingsAndResetsThePointers()
        {
            Log();
            var status = PollNow();
            Assert.Equal("polling complete", (string)status["Message"]);
            var arrays = (int)status["LastReadArray"];
            Assert.InRange(arrays, 1, 3);
            var readings = Lc4("lastreadings/{0}").Where(s => (string)s["Descriptor"]["Id"] == "Reading").ToList();
            Assert.Equal(4, readings.Count);
            // Each of the four Reading series holds one point above 1000 for every array read.
            Assert.All(readings, s => Assert.Equal(arrays, s["History"].Count(p => (double?)p["Data"] > 1000)));
            // A date range starting in 2020 covers every array read, giving four points per array:
            // 2 arrays give 8 points.
            Assert.Equal(4 * arrays, Lc4("daterangereadings/{0}/2020-01-01")
                .Where(s => (string)s["Descriptor"]["Id"] == "Reading").Sum(s => s["History"].Count()));

            Put("setlogging/{0}/false");
            Put("pointerstoend/{0}");
            // pointerstoend sets the read pointer to 14489, and the logger then reports nothing
            // unread from array 14490 onwards.
            Assert.Equal(14489, (int)Lc4("pollstatus/{0}")["LastReadArray"]);
            using (var device = Device())
                Assert.Equal(0u, device.GetUnreadArraysCount(14490));
            Put("resetmemory/{0}");
            // resetmemory sets the pointer back to 0 and leaves the logger with nothing unread
            // from array 1.
            Assert.Equal(0, (int)Lc4("pollstatus/{0}")["LastReadArray"]);
            using (var device = Device())
                Assert.Equal(0u, device.GetUnreadArraysCount(1));
        }

        [Fact]
        public void MovesThePointersToTheEndBeforeTheFirstDownload()
        {
            Put("setid/{0}");
            // The same move works on a host that has never been downloaded.
            Put("pointerstoend/{0}");
            Assert.Equal(14489, (int)Lc4("pollstatus/{0}")["LastReadArray"]);
            using (var device = Device())
                Assert.Equal(0u, device.GetUnreadArraysCount(14490));
        }

        [Fact]
        public void PollsOnTheDownloadScheduleAndCancelsAQueuedPoll()
        {
            Log();
            var host = Host();
            // An interval of one minute, last completed an hour ago, makes the host overdue at the
            // next check.
            host.DownloadSchedule = new Schedule { ScheduleEnabled = true, ScheduleType = ScheduleType.INTERVAL, Interval = 1, Frequency = Frequency.MINUTE,
                BaseTime = DateTime.UtcNow.AddHours(-1), LastCompletionTime = DateTime.UtcNow.AddHours(-1) };
            _agent.Container.Resolve<ISensorHostInfoRepository>().UpsertHostInfo(host);
            var polling = _agent.Bus.GetService<LCPollingService>();
            // FireNow triggers the service's check without waiting for its timer, and the download
            // record it saves shows the poll ran.
            polling.FireNow();
            AgentHarness.WaitFor(() => _agent.Container.Resolve<IDownloadRepository>().GetDownloadInfo(_host), d => d != null, 10);
            Assert.InRange((int)Lc4("pollstatus/{0}")["LastReadArray"], 1, 3);

            // A host queued directly reports IsPolling until cancelpoll takes it out of the queue.
            polling.AddHostToPoll(_host);
            Assert.True((bool)Lc4("pollstatus/{0}")["IsPolling"]);
            Put("cancelpoll/{0}");
            Assert.False((bool)Lc4("pollstatus/{0}")["IsPolling"]);
        }

        [Fact]
        public void TheHostTypeOfTheDefaultIsTheOneItsReadersLookFor()
        {
            // nodes/{id} (getHost) and the project delete look the LC4 kind up under other names.
            Assert.Equal(_host, (Guid)Get("api/geonet/nodes/{0}")["HostId"]);
            var projectId = Host().ProjectId;
            Call(HttpMethod.Delete, "api/geonet/projects/" + projectId);
            Assert.Null(_agent.Container.Resolve<ISensorHostInfoRepository>().GetHostInfo(_host));
        }

        [Fact]
        public void UpdatesTheHostButNotItsTypeDeletesItAndRefusesALoggerWithAnotherSerialNumber()
        {
            _dto.HostId = _host;
            _dto.SerialNumber = "4002";
            // Changing the configured serial number through an update is accepted.
            Call(HttpMethod.Put, "api/geonet/lc4s", _dto);
            _dto.DeviceType = DeviceType.LC4_VW8.ToString();
            Assert.Contains("device type should never be changed", Call(HttpMethod.Put, "api/geonet/lc4s", _dto, fails: true));
            // A different device type is refused and the stored type stays unchanged.
            Assert.Equal(DeviceType.LC4_VW4_TH4.ToString(), Host().DeviceType);
            // setid checks the logger's serial number against the configured one before writing an
            // id.
            Assert.Contains("LC4 serial number '4001' does not match configured serial number '4002'", Refused("setid/{0}"));
            Call(HttpMethod.Delete, "api/geonet/lc4s/{0}");
            Assert.Null(_agent.Container.Resolve<ISensorHostInfoRepository>().GetHostInfo(_host));
        }
    }
}
