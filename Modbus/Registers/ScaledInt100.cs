/*
 * Shows a read-only Int16Register in hundredths. UnPack decodes the raw value as usual, then
 * replaces DisplayValue and SettingValue with the raw value divided by 100 to two decimals, so raw
 * 1234 shows as 12.34.
 */
namespace Modbus.Registers
{
    public class ScaledInt100 : Int16Register
    {
        public ScaledInt100(bool bigEndian, ushort address, string name, string description)
            : base(bigEndian, address, name, description)
        {
            IsWritable = false;
        }

        public ScaledInt100(bool bigEndian)
            : base(bigEndian)
        {
            IsWritable = false;
        }

        public override string DisplayValue
        {
            get => _displayValue;

            set
            {
                _displayValue = value;
                // Each set raises change notices for both DisplayValue and DisplayString.
                OnPropertyChanged("DisplayValue");
                OnPropertyChanged("DisplayString");
            }
        }

        /// <summary>
        /// Left empty because SettingValue holds text such as 12.34, which short.Parse would
        /// reject.
        /// </summary>
        public override void Update()
        {
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            base.UnPack(array, ref offset);
            DisplayValue = string.Format("{0:F2}", Value / 100.0);
            SettingValue = DisplayValue;
        }
    }
}
