/*
 * Models a Modbus RTU frame as an ordered list of data fields that starts with the drop address
 * and function code; subclasses append their own fields. AsBytes packs the list and appends a CRC
 * for sending. UnPack fills the same fields from a received frame, and swaps in exception fields
 * when the function byte has its top bit set. IsValid then checks the CRC over the stored raw
 * bytes. UnPack first undoes what the previous call added to the list, so one instance can be
 * reused for repeated replies.
 */
using System;
using ProtocolHelper.DataFieldTypes;
using System.Collections.Generic;
using System.Linq;

namespace Modbus
{
    public abstract class ModbusRtuMessageBase
    {
        private const byte DefaultCommandCode = 0x03;

        //make sure you create the default through the constructor
        private readonly ByteDataField _dropAddress = new ByteDataField();
        protected ByteDataField Command = new ByteDataField(DefaultCommandCode);
        private readonly ByteDataField _crcLow = new ByteDataField();
        private readonly ByteDataField _crcHigh = new ByteDataField();

        /// <summary>
        /// Copy of the last frame that unpacked fully; IsValid runs the CRC over it, and while it
        /// is null IsValid returns false.
        /// </summary>
        private byte[] _rawData;
        /// <summary>
        /// Payload fields set aside while an exception reply's fields stand in their place;
        /// non-null only from that UnPack until the next one.
        /// </summary>
        private List<IDataField> _payloadFields;
        public const int MessageBaseOverhead = 4;

        protected ModbusRtuMessageBase(byte address, byte command)
        {
            _dropAddress.Value = address;
            Command.Value = command;
            FieldList = new List<IDataField>
                {
                    _dropAddress,
                    Command
                };
        }

        protected List<IDataField> FieldList { get; set; }

        public byte DropAddress
        {
            get { return _dropAddress.Value; }
        }


        public abstract int ExpectedResponseLength();

        /// <summary>
        /// Sums the field lengths as currently listed, so it includes the CRC fields while they are
        /// in the list.
        /// </summary>
        protected uint MessageLength
        {
            get { return (uint) FieldList.Sum(field => field.Length); }
        }

        /// <summary>
        /// Set when the last UnPack decoded a listed exception code; it makes IsValid return false
        /// even when the CRC matches.
        /// </summary>
        private bool _errorCodeReceived;

        public string LastError { get; protected set; }

        public byte[] AsBytes()
        {
            var bytes = new byte[MessageLength];

            uint index = 0;
            foreach (var field in FieldList)
            {
                field.Pack(bytes, ref index);
            }

            return ModbusCRC.AppendCRC(bytes);
        }

        public void UnPack(byte[] array)
        {
            // Drops the CRC fields left by the previous successful unpack, so they are not counted
            // in MessageLength or unpacked twice.
            FieldList.Remove(_crcLow);
            FieldList.Remove(_crcHigh);
            // Restores the payload fields set aside by an earlier exception reply, in place of the
            // exception and CRC fields that replaced them.
            if (_payloadFields != null)
            {
                FieldList.RemoveRange(2, FieldList.Count - 2);
                FieldList.AddRange(_payloadFields);
                _payloadFields = null;
            }
            _errorCodeReceived = false;
            LastError = string.Empty;

            if (array == null || array.Length < 2)
            {
                LastError = "no response";
                return;
            }

            // see if we have an error response
            if ((array[1] & 0x80) > 0)
            {
                // An exception reply, such as function 0x83 for a failed 0x03 read, holds one
                // exception code and then the CRC low and high bytes, read straight from bytes 2
                // to 4; a frame shorter than five bytes makes these reads throw.
                var exceptionCode = new ByteDataField(array[2]);
                var crcLow = new ByteDataField(array[3]);
                var crcHigh = new ByteDataField(array[4]);

                // For an unlisted code only LastError is set, with the code's number; the field
                // list stays unchanged and the error flag stays clear.
                if (!ErrorCodes.ErrorLookup.ContainsKey(exceptionCode.Value))
                {
                    LastError = string.Format("Unknown error code {0}", exceptionCode.Value);
                    return;
                }

                LastError = ErrorCodes.ErrorLookup[exceptionCode.Value];

                // Sets the payload fields aside and lists the exception code and CRC in their
                // place, so the list matches the three-byte exception body.
                _payloadFields = FieldList.GetRange(2, FieldList.Count - 2);
                FieldList.RemoveRange( 2, (FieldList.Count - 2));

                FieldList.Add(exceptionCode);
                FieldList.Add(crcLow);
                FieldList.Add(crcHigh);

                _errorCodeReceived = true;
                return;
            }

            // check the length
            if (array.Length < MessageLength + 2)
            {
                // The frame needs MessageLength bytes plus the two CRC bytes; for a float reply
                // (address, function code, byte count, 4 data bytes = 7), anything under 9 bytes
                // lands here.
                LastError = "response short";
                return;
            }

            // The checksum fields are added only while unpacking; after a successful unpack they
            // stay in the list until the next call to UnPack removes them.
            FieldList.Add(_crcLow);
            FieldList.Add(_crcHigh);

            uint index = 0;
            try
            {
                foreach (var field in FieldList)
                {
                    field.UnPack(array, ref index);
                }
            }
            catch (Exception)
            {
                // If a field fails, removes the two CRC fields just added so the list is back to
                // its state before this call, then rethrows.
                FieldList.RemoveAt(FieldList.Count - 1);
                FieldList.RemoveAt(FieldList.Count - 1);
                throw;
            }

            // Keeps a copy for IsValid; this point is reached only when every field has unpacked.
            _rawData = new byte[array.Length];
            System.Buffer.BlockCopy(array, 0, _rawData, 0, array.Length);
        }

        public bool IsValid()
        {
            if (_rawData != null)
            {
                // Running the Modbus CRC over a frame that includes its own CRC bytes gives 0 when
                // they match.
                if (ModbusCRC.GetCRC(_rawData) == 0)
                {
                    return !_errorCodeReceived;
                }
                LastError = "bad crc";
            }
            return false;
        }
    }
}
