/*
 * Holds one set of repositories for sensor-network data, alerts and settings. The set is filled
 * either by opening SQLite-backed stores at a path or by passing in ready-made instances. Several
 * interfaces share one object: the sensor host repository serves both host info and readings, and
 * the network repository serves network, sensor, series-assignment and download data. Every getter
 * checks only the network repository before returning. CreateRepositoriesHolder gives back a new,
 * empty holder that shares this log writer.
 */
using System;
using Agent.Core.Alerts;
using Agent.Core.Alerts.Sqlite;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.Core.SensorNetworks.Sqlite;
using Agent.Core.Settings;
using Agent.Core.Settings.Sqlite;
using Agent.GeoNet;
using Agent.GeoNet.General;
using Agent.GeoNet.LC4;
using Agent.GeoNet.Sqlite;


namespace Agent.Windows.Service
{
    public class RepositoriesHolder : IRepositoriesHolder
    {
        private readonly ILogWriter _applicationLog;

        private IGeoNetSensorNetworkInfoRepository _networkInfoRepository;
        private ISensorHostInfoRepository _sensorHostInfoRepository;
        private ISensorHostReadingRepository _sensorHostReadingRepository;
        private ISensorHostAlertInfoRepository _sensorHostAlertInfoRepository;
        private IGeonetSensorInfoRepository _sensorInfoRepository;
        private IGeoNetSeriesAssignmentInfoRepository _seriesAssignmentInfoRepository;
        private IDownloadRepository _downloadRepository;
        private ISettingsProvider _settingsProvider;

        /// <summary>
        /// Only the log writer carries over; the new holder has no repositories, and its getters
        /// throw until it is filled.
        /// </summary>
        public IRepositoriesHolder CreateRepositoriesHolder()
        {
            return new RepositoriesHolder(_applicationLog);
        }

        public RepositoriesHolder(ILogWriter applicationLog)
        {
            _applicationLog = applicationLog;
        }

        public void CreateRepositoryInstances(string path)
        {
            // Each constructor here gets null as its first argument, where AgentInitializer passes
            // the agent identity; each store is initialized before it is assigned.
            var sensorHostRepository = new SqliteSensorHostRepository(null, _applicationLog, GeoNetFactory.SensorHostInfoFactory, path);
            sensorHostRepository.Initialize();
            _sensorHostReadingRepository = sensorHostRepository;
            _sensorHostInfoRepository = sensorHostRepository;

            // Must come after the sensor host repository, which it takes as a constructor
            // argument.
            var networkInfoRepository = new GeoNetSqliteNetworkRepository(null, _applicationLog, sensorHostRepository, path);
            networkInfoRepository.Initialize();
            _networkInfoRepository = networkInfoRepository;
            _sensorInfoRepository = networkInfoRepository;
            _seriesAssignmentInfoRepository = networkInfoRepository;
            _downloadRepository = networkInfoRepository;


            var sensorHostAlertInfoRepository = new SqliteAlertRepository(null, _applicationLog, path);
            sensorHostAlertInfoRepository.Initialize();
            _sensorHostAlertInfoRepository = sensorHostAlertInfoRepository;

            var settingsProvider = new SqliteSettingsProvider(null, _applicationLog, path);
            settingsProvider.Initialize();
            _settingsProvider = settingsProvider;
        }

        /// <summary>
        /// Any argument may be null; a null networkInfoRepository makes every getter throw, while
        /// other nulls are returned as they are.
        /// </summary>
        public  void SetRepositories(IGeoNetSensorNetworkInfoRepository networkInfoRepository, ISensorHostInfoRepository sensorHostInfoRepository, ISensorHostReadingRepository sensorHostReadingRepository, ISensorHostAlertInfoRepository sensorHostAlertInfoRepository, IGeonetSensorInfoRepository sensorInfoRepository, IGeoNetSeriesAssignmentInfoRepository seriesAssignmentInfoRepository, IDownloadRepository downloadRepository,  ISettingsProvider settingsProvider)
        {
            _networkInfoRepository = networkInfoRepository;
            _sensorHostInfoRepository = sensorHostInfoRepository;
            _sensorHostReadingRepository = sensorHostReadingRepository;
            _sensorHostAlertInfoRepository = sensorHostAlertInfoRepository;
            _sensorInfoRepository = sensorInfoRepository;
            _seriesAssignmentInfoRepository = seriesAssignmentInfoRepository;
            _downloadRepository = downloadRepository;
            _settingsProvider = settingsProvider;
        }

        public  IGeoNetSensorNetworkInfoRepository NetworkInfoRepository { get { CheckInit(); return _networkInfoRepository; } }
        public  IGeonetSensorInfoRepository SensorInfoRepository { get { CheckInit(); return _sensorInfoRepository; } }
        public  IGeoNetSeriesAssignmentInfoRepository SeriesAssignmentInfoRepository { get { CheckInit(); return _seriesAssignmentInfoRepository; } }
        public  ISensorHostInfoRepository SensorHostInfoRepository { get { CheckInit(); return _sensorHostInfoRepository; } }
        public  ISensorHostReadingRepository SensorHostReadingRepository { get { CheckInit(); return _sensorHostReadingRepository; } }
        public  ISensorHostAlertInfoRepository SensorHostAlertInfoRepository { get { CheckInit(); return _sensorHostAlertInfoRepository; } }
        public  IDownloadRepository DownloadRepository { get { CheckInit(); return _downloadRepository; } }
        public  ISettingsProvider SettingsProvider { get { CheckInit(); return _settingsProvider; } }
        /// <summary>
        /// Always false for this holder.
        /// </summary>
        public  bool Testing { get { return false;} }

        /// <summary>
        /// Only the network repository is tested, so a holder filled by SetRepositories with just
        /// that field set passes this check.
        /// </summary>
        private void CheckInit()
        {
            if (_networkInfoRepository == null)
                throw new ApplicationException("RepositoryHolder: not initialized.");
        }
    }
}
