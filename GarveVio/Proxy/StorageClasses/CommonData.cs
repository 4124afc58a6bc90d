using System.Collections.Generic;
using System.Text;

using ProtocolHelper.DataFieldTypes;

namespace GarveVio.Proxy.StorageClasses
{
    //represents common data in a radio node's modbus register set
    public class CommonData
    {
        private readonly List<IDataField> _data;
        private readonly UInt16DataField _batteryVoltage = new UInt16DataField(true);  //volts
        private readonly UInt16DataField _nodeTemp = new UInt16DataField(true); //kelvin
        private readonly UInt16DataField _sensorTemp = new UInt16DataField(true); //celcius*100 [ defaults to similar value to logger]
        private readonly UInt16DataField _vwCounts = new UInt16DataField(true);
        private readonly UInt16DataField _signalStrength = new UInt16DataField(true);  //dBm(Based on driver registers)
        private readonly UInt16DataField _lastCommSeconds = new UInt16DataField(true);

        public CommonData()
        {
            // List order is the unpack order: five UInt16 fields read back to back. Reordering
            // changes which value lands in which field.
            _data = new List<IDataField>
            {
               _batteryVoltage,
               _nodeTemp,
               _sensorTemp,
               _vwCounts,
               _signalStrength ,
               _lastCommSeconds ,
            };
        }
        public IEnumerable<IDataField> CommonDataList
        {
            get { return _data; }
        }

        /// <summary>
        /// Volts divides by 1000
        /// </summary>
        public ushort BatteryVoltage {
            get
            {
                var temp = _batteryVoltage.Value;

                // Raw values above 2800 are scaled by 3300/2800, e.g. 3000 gives 3535.
                // Results that no longer fit in a ushort are held at ushort.MaxValue.
                if(temp > 2800)
                {
                    //this value is scaled to 2800=3.3V
                    var scaled = temp * 3300 / 2800;
                    temp = scaled > ushort.MaxValue ? ushort.MaxValue : (ushort)scaled;
                }
                return temp;
            }
        }
        public ushort NodeTemp { get { return _nodeTemp.Value; } }
        public ushort SensorTemp { get { return _sensorTemp.Value; } }
        public ushort SignalStrength { get { return _signalStrength.Value; } }
        public ushort LastCommSeconds { get { return _lastCommSeconds.Value; } }

       
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Battery:           {0}\n", BatteryVoltage);
            sb.AppendFormat("LoggerTemp:          {0}\n", NodeTemp);
            sb.AppendFormat("SensorTemp:        {0}\n", SensorTemp);
            sb.AppendFormat("SignalStrength:    {0}\n", SignalStrength);
            return sb.ToString();
        }
    }
}
