using System;
using System.Threading;
using Agent.Core.Logging;
using Agent.Core.Settings;

namespace Agent.Core.Services
{
    /// <summary>
    /// Base of a service that does its work on a timer. The timer starts when the service bus
    /// initializes the service, with the period of the setting TimerIntervalMilliseconds (owner
    /// ThisClassName). A tick does nothing while the service is disabled or while the work of an
    /// earlier tick is still running; an exception from the work is logged.
    /// </summary>
    public abstract class TimerServiceBase : ApplicationServiceBase
    {
        private readonly object _workLock = new object();
        private readonly object _timerLock = new object();
        private Timer _timer;

        protected TimerServiceBase(ISettingsProvider settingsProvider)
        {
            SettingsProvider = settingsProvider;
        }

        protected ISettingsProvider SettingsProvider { get; }

        public bool IsEnabled { get; set; }

        protected abstract int DefaultTimerIntervalMilliseconds { get; }

        protected abstract void DoWorkOnTimer();

        /// <summary>
        /// Read from the settings on each use.
        /// </summary>
        protected int TimerIntervalSetting =>
            int.Parse(SettingsProvider.GetSetting(ThisClassName, "TimerIntervalMilliseconds", DefaultTimerIntervalMilliseconds.ToString()));

        /// <summary>
        /// The period the timer runs with; 0 until it is started.
        /// </summary>
        protected int CurrentTimerPeriod { get; private set; }

        protected override void ServiceBus_Initialized()
        {
            var interval = TimerIntervalSetting;
            ResetTimerInterval(interval, interval);
        }

        /// <summary>
        /// Runs the next tick now; the period stays. Does nothing before the timer is started.
        /// </summary>
        protected void FireTimerNow()
        {
            lock (_timerLock)
            {
                _timer?.Change(0, CurrentTimerPeriod);
            }
        }

        protected void ResetTimerInterval(int dueTimeMilliseconds, int periodMilliseconds)
        {
            lock (_timerLock)
            {
                if (IsDisposed)
                    return;
                CurrentTimerPeriod = periodMilliseconds;
                if (_timer == null)
                    _timer = new Timer(OnTimer, null, dueTimeMilliseconds, periodMilliseconds);
                else
                    _timer.Change(dueTimeMilliseconds, periodMilliseconds);
            }
        }

        private void OnTimer(object state)
        {
            if (IsDisposed || !IsEnabled || !Monitor.TryEnter(_workLock))
                return;
            try
            {
                DoWorkOnTimer();
            }
            catch (Exception ex)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, ThisClassName, ex.ToString());
            }
            finally
            {
                Monitor.Exit(_workLock);
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (_timerLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
            base.Dispose(disposing);
        }
    }
}
