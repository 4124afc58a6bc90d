/*
 * Turns a logger data reading back into frequency values, in place. BackConvert picks one of two
 * paths from the host's importedFromLogview result. When it is true, each reading-channel sensor's
 * engineering value is inverted through that sensor's linear or polynomial conversion to digits,
 * then turned into a frequency. When it is false, every present reading is treated as digits and
 * converted directly. The sensor list and host info passed to the constructor are read on every
 * call.
 */
using System;
using System.Collections.Generic;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.LC4;
using GarveVio.Api;

namespace Agent.GeoNet.LC2
{
    public class LC2BackConverter
    {
        private readonly List<IGeoNetSensorInfo> _sensors;
        private readonly LCSensorHostInfo _hostInfo;

        public LC2BackConverter(List<IGeoNetSensorInfo> sensors, LCSensorHostInfo hostInfo)
        {
            _sensors = sensors;
            _hostInfo = hostInfo;
        }

        /// <summary>
        /// Mutates the passed reading and returns the same instance, so a caller holding the
        /// argument also sees the converted values.
        /// </summary>
        public LCDataReading BackConvert(LCDataReading reading)
        {
            if (_hostInfo.importedFromLogview())
            {
                ConvertEngUnitsToFrequency(reading);
            } else
            {
                ConvertDigitsToFrequency(reading);
            }
            return reading;
        }

        /// <summary>
        /// Only sensors whose mapped location is a reading channel are converted, and others are
        /// left untouched. Linear wins when both conversions are enabled. A sensor with neither
        /// throws and stops the loop, possibly after earlier sensors' channels were already
        /// rewritten.
        /// </summary>
        private void ConvertEngUnitsToFrequency(LCDataReading dataReading)
        {
            foreach (IGeoNetSensorInfo sensor in _sensors)
            {
                if (sensor.MappingRawDataLocation.IsReading())
                {
                    if (sensor.LinearEnabled)
                    {
                        ConvertLinearEngUnits(sensor, dataReading);
                    }
                    else if (sensor.PolynomialEnabled)
                    {
                        ConvertPolynomialEngUnits(sensor, dataReading);
                    }
                    else
                    {
                        throw new ApplicationException("Sensor " + sensor.Name + " for host " +
                                                       _hostInfo.Name + " has neither linear nor polynomial conversion enabled");
                    }
                }
            }
        }

        private void ConvertLinearEngUnits(IGeoNetSensorInfo sensor, LCDataReading dataReading)
        {
            //convert linear eng units to frequency

            double? rawDigits = sensor.MappingRawDataLocation.GetRawData(dataReading);

            // Computes digits = zero + sign * (eng - offset) / (multiplier * gageFactor), with
            // sign +1 when LC_R1_R0 is set and -1 otherwise. Example: eng 12, offset 2, multiplier
            // 1, gage factor 0.5, zero 3000 and sign +1 give 3000 + 10 / 0.5 = 3020 digits. Any
            // null operand makes the result null through lifted nullable arithmetic.
            int r1R0Sign = sensor.LC_R1_R0 ? 1 : -1;
            double? zeroReading = sensor.ZeroReading;
            double? numerator = r1R0Sign * (rawDigits - sensor.Offset);
            double? denominator = sensor.Multiplier * sensor.LinearGageFactor;
            double? digits = numerator / denominator;
            rawDigits = zeroReading + digits;

            rawDigits = Utility.DigitsToFrequency(rawDigits);
            // If no frequency comes back, the channel keeps its engineering value rather than
            // being cleared.
            if (rawDigits.HasValue)
                sensor.MappingRawDataLocation.SetLCReadingRawData(dataReading, rawDigits);
        }

