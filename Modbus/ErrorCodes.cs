/*
 * Maps the exception code byte of a Modbus error reply to a short name.
 * ModbusRtuMessageBase.UnPack looks codes up here and reports any code not listed as unknown, with
 * its number.
 */
using System.Collections.Generic;

namespace Modbus
{
    public static class ErrorCodes
    {
        /// <summary>
        ///     List of Modbus exception codes.
        /// </summary>
        public static readonly Dictionary<byte, string> ErrorLookup = new Dictionary<byte, string>
        {
            {0x01, "ILLEGAL_FUNCTION"},
            {0x02, "ILLEGAL_ADDRESS"},
            {0x03, "ILLEGAL_DATA"},
            {0x04, "SERVER_FAILURE"},
            {0x05, "ACKNOWLEDGE"},
            {0x06, "BUSY"},
            {0x07, "PARITY_ERROR"},
            {0x0A, "GATEWAY_UNAVAIL"},
            {0x0B, "TARGET_NO_RESPONSE"}
        };
    }
}
