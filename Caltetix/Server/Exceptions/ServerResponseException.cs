/*
 * Internal ApplicationException carrying a detail message about a server response.
 */
using System;

namespace Caltetix.Server.Exceptions
{
    class ServerResponseException : ApplicationException
    {
        public ServerResponseException(string detail) : base(detail) { }
    }
}
