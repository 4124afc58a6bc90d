using System;

namespace Modbus.Registers
{
	/// <summary>
	/// Read-only register whose display value is the raw word as hexadecimal.
	/// </summary>
	public class AdamHexReg: UInt16Register
    {
        public AdamHexReg(bool bigEndian, ushort address, string name, string description)
            : base(bigEndian, address, name, description)
        {
            IsWritable = false;
        }

		public AdamHexReg(bool bigEndian)
			: base(bigEndian)
		{
			IsWritable = false;
		}

        public override string DisplayValue
        {
            get { return _displayValue; }
            set
            {
                // Setting through the property raises change notifications for both display
                // properties.
                _displayValue = value;//we could write this out directly also, but it will trigger updates this way
                OnPropertyChanged("DisplayValue"); 
                OnPropertyChanged("DisplayString"); 
            }
        }

        /// <summary>
        /// Left empty, so a table Update never alters this register's display value.
        /// </summary>
        public override void Update()
        {
            // no updating for hex register
        }

		public override void UnPack(byte[] array, ref uint offset)
		{
			base.UnPack(array, ref offset);
			// The hex text is uppercase with no leading zeros, e.g. 255 shows as "FF".
			DisplayValue = String.Format("{0:X}", this._value);
			// Setting and display are kept equal, so this register never counts as a pending
			// change.
			SettingValue = DisplayValue;
		}
	}
}
