namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// thermistor types 0 = None, 1 = 44201, 10K type 2 thermistor, 2 = 44006, 3 = 44031, 4 = 44004/44033, 
    /// 5 = 44930, 43 = 44032, 10K type 1 thermistor, SETUP MODE ONLY: 91 = 107, 92 = 109
    /// </summary>
    public class CmdThermistorSingle : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"(.*)\s+thermistor selected";

        /// <summary>
        /// thermistor name read after Set command
        /// </summary>
        public string ThermistorName { get; private set; }
        /// <summary>
        /// Reads or sets the single-channel thermistor type.
        /// </summary>
        public CmdThermistorSingle(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// Thermistor diagnostic command. Set's the type of thermistor connected and store the response
        /// </summary>
        public void SendAndReceive(int? thermistorType = null)
        {
            // A bare "T" reads. A type number is appended, e.g. "T1".
            var command = "T";
            if (thermistorType != null)
                command += thermistorType.Value.ToString();

            var match = SendReceiveAndMatch(command, firstLinePattern);
            // A greedy capture, so leading spaces and any earlier text on the line stay in the
            // name.
            ThermistorName = match.Groups[1].Value;
        }
    }
}
