namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Set a gage for multiple channels
    /// Maxes at 16 channels. Note: the command recognizes that "G" with slashes (like single set) is a valid 
    /// command, but the response has only a single line "GT:..."
    /// </summary>
    public class CmdGageMultipleSet : CmdGageBase
    {
        /// <summary>
        /// Each reply line starts with a channel status such as "CH 3: ENABLED".
        /// </summary>
        private const string firstLinePattern = @"CH\s*\d+:\s*ENABLED";

        /// <summary>
        /// Allows twice the default timeout, since the reply has one line per channel.
        /// </summary>
        public CmdGageMultipleSet(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS * 2)
        {
        }

        /// <summary>
        /// send the command to set the gage. This command returns a line for every channel setup and ends
        /// without the final asterisk. The Start of each line matches the pattern, so implementation is much
        /// easier.
        /// </summary>
        public void SendAndReceive(int channel, bool linear, int gageType, double ZeroA, double FactorB, double OffsetC)
        {
            var lin = linear ? "L" : "P";
            // Values are sent with six decimal places, e.g. 1.5 becomes "1.500000". The format
            // uses the invariant culture.
            var cmd = System.FormattableString.Invariant($"G{channel}/{lin}/{gageType}/{ZeroA:F6}/{FactorB:F6}/{OffsetC:F6}");
            // The last argument is true only for gage type 0, and its meaning is set by the base
            // SendAndReceive.
            SendAndReceive(cmd, true, gageType == 0);
        }
    }
}
