/*
 * Base of a timed service that records readings. It passes the settings provider to
 * TimerServiceBase, which runs the timer, and keeps its other dependencies for subclasses to use
 * in their timed work.
 */
using System;
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.Services;
using Agent.Core.Settings;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// Base of a timed service that writes the readings the network services gathered to the
    /// reading store.
    /// </summary>
    public abstract class SensorRecordingServiceBase : TimerServiceBase
    {
        /// <summary>
        /// Arguments are stored as they are given, null included. Only the settings provider is
        /// passed on to the base class.
        /// </summary>
        protected SensorRecordingServiceBase(
            ISettingsProvider settingsProvider,
            ILogWriter logWriter,
            Action<Exception> handleException,
            IApplicationWatchdog applicationWatchdog,
            IApplicationSemaphoreService applicationSemaphoreService,
            ISensorHostReadingRepository sensorHostReadingRepo)
            : base(settingsProvider)
        {
            LogWriter = logWriter;
            HandleException = handleException;
            ApplicationWatchdog = applicationWatchdog;
            ApplicationSemaphoreService = applicationSemaphoreService;
            SensorHostReadingRepo = sensorHostReadingRepo;
        }

        /// <summary>
        /// These are get-only, so they stay fixed once the constructor has run.
        /// </summary>
        protected ILogWriter LogWriter { get; }
        protected Action<Exception> HandleException { get; }
        protected IApplicationWatchdog ApplicationWatchdog { get; }
        protected IApplicationSemaphoreService ApplicationSemaphoreService { get; }
        protected ISensorHostReadingRepository SensorHostReadingRepo { get; }
    }
}
