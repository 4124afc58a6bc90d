/*
 * Defines Modbus RTU message types and a register table that reads itself in one block. Each query
 * or response class builds its frame by appending typed data fields to a base FieldList, so the
 * order of the Add calls is the byte order on the wire. Read queries fix their register count,
 * with 1 for a single register and 2 for a 32-bit value, and responses add the fields that UnPack
 * fills. RegisterTableBase treats its list of registers as one contiguous block. It sums their
 * lengths, packs and unpacks them in list order, and passes itself to a table query and response
 * when Refresh runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;
using ProtocolHelper.Exceptions;
using Modbus.Registers;

namespace Modbus
{
    public class ModbusWriteBlockQuery : ModbusRtuMessageQueryBase
    {
        protected ModbusWriteBlockQuery(byte address, ushort parameterAddress, ushort registerCount) : base(address, parameterAddress, registerCount)
        {
        }

        protected ModbusWriteBlockQuery(ModbusRegisterDefinition definition, ushort registerCount) : base(definition, registerCount)
        {
        }
    }

    public class ModbusWriteResponse : ModbusRtuWriteResponseBase
    {
        public override int ExpectedResponseLength()
        {
            throw new System.NotImplementedException();
        }
    }

    public class ReadBlockQuery : ModbusRtuMessageQueryBase
    {
        public ReadBlockQuery(byte address, ushort parameterAddress, ushort registerCount)
            : base(address, parameterAddress, registerCount)
        {
        }

        public ReadBlockQuery(ModbusRegisterDefinition definition,
                              ushort registerCount) : base(definition, registerCount)
        {
        }
    }

    public class ReadLongRegisterQuery : ModbusRtuMessageQueryBase
    {
        /// <summary>
        /// Two 16-bit registers carry the one 32-bit value this query reads.
        /// </summary>
        public ReadLongRegisterQuery(byte address, ushort parameterAddress)
            : base(address, parameterAddress, 2)
        {
        }

        public ReadLongRegisterQuery(ModbusRegisterDefinition definition)
            : base(definition, 2)
        {
        }
    }

    public class ReadLongRegisterResponse : ModbusRtuMessageResponseBase
    {
        private readonly LongDataField _data;
        /// <summary>
        /// The byte order decides how the four bytes of the two registers are combined into the
        /// long, and it is passed straight to the field.
        /// </summary>
        public ReadLongRegisterResponse(Int32ByteOrder order)
        {
            _data = new LongDataField(order);
            FieldList.Add(_data);
        }

        public LongDataField Data
        {
            get { return _data; }
        }

        public override double Value
        {
            get
            {
                if (_data != null)
                {
                    return _data.Value;
                }
                throw new Exception("accessing an unpopulated field in the response, unpack data first");
            }
        }
    }

    public abstract class RegisterTableBase : RegisterBase
    {
        /// <summary>
        /// Refresh sends through this transport and does nothing while it is null.
        /// </summary>
        protected ModbusRTUTransportBase _transport;
        /// <summary>
        /// Pack, UnPack, AsBytes and ToString all walk this list from front to back, so its order
        /// fixes the byte layout of the table.
        /// </summary>
        protected List<RegisterBase> _registers;

        #region needed for Agent software

        public string Model;
        public string FirmwareVersion;
        public string HardwareVersion;
        public byte BusAddress;
        public ushort RegisterStartAddress;
        public List<ProtocolHelper.DataFieldTypes.IDataField> Data;

        public List<RegisterBase> Registers
        {
            get { return this._registers; }
        }

        /// <summary>
        /// This is the sum of the byte lengths of every register; for example, registers of 2, 4
        /// and 4 bytes give 10.
        /// </summary>
        public override uint Length
        {
            get
            {
                // Returns length of all registers in the table
                return this.Registers.Aggregate<RegisterBase, uint>(0, (current, reg) => current + reg.Length);
            }
        }

        /// <summary>
        /// Each register writes at the shared offset and advances it, so on return offset points
        /// just past the table.
        /// </summary>
        public override void Pack(byte[] array, ref uint offset)
        {
            foreach (var reg in this.Registers)
            {
                reg.Pack(array, ref offset);
            }
        }

        /// <summary>
        /// Reads the registers back from consecutive bytes in list order, and offset ends just past
        /// the last register.
        /// </summary>
        public override void UnPack(byte[] array, ref uint offset)
        {
            foreach (var reg in this.Registers)
            {
                reg.UnPack(array, ref offset);
            }
        }

        public override byte[] AsBytes()
        {
            // The buffer is sized from Length, so it fits exactly when each register's Pack writes
            // as many bytes as its Length.
            var b = new byte[this.Length];
            uint i = 0;
            foreach (var reg in this.Registers)
            {
                reg.Pack(b, ref i);
            }
            return b;
        }

        public ushort RegisterCount()
        {
            // Converts the byte total into 16-bit registers, so 10 bytes give 5; an odd total is
            // truncated by the integer division.
            return ((ushort) (this.Registers.Aggregate<RegisterBase, uint>(0, (current, reg) => current + reg.Length)/2));
        }

        //override ToString method to list each register in the table
        public override string ToString()
        {
            // Writes one line per register in the form name,displayValue.
            var sb = new StringBuilder();
            foreach (var reg in this.Registers)
            {
                sb.AppendLine(reg.Name + "," + reg.DisplayValue);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lets each register recompute its own state, and the table adds nothing of its own.
        /// </summary>
        public override void Update()
        {
            foreach (var reg in this.Registers)
            {
                reg.Update();
            }
        }
        #endregion

        #region Table Methods
        /// <summary>
        /// The query and the response are both built from this table and sent with one try and a
        /// 500 ms timeout; with no transport, nothing is sent.
        /// </summary>
        public void Refresh()
        {
            var query = new ModbusTableQuery(this);
            var response = new ModbusTableResponse(this);
            _transport?.SendAndReceive(query, response, 1, 500);
        }

        public void Save()
        {
        }

        /// <summary>
        /// Returns true at the first register whose SettingValue differs from its DisplayValue, and
        /// false for an empty table.
        /// </summary>
        public bool ChangesPending()
        {
            foreach (var reg in this.Registers)
            {
                if (!reg.SettingValue.Equals(reg.DisplayValue))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

    }

    public class PresetLongRegisterQuery : ModbusRtuWriteBlockQuery
    {
        /// <summary>
        /// The long value is packed to bytes first and then sent as a block write.
        /// </summary>
        public PresetLongRegisterQuery(byte slaveAddress, ushort parameterAddress, LongDataField value) : base(slaveAddress, parameterAddress, value.AsBytes())
        {
        }
    }

    public abstract class PresetMultipleRegistersQuery : ModbusMultiParameterMessageBase
    {
        /// <summary>
        /// Replaces the second field of the base frame with function code 0x10; this form adds no
        /// register data.
        /// </summary>
        protected PresetMultipleRegistersQuery(byte slaveAddress, ushort parameterAddress)
            : base(slaveAddress, parameterAddress)
        {
            FieldList[1] = new ByteDataField(0x10);
        }

        protected PresetMultipleRegistersQuery(byte slaveAddress, ushort parameterAddress, ushort[] data)
            : base(slaveAddress, parameterAddress, data.Length)
        {
            FieldList[1] = new ByteDataField(0x10); //set function to write (parent will assure this is read)
            // The byte count is two per value, so three values give 6; the cast to byte keeps only
            // the low 8 bits, so more than 127 values do not fit.
            var byteCountField = new ByteDataField((byte)(data.Length * 2));
            FieldList.Add(byteCountField);
            foreach (var s in data)
            {
                var short_field = new ShortDataField {Value = s};
                FieldList.Add(short_field);
            }
        }

        /// <summary>
        /// The register count rounds up, so 5 bytes give ceil(2.5) = 3 registers.
        /// </summary>
        protected PresetMultipleRegistersQuery(byte slaveAddress, ushort parameterAddress, byte[] data) 
            : base(slaveAddress, parameterAddress, (ushort)Math.Ceiling(data.Length / 2d)) // register count
        {
            FieldList[1] = new ByteDataField(0x10); //set function to write (parent will assure this is read)
            // Odd-length data gets one zero byte of padding, so 5 bytes become 6 and split evenly
            // into registers.
            var d = data.Length % 2 != 0 ? new byte[data.Length + 1] : new byte[data.Length];
            Buffer.BlockCopy(data, 0, d, 0, data.Length);
            var byteCountField = new ByteDataField((byte)d.Length);
            FieldList.Add(byteCountField);
            uint i = 0;

            // Each pass unpacks two bytes into a register field and advances i, and the loop stops
            // once i reaches the unpadded length; for 5 bytes it runs at i = 0, 2 and 4.
            do
            {
                var short_field = new ShortDataField();
                short_field.UnPack(d, ref i);
                FieldList.Add(short_field);
            } while (i < data.Length);
        }
    }

    public class PresetSingleRegisterQuery : ModbusRtuMessageBase
    {
        private readonly ShortDataField _parameterAddress = new ShortDataField();
        private readonly ShortDataField _data = new ShortDataField();
        /// <summary>
        /// The 6 passed to the base matches the 0x06 case that FinishedRead treats as complete at 8
        /// bytes, which is the length ExpectedResponseLength returns.
        /// </summary>
        public PresetSingleRegisterQuery(byte address, ushort parameterAddress, ushort value)
            : base(address, 6)
        {
            _parameterAddress.Value = parameterAddress;
            _data.Value = value;
            // The address and then the value, two bytes each, follow the base fields in this
            // order.
            FieldList.Add(_parameterAddress);
            FieldList.Add(_data);
        }

        public override int ExpectedResponseLength()
        {
            return 8;
        }
    }

    public class PresetSingleRegisterResponse : ModbusRtuMessageResponseBase
    {
        /// <summary>
        /// The list has a capacity hint of two, and the constructor adds one unsigned 16-bit field
        /// to it.
        /// </summary>
        public PresetSingleRegisterResponse() : base(new List<IDataField>(2))
        {
            FieldList.Add(new UInt16DataField());
        }

        public override double Value
        {
            get { throw new NotImplementedException(); }
        }
    }

    public class ReadHoldingRegistersQuery : ModbusRtuMessageQueryBase
    {
        public ReadHoldingRegistersQuery(ushort address, ushort parameterAddress, ushort registerCount)
            : base((byte)address, parameterAddress, registerCount)
        {

        }

        /// <summary>
        /// This setter is write-only and changes the function code after construction, for example
        /// to 0x04, which FinishedRead handles the same as 0x03.
        /// </summary>
        public byte ModbusCommandOverride
        {
            set { Command.Value = value; }
        }
    }

    public class ReadSingleRegisterQuery : ModbusRtuMessageQueryBase
    {
        public ReadSingleRegisterQuery(byte address, ushort parameterAddress) : base(address, parameterAddress, 1)
        {

        }

    }

    public class ReadSingleRegisterResponse : ModbusRtuMessageResponseBase
    {
        /// <summary>
        /// The field is signed 16-bit, so register values above 32767 read back as negative through
        /// ValueInt16.
        /// </summary>
        private readonly Int16DataField _value = new Int16DataField();

        public ReadSingleRegisterResponse()
        {
            FieldList.Add(_value);
        }

        public short ValueInt16
        {
            get { return _value.Value; }
        }

        public override double Value
        {
            get { throw new NotImplementedException(); }
        }
    }
}
