using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ProtocolHelper.Serial
{
    /// <summary>
    /// Request and reply over a byte stream (serial port or socket). The connection opens on first
    /// use and reopens after an I/O failure; one exchange runs at a time.
    /// </summary>
    public abstract class PortManagerBase : IPortManager
    {
        private readonly object _lock = new object();

        public abstract string PortName { get; }

        protected abstract int DefaultTimeout { get; }

        protected abstract bool IsOpen { get; }

        protected abstract void Open();

        protected abstract void Close();

        protected abstract void Write(byte[] data);

        /// <summary>
        /// Reads what has arrived without waiting; 0 when nothing is waiting.
        /// </summary>
        protected abstract int ReadAvailable(byte[] buffer);

        public byte[] SendAndReceive(byte[] request, SerialPortManager.PredicateDelegate finishedRead)
        {
            return SendAndReceive(request, finishedRead, 1, DefaultTimeout);
        }

        /// <summary>
        /// Returns the accepted reply, or what the last try received (possibly nothing). Without
        /// finishedRead the reply is whatever arrives before the line goes quiet.
        /// </summary>
        public byte[] SendAndReceive(byte[] request, SerialPortManager.PredicateDelegate finishedRead, int tries, int timeoutMs)
        {
            lock (_lock)
            {
                var received = new byte[0];
                for (var i = 0; i < Math.Max(tries, 1); i++)
                {
                    if (!IsOpen)
                        Open();
                    try
                    {
                        var buffer = new byte[4096];
                        while (ReadAvailable(buffer) > 0)
                        {
                            // a late reply to an earlier request is dropped
                        }

                        Write(request);
                        if (Receive(finishedRead, timeoutMs, out received) || (finishedRead == null && received.Length > 0))
                            return received;
                    }
                    catch (IOException)
                    {
                        Close();
                    }
                }
                return received;
            }
        }

        public Task<byte[]> SendAndReceiveAsync(byte[] request)
        {
            return Task.Run(() => SendAndReceive(request, null));
        }

        private bool Receive(SerialPortManager.PredicateDelegate finishedRead, int timeoutMs, out byte[] received)
        {
            var data = new List<byte>();
            var buffer = new byte[4096];
            var quiet = Stopwatch.StartNew();
            received = new byte[0];
            while (quiet.ElapsedMilliseconds < timeoutMs)
            {
                var count = ReadAvailable(buffer);
                if (count == 0)
                {
                    Thread.Sleep(2);
                    continue;
                }

                for (var i = 0; i < count; i++)
                    data.Add(buffer[i]);
                received = data.ToArray();
                if (finishedRead != null && finishedRead(ref received))
                    return true;
                data = new List<byte>(received);
                quiet.Restart();
            }
            return false;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
