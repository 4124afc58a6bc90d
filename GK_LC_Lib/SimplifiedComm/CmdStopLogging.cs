namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Stops logging at a specified time or immediately
    /// </summary>
    public class CmdStopLogging : CommandBase
    {
        private const string firstLinePattern = @"Logging.*stop";

        public CmdStopLogging(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// Sends the command as the specified shut off time
        /// </summary>
        public void SendAndReceive(string time = "")
        {
            // Uses the same rules as start: empty means stop at once, otherwise "HH:MM".
            time = CmdStartLogging.CleanupTime(time);
            var match = SendReceiveAndMatch("SP" + time, firstLinePattern);
        }
    }
}
