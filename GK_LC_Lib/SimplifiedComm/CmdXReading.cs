using System.Linq;
using Agent.Core.SensorNetworks;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Gets the Channel readings from the logger.
    /// </summary>
    public class CmdXReading : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"2\d\d\d,";

        /// <summary>
        /// stores what this LC2 thinks the reading is
        /// </summary>
        public string Reading { get; private set; }

        /// <summary>
        /// LC4 units get 15 seconds and all other devices 5 seconds.
        /// </summary>
        public CmdXReading(ILC2Transport transport, DeviceType lc2DeviceType) : base(transport, firstLinePattern, lc2DeviceType ==  DeviceType.LC4 ? 15000 : 5000)
        {
        }

        /// <summary>
        /// Sets the Reading to the reading
        /// </summary>
        public void SendAndReceive()
        {
            // Stores the first reply line that begins with a four-digit number starting with 2.
            Reading = SendReceiveMatchGetLine("X", firstLinePattern);
        }
    }
}