        private void ConvertPolynomialEngUnits(IGeoNetSensorInfo sensor, LCDataReading dataReading)
        {

            double? engNumber = sensor.MappingRawDataLocation.GetRawData(dataReading);

            // Recasts the sensor's polynomial as A*d^2 + B*d + c = 0, with A and B scaled by the
            // multiplier and c = C * multiplier + offset - eng, so the root d is the digits that
            // produced the value. Example: A 0, B 0.01, C 0, multiplier 1, offset 0 and eng 5 give
            // c = -5 and digits 500.
            double? polynomialA = sensor.PolynomialA * sensor.Multiplier;
            double? polynomialB = sensor.PolynomialB * sensor.Multiplier;
            double? c = (sensor.PolynomialC * sensor.Multiplier) + sensor.Offset;
            c = c - engNumber;

            // A null eng value, coefficient, multiplier or offset nulls one of these, so the
            // channel is left unchanged and only a critical log is written.
            if (!polynomialA.HasValue || !polynomialB.HasValue || !c.HasValue)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Critical, "LC2BackConverter",
                                 "Unable to back convert polynomial for sensor '" + sensor.Name +
                                 "'.  Either A, B or C doesn't have a value.");
                return;
            }

            //Test for linear, for linear A would equal zero
            double digits;
            if (polynomialA == 0.0)
            {
                digits = (-c.Value / polynomialB.Value);
            }
            else
            {
                digits = SolveViaQuadraticFormula(sensor, polynomialA.Value,
                                                             polynomialB.Value, c.Value);
            }

            // Negative digits, including the -1 the solver returns when no real root exists, clear
            // the channel to null and log critically.
            if (digits >= 0)
            {
                double? frequency = Utility.DigitsToFrequency(digits);
                sensor.MappingRawDataLocation.SetLCReadingRawData(dataReading, frequency);
            }
            else
            {
                sensor.MappingRawDataLocation.SetLCReadingRawData(dataReading, null);
                ApplicationLog.UseGlobalLogger(MessageLevel.Critical, "LC2BackConverter",
                                 "Unable to back convert polynomial for sensor '" + sensor.Name +
                                 "'.  Solutions are negative or imaginary.");
            }
        }

        /// <summary>
        /// Returns -1 for a negative discriminant. Otherwise it tries x1 (the + root) if it lies in
        /// the digits range for the sensor's mapped type, then x2 if that does, then x1 if it is
        /// non-negative. If the sensor type is not in SensorTypes, or none of these hold, it
        /// returns x2 even when x2 is negative, which the caller then rejects. Example: a=1, b=-3,
        /// c=2 give x1=2 and x2=1, and a range holding only 1 picks x2.
        /// </summary>
        private double SolveViaQuadraticFormula(IGeoNetSensorInfo sensor,
                                                double a, 
                                                double b, 
                                                double c)
        {
            double discriminant = (b * b) - (4.0 * a * c);
            if (discriminant < 0.0)
            {
                return -1;
            }

            double squareRoot = Math.Sqrt(discriminant);
            double x1 = ((-b) + squareRoot) / (2 * a);
            double x2 = ((-b) - squareRoot) / (2 * a);

            //Determine which value to use
            ReadingSensor readingSensor;
            if (SensorMappings.SensorTypes.TryGetValue(sensor.LCSensorType, out readingSensor))
            {
                DigitsRange range = SensorMappings.DigitsRanges[readingSensor.Type];
                if (range.InRange(x1))
                {
                    return x1;
                }

                if (range.InRange(x2))
                {
                    return x2;
                }

                if (x1 >= 0)
                {
                    return x1;
                }
            }

            return x2;
        }

        /// <summary>
        /// Every non-null entry of Readings is taken as digits and replaced by its frequency,
        /// whatever the sensor mapping, and null entries stay null.
        /// </summary>
        private void ConvertDigitsToFrequency(LCDataReading dataReading)
        {
            for (int i = 0; i < dataReading.Readings.Count; i++)
            {
                if (dataReading.Readings[i].HasValue)
                {
                    dataReading.Readings[i] = Utility.DigitsToFrequency(dataReading.Readings[i]);
                }
            }
        }
    }
}
