namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Sets one log interval and records the values the unit echoes back.
    /// </summary>
    public class CmdLogIntervalsSet : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Interval #(\d+)\s+Length:\s*(\d+)\s+Iterations:\s*(\d+)";

        /// <summary>
        /// First value in Log Interval 'L' command
        /// </summary>
        public int Number { get; private set; }

        /// <summary>
        /// Second value in Log Interval 'L' command
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Third value in Log Interval 'L' command
        /// </summary>
        public int Iterations { get; private set; }

        public CmdLogIntervalsSet(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// set these values on a correctly setup logger
        /// </summary>
        public void SendAndReceive(int number, uint length, uint iterations)
        {
            // E.g. interval 2 of 600 length and 10 iterations sends "L2/600/10".
            var cmd = $"L{number}/{length}/{iterations}";
            var match = SendReceiveAndMatch(cmd, firstLinePattern);

            // Stores what the unit reports, which may differ from what was sent.
            Number = int.Parse(match.Groups[1].Value);
            Length = int.Parse(match.Groups[2].Value);
            Iterations = int.Parse(match.Groups[3].Value);
        }
    }
}
