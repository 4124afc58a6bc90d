namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Set a Linear or Polynomial conversion
    /// </summary>
    public class CmdLinearOrPoly : CommandBase
    {
        /// <summary>
        /// Base pattern that either reply satisfies. The actual call uses the stricter pattern for
        /// the chosen mode.
        /// </summary>
        private const string firstLinePattern = @"conversion selected";

        /// <summary>
        /// set to response line after command executes
        /// </summary>
        public string ResponseLine { get; private set; }

        public CmdLinearOrPoly(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        public void SendAndReceive(bool linear)
        {
            var cmd = linear ? "LC" : "PC";
            // Expects the reply for the mode that was asked for, so the call fails if the unit
            // selects the other one.
            var rePattern = linear ? "Linear conversion selected" : "Polynomial conversion selected";

            ResponseLine = SendReceiveMatchGetLine(cmd, rePattern);
        }
    }
}
