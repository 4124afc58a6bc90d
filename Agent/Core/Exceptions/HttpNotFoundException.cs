using System;

namespace Agent.Core.Exceptions
{
    /// <summary>
    /// Raised when a web request is answered with 404 Not Found, so callers can tell a missing
    /// item apart from other HTTP failures.
    /// </summary>
    public class HttpNotFoundException : Exception
    {
        public HttpNotFoundException() : base("The requested item was not found (HTTP 404).") { }
    }
}
