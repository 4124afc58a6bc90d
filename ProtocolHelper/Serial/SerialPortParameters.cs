namespace ProtocolHelper.Serial
{
    /// <summary>
    /// Settings of a serial port, 8 data bits, no parity, one stop bit.
    /// </summary>
    public class SerialPortParameters
    {
        public SerialPortParameters(int baudRate)
        {
            BaudRate = baudRate;
        }

        public string Name { get; set; }

        public int BaudRate { get; set; }

        /// <summary>
        /// Milliseconds; also the time a reply may stay silent when no timeout is given.
        /// </summary>
        public int ReadTimeout { get; set; } = 1000;

        public int WriteTimeout { get; set; } = 1000;
    }
}
