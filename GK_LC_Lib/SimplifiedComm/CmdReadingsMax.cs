namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// reads or sets the maximum number of readings the logger allows
    /// </summary>
    public class CmdReadingsMax : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"\s*(\d+)\s*readings maximum";

        /// <summary>
        /// Number of readings the LC2 allows
        /// </summary>
        public uint ReadingsMaximum { get; private set; }

        /// <summary>
        /// Reads or sets the readings maximum.
        /// </summary>
        public CmdReadingsMax(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// useful for when we want to know readings even if we're not going to set it
        /// </summary>
        public void SendAndReceive(bool? set16 = null)
        {
            // A bare "RT" only reads. true sends "RT16" and false sends "RT8".
            var command = "RT";
            if (set16 != null)
                command += set16.Value ? "16" : "8";
            
            var match = SendReceiveAndMatch(command, firstLinePattern);
            // The regex ensures digits. Values above uint.MaxValue throw.
            ReadingsMaximum = uint.Parse(match.Groups[1].Value);
        }
    }
}
