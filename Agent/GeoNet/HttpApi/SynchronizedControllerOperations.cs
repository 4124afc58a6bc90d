/*
 * Carries out network-level operations for the HTTP API against the sensor-network repositories.
 * It can delete a network with all its hosts and settings, dump a network's data to a ".transfer"
 * file, and save network settings from a NetworkInfoDto. Callers set the input properties
 * (SourceId, NetworkDto, DirectoryPath and the transfer flags) before calling an operation, then
 * read FilePath or ReturnStatus afterward. One instance therefore holds the state of one request
 * at a time. Each operation that changes network data ends by asking GeoNetSensorNetworkService to
 * refresh network services through the service bus.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Agent.Core;
using Agent.Core.Alerts;
using Agent.Core.Application;
using Agent.Core.SensorNetworks;
using Agent.Core.Services;
using Agent.Core.Settings;
using Agent.GeoNet.General;
using Agent.GeoNet.HttpApi.DTO;

namespace Agent.GeoNet.HttpApi
{
    public class SynchronizedControllerOperations
    {
        /// <summary>
        /// Result of DeleteNetwork, which is the only method that sets it.
        /// </summary>
        public enum Status
        {
            OK,
            NOTFOUND
        }

        private readonly IGeoNetSensorNetworkInfoRepository _geoNetworkInfoRepository;
        private readonly IApplicationServiceBus _serviceBus;

        private readonly Core.SensorNetworks.ISensorHostInfoRepository _geoNodeInfoRepository;
        private readonly IGeonetSensorInfoRepository _geoNetSensorInfoRepository;
        private readonly IGeoNetSeriesAssignmentInfoRepository _geoNetSeriesAssignmentInfoRepository;
        private readonly ISensorHostReadingRepository _geoNetReadingRepository;
        private readonly ISensorHostAlertInfoRepository _alertInfoRepository;
        private readonly ISettingsProvider _settingsProvider;
        private readonly IRepositoriesHolder _repositoriesHolder;
        private readonly IDownloadRepository _downloadRepository;
        private readonly IProjectRepository _projectRepository;

        /// <summary>
        /// Network id that DeleteNetwork and both dump paths act on; it must be set before those
        /// calls.
        /// </summary>
        public Guid SourceId { get; set; }
        public NetworkInfoDto NetworkDto { get; set; }
        public string DirectoryPath { get; set; }
        /// <summary>
        /// This flag and the three below are passed unchanged to GeoNetDBDumpLoad.Transfer, so they
        /// also shape the backup that DeleteNetwork writes.
        /// </summary>
        public bool IncludeReadings { get; set; }
        public bool AllLC2s { get; set; }
        public bool AllGateways { get; set; }
        public bool TransferOnlyNetworkSettings { get; set; }

        /// <summary>
        /// Path of the file written by the public DoNetworkDump.
        /// </summary>
        public string FilePath { get; set; }
        public Status ReturnStatus { get; set; }

        public SynchronizedControllerOperations( IGeoNetSensorNetworkInfoRepository geoNetworkInfoRepository,
            IApplicationServiceBus serviceBus, Core.SensorNetworks.ISensorHostInfoRepository geoNodeInfoRepository, IGeonetSensorInfoRepository geoNetSensorInfoRepository,
            IGeoNetSeriesAssignmentInfoRepository geoNetSeriesAssignmentInfoRepository, ISensorHostReadingRepository geoNetReadingRepository,
            ISensorHostAlertInfoRepository alertInfoRepository, ISettingsProvider settingsProvider, IRepositoriesHolder repositoriesHolder,
            IDownloadRepository downloadRepository, IProjectRepository projectRepository )
        {
            _geoNetworkInfoRepository = geoNetworkInfoRepository;
            _serviceBus = serviceBus;
            _geoNodeInfoRepository = geoNodeInfoRepository;
            _geoNetSensorInfoRepository = geoNetSensorInfoRepository;
            _geoNetSeriesAssignmentInfoRepository = geoNetSeriesAssignmentInfoRepository;
            _geoNetReadingRepository = geoNetReadingRepository;
            _alertInfoRepository = alertInfoRepository;
            _settingsProvider = settingsProvider;
            _repositoriesHolder = repositoriesHolder;
            _downloadRepository = downloadRepository;
            _projectRepository = projectRepository;

            // WriteNetwork and WriteNetworkTriggerDiscover dereference NetworkDto, so a caller
            // must assign it before calling either.
            NetworkDto = null;
        }

        public void DeleteNetwork()
        {
            // Because the lookup comes first, an unknown id only sets NOTFOUND and leaves all data
            // untouched.
            var networkInfo = _geoNetworkInfoRepository.GetNetworkInfo( SourceId );
            if ( networkInfo == null ) {
                ReturnStatus = Status.NOTFOUND;
                return;
            }

            // dump the database that's about to be deleted 
            if ( !_repositoriesHolder.Testing ) {
                // The backup is written before any row is removed, so if the dump throws, for
                // instance because the file already exists, nothing is deleted. CreateDirectory
                // does nothing when the folder already exists.
                var backupDir = Path.Combine( AgentIdentity.LoadedAgentDataDirectory, "DeletedNetworkBackups" );
                Directory.CreateDirectory( backupDir );
                DoNetworkDump( SourceId, backupDir );
            }

            // Scans the full host list for GeoNetSensorHostInfo entries whose NetworkId is this
            // network. The HashSet then drops repeated host ids, so each host is deleted once.
            var toDelete = _geoNodeInfoRepository.ReallyGetALLHostInfos().Where(h => h is GeoNetSensorHostInfo).Where(h => ((GeoNetSensorHostInfo)h).NetworkId == SourceId).Select(hi => hi.HostId).ToArray();
            foreach (var hostId in new System.Collections.Generic.HashSet<Guid>(toDelete)) {
                // Each host is removed through DeleteHost, which receives the download, host,
                // sensor, assignment and alert repositories.
                new DeleteHost( _downloadRepository, _geoNodeInfoRepository, _geoNetSensorInfoRepository, _geoNetSeriesAssignmentInfoRepository,
                                 _alertInfoRepository, hostId ).Delete();
            }

            // Network settings are stored under an owner name made from the network's serial
            // number, formatted in invariant culture. Every setting with that owner is removed.
            var owner = GeoNetSensorNetworkService.GenerateClassName( networkInfo.SerialNumber.ToString( CultureInfo.InvariantCulture ) );
            var settings = _settingsProvider.GetAllSettings().Where( s => s.Owner == owner );
            foreach ( var setting in settings ) {
                _settingsProvider.DeleteSetting( setting.Owner, setting.AppSetting );
            }

            // The network record goes last, after its hosts and settings. Services are then
            // refreshed so the running ones see that the network is gone.
            _geoNetworkInfoRepository.DeleteNetworkInfo( SourceId );
            GeoNetSensorNetworkService.RefreshGeoNetNetworkServices( _serviceBus );
            ReturnStatus = Status.OK;
        }

        /// <summary>
        /// Dumps SourceId into DirectoryPath and records the written path in FilePath.
        /// </summary>
        public void DoNetworkDump()
        {
            FilePath = DoNetworkDump( SourceId, DirectoryPath );
        }

        /// <summary>
        /// The source holder wraps this instance's live repositories. The destination holder
        /// creates new repositories inside the file at the built path, and GeoNetDBDumpLoad then
        /// copies data from source to destination. Transfer is given SourceId, Guid.Empty and the
        /// four flags.
        /// </summary>
        private string DoNetworkDump( Guid id, string directoryPath )
        {
            var srcRepositoriesHolder = _repositoriesHolder.CreateRepositoriesHolder();
            srcRepositoriesHolder.SetRepositories(_geoNetworkInfoRepository, _geoNodeInfoRepository, _geoNetReadingRepository,
                _alertInfoRepository, _geoNetSensorInfoRepository, _geoNetSeriesAssignmentInfoRepository, _downloadRepository,
                _settingsProvider);

            var destRepositoriesHolder = _repositoriesHolder.CreateRepositoriesHolder();
            var destinationFilePath = BuildDestinationFilePath( id, directoryPath );
            destRepositoriesHolder.CreateRepositoryInstances( destinationFilePath );
            new GeoNetDBDumpLoad( srcRepositoriesHolder, destRepositoriesHolder )
                .Transfer( SourceId, Guid.Empty, IncludeReadings, AllLC2s, AllGateways, TransferOnlyNetworkSettings );
            return destinationFilePath;
        }

        /// <summary>
        /// Chooses the file name from the network's name, falling back to a project with that id
        /// and then to a host. An id found in none of them throws.
        /// </summary>
        private string BuildDestinationFilePath( Guid id, string directoryPath )
        {
            var networkInfo = _geoNetworkInfoRepository.GetNetworkInfo( id );
            var hostInfo = _geoNodeInfoRepository.GetHostInfo( id );

            var project = _projectRepository.GetAllProjects().FirstOrDefault(p => p.Id == id);

            string name;
            if ( networkInfo != null ) {
                name = networkInfo.Name;
            } else if (project != null) {
                name = project.Name;
            } else {
                if (hostInfo == null) {
                    throw new ApplicationException(string.Format("BuildDestinationFilePath: ID '{0}' not found in database", id));
                }

                name = hostInfo.Name;
            }

            // Whitespace is stripped, so "North Slope A" becomes "NorthSlopeA". The local time
            // parts that follow are not zero-padded, so month 3 is written as 3, not 03.
            name = Regex.Replace( name, @"\s+", "" );
            var now = DateTime.Now;
            var destinationFilePath = Path.Combine( directoryPath, string.Format( "{0}-{1}-{2}-{3}-{4}-{5}-{6}.transfer", name, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second ) );
            // Two dumps of the same name within one second produce the same path. The second one
            // throws instead of overwriting the first.
            if ( new FileInfo( destinationFilePath ).Exists ) {
                throw new ApplicationException(string.Format("Database transfer file '{0}' already exists", destinationFilePath));
            }
            return destinationFilePath;
        }

        /// <summary>
        /// Passes the stored record for NetworkDto.NetworkId to BuildNetworkInfo along with the
        /// DTO; the record is null when none exists. The result is upserted, and services are
        /// refreshed with RefreshOnlyNetworkInfo.
        /// </summary>
        public void WriteNetwork()
        {
            var toUpdate = _geoNetworkInfoRepository.GetNetworkInfo( NetworkDto.NetworkId );
            var networkInfo = NetworkInfoDto.BuildNetworkInfo( NetworkDto, toUpdate );
            _geoNetworkInfoRepository.UpsertNetworkInfo( networkInfo );
            GeoNetSensorNetworkService.RefreshOnlyNetworkInfo( _serviceBus, networkInfo );
        }

        /// <summary>
        /// Saves exactly as WriteNetwork does; the only difference is that it refreshes with
        /// RefreshNetworkInfo instead of RefreshOnlyNetworkInfo.
        /// </summary>
        public void WriteNetworkTriggerDiscover()
        {
            var toUpdate = _geoNetworkInfoRepository.GetNetworkInfo( NetworkDto.NetworkId );
            var networkInfo = NetworkInfoDto.BuildNetworkInfo( NetworkDto, toUpdate );
            _geoNetworkInfoRepository.UpsertNetworkInfo( networkInfo );
            GeoNetSensorNetworkService.RefreshNetworkInfo( _serviceBus, networkInfo );
        }
    }
}
