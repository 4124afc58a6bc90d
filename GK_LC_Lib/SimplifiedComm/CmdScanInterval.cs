namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Reads or sets the scan interval
    /// </summary>
    public class CmdScanInterval : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Scan interval:\s*(\d+)\s*second";

        /// <summary>
        /// stored the new interval setting
        /// </summary>
        public uint ScanInterval { get; private set; }

        /// <summary>
        /// Reads or sets the scan interval in seconds.
        /// </summary>
        public CmdScanInterval(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        public void SendAndReceive(uint? scanInterval = null)
        {
            var command = "SC";
            // E.g. 60 sends "SC60". Null sends "SC", which only reads.
            if (scanInterval != null)
                command += scanInterval.Value.ToString();
            var match = SendReceiveAndMatch(command, firstLinePattern);
            ScanInterval = uint.Parse(match.Groups[1].Value);
        }
    }
}
