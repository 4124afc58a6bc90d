/*
 * Carries LC/LC2 traffic over an IPv4 TCP socket. Open connects and starts an asynchronous receive
 * loop: each completed read is decoded as ASCII, passed to the base transport's received-data
 * handler, and a new read is queued. Sends go through the base class Send with WriteToNetwork as
 * the writer.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Agent.Core.Logging;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Transport class for network connections with LC/LC2 devices.
    /// </summary>
    public class NetworkTransport : BaseTransport
    {
        private readonly string _address;
        private readonly int _port;
        private Socket _socket;

        private const int BufferSize = 1024;
        private readonly string className = "SimplifiedComm.NetworkTransport";
        private readonly byte[] _netBuffer = new byte[BufferSize];

        public NetworkTransport(string address, int port)
        {
            _address = address;
            _port = port;
            _waker = new Waker(this);
            // The socket is created here but not connected until Open is called.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        public override void Open()
        {
            try
            {
                _socket.Connect(_address, _port);
                StartReceive();
            }
            catch (Exception ex)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, className, $"NetworkTransport Open(): error connecting to {_address} {_port}: {ex.Message} ");
                throw;
            }
        }

        /// <summary>
        /// _socket is set to null before closing, so the receive and write paths, which use
        /// _socket?., stop touching it once Close starts.
        /// </summary>
        public override void Close()
        {
            if (_socket != null)
            {
                var socket = _socket;
                _socket = null;
                socket.Close();
            }
        }

        public override void Send(string message)
        {
            Send(message, WriteToNetwork);
        }

        private void StartReceive()
        {
            try
            {
                // Starts as NotSocket so that a null _socket, where BeginReceive never runs, is
                // still logged as an error.
                var errorCode = SocketError.NotSocket;
                _socket?.BeginReceive(_netBuffer, 0, BufferSize, SocketFlags.None, out errorCode, NetReadHandler, null);
                if (errorCode != SocketError.Success)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Error, className, $"NetworkTransport StartReceive Error code: '{errorCode}'");
                }
            }
            catch (ObjectDisposedException)
            {
                // Expected at end of run when socket closed.
            }
        }

        private void NetReadHandler(IAsyncResult asyncResult)
        {
            try
            {
                var numRead = _socket?.EndReceive(asyncResult);
                // A zero-byte read means the peer closed the connection; no new read is queued
                // then, which ends the loop. At most 1024 bytes arrive per read, so one response
                // may come in several pieces.
                if (numRead > 0)
                {
                    var data = Encoding.ASCII.GetString(_netBuffer, 0, numRead.Value);
                    ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, $"NetworkTransport NetReadHandler data: '{data}'");
                    BaseDataReceivedHandler(data);
                    StartReceive();
                }
            }
            catch (ObjectDisposedException)
            {
                // Expected at end of run when socket closed.
            }
            catch (SocketException ex)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, className, $"NetworkTransport NetReadHandler error: {ex.Message}");
            }

        }

        private void WriteToNetwork(string message)
        {
            _socket?.Send(Encoding.ASCII.GetBytes(message));
        }
    }
}
