/*
 * Starts the agent: it first adds logging to the exception handler's default strategies, then
 * passes AgentApplication.Init a set of callbacks plus a shutdown hook. The callbacks set up
 * exception handling, identity, settings, log writers and the service bus. Their parameters show
 * how data flows: identity feeds the settings provider, settings and identity feed the log setup,
 * and all of them feed the service bus. Static stream fields hold an optional console redirect,
 * which the shutdown callback closes and undoes.
 */
using System;
using Agent.Core.Alerts.Sqlite;
using Agent.Core.Exceptions;
using Agent.Core.HttpApi;
using Agent.Core.Logging;
using Agent.Core.Logging.Sqlite;
using Agent.Core.Application;
using Agent.Core.SensorNetworks.Sqlite;
using Agent.Core.Services;
using Agent.Core.Settings;
using Agent.Core.Settings.Sqlite;
using Agent.GeoNet;
using Agent.GeoNet.LC4;
using Agent.GeoNet.Sqlite;
using System.Web.Http;
using Agent.Common;
using Unity;
using Agent.Windows.Common;

namespace Agent.Windows.Service
{
    public static partial class AgentInitializer
    {
        private const string ThisClassName = "Agent.Windows.Service.AgentInitializer";
        private static System.IO.FileStream ostrm;
        private static System.IO.StreamWriter writer;
        /// <summary>
        /// Captured when the class is first used, before any redirect, so shutdown can put the
        /// original console writer back.
        /// </summary>
        private static System.IO.TextWriter oldOut = Console.Out;

        public static void InitAgent(IExceptionHandler exceptionHandler)
        {
            var applicationLog = ApplicationLog.GetDefault(exceptionHandler);
            // Added before Init runs, so the logging strategy is already in the default list while
            // the callbacks below execute.
            ExceptionHandler.DefaultStrategies.Strategies.Add(new LoggingStrategy(applicationLog.AddEntry));
            // The watchdog callback always returns a NullWatchdog, and the exception-handler
            // callback ignores its log argument.
            AgentApplication.Init(applicationLog,
                log => new NullWatchdog(),
                log => InitExceptionHandler(exceptionHandler),
                InitAgentIdentity,
                InitSettingsProvider,
                InitApplicationLog,
                LoadServiceBus,
                OnAppShutdown);
        }

