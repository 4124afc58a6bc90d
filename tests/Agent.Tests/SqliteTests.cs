/*
 * Tests the SQLite settings, alert and sensor host repositories, and the holder that opens all of
 * them on one file. xUnit builds a new instance for each test. The constructor therefore loads an
 * agent identity in a fresh temporary directory, and Dispose deletes that directory together with
 * every file the repositories created. The test that replaces the global settings provider
 * restores the previous one in finally.
 */
using System;
using System.IO;
using System.Linq;
using Agent.Core.Alerts;
using Agent.Core.Alerts.Sqlite;
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.Core.SensorNetworks.Sqlite;
using Agent.Core.Settings;
using Agent.Core.Settings.Sqlite;
using Agent.GeoNet;
using Agent.GeoNet.General;
using Agent.GeoNet.LC4;
using Agent.Windows.Service;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The SQLite repositories, each on the files of an agent in its own temporary directory. The
    /// collection keeps tests that set the global settings provider from running at once.
    /// </summary>
    [Collection("GlobalSettingsProvider")]
    public class SqliteTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps the files of each test apart.
        /// </summary>
        private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "agent-sqlite-" + Guid.NewGuid());
        private readonly ILogWriter _log = new InMemoryLogWriter(100);
        private readonly IAgentIdentity _identity;

        public SqliteTests()
        {
            _identity = AgentIdentity.Load(_dataDirectory);
        }

        public void Dispose()
        {
            Directory.Delete(_dataDirectory, true);
        }

        [Fact]
        public void SettingIsReadWithItsDefaultThenUpdatedAndKeptAcrossRestarts()
        {
            var settings = new SqliteSettingsProvider(_identity, _log, null);
            settings.Initialize();
            // A setting that is not stored yields the supplied default.
            Assert.Equal("1", settings.GetSetting("Agent.Windows.Service.DatabaseConverter", "DatabaseVersionSetting", "1"));
            // UpdateSetting also stores a setting that did not exist yet; the restart below finds
            // two settings.
            settings.UpdateSetting("Agent.Windows.Service.DatabaseConverter", "DatabaseVersionSetting", "2");
            settings.UpsertSetting("Agent.Core.Logging.MessageLevelLogFilter", "IsEnabled", "false");

            // A restart loads the same identity and so the same settings file.
            var restarted = new SqliteSettingsProvider(AgentIdentity.Load(_dataDirectory), _log, null);
            restarted.Initialize();
            Assert.Equal("2", restarted.GetSetting("Agent.Windows.Service.DatabaseConverter", "DatabaseVersionSetting", "1"));
            var all = restarted.GetAllSettings();
            Assert.Equal(2, all.Length);
            // The value "false" is kept with its type, so its serialized form names Boolean.
            Assert.Contains("\"Boolean\"", all.Single(s => s.AppSetting == "IsEnabled").Serialized);

            restarted.DeleteSetting("Agent.Core.Logging.MessageLevelLogFilter", "IsEnabled");
            // After the delete, the default is returned again.
            Assert.Equal("true", restarted.GetSetting("Agent.Core.Logging.MessageLevelLogFilter", "IsEnabled", "true"));
            restarted.UpdateSetting("Agent", "DefaultApiUrl", "http://127.0.0.1/");
            Assert.Equal("http://127.0.0.1/", restarted.GetSetting("Agent", "DefaultApiUrl", null));
        }

        [Fact]
        public void AlertAndItsFaultsAreUpsertedCountedAndDeleted()
        {
            var repository = new SqliteAlertRepository(_identity, _log);
            repository.Initialize();
            var sensorId = Guid.NewGuid();
            var alert = new SensorHostAlertInfo().InstantiateByType(AlertType.MaxThreshold);
            alert.SensorInfoId = sensorId;
            alert.Value = 5;
            // A second upsert with the same AlertInfoId replaces the stored row instead of adding
            // one, leaving value 7.
            repository.UpsertAlertInfo(alert);
            alert.Value = 7;
            repository.UpsertAlertInfo(alert);

            var stored = repository.GetAlertInfos(sensorId).Single();
            Assert.Equal(alert.AlertInfoId, stored.AlertInfoId);
            Assert.Equal(7, stored.Value);

            var time = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            // Faults at the same tick for the same alert replace each other, so "again" takes the
            // place of "first". The fault an hour later adds a second row, for a count of 2.
            repository.UpsertFaultInfo(new SensorHostFaultInfo { Message = "first" }, time.Ticks, null, alert.AlertInfoId);
            repository.UpsertFaultInfo(new SensorHostFaultInfo { Message = "again" }, time.Ticks, null, alert.AlertInfoId);
            repository.UpsertFaultInfo(new SensorHostFaultInfo { Message = "later" }, time.AddHours(1).Ticks, null, alert.AlertInfoId);
            Assert.Equal(2UL, repository.GetCountFaults(alert));
            // A one-minute window starting at time holds only the fault stored at time itself.
            Assert.Equal("again", repository.GetFaultInfos(alert.AlertInfoId, sensorId, time, time.AddMinutes(1)).Single().Message);
            // An unknown sensor id matches no fault, even in a window that covers both.
            Assert.Empty(repository.GetFaultInfos(alert.AlertInfoId, Guid.NewGuid(), time, time.AddHours(1)));

            // The alert and its faults are deleted by separate calls.
            repository.DeleteAlertInfo(alert.AlertInfoId);
            repository.DeleteFaultInfos(alert.AlertInfoId);
            Assert.Null(repository.GetAlertInfo(alert.AlertInfoId));
            Assert.Equal(0UL, repository.GetCountFaults(alert));
        }

        [Fact]
        public void HostsAndReadingsAreStoredAndReadBack()
        {
            // The factory rebuilds stored rows as their concrete host types, which the IsType
            // checks below depend on.
            var repository = new SqliteSensorHostRepository(_identity, _log, GeoNetFactory.SensorHostInfoFactory);
            repository.Initialize();
            var logger = new LCSensorHostInfo { HostId = Guid.NewGuid(), Name = "lc", HostType = HostType.LC4.ToString(), DeviceType = "LC4" };
            var node = new GeoNetSensorHostInfo { HostId = Guid.NewGuid(), Name = "node", HostType = HostType.Geonet.ToString(), HostSubType = "1234", DeviceType = "T3" };
            repository.UpsertHostInfos(new ISensorHostInfo[] { logger, node });
            logger.Name = "renamed";
            // Upserting a host that is already stored updates it in place, so a single LC4 host
            // remains, with the new name.
            repository.UpsertHostInfo(logger);

            Assert.Equal("renamed", Assert.IsType<LCSensorHostInfo>(repository.GetHostInfos(HostType.LC4.ToString()).Single()).Name);
            Assert.IsType<GeoNetSensorHostInfo>(repository.GetHostInfo(node.HostId));
            // Hosts can also be found by type together with subtype.
            Assert.Equal(node.HostId, repository.GetHostInfos(HostType.GeoNet.ToString(), "1234").Single().HostId);

            var start = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            // Four hourly readings with battery 0 to 3; the next upsert at hour 1 replaces battery
            // 1 with 9.
            repository.UpsertReadings(Enumerable.Range(0, 4).Select(i =>
                new LCDataReading { HostId = logger.HostId, Time = start.AddHours(i), Battery = i }));
            repository.UpsertReadings(new[] { new LCDataReading { HostId = logger.HostId, Time = start.AddHours(1), Battery = 9 } });
            // The range from hour 1 to hour 2 includes both bounds here, giving batteries 9 and 2
            // in time order.
            var readings = repository.GetReadingsList<LCDataReading>(logger.HostId, start.AddHours(1), start.AddHours(2), true);
            Assert.Equal(new float?[] { 9, 2 }, readings.Select(r => r.Battery));

            // Deleting a host deletes its readings with it.
            repository.DeleteHostInfo(logger.HostId);
            Assert.Null(repository.GetHostInfo(logger.HostId));
            // A query over all time finds nothing once the host is gone.
            Assert.Empty(repository.GetReadingsList<LCDataReading>(logger.HostId, DateTime.MinValue, DateTime.MaxValue, true));
        }

        [Fact]
        public void RepositoriesShareOneNewFileAndGeoNetConversionsRun()
        {
            var settings = new SqliteSettingsProvider(_identity, _log, null);
            settings.Initialize();
            var previous = ApplicationSettings.GetGlobalSettingsProvider();
            // RepositoriesHolder runs with the SQLite settings provider as the global one.
            ApplicationSettings.SetGlobalSettingsProvider(settings);
            try
            {
                var path = Path.Combine(_dataDirectory, "transfer.db");
                var holder = new RepositoriesHolder(_log);
                // Opening a new file creates the repositories on it and runs the GeoNet
                // conversions, which bring the network version to 11.
                holder.CreateRepositoryInstances(path);

                Assert.Equal(11, holder.NetworkInfoRepository.GetVersion());
                // The holder's settings provider reads back what it wrote to the new file.
                holder.SettingsProvider.UpsertSetting("owner", "name", "value");
                Assert.Equal("value", holder.SettingsProvider.GetSetting("owner", "name", null));
                Assert.Empty(holder.SensorHostAlertInfoRepository.GetAllAlertInfos());
                Assert.Empty(holder.SensorHostInfoRepository.GetAllButDeletedHostInfos());

                // A second start on the same file finds nothing left to convert.
                holder.CreateRepositoryInstances(path);
                Assert.Equal(11, holder.NetworkInfoRepository.GetVersion());
            }
            finally
            {
                ApplicationSettings.SetGlobalSettingsProvider(previous);
            }
        }
    }
}
