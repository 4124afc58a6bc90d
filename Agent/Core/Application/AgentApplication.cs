/*
 * Wires up the agent from factories its host supplies and keeps the resulting service bus and
 * shutdown callback in static fields. Init creates the watchdog, exception handler and identity,
 * then the settings provider, which needs the identity. It makes that provider global and
 * initializes the log before loading and initializing the bus, which receives all these parts.
 * ShutDown disposes the bus and then runs the callback.
 */
using System;
using Agent.Core.Exceptions;
using Agent.Core.Logging;
using Agent.Core.Services;
using Agent.Core.Settings;

namespace Agent.Core.Application
{
    /// <summary>
    /// Starts the agent from the parts its host hands in, in the order they depend on each other,
    /// and shuts it down again.
    /// </summary>
    public static class AgentApplication
    {
        private const string ThisClassName = "Agent.Core.AgentApplication";

        private static IApplicationServiceBus _serviceBus;
        private static Action _onShutdown;

        public static void Init(IApplicationLog applicationLog,
            Func<ILogWriter, IApplicationWatchdog> createWatchdog,
            Func<ILogWriter, IExceptionHandler> createExceptionHandler,
            Func<ILogWriter, IAgentIdentity> loadIdentity,
            Func<ILogWriter, IAgentIdentity, ISettingsProvider> createSettingsProvider,
            Action<ISettingsProvider, IApplicationLog, IAgentIdentity> initApplicationLog,
            Func<IExceptionHandler, ILogWriter, ISettingsProvider, IAgentIdentity, IApplicationWatchdog, IApplicationServiceBus> loadServiceBus,
            Action onShutdown)
        {
            // Stored first, so ShutDown still has the callback if a later step throws.
            _onShutdown = onShutdown;
            var watchdog = createWatchdog(applicationLog);
            var exceptionHandler = createExceptionHandler(applicationLog);
            var identity = loadIdentity(applicationLog);
            var settingsProvider = createSettingsProvider(applicationLog, identity);
            // The provider is made global before the log is initialized and the bus is loaded, so
            // anything reading the global settings during those steps finds it.
            ApplicationSettings.SetGlobalSettingsProvider(settingsProvider);
            initApplicationLog(settingsProvider, applicationLog, identity);
            applicationLog.AddEntry(new LogEntry(MessageLevel.AppLifecycle, ThisClassName, "Agent " + identity.ID + " starting"));

            _serviceBus = loadServiceBus(exceptionHandler, applicationLog, settingsProvider, identity, watchdog);
            _serviceBus.Initialize();
            applicationLog.AddEntry(new LogEntry(MessageLevel.AppLifecycle, ThisClassName, "Agent started"));
        }

        public static void ShutDown()
        {
            ApplicationLog.UseGlobalLogger(MessageLevel.AppLifecycle, ThisClassName, "Agent stopping");
            // The fields are cleared after use, so calling ShutDown before Init or a second time
            // skips both the dispose and the callback.
            _serviceBus?.Dispose();
            _serviceBus = null;
            _onShutdown?.Invoke();
            _onShutdown = null;
        }
    }
}
