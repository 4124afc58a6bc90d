/*
 * Runs Modbus TCP requests through the port manager. Each typed call stamps the query with the
 * next transaction id, sends its bytes, waits until FinishedReadCriteria reports a whole frame and
 * unpacks the reply into the response object. The register and float helpers return the decoded
 * value, while ReadBlock goes through the raw byte path and returns the payload bytes. Two Log
 * overloads print timestamped text or hex to the console.
 */
using System;
using Modbus.TCP;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;
using ProtocolHelper.Serial;

namespace Modbus
{
    public abstract class ModbusTCPTransportBase : ModbusTransportBase
    {
        /// <summary>
        /// Counter shared by all requests on this instance; it starts at 1, goes up by one per
        /// typed request and wraps to 0 after 65535 in an unchecked context.
        /// </summary>
        private ushort transactionId = 1;

        protected ModbusTCPTransportBase(IPortManager portManager) : base(portManager)
        {
        }


        /// <summary>
        /// Takes bytes that are already packed, so no transaction id is stamped on this path.
        /// </summary>
        private byte[] SendAndReceive(byte[] request, int tries, int timeoutMs)
        {
            return PortManager.SendAndReceive(request, FinishedReadCriteria, tries, timeoutMs);
        }

        protected void SendAndReceive(ModbusTCPMessageBase query, ModbusTCPMessageBase response, int tries, int timeoutMs)
        {
            if (query == null || response == null)
            {
                throw new ArgumentException("value cannot be null");
            }

            // The id must be set before AsBytes so it is packed into the outgoing header.
            query.TransactionId = transactionId++;
            response.UnPack(PortManager.SendAndReceive(query.AsBytes(), FinishedReadCriteria, tries, timeoutMs));
        }

        public ushort ReadRegister(ushort address)
        {
            var request = new ReadRegisterRequest(address);
            var response = new ReadRegisterResponse();
            // Each helper makes two tries with a 10 ms timeout.
            SendAndReceive(request, response, 2, 10);

            return response.Value;
        }

        public void WriteRegister(ushort address, ushort value)
        {
            var request = new WriteRegisterRequest(address, value);
            var response = new WriteRegisterResponse();
            SendAndReceive(request, response, 2, 10);
        }

        public double ReadFloat(ushort address)
        {
            var request = new ReadFloatRequest(address);
            var response = new ReadFloatResponse(Int32ByteOrder.LittleEndian);
            SendAndReceive(request, response, 2, 10);

            return response.Value;
        }

        public void WriteFloat(ushort address, double value)
        {
            var request = new WriteFloatRequest(address, value);

            var response = new WriteFloatResponse();
            SendAndReceive(request, response, 2, 10);
        }

        public byte[] ReadBlock(ushort address, ushort registerCount)
        {
            var request = new ReadBlockRequest(address, registerCount);

            var response = new ReadBlockResponse();

            response.UnPack(SendAndReceive(request.AsBytes(), 2, 10));

            return response.Payload;
        }

        public void Log(byte[] data)
        {
            Console.WriteLine(string.Format("{0} <> ", DateTime.Now) + DebugHelper.ByteArrayToHexString(data));
        }

        public void Log(string something)
        {
            Console.WriteLine(string.Format("{0} <> ", DateTime.Now) + something);
        }

        /// <summary>
        /// Passed to the port manager, which calls it on the bytes read so far to decide whether a
        /// whole frame has arrived.
        /// </summary>
        public static bool FinishedReadCriteria(ref byte[] data)
        {

            if (data == null)
            {
                return false;
            }
            // A frame shorter than the header cannot hold the length field yet.
            if (data.Length < ModbusTCPMessageBase.MinimumLength) //header + register count to read
            {
                return false;
            }

            // Reads the big-endian value at offset 4, the Modbus TCP header's length field, which
            // counts the bytes that follow it.
            var registerCount = new UInt16DataField(true);
            uint index = 4;
            registerCount.UnPack(data, ref index);

            // Complete once the 6 header bytes plus that many bytes are present; for example, a
            // length of 6 needs 12 bytes.
            if (data.Length >= (6 + registerCount.Value))
            {
                return true;
            }

            return false;
        }
    }
}
