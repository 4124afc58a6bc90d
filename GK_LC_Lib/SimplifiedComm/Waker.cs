using System;
using System.Threading;
using Agent.Core.Logging;

namespace GK_LC_Lib.SimplifiedComm
{
    public class Waker
    {
        /// <summary>
        /// Per-attempt wait for an asterisk after sending a CR.
        /// </summary>
        public static int TimeoutMS = 500;
        /// <summary>
        /// A send within the last 2 seconds is taken as proof the device is still awake and skips
        /// the CR exchange.
        /// </summary>
        private const int MaxSecondsSinceLastSend = 2;
        private DateTime _lastSendUTC;
        private readonly ILC2Transport _transport;
        private Timer _timer;
        private bool _gotAsterisk;
        private bool _gotSomeData;
        private readonly ManualResetEvent _doneEvent = new ManualResetEvent(false);
        /// <summary>
        /// Used when VerifyAwake gets zero or a negative value, as from the interface default of
        /// -1.
        /// </summary>
        private const int MaxWakeupSeconds = 45;
        public static UInt64 DrainCount { get; private set; } = 0;

        /// <summary>
        /// This class just tries to wake up an LC2 if it is asleep.
        /// </summary>
        /// <param name="transport">How to send and received data</param>
        public Waker(ILC2Transport transport)
        {
            _lastSendUTC = DateTime.MinValue;
            _transport = transport;
            _timer = new Timer(AwakeTimer, null, -1, -1);
        }

        public void Cleanup()
        {
            if (_timer != null)
            {
                var tmpTimer = _timer;
                _timer = null;
                tmpTimer.Dispose();
            }
            // Releases any thread waiting in TrytoWakeLC2Up; its loop then sees a null timer and
            // returns.
            _doneEvent.Set();
        }
        /// <summary>
        /// This will wake the LC2 up if it's not awake.  It does this by both checking a timer, and
        /// sending a CR and seeing if it got an asterisk.
        /// </summary>
        /// <param name="maxSeconds"></param>
        public void VerifyAwake(int maxSeconds)
        {
            maxSeconds = maxSeconds <= 0 ? MaxWakeupSeconds : maxSeconds;
            // If we sent something fairly recently, LC2 is  probably awake.
            if (DateTime.UtcNow.Subtract(_lastSendUTC).TotalSeconds <= MaxSecondsSinceLastSend)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, "Waker: LC2 should already be awake");
                return;
            }
            _transport.DataReceivedEvent += GotData;
            try
            {
                TrytoWakeLC2Up(maxSeconds);
            }
            finally
            {
                _transport.DataReceivedEvent -= GotData;
            }
        }

        public void LC2IsAwake()
        {
            _lastSendUTC = DateTime.UtcNow;
        }

        public void LC2IsAsleep()
        {
            _lastSendUTC = DateTime.MinValue;
        }

        private void TrytoWakeLC2Up(int maxSeconds)
        {
            ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, "Waker: Trying to wake LC2 up");
            var startTime = DateTime.Now;
            // Each loop sends one CR and waits up to TimeoutMS; with 500 ms and 45 s that is about
            // 90 tries before the exception.
            while (DateTime.Now.Subtract(startTime).TotalSeconds < maxSeconds)
            {
                _timer?.Change(TimeoutMS, TimeoutMS);
                // A null timer means Cleanup ran, so the wake attempt stops quietly.
                if (_timer == null)
                {
                    return;
                }
                _gotAsterisk = false;
                _doneEvent.Reset();

                _transport.Send("\r");

                _doneEvent.WaitOne();
                if (_timer != null)
                {
                    _timer.Change(-1, -1);
                }
                if (_gotAsterisk)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, "Got asterisk");
                    // After the asterisk, further replies to earlier CRs may still arrive and are
                    // waited out before the real command.
                    DrainOldData();
                    return;
                }
            }
            throw new ApplicationException("Unable to wake LC2");
        }

        private void AwakeTimer(object state)
        {
            _doneEvent.Set();
        }

        private void GotData(object source, string data)
        {
            ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, "Waker GotData: '" + data + "'");
            _gotSomeData = true;
            _gotAsterisk |= data.Contains("*");
            if (_gotAsterisk)
            {
                _doneEvent.Set();
            }
        }

        /// <summary>
        /// This will make sure we get rid of any leftover data waiting to
        /// be written to the LC2 before we try and write our command.
        /// </summary>
        private void DrainOldData()
        {
            // Waits in 50 ms steps until one passes with no data, at most 100 steps, about 5
            // seconds.
            for (int i = 0; i < 100; i++)
            {
                _gotSomeData = false;
                Thread.Sleep(50);
                if (_gotSomeData == false)
                {
                    break;
                }
                DrainCount++;
            }
        }
    }
}
