/*
 * Defines an abstract base for timer-driven polling services, generic over a type derived from
 * ApiClasses.Logger.Logger. The constructor requires a log writer, an exception handler, a
 * watchdog and a semaphore service, and stores each one. Subclasses supply defaults for the
 * maximum number of poll attempts and for whether all readings share one time. The maximum number
 * of attempts is read from settings under this class's name. Initialization on the service bus is
 * passed to the timer base only when the service is enabled.
 */
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.Services;
using Agent.Core.Settings;
using System;

namespace Caltetix.Server
{
    public abstract class ApiPollingServiceBase<THostInfo> : TimerServiceBase where THostInfo : ApiClasses.Logger.Logger
    {
        /// <summary>
        /// A public mutable field that starts as true and can be changed by any caller.
        /// </summary>
        public bool OneShotDiscover = true;

        protected ApiPollingServiceBase(ISettingsProvider settingsProvider, ILogWriter logWriter, Action<Exception> handleException, IApplicationWatchdog applicationWatchdog, IApplicationSemaphoreService applicationSemaphoreService) : base(settingsProvider)
        {
            // The nested checks run in parameter order, so the exception names the first null
            // argument. For example, if both the watchdog and the semaphore service are null, the
            // exception names "applicationWatchdog".
            if (logWriter != null)
            {
                this.LogWriter = logWriter;
                if (handleException != null)
                {
                    this.HandleException = handleException;
                    if (applicationWatchdog != null)
                    {
                        this.ApplicationWatchdog = applicationWatchdog;
                        if (applicationSemaphoreService != null)
                        {
                            this.ApplicationSemaphoreService = applicationSemaphoreService;
                            // This is reached only when all four dependencies are non-null.
                            return;
                        }
                        throw new ArgumentNullException("applicationSemaphoreService");
                    }
                    else
                    {
                        throw new ArgumentNullException("applicationWatchdog");
                    }
                }
                else
                {
                    throw new ArgumentNullException("handleException");
                }
            }
            else
            {
                throw new ArgumentNullException("logWriter");
            }
        }

        protected ILogWriter LogWriter { get; private set; }

        protected Action<Exception> HandleException { get; private set; }

        protected IApplicationWatchdog ApplicationWatchdog { get; private set; }

        protected IApplicationSemaphoreService ApplicationSemaphoreService { get; private set; }

        protected abstract int DefaultMaxPollAttempts { get; }

        protected abstract bool DefaultUseSameTimeForAllReadings { get; }

        /// <summary>
        /// The setting is read and parsed again on every access. The default is passed as a string,
        /// so a fallback value goes through the same int.Parse call. A stored value that is not an
        /// integer throws FormatException.
        /// </summary>
        private int MaxPollAttempts => int.Parse(this.SettingsProvider.GetSetting(this.ThisClassName, "MaxPollAttempts", this.DefaultMaxPollAttempts.ToString()));

        protected override void ServiceBus_Initialized()
        {
            // When the service is disabled, the base initialization is skipped entirely.
            if (this.IsEnabled)
                base.ServiceBus_Initialized();
        }
    }
}
