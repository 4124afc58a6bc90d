using System.Collections.Generic;
using System.ComponentModel;

namespace Modbus.Registers
{
    /// <summary>
    /// A register as shown and edited in a register table.
    /// </summary>
    public interface IModbusRegister : INotifyPropertyChanged
    {
        string Name { get; set; }
        string Description { get; set; }
        ushort RegisterAddress { get; set; }
        RegisterType Type { get; set; }
        string UnitString { get; set; }
        uint SignificantDigits { get; set; }
        double Max { get; set; }
        double Min { get; set; }

        string DisplayValue { get; set; }
        string DisplayString { get; }
        string SettingValue { get; set; }
        string DefaultValue { get; set; }
        bool IsValidSetting { get; }
        string ValidationTip { get; }

        /// <summary>
        /// Only used if Enum type
        /// </summary>
        List<KeyValuePair<string, string>> Values { get; set; }

        bool IsWritable { get; set; }
    }
}
