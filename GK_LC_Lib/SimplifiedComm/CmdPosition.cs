using System.Linq;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Reads or sets the memory position
    /// </summary>
    public class CmdPosition : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"MS:(\d+)\s+OP:(\d+)\s+UP:(\d+)";

        /// <summary>
        /// Response so we can set position
        /// </summary>
        public uint OutputPosition { get; private set; }

        /// <summary>
        /// UserPosition after command was executed
        /// </summary>
        public uint UserPosition { get; private set; }

        /// <summary>
        /// Reads or sets the memory position. The MS value in the reply is matched but not stored.
        /// </summary>
        public CmdPosition(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// Stores the output position and user positions from the returned command
        /// </summary>
        public void SendAndReceive(uint? pointer = null)
        {
            // Null sends "P", which only reads. A value such as 100 sends "P100".
            var ptr = pointer == null ? "" : pointer.ToString();
            var command = $"P{ptr}";
            var match = SendReceiveAndMatch(command, firstLinePattern);

            OutputPosition = uint.Parse(match.Groups[2].Value);
            UserPosition = uint.Parse(match.Groups[3].Value);
        }
    }
}
