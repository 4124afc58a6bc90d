namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// reads or resets the trap count
    /// </summary>
    public class CmdTrapCount : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Trap count:\s*(\d+)";

        /// <summary>
        /// Number of currently configured traps
        /// </summary>
        public uint Traps { get; private set; }

        public CmdTrapCount(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        public void SendAndReceive(bool reset = false)
        {
            // "TR0" resets the count and "TR" only reads it. Both reply with the count.
            var command = reset ? "TR0" : "TR";
            var match = SendReceiveAndMatch(command, firstLinePattern);
            Traps = uint.Parse(match.Groups[1].Value);
        }
    }
}
