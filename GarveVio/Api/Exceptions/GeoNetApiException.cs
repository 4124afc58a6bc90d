using System;
using Agent.Core.Exceptions;

namespace GarveVio.Api.Exceptions
{
    /// <summary>
    /// Exception raised by the API, carrying a message suitable for display.
    /// </summary>
    public class GeoNetApiException : Exception
    {
        /// <summary>
        /// Null unless built with the message-only constructor; the inner-exception overload leaves
        /// it unset.
        /// </summary>
        public string FriendlyMessage;

        public GeoNetApiException() : base() { }
        public GeoNetApiException(string message): base(message)
        {
            FriendlyMessage = message;
        }

        public GeoNetApiException(string message, Exception inner) : base(message, inner)
        {

        }
    }
}