        private static IExceptionHandler InitExceptionHandler(IExceptionHandler exceptionHandler)
        {
            ExceptionHandler.HandleUnhandledAppDomainExceptions(new NullStrategy());

            LoggingStrategy.LogEntryModifiers.Add(new ExceptionAsWarningLogModifier<Core.Services.ServiceDisposeTimeoutException>());
            LoggingStrategy.LogEntryModifiers.Add(new ExceptionAsWarningLogModifier<Core.SensorNetworks.Exceptions.CommunicationsFailedException>());
            LoggingStrategy.LogEntryModifiers.Add(new ExceptionAsWarningLogModifier<Core.SensorNetworks.Exceptions.CommunicationErrorException>());
            LoggingStrategy.LogEntryModifiers.Add(new ExceptionAsWarningLogModifier<Core.SensorNetworks.Exceptions.SensorPollTimeoutException>());

            var strategies = ExceptionHandler.DefaultStrategies.Strategies;

            // Index 0 places this ahead of the logging strategy that InitAgent already added.
            strategies.Insert(0, new UnwrapTargetInvocationExceptionsStrategy());

            // The general strategy and each per-type watcher use the same pair of spans, 30
            // minutes and 1 hour; the five sensor-network exception types get their own watchers.
            var generalStrategy = new GeneralExceptionFloodStrategy(TimeSpan.FromMinutes(30), TimeSpan.FromHours(1));
            generalStrategy.FloodWatchers.Add(typeof(Core.SensorNetworks.Exceptions.CommunicationsFailedException), new ExceptionFloodWatcher(TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)));
            generalStrategy.FloodWatchers.Add(typeof(Core.SensorNetworks.Exceptions.CommunicationErrorException), new ExceptionFloodWatcher(TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)));
            generalStrategy.FloodWatchers.Add(typeof(Core.SensorNetworks.Exceptions.SensorPollTimeoutException), new ExceptionFloodWatcher(TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)));
            generalStrategy.FloodWatchers.Add(typeof(Core.SensorNetworks.Exceptions.UnhandledMessageException), new ExceptionFloodWatcher(TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)));
            generalStrategy.FloodWatchers.Add(typeof(Core.SensorNetworks.Exceptions.SQLiteConnectionException), new ExceptionFloodWatcher(TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)));
            // Inserting at 0 again gives the final order: flood strategy, unwrap strategy, then
            // the earlier strategies, including logging.
            strategies.Insert(0, generalStrategy);
            return exceptionHandler;
        }

        private static ISettingsProvider InitSettingsProvider(ILogWriter logWriter, IAgentIdentity agentIdentity)
        {
            var settingsProvider = new SqliteSettingsProvider(agentIdentity, logWriter, null);
            // Initialized before the version setting below is read or written.
            settingsProvider.Initialize();
            // If the read yields "1", the stored value becomes "2"; any other value is kept, and
            // nothing else changes here.
            if (settingsProvider.GetSetting("Agent.Windows.Service.DatabaseConverter","DatabaseVersionSetting","1") == "1")
            {
                settingsProvider.UpdateSetting("Agent.Windows.Service.DatabaseConverter", "DatabaseVersionSetting", "2");
            }
            return settingsProvider;
        }

        private static IAgentIdentity InitAgentIdentity(ILogWriter applicationLog)
        {
            // The identity folder sits under the machine-wide application data directory, in the
            // same vendor subfolder that EnableDebugLogging writes to.
            return AgentIdentity.Load(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Caltetix", "GeoNet Agent"));
        }

        private static void InitApplicationLog(ISettingsProvider settingsProvider, IApplicationLog applicationLog, IAgentIdentity agentIdentity)
        {
            string dataPath = agentIdentity.PathToAgentDataDirectory;
            // CreateDirectory does nothing when the folder already exists, so this can run on
            // every start.
            System.IO.Directory.CreateDirectory(dataPath);

            // Two writers are added: a plain text file in the data directory and a SQLite-backed
            // log; the repository is initialized before its writer is attached.
            applicationLog.LogWriters.Add(new TextFileLogWriter(System.IO.Path.Combine(dataPath, "agentLog.txt")));

            var sqliteLogRepository = new SqliteLogRepository(agentIdentity, applicationLog);
            sqliteLogRepository.Initialize();
            applicationLog.LogWriters.Add(new SqliteLogWriter(sqliteLogRepository));

            ApplicationLog.InitDefault(applicationLog, settingsProvider);
        }

        private static void OnAppShutdown()
        {
            // The writer is closed before the stream it wraps, and the console goes back to the
            // writer captured at class load.
            if (writer != null)
                writer.Close();
            if (ostrm != null)
            {
                ostrm.Close();
                Console.SetOut(oldOut);
            }
        }
        private static void EnableDebugLogging()
        {
            try
            {
                // OpenOrCreate keeps an existing file and starts writing at offset 0, over its old
                // content.
                ostrm = new System.IO.FileStream(@"C:\ProgramData\Caltetix\GeoNet Agent\Redirect.txt", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
                writer = new System.IO.StreamWriter(ostrm);
                // AutoFlush sends each console write to disk straight away, so output is kept even
                // if shutdown never closes the writer.
                writer.AutoFlush = true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot open Redirect.txt for writing");
                Console.WriteLine(e.Message);
                // On failure the console output stays as it was.
                return;
            }

            if (System.IO.Directory.Exists(@"C:\ProgramData\Caltetix\GeoNet Agent\"))
            {
                Console.SetOut(writer);
                
            }
        }
        private static IApplicationServiceBus LoadServiceBus(IExceptionHandler exceptionHandler, ILogWriter logWriter, ISettingsProvider settingsProvider, IAgentIdentity agentIdentity, IApplicationWatchdog watchdog)
        {

            //Set up the Dependancy Injection Container
            var unityDiContainer = new UnityContainer();

            // The lambda defers LoadApplicationServices, passing it the container created above,
            // so services are built when the bus calls the factory, not here.
            IApplicationServiceBus serviceBus = new ApplicationServiceBus(() => LoadApplicationServices(exceptionHandler, logWriter, settingsProvider, watchdog, agentIdentity,unityDiContainer), ExceptionHandler.DefaultStrategies, logWriter);

            // Writes the HTTP API address to the registry right after the bus is constructed.
            AfterServiceBusLoaded();

            ApplicationLog.SetGlobalLogger(logWriter);

            GeoNetSensorNetworkService.RefreshGeoNetNetworkServices(serviceBus, logWriter);
            // The variable's static type makes this register the bus as IApplicationServiceBus;
            // the registration only exists after this line, not while the bus constructor above
            // runs.
            unityDiContainer.RegisterInstance(serviceBus);
            return serviceBus;
        }

        private static void AfterServiceBusLoaded()
        {
            Windows.Common.WindowsService.WriteHttpApiAddressToRegistry(HttpApiService.HttpApiAddress);
        }

    }
}
