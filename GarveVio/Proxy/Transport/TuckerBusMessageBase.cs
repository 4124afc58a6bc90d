using System.Collections.Generic;
using System.Linq;
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.Proxy.Transport
{
    //base class for tucker bus messages. Pushes defined fields into a byte array
    // and places a valid 2s complement checksum
    class TuckerBusMessageBase
    {
        private readonly ByteDataField _sop;
        private readonly ByteDataField _totalBytes;
        private readonly ByteDataField _command;
        private readonly ByteDataField _checkSum;
        private readonly ByteDataField _eop;

        protected TuckerBusMessageBase(byte command)
        {
            //define byte placement for all messages
            _sop = new ByteDataField(60);
            _totalBytes = new ByteDataField();
            _command = new ByteDataField();
            _checkSum = new ByteDataField();
            _eop = new ByteDataField(62);
            _command.Value = command;
            // The checksum and end byte must stay the last two fields, since AsBytes and
            // AddChecksum address them from the end of the buffer.
            FieldList = new List<IDataField>{_sop, _totalBytes, _command, _checkSum, _eop};
        }
        protected List<IDataField> FieldList { get; set; }

        /// <summary>
        /// Length of the message.Used internally to set total bytes field.
        /// </summary>
        protected uint MessageTotalLength {
            get {return (uint)FieldList.Sum(field => field.Length); }
        }
        
        public byte[] AsBytes()
        {
            var result = new byte[MessageTotalLength];
            uint offset = 0;
            // With only the five base fields the message is 5 bytes, so this is 3.
            _totalBytes.Value =(byte) (result.Length - 2);// exclude eop and checksum
            foreach (var field in FieldList)
            {
                field.Pack(result, ref offset);
            }

            return AddChecksum(result);
        }

        private static byte[] AddChecksum(byte[] message)
        {
            byte checkSum = 0;
            //exclude the last 2 bytes
            for (int i = 0; i < message.Length - 2; i++)
            {
                checkSum += message[i];
            }
            // Two's complement of the byte-wrapped sum, so the preceding bytes plus the checksum
            // total 0 mod 256. E.g. 60 + 3 + 16 = 79 gives 177.
            message[message.Length - 2] =(byte)( ~checkSum + 1);
            return message;
        }
    }
}
