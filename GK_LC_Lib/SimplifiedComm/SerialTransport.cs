/*
 * Carries LC/LC2 traffic over a serial port at 8 data bits, no parity, one stop bit and no
 * handshake. Open builds and opens the port, retrying when access is denied, and then subscribes
 * to its DataReceived event; each event reads whatever text is waiting and hands it to the base
 * transport's received-data handler. Opens and closes are counted and timed in the base class
 * counters.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Agent.Core.Logging;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Transport class for serial connections with LC/LC2 devices.
    /// </summary>
    public class SerialTransport : BaseTransport
    {
        private readonly string _portName;
        private readonly int _baud;
        private SerialPort _port;
        private readonly string className = "SimplifiedComm.SerialTransport";

        public SerialTransport(string portName, int baud)
        {
            _portName = portName;
            _baud = baud;
            _waker = new Waker(this);
        }

        /// <inheritdoc />
        public override void Open()
        {
            var startTime = DateTime.Now;
            NumberOfOpens++;
            try
            {
                _port = new SerialPort()
                {
                    PortName = _portName,
                    BaudRate = _baud,
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    ReadTimeout = 5000,
                    WriteTimeout = 3000,
                    DiscardNull = true,
                    RtsEnable = false,
                    DtrEnable = true,
                    ReadBufferSize = 4096
                };
                ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, $"Opening connection with {_portName}");
                // Up to five attempts; only UnauthorizedAccessException, which the port raises
                // when access is denied, is retried after a 200 ms pause. Any other error leaves
                // through the outer catch, which logs and rethrows.
                for (var i = 0; _port != null && (_port.IsOpen == false && i < 5); i++)
                {
                    try
                    {
                        _port.Open();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Thread.Sleep(200);
                    }
                }
                if (_port == null || _port.IsOpen == false)
                {
                    throw new ApplicationException("USERREMINDER Unable to open COM port '" + _portName + "':  Either the port is not properly connected, or Agent is doing a download, or another program has opened the port.");
                }

                _port.DataReceived += DataReceivedHandler;
                ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, "Set up DataReceived event handler.");
            }
            catch (Exception ex)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, className, $"Failed trying to open COM Port '{_portName}': {ex.Message}") ;
                throw;
            }
            // Reached only on success, so a failed open is counted in NumberOfOpens but adds no
            // time.
            TotalTimeOfOpens += (DateTime.Now.Subtract(startTime));
        }

        /// <inheritdoc />
        public override void Close()
        {
            ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, "SerialTransport Close() entered");
            var startTime = DateTime.Now;
            NumberOfCloses++;
            // The field is cleared first so WriteToPort and the receive handler, which use
            // _port?., see no port once Close starts. A port that is already closed or was never
            // opened is only counted.
            var p = _port;
            _port = null;
            if (p != null && p.IsOpen)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, "SerialTransport Close(): closing port");
                p.DataReceived -= DataReceivedHandler;    // Not sure I need this.  MSDN shows this in example code.
                p.Close();
            }
            TotalTimeOfCloses += (DateTime.Now.Subtract(startTime));
        }

        /// <inheritdoc />
        public override void Send(string message)
        {
            Send(message, WriteToPort);
        }

        private void WriteToPort(string message)
        {
            _port?.Write(message);
        }

        /// <summary>
        /// Runs on the serial port's event thread; ReadExisting returns all text buffered so far,
        /// which may be only part of a response.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            var data = _port?.ReadExisting();
            ApplicationLog.UseGlobalLogger(MessageLevel.Debug, BlackCommFilter.Source, $"SerialTransport DataReceivedHandler data: '{data}'");
            BaseDataReceivedHandler(data);
        }
    }
}
