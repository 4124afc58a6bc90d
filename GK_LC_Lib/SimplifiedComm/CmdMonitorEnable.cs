using Agent.Core.Logging;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Turn on monitor mode
    /// </summary>
    public class CmdMonitorEnable : CommandBase
    {
        /// <summary>
        /// Monitor mode on.
        /// </summary>
        private const string firstLinePattern = @"Monitor mode.*enabled";

        public CmdMonitorEnable(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// Turned on monitor mode
        /// </summary>
        public void SendAndReceive()
        {
            // The match only confirms the reply.
            var match = SendReceiveAndMatch("ME", firstLinePattern);
        }
    }
}
