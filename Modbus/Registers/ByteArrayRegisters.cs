/*
 * Treats a raw byte array as one register field. Pack and UnPack copy the whole array to or from a
 * shared buffer at a running offset, then advance that offset by the array's length. The array's
 * size decides how many bytes move, and the remaining members are plain stored properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProtocolHelper.DataFieldTypes;

namespace Modbus.Registers
{
    public class ByteArrayRegisters : ArrayDataFieldBase<byte>, IModbusRegister
    {
        public ByteArrayRegisters(byte[] array)
        {
            Value = array;
        }

        /// <summary>
        /// Leaves Value null, so an array must be assigned before Length, Pack or UnPack is used.
        /// </summary>
        public ByteArrayRegisters()
            :this(null)
        {
        }

        public override uint Length
        {
            get { return (uint)Value.Length; }
        }

        public override bool BigEndian
        { get { return false; } 
          // Writes are discarded, so this always reads false, and Pack and UnPack copy bytes
          // unchanged either way.
          set { }
        }

        public override void Pack(byte[] array, ref uint offset)
        {
            // Packing three bytes at offset 5 fills positions 5 to 7 and leaves offset at 8.
            Value.CopyTo(array, (int)offset);
            offset += (uint)Value.Length;;
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            // Fills the existing array in place, so its preset size sets how many bytes are read.
            Buffer.BlockCopy(array, (int)offset, Value, 0, Value.Length);
            offset += (uint)Value.Length;
        }

        #region IModbusRegister Implementation

        public string Name { get; set; }
        public string Description { get; set; }
        public ushort RegisterAddress { get; set; }
        public ushort Address { get; set; }
        public string DisplayValue { get; set; }
        public bool IsSetting { get; set; }
        public string UnitString { get; set; }
        public RegisterType Type { get; set; }
        public string SettingValue { get; set; }
        
        public string DefaultValue { get; set; }
        public string DisplayString { get; }
        public double Max { get; set; }
        public double Min { get; set; }
        public string ValidationTip { get; }
        public uint SignificantDigits { get; set; }
        public double Default { get; set; }
        public bool IsValidSetting { get; }

        List<KeyValuePair<string, string>> _values;
        public List<KeyValuePair<string, string>> Values
        {
            get { return _values; }
            set { _values = value; }
        }

        public bool IsWritable { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;
        #endregion IModbusRegister Implementation



    }
}
