/*
 * Carries frames over a TCP socket for PortManagerBase. The base class calls Open when IsOpen is
 * false, writes the request and polls ReadAvailable until the reply is complete or the line goes
 * quiet. ReadAvailable never blocks and turns a close by the peer into an IOException, which the
 * base class handles by closing and trying again.
 */
using System;
using System.IO;
using System.Net.Sockets;
using ProtocolHelper.Serial;

namespace ProtocolHelper.TCP
{
    /// <summary>
    /// Request and reply over a TCP connection to host:port; the frames go as they are.
    /// </summary>
    public class NetworkPortManager : PortManagerBase
    {
        private const int ConnectTimeout = 5000;
        private const int ReplyTimeout = 1000;

        private readonly string _host;
        private readonly int _port;
        private TcpClient _client;
        private NetworkStream _stream;

        public NetworkPortManager(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public override string PortName => _host + ":" + _port;

        protected override int DefaultTimeout => ReplyTimeout;

        protected override bool IsOpen => _client != null && _client.Connected;

        protected override void Open()
        {
            Close();
            // NoDelay sends each small request at once instead of holding it back to merge with
            // later writes.
            _client = new TcpClient { NoDelay = true };
            try
            {
                // Wait returns false on timeout, and a failed connect arrives as an
                // AggregateException that wraps the socket error.
                if (!_client.ConnectAsync(_host, _port).Wait(ConnectTimeout))
                    throw new IOException(string.Format("No connection to {0} within {1} ms", PortName, ConnectTimeout));
            }
            catch (AggregateException e)
            {
                Close();
                throw new IOException(string.Format("No connection to {0}", PortName), e.InnerException);
            }
            _stream = _client.GetStream();
        }

        protected override void Close()
        {
            _stream?.Dispose();
            _client?.Close();
            _stream = null;
            _client = null;
        }

        protected override void Write(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }

        protected override int ReadAvailable(byte[] buffer)
        {
            if (_stream.DataAvailable)
                return _stream.Read(buffer, 0, buffer.Length);
            // A socket that polls readable while no data is waiting has been closed by the peer.
            if (_client.Client.Poll(0, SelectMode.SelectRead))
                throw new IOException(string.Format("{0} closed the connection", PortName));
            return 0;
        }
    }
}
