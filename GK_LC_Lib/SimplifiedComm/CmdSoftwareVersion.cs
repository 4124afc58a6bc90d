using System;
using System.Linq;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// gets the version of the Software on the LC2
    /// </summary>
    public class CmdSoftwareVersion : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Software version:\s*(\d+\.\d+\.\d+)";

        /// <summary>
        /// This controller's software version string
        /// </summary>
        public string VersionString { get; private set; }

        /// <summary>
        /// This controller's software version
        /// </summary>
        public uint[] Version { get; private set; }

        /// <summary>
        /// Reads the software version.
        /// </summary>
        public CmdSoftwareVersion(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// Gets the software version from this logger
        /// </summary>
        public void SendAndReceive()
        {
            var match = SendReceiveAndMatch("SV", firstLinePattern);
            // E.g. "1.2.3" is kept as text, and also as {1,2,3} in Version.
            VersionString = match.Groups[1].Value;
            // convert to int array
            Version = VersionString.Split('.').Select((s) => uint.Parse(s)).ToArray();
        }
    }
}
