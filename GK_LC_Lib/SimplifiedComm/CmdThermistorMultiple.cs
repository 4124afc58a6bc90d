namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Set the thermistor type for a given channel. You can do the whole channel range if you want.
    /// </summary>
    public class CmdThermistorMultiple : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"CH\s\d+";

        /// <summary>
        /// The reply lines begin with "CH" and a channel number.
        /// </summary>
        public CmdThermistorMultiple(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// Thermistor diagnostic command. Set all channels to the given thermistor type
        /// </summary>
        public void SendAndReceive(int channel, int thermistorType)
        {
            // E.g. channel 3 with type 1 sends "T3/1". The reply is not kept.
            var command = $"T{channel}/{thermistorType}";
            SendAndReceive(command, true, false);
        }
    }
}
