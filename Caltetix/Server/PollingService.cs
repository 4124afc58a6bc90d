/*
 * Runs a timer-driven polling service over Logger sensors on top of the shared base class. The
 * service enables itself when constructed, fires its first tick as soon as initialization
 * completes, and then ticks every 10 seconds by default, with each tick writing one info entry to
 * the log. Its defaults allow one poll attempt and give each reading its own time.
 */
using System;

using Agent.Core.Settings;
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;

using ProtocolHelper.TCP;

using Caltetix.Server.Exceptions;
using Caltetix.Server.ApiClasses.DataSeries;
using Caltetix.Server.ApiClasses.Logger;

namespace Caltetix.Server
{
    public class PollingService : SensorPollingServiceBase<Logger>
    {
        public PollingService(
            ISettingsProvider settingsProvider, 
            ILogWriter logWriter, 
            Action<Exception> handleException,
            IApplicationWatchdog applicationWatchdog,
            IApplicationSemaphoreService applicationSemaphoreService
        ) : base(
            settingsProvider, 
            logWriter, 
            handleException, 
            applicationWatchdog,
            applicationSemaphoreService
        )
        {
            base.IsEnabled = true;
        }

        protected override void ServiceBus_InitializedComplete()
        {
            // Instantly start first iteration.
            // This way we don't have to wait for the polling interval to exceed before the service starts doing something.
            FireTimerNow();

            base.ServiceBus_InitializedComplete();
        }

		public override string ThisClassName
		{
		    get { return "PollingService"; }
		}

        protected override int DefaultTimerIntervalMilliseconds
        {
            get
            {
                // 10000 milliseconds is 10 seconds between ticks.
                return 10000;
            }
        }

        protected override void DoWorkOnTimer()
        {
            // Each tick only records this log entry; no host is contacted here.
            base.LogWriter.AddEntry(new LogEntry(MessageLevel.Info, ThisClassName, "Polling api hosts"));
        }

        protected override int DefaultMaxPollAttempts
        {
            get
            {
                return 1;
            }
        }

        protected override bool DefaultUseSameTimeForAllReadings
        {
            get
            {
                // Client Devices, event collectors, etc. all have synchronized clocks
                return false;
            }
        }
        protected void PollSensorNetworks()
        {
        }
    }
}
