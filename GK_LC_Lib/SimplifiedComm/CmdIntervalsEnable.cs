namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Enables or disables log intervals.
    /// </summary>
    public class CmdIntervalsEnable : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Log intervals";

        /// <summary>
        /// There is no way to know whether intervals are enabled or not. This class can only set them
        /// </summary>
        public CmdIntervalsEnable(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        public void SendAndReceive(bool enable)
        {
            var command = enable ? "LE" : "LD";
            // The reply is only checked to confirm the command took, since it shows no state that
            // can be read.
            var unusedMatch = SendReceiveAndMatch(command, firstLinePattern);
        }
    }
}
