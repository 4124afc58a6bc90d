/*
 * Opens the agent's host, network and alert repositories and builds the application services that
 * run on them. Each repository object is registered in the Unity container under several
 * interfaces, so anything resolved from the container gets the same instance the services here are
 * handed directly. Each repository is initialized before it is registered or passed on. The
 * returned services share one GlobalSemaphoreService and one exception callback.
 */
using System.Collections.Generic;
using Agent.Core.Alerts;
using Agent.Core.Alerts.Sqlite;
using Agent.Core.Application;
using Agent.Core.Exceptions;
using Agent.Core.HttpApi;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.Core.SensorNetworks.Sqlite;
using Agent.Core.Services;
using Agent.Core.Settings;
using Agent.GeoNet;
using Agent.GeoNet.General;
using Agent.GeoNet.LC4;
using Agent.GeoNet.Sqlite;
using GarveVio.Api;
using Unity;

namespace Agent.Windows.Service
{
    public static partial class AgentInitializer
    {
        /// <summary>
        /// Opens the agent's repositories, registers them in the container under every interface
        /// the services and controllers resolve, and returns the agent's services.
        /// </summary>
        private static IEnumerable<IApplicationService> LoadApplicationServices(IExceptionHandler exceptionHandler, ILogWriter logWriter,
            ISettingsProvider settingsProvider, IApplicationWatchdog watchdog, IAgentIdentity agentIdentity, UnityContainer container)
        {
            // The host repository is created first because the network repository takes it as a
            // constructor argument.
            var hosts = new SqliteSensorHostRepository(agentIdentity, logWriter, GeoNetFactory.SensorHostInfoFactory);
            hosts.Initialize();
            var networks = new GeoNetSqliteNetworkRepository(agentIdentity, logWriter, hosts);
            networks.Initialize();
            var alerts = new SqliteAlertRepository(agentIdentity, logWriter, null);
            alerts.Initialize();

            // All registrations finish before the service array is built. The container therefore
            // already holds every repository when it is passed to UnityDependencyResolver and
            // HttpApiService.
            container.RegisterInstance<ILogWriter>(logWriter);
            container.RegisterInstance<ISettingsProvider>(settingsProvider);
            container.RegisterInstance<ISensorHostInfoRepository>(hosts);
            container.RegisterInstance<ISensorHostReadingRepository>(hosts);
            container.RegisterInstance<IObservationRepository>(hosts);
            container.RegisterInstance<IGeoNetSensorNetworkInfoRepository>(networks);
            container.RegisterInstance<IGeonetSensorInfoRepository>(networks);
            container.RegisterInstance<IGeoNetSeriesAssignmentInfoRepository>(networks);
            container.RegisterInstance<IProjectRepository>(networks);
            container.RegisterInstance<IDownloadRepository>(networks);
            container.RegisterInstance<ISensorHostAlertInfoRepository>(alerts);
            container.RegisterInstance<ISensorHostFaultRepository>(alerts);
            container.RegisterInstance<IRepositoriesHolder>(new RepositoriesHolder(logWriter));

            // This one semaphore is both returned as a service and passed to the three polling and
            // recording services, which therefore share it.
            var semaphore = new GlobalSemaphoreService();
            // The handler is converted to a delegate once, so every service that takes it gets the
            // same delegate bound to this exceptionHandler.
            System.Action<System.Exception> handleException = exceptionHandler.HandleException;
            return new IApplicationService[]
            {
                new UnityDependencyResolver(container),
                semaphore,
                new GeoNetSensorPollingService(settingsProvider, logWriter, handleException, watchdog, semaphore, networks),
                new GeoNetSensorRecordingService(settingsProvider, logWriter, handleException, watchdog, semaphore, hosts),
                new LCPollingService(settingsProvider, logWriter, handleException, watchdog, semaphore, networks, networks, hosts, hosts, networks, networks),
                new GeoNetExportService(settingsProvider, logWriter, networks),
                new LCExportService(settingsProvider, logWriter, hosts, networks),
                new HttpApiService(container)
            };
        }
    }
}
