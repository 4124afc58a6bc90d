using System.IO.Ports;

namespace ProtocolHelper.Serial
{
    /// <summary>
    /// Request and reply over a serial port (System.IO.Ports).
    /// </summary>
    public class SerialPortManager : PortManagerBase
    {
        /// <summary>
        /// Tells from the bytes received so far whether the reply is complete; it may replace the
        /// array, e.g. to drop leading noise.
        /// </summary>
        public delegate bool PredicateDelegate(ref byte[] received);

        private readonly SerialPortParameters _parameters;
        private SerialPort _port;

        public SerialPortManager(SerialPortParameters parameters)
        {
            _parameters = parameters;
        }

        public override string PortName => _parameters.Name;

        protected override int DefaultTimeout => _parameters.ReadTimeout;

        protected override bool IsOpen => _port != null && _port.IsOpen;

        protected override void Open()
        {
            Close();
            _port = new SerialPort(_parameters.Name, _parameters.BaudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = _parameters.ReadTimeout,
                WriteTimeout = _parameters.WriteTimeout
            };
            _port.Open();
        }

        protected override void Close()
        {
            _port?.Dispose();
            _port = null;
        }

        protected override void Write(byte[] data)
        {
            _port.Write(data, 0, data.Length);
        }

        protected override int ReadAvailable(byte[] buffer)
        {
            var waiting = _port.BytesToRead;
            return waiting == 0 ? 0 : _port.Read(buffer, 0, System.Math.Min(waiting, buffer.Length));
        }
    }
}
