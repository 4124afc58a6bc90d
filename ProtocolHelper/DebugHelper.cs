using System;
using System.Diagnostics;

namespace ProtocolHelper
{
    public static class DebugHelper
    {
        /// <summary>
        /// Bytes as two-digit hex separated by spaces, e.g. "01 03 0A"; null gives an empty string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            return bytes == null ? string.Empty : BitConverter.ToString(bytes).Replace("-", " ");
        }

        /// <summary>
        /// Writes a communication trace line to the trace listeners.
        /// </summary>
        public static void LogCommMessage(string message)
        {
            Trace.WriteLine(string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, message), "Comm");
        }
    }
}
