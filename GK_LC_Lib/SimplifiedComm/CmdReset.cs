namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// issues the hardware reset same as issuing the reboot command
    /// </summary>
    public class CmdReset : CommandBase
    {
        // what gets matched
        private const string expectedPattern = @"RESET COMPLETE";
        /// <summary>
        /// Kept here because CommandBase does not expose the transport to this class.
        /// </summary>
        private readonly ILC2Transport _transport;

        /// <summary>
        /// Allows ten seconds more than the default timeout, since a reset takes longer.
        /// </summary>
        public CmdReset(ILC2Transport transport) :
            base(transport, expectedPattern, DefaultTimeoutMS + 10 * 1000)
        {
            _transport = transport;
        }

        public void SendAndReceive()
        {
            SendReceiveAndMatch("RESET", expectedPattern);
            // Runs only after the reset reply has matched, to update the transport's state for the
            // unit that just restarted.
            _transport.LC2IsAsleep();
        }
    }
}
