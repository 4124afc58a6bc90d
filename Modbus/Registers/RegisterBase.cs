using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Agent.Core;
using Agent.Core.Misc;
using Modbus.Annotations;
using ProtocolHelper.DataFieldTypes;

namespace Modbus.Registers
{
    public abstract class RegisterBase : IModbusRegister, IDataField, INotifyPropertyChanged
    {
        protected string _displayValue;
        private string _settingValue;

        private string _validationTip;

        /// <summary>
        /// Rounded display value. Returns null if the value cannot be parsed as a number.
        /// </summary>
        public virtual string DisplayValue
        {
            get
            {
                double displayValue;
                // SignificantDigits is used as the number of decimal places, e.g. "3.14159" with 2
                // gives "3.14". Text that does not parse as a number gives null, and so does a
                // null value.
                return double.TryParse(_displayValue, out displayValue) ?  Math.Round( displayValue, (int)SignificantDigits).ToString():null;
            }
            set
            {
                // The raw string is stored unrounded and rounded only when read. FullDisplayValue
                // exposes it as stored.
                _displayValue = value;
                OnPropertyChanged();
                // DisplayString is derived from DisplayValue, so bindings to it must be told to
                // refresh as well.
                OnPropertyChanged(nameof(DisplayString));
            }
        }

        public string DisplayString
        {
            get
            {
                double displayValue;
                // This parses and rounds the already rounded DisplayValue again with the same
                // digits. The result is the same string, and it is null when DisplayValue is null.
                return double.TryParse(DisplayValue, out displayValue)
                    ? Math.Round(displayValue, (int)SignificantDigits).ToString()
                    : null;
            }
        }
        public string FullDisplayValue => _displayValue;

        public string SettingValue
        {
            get => _settingValue;
            set
            {
                var r = false;
                try
                {
                    // The value is always stored, even when it fails validation.
                    _settingValue = value; 
                    // Reading IsValidSetting rewrites ValidationTip for the new value. Any
                    // exception is swallowed so the setter still raises PropertyChanged.
                    r = IsValidSetting;
                }
                catch (Exception)
                {
                }
                OnPropertyChanged();
            }
        }

        public string DefaultValue { get; set; }

        public bool IsValidSetting
        {
            get
            {
                // This getter has a side effect. It clears ValidationTip and refills it only when
                // the check fails.
                _validationTip = string.Empty;
                // an enum is always valid.
                if (Type == RegisterType.Enum || Type == RegisterType.String) return true;

                // if not enum then check that value is within range
                double o;
                // When Max equals Min there is no range, so any numeric text passes. Text that
                // does not parse always fails.
                if (double.TryParse(_settingValue, out o) &&(Max == Min || (o <= Max && o >= Min))) return true;

                // if we get here then value is not valid.  Update validation tip.
                _validationTip = $"value must be between {Min} and {Max}";
                    return false;
            }
        }


        /// <summary>
        /// Only used if Enum type
        /// </summary>
        public List<KeyValuePair<string, string>> Values { get; set; }

        public double Max { get; set; }

        public double Min { get; set; }

        public string ValidationTip
        {
            get => _validationTip;
            set => _validationTip = value;
        }


        /// <summary>
        /// If true this tells icommunicationThread wheter incremental settings to this register are allowed
        /// It will attempt to read the value first in first instance which can fail if this register doesn't
        /// support reading as well. On failure, the controller will be disabled.
        /// </summary>
        public bool SetIncremental { get; set; }

        /// <summary>
        /// If true, the value will be reset to original after having written to it so it becomes permanent.
        /// </summary>
        public bool SetFixed { get; set; }


        /// <summary>
        /// Describes the number of significant digits the displayed value should have
        /// </summary>
        public uint SignificantDigits { get; set; }

        /// <summary>
        /// If true the modbus bytes corresponding to this register will be imported as big endian
        /// </summary>
        public bool BigEndian { get; set; }

        public abstract uint Length { get; }

        public virtual byte[] AsBytes()
        {
            uint offset = 0;
            // Pack must fill the array within Length bytes, starting at offset 0.
            var array = new byte[Length];
            Pack(array, ref offset);
            return array;
        }

        public bool IsWritable
        {
            get;
            set;
        }


        public abstract void Pack(byte[] array, ref uint offset);
        public abstract void UnPack(byte[] array, ref uint offset);

        public bool Ignore
        {
            get;
            set;
        }

        public bool CanIncrement
        {
            get;
            set;
        }

        public bool CanSetMultiple
        {
            get;
            set;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string GroupName { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public ushort RegisterAddress { get; set; }

        public string UnitString { get; set; }
        public List<Units> AllowedUnits { get; set; }

        public RegisterType Type { get; set; }

        public string TypeString => Type.ToString();

        public abstract void Update();

        public RegisterBase()
        {
            // Undefined is neither Enum nor String, so new registers get the numeric range check.
            Type = RegisterType.Undefined;
            AllowedUnits = new List<Units>();
        }
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Name=" + Name);
            sb.AppendLine("Type=" + TypeString);
            sb.AppendLine("Value=" + DisplayValue + " " + UnitString);
            sb.AppendLine("Value=" + SettingValue + " " + UnitString);
            // IsValidSetting is read before ValidationTip, so the printed tip matches the current
            // setting.
            sb.AppendLine($"Valid = {IsValidSetting}");
            sb.AppendLine("ValidationTip=" + ValidationTip);
            if (Type == RegisterType.Enum)
            {
                // Values must be set for Enum registers. If no entry matches DefaultValue, the key
                // is null and nothing follows "Default=".
                sb.AppendLine("Default=" + Values.FirstOrDefault(o => o.Value == DefaultValue).Key);
                foreach (var v in Values)
                {
                    sb.AppendLine(v.Key + ", " + v.Value);
                }
            }
            else
            {
                sb.AppendLine("Default=" + DefaultValue);
                sb.AppendLine($"Max={Max}");
                sb.AppendLine($"Min={Min}");
            }
            return sb.ToString();
        }
    }
}
