using System;
using System.Linq;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Determines whether the LC2 will wrap the current logging and overwrite data when full.
    /// </summary>
    public class CmdWrapFormat : CommandBase
    {
        /// <summary>
        /// The capture runs up to "stop", so it holds "not stop" when the unit wraps.
        /// </summary>
        private const string expectedPattern = @"Logging will(.*stop).*memory is full";

        /// <summary>
        /// Set to true when new set to 1
        /// </summary>
        public bool Wrapping { get; private set; }

        public CmdWrapFormat(ILC2Transport transport) : base(transport, expectedPattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// read the current state of wrapping and optionally try to set it
        /// </summary>
        public void SendAndReceive(bool? wrap = null)
        {
            var command = "WF";
            // A bare "WF" only reads. true sends "WF1" and false sends "WF0".
            if (wrap != null)
                command += wrap.Value ? "1" : "0";

            var match = SendReceiveAndMatch(command, expectedPattern);
            // True only when the reply contains "not stop". Any other wording counts as not
            // wrapping.
            Wrapping = match.Groups[1].Value.Contains("not stop");
        }
    }
}
