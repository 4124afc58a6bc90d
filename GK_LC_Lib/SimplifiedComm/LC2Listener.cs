/*
 * Keeps a single process-wide listener on an LC2 connection, created on demand by GetListener and
 * held in the static Listener property under a shared lock. While it exists it appends all data
 * the transport raises to a buffer that callers drain with ReturnNewData or ReturnNewLines, and it
 * sends raw messages after waking the device. A one-shot timer, restarted by each Send or read,
 * shuts everything down if the caller goes quiet for the timeout. Shutdown, called directly or by
 * that timer, clears the static slot and disposes the transport, so a later GetListener builds a
 * fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// This class listens to LC2 device, putting up a barrier to other threads
    /// potentially using the LC2.
    /// </summary>
    public class LC2Listener
    {
        /// <summary>
        /// One static lock guards both the singleton slot and each instance's data buffer.
        /// </summary>
        private static string _lockobj = "lock";
        public static LC2Listener Listener { get; private set; }

        public static bool HaveCurrentListener()
        {
            lock (_lockobj)
            {
                return (Listener != null);
            }
        }

        /// <summary>
        /// Returns the existing listener if there is one, ignoring the new arguments; only when
        /// none exists does it use the given transport or build one from the host's connection
        /// string.
        /// </summary>
        public static LC2Listener GetListener(ILCSensorHostInfo lcHost, uint baud, int timeoutMs = 30000, ILC2Transport transport = null)
        {
            lock (_lockobj)
            {
                if (Listener == null)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Debug, "LC2Listener", $"LC2Listener creating new LC2Listener, timeoutMs {timeoutMs}");
                    if (transport == null)
                    {
                        transport = TransportFactory(lcHost.Connection, baud);
                    }
                    Listener = new LC2Listener(transport, timeoutMs);
                }
                return Listener;
            }
        }

        public static void ShutdownListener()
        {
            lock (_lockobj)
            {
                Listener?.Shutdown();
            }
        }

        /// <summary>
        /// A string with one colon, such as "host:5000", becomes a TCP transport to that host and
        /// port; a string with no colon is taken as a serial port name opened at baudRate; more
        /// colons throw. int.Parse throws if the port part is not a number. The transport is opened
        /// before it is returned.
        /// </summary>
        public static ILC2Transport TransportFactory(string connection, uint baudRate)
        {
            ILC2Transport transport;
            var connectionParts = connection.Split(':');
            if (connectionParts.Length == 2)
            {
                var address = connectionParts[0].Trim();
                var port = int.Parse(connectionParts[1].Trim());
                transport = new NetworkTransport(address, port);
                transport.Open();
            }
            else if (connectionParts.Length == 1)
            {
                transport = new SerialTransport(connection, (int)baudRate);
                transport.Open();
            }
            else
            {
                throw new ApplicationException("USERREMINDER Connection string does not appear to be COM port or network address: '" + connection + "'");
            }
            return transport;
        }

        public static DateFormat.Type DateFormat { get; set; }

        public static TimeFormat.Type TimeFormat { get; set; }

        public static bool LC2HasId { get; set; } = false;

        private ILC2Transport _transport;
        private string _data = "";
        private Timer _timer;
        private readonly int _timeoutMs;

        private LC2Listener(ILC2Transport transport, int timeoutMs)
        {
            this._transport = transport;
            _transport.DataReceivedEvent += handleReceivedData;
            _timeoutMs = timeoutMs;

            // One-shot timer (period -1) that fires after _timeoutMs unless Send or a read pushes
            // it back; its state is this listener so the callback can shut it down.
            _timer = new Timer(handleTimer, this, _timeoutMs, -1);
        }

        /// <summary>
        /// Shuts the listener down.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Basic dispose.
        /// </summary>
        /// <param name="disposing">Is this a dispose call?</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing == false)
            {
                return;
            }
            Shutdown();
        }

        private void handleTimer(object state)
        {
            ApplicationLog.UseGlobalLogger(MessageLevel.Debug, "LC2Listener", "LC2Listener timer expired, shutting down.  Normally client should have called Shutdown()");
            var o = (LC2Listener)state;
            o.Shutdown();
        }

        /// <summary>
        /// Runs on the transport's receive path; appending under the lock keeps the read methods
        /// from seeing a half-updated buffer.
        /// </summary>
        private void handleReceivedData(object source, string received)
        {
            lock (_lockobj)
            {
                _data += received;
            }
        }

        /// <summary>
        /// Can run more than once, from the caller and from the timer: the transport is nulled
        /// before disposal, so a second call skips it. The static slot is cleared only if it still
        /// points at this instance.
        /// </summary>
        public void Shutdown()
        {
            ApplicationLog.UseGlobalLogger(MessageLevel.Debug, "LC2Listener", $"Starting Shutdown()");
            lock (_lockobj)
            {
                if (Listener == this)
                {
                    Listener = null;
                }
                var tmpTimer = _timer;
                _timer = null;
                if (_transport != null)
                {
                    _transport.DataReceivedEvent -= handleReceivedData;
                    var tmpTransport = _transport;
                    _transport = null;
                    tmpTransport.Dispose();
                }
                tmpTimer?.Dispose();
            }
        }

        /// <summary>
        /// Does nothing after Shutdown; otherwise restarts the idle timer and wakes the device
        /// before sending.
        /// </summary>
        public void Send(string message)
        {
            if (_transport == null)
            {
                return;
            }
            _timer?.Change(_timeoutMs, -1);
            _transport?.VerifyAwake();
            _transport?.Send(message);
        }

        public string ReturnNewData()
        {
            lock (_lockobj)
            {
                _timer?.Change(_timeoutMs, -1);
                string tmpData = _data;
                _data = "";
                return tmpData;
            }
        }

        /// <summary>
        /// Returns only complete CR-terminated lines, drops empty ones and keeps a trailing partial
        /// line for the next call. For example, the buffer "*\rAB\rC" yields ["*", "AB"] and leaves
        /// "C" buffered, while "*\rAB\r" yields both lines and empties the buffer.
        /// </summary>
        public List<string> ReturnNewLines()
        {
            lock (_lockobj)
            {
                _timer?.Change(_timeoutMs, -1);
                var ret = new List<string>();
                if (string.IsNullOrEmpty(_data) == false)
                {
                    ret = _data.Split(new []{ '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (_data.EndsWith("\r") == false)
                    {
                        _data = ret[ret.Count - 1];
                        ret.RemoveAt(ret.Count - 1);

                    }
                    else
                    {
                        _data = "";
                    }
                }
                return ret;
            }
        }
    }
}
