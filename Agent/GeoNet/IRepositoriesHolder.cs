/*
 * Declares a container that exposes one repository of each kind, plus a settings provider, through
 * read-only properties. Instances can be built from a path with CreateRepositoryInstances or
 * handed over together through SetRepositories, and CreateRepositoriesHolder returns another
 * holder of the same interface.
 */
using Agent.Core.Alerts;
using Agent.Core.Settings;
using Agent.GeoNet.General;

namespace Agent.GeoNet {
    public interface IRepositoriesHolder {

        IRepositoriesHolder CreateRepositoriesHolder();

        void CreateRepositoryInstances(string path);

        /// <summary>
        /// Takes all eight dependencies in one call, one for each property below apart from
        /// Testing.
        /// </summary>
        void SetRepositories(
            IGeoNetSensorNetworkInfoRepository networkInfoRepository,
            Core.SensorNetworks.ISensorHostInfoRepository sensorHostInfoRepository,
            Core.SensorNetworks.ISensorHostReadingRepository sensorHostReadingRepository,
            ISensorHostAlertInfoRepository sensorHostAlertInfoRepository,
            IGeonetSensorInfoRepository sensorInfoRepository,
            IGeoNetSeriesAssignmentInfoRepository seriesAssignmentInfoRepository,
            IDownloadRepository downloadRepository,
            ISettingsProvider settingsProvider);

        IGeoNetSensorNetworkInfoRepository NetworkInfoRepository { get; }

        Core.SensorNetworks.ISensorHostInfoRepository SensorHostInfoRepository { get; }

        Core.SensorNetworks.ISensorHostReadingRepository SensorHostReadingRepository { get; }

        ISensorHostAlertInfoRepository SensorHostAlertInfoRepository { get; }

        IGeonetSensorInfoRepository SensorInfoRepository { get; }

        IGeoNetSeriesAssignmentInfoRepository SeriesAssignmentInfoRepository { get; }

        IDownloadRepository DownloadRepository { get; }

        ISettingsProvider SettingsProvider { get; }

        /// <summary>
        /// Only a getter is declared, so no member of this interface sets the flag.
        /// </summary>
        bool Testing { get; }

    }
}
