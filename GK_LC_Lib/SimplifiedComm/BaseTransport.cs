using System;
using System.Threading;

using GK_LC_Lib.SimplifiedComm;
using Agent.Core.Logging;

namespace GK_LC_Lib.SimplifiedComm {

    public abstract class BaseTransport : ILC2Transport {

        protected Waker _waker;

        public abstract void Open();
        public abstract void Close();
        public abstract void Send(string message);

        public static int NumberOfOpens = 0;
        public static TimeSpan TotalTimeOfOpens = new TimeSpan(0);
        public static int NumberOfCloses = 0;
        public static TimeSpan TotalTimeOfCloses = new TimeSpan(0);

        public event EventHandler<string> DataReceivedEvent;

        public void Dispose() {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // The waker is cleaned up before Close so it stops using the link before the link
                // is shut.
                _waker?.Cleanup();
                Close();
            }
        }

        public void VerifyAwake(int maxSeconds = -1) {
            _waker?.VerifyAwake(maxSeconds);
        }

        public void LC2IsAsleep() {
            _waker?.LC2IsAsleep();
        }

        public void LC2IsAwake() {
            _waker?.LC2IsAwake();
        }

        public delegate void Sender(string message);

        protected void BaseDataReceivedHandler(string data) {
            EventHandler<string> handler = DataReceivedEvent;
            // Empty data and missing subscribers are ignored. The handler is copied locally so an
            // unsubscribe between the check and the call cannot cause a null call.
            if (!string.IsNullOrEmpty(data) && handler != null) {
                handler(this, data);
            }
        }

        #region Send methods
        protected void Send(string message, Sender sender) {
            ApplicationLog.UseGlobalLogger(MessageLevel.Main_Menu_Items,
                "SendToLC2Logger", string.Format("'{0}'", message.TrimEnd(new char[] { '\r' })));

            // Messages of up to 4 characters go out in one write.
            if (message.Length <= 4) {
                sender(message);
            } else {
                //-- Wrote weird slow code because noticed a high rate of problems 
                //-- with long commands (such as fast CC beacon) into the LC2

                //-- NOTE: must be a slow enough mechanism to collect ACKs slowly
                //-- 5.1->5.16 added wait delays and polling of CR
                //-- 5.18 send ENQ to verify LC2 wakeup - more robust

                sender(message.Substring(0, 4));
                // Longer messages send the first 4 characters together, then each remaining
                // character after a 10 ms pause. For example, a 20-character command takes about
                // 160 ms.
                for (int i = 4; i < message.Length; ++i) {
                    Thread.Sleep(10);
                    sender(message.Substring(i, 1));
                }
            }

            // A completed send is taken as proof the logger is awake, so the waker can skip the
            // next wake-up.
            _waker?.LC2IsAwake();
        }
        #endregion
    }
}
