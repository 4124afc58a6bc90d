/*
 * Builds a read reply whose payload is a given number of 16-bit register fields, added after the
 * byte-count field the base class puts in the list, so UnPack fills them in order. The decoded
 * registers can be read back as fields or as one flat byte array.
 */
using System.Collections.Generic;
using ProtocolHelper.DataFieldTypes;

namespace Modbus
{
    public class ModbusGenericReadBlockResponse : ModbusRtuMessageResponseBase
    {
        public ModbusGenericReadBlockResponse(ushort registerCount)
            : this(registerCount, false)
        {
        }

        private readonly List<ShortDataField> _payLoadFields = new List<ShortDataField>();

        /// <summary>
        /// Each register gets its own ShortDataField with the same byte order; a registerCount of 0
        /// leaves only the base header fields.
        /// </summary>
        public ModbusGenericReadBlockResponse(ushort registerCount, bool bigEndian)
        {
            for (var i = 0; i < registerCount; i++)
            {
                _payLoadFields.Add(new ShortDataField(bigEndian));
            }

            FieldList.AddRange(_payLoadFields.ToArray());
        }

        public ShortDataField[] Registers
        {
            get { return _payLoadFields.ToArray(); }
        }

        public byte[] Bytes
        {
            get
            {
                var bytes = new List<byte>();
                foreach (var p in _payLoadFields)
                {
                    // Each register adds two bytes, in the machine's order from BitConverter,
                    // whatever the bigEndian flag given to the fields.
                    bytes.AddRange(System.BitConverter.GetBytes(p.Value));
                }
                return bytes.ToArray();
            }
        }

        public override double Value
        {
            get { throw new System.NotImplementedException(); }
        }
    }
}
