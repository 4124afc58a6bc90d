/*
 * Builds a reading record by copying every value that an ILCArrayData exposes, including both
 * battery getters and each reading and thermistor by index.
 */
using System.Collections.Generic;
using Agent.Core.SensorNetworks;

namespace GK_LC_Lib
{
    public class LC2DataReading : LCDataReading
    {
        public LC2DataReading() { }

        public LC2DataReading(System.Guid hostId, ILCArrayData lcDataArray)
        {
            HostId = hostId;
            ArrayNumber = lcDataArray.ArrayNum;
            Time = lcDataArray.GetReadingDateTimeUtc();
            Battery = lcDataArray.GetBatteryVoltage();
            AuxBattery = lcDataArray.GetAuxBatteryVoltage();
            LCTemperatureC = lcDataArray.GetHostTemperatureC();
            // Readings are stored as double?, so each float? value is widened and nulls stay null.
            Readings = new List<double?>();
            for(int i = 0; i < lcDataArray.NumReadings(); ++i)
                Readings.Add(lcDataArray.GetReading(i));
            Thermistors = new List<float?>();
            for(int i = 0; i < lcDataArray.NumThermistors(); ++i)
                Thermistors.Add(lcDataArray.GetThermistorC(i));
        }
    }
}
