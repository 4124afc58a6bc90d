namespace Modbus.Registers
{
    /// <summary>
    /// A version word shown as "major.minor": the high byte is the major and the low byte the
    /// minor number, so 0x0312 shows as "3.18". Read only.
    /// </summary>
    public class VersionRegister1 : UInt16Register
    {
        public VersionRegister1(bool bigEndian)
            : base(bigEndian)
        {
            Type = RegisterType.Version1;
            IsWritable = false;
        }

        public override string DisplayValue
        {
            get { return _displayValue; }
            set
            {
                _displayValue = value;
                OnPropertyChanged("DisplayValue");
                OnPropertyChanged("DisplayString");
            }
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            base.UnPack(array, ref offset);
            DisplayValue = string.Format("{0}.{1}", Value >> 8, Value & 0xFF);
            SettingValue = DisplayValue;
        }

        /// <summary>
        /// A version is not written, so a table Update leaves it alone.
        /// </summary>
        public override void Update()
        {
        }
    }
}
