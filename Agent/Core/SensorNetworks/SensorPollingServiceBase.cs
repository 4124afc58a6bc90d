using System;
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.Services;
using Agent.Core.Settings;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// Base of a timed service that polls the hosts of sensor networks. Each host is read up to
    /// MaxPollAttempts times until a read does not throw; the last exception goes to
    /// HandleException and polling goes on with the next host.
    /// </summary>
    public abstract class SensorPollingServiceBase<THost> : TimerServiceBase
    {
        public bool OneShotDiscover = true;

        protected SensorPollingServiceBase(ISettingsProvider settingsProvider, ILogWriter logWriter, Action<Exception> handleException,
            IApplicationWatchdog applicationWatchdog, IApplicationSemaphoreService applicationSemaphoreService)
            : base(settingsProvider)
        {
            LogWriter = logWriter ?? throw new ArgumentNullException(nameof(logWriter));
            HandleException = handleException ?? throw new ArgumentNullException(nameof(handleException));
            ApplicationWatchdog = applicationWatchdog ?? throw new ArgumentNullException(nameof(applicationWatchdog));
            ApplicationSemaphoreService = applicationSemaphoreService ?? throw new ArgumentNullException(nameof(applicationSemaphoreService));
        }

        protected ILogWriter LogWriter { get; private set; }

        protected Action<Exception> HandleException { get; private set; }

        protected IApplicationWatchdog ApplicationWatchdog { get; private set; }

        protected IApplicationSemaphoreService ApplicationSemaphoreService { get; private set; }

        /// <summary>
        /// Used only when settings hold no MaxPollAttempts entry for this class.
        /// </summary>
        protected abstract int DefaultMaxPollAttempts { get; }

        protected abstract bool DefaultUseSameTimeForAllReadings { get; }

        private int MaxPollAttempts => int.Parse(SettingsProvider.GetSetting(ThisClassName, "MaxPollAttempts", DefaultMaxPollAttempts.ToString()));

        /// <summary>
        /// Reads each host in turn; the first one is told it is first.
        /// </summary>
        protected void PollSensorHosts(ISensorHostProxy<THost>[] sensorHosts)
        {
            var maxAttempts = Math.Max(1, MaxPollAttempts);
            for (var i = 0; i < sensorHosts.Length && !IsDisposed; i++)
            {
                for (var attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    try
                    {
                        sensorHosts[i].GetReading(i == 0);
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (attempt == maxAttempts)
                            HandleException(ex);
                    }
                }
                ApplicationWatchdog.BeatDog();
            }
        }
    }
}
