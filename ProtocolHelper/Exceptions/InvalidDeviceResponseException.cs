using System;

namespace ProtocolHelper.Exceptions
{
    /// <summary>
    /// A device answered with a reply that does not parse or fails its check.
    /// </summary>
    public class InvalidDeviceResponseException : Exception
    {
        public InvalidDeviceResponseException(string message)
            : base(message)
        {
        }
    }
}
