/*
 * Defines two exception types, both derived from ApplicationException, that carry only a message
 * string passed through to the base.
 */
using System;

namespace GarveVio.Proxy.Exceptions
{
    public class CommunicationFailedException : ApplicationException
    {
        public CommunicationFailedException(string detail) : base(detail)
        {

        }
    }

    public class DeviceNotSupportedException : ApplicationException
    {
        public DeviceNotSupportedException(string detail) : base(detail)
        {

        }
    }
}
