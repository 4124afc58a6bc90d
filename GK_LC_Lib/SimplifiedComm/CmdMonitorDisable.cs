namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Command to turn off monitor mode
    /// </summary>
    public class CmdMonitorDisable : CommandBase
    {
        /// <summary>
        /// Monitor mode off.
        /// </summary>
        private const string firstLinePattern = @"Monitor mode.*disabled";

        public CmdMonitorDisable(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// Turns off monitor mode
        /// </summary>
        public void SendAndReceive()
        {
            // The match only confirms the reply, and any mismatch is left to the base class.
            var match = SendReceiveAndMatch("MD", firstLinePattern);
        }
    }
}
