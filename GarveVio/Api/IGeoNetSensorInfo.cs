using System;
using Agent.Core.Misc;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;
using GarveVio.Proxy.StorageClasses;

namespace GarveVio.Api
{
    /// <summary>
    /// This interface represents the data on a specific sensor that was attached, at some point, directly to a GeoNet cloud resources.
    /// A copy of this interface is held in user preferences, even if details are not needed.
    /// (Prior to this the data we need was instead reflected directly in over-loaded or structured log file names.)
    /// </summary>
    public interface IGeoNetSensorInfo
    {
        /// <summary>
        /// Reports whether this sensor is on the named axis, which matters for multi-axis tilt
        /// readings.
        /// </summary>
        bool OnAxis(string axis);

        /// <summary>
        /// SensorInfoId identifies this record and ParentHostId the host it belongs to.
        /// </summary>
        Guid SensorInfoId { get; set; }
        Guid ParentHostId { get; set; }

        /// <summary>
        /// Treat this as a constant, only remove when ready to mark this data (eg other sensors) for removal
        /// </summary>
        Guid? CollectionId { get; set; }

        /// <summary>
        /// Legacy field (use created time instead), can not be eliminated since at this time:
        /// Unknown if field used for other purposes
        /// Can not and should not lookup created time
        /// If we find this field extraneous it should simply be left null in the future.
        /// If it is mandatory, it is not feasible to create a value for it, and we should use the the actual creation time,
        /// saving in a lower precision format if that is important.
        /// </summary>
        DateTime Timestamp { get; set; }
        
        /// <summary>
        /// Name is kept separate from Description, which is the display name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// This is the sensor type on default nodes.
        /// Abstracted to present a Display Name (different previously from log file naming)
        /// Used in several unit expecting Display Name, such as raw <=> basalt
        /// </summary>
        bool IsDefaultNodeSensor { get; set; }
        /// <summary>
        /// The name format depreciates dollar signs, and the parsing for log files expects a hyphen.  Retaining internal logging at this time.
        /// </summary>
        string SerialNumber { get; set; }

        // The following fields are set as needed for interprocess communication, mostly straight from a PB/SNM (Modbus/Node) interaction.
        // At the time of writing these were serviced by hard-coded history
        // (everything other than a simply added sensor of a known type ended up using PB OS).

        /// <summary>
        /// Display name (underline replaced with hyphen for serial parsing
        /// </summary>
        string Description { get; set; }
        /// <summary>
        /// Abstraction of instrument type,(*Normality)*
        /// </summary>
        UnitCategory Category { get; set; }
        /// <summary>
        /// What units actually exist from an instrument/sensor
        /// </summary>
        Units InputUnits { get; set; }
        /// <summary>
        /// Set but seems unused
        /// </summary>
        double? Offset { get; set; }
        /// <summary>
        /// Set but seems unused
        /// </summary>
        double? Multiplier { get; set; }
        /// <summary>
        /// OutputUnits is the unit after conversion, while InputUnits above is what the instrument
        /// produces.
        /// </summary>
        Units OutputUnits { get; set; }

        /// <summary>
        /// How chart/graph display abstracted, nullable for legacy reasons
        /// </summary>
        SeriesDisplayDescription SeriesDescript { get; set; }
        /// <summary>
        /// This should be name "mappingRawDataLocation" it is applicable to finding the sensor on a node, and is used at least i.e. AVW
        /// </summary>
        RawDataLocation MappingRawDataLocation { get; set; }

        /// <summary>
        /// Unknown when used or mandatory
        /// </summary>
        long? StartSliderDate { get; set; }
        /// <summary>
        /// Unknown when used or mandatory
        /// </summary>
        long? EndSliderDate { get; set; }

        /// <summary>
        /// Is used for chart but is it used for anything else (i.e. invert/compliment) 
        /// ** Double-value conversions are highly suspect within log messages, while this probably doesn't really need to be considered.
        /// ** Invert/Complement are -1 units' multiplier to attain -(x). True x would exist in a scaled function, i.e. (-3⋅x)+2.
        /// </summary>
        string Equation { get; set; }

        /// <summary>
        /// Used for thermal zeroing calculations (ZeroTemperature, ThermalFactor provide actual data)
        /// </summary>
        bool ThermalZeroEnabled { get; set; }
        /// <summary>
        /// Used for thermal zeroing calculations
        /// </summary>
        double? ThermalFactor { get; set; }
        /// <summary>
        /// Used for thermal zeroing calculations
        /// </summary>
        double? ZeroTemperature { get; set; }

        /// <summary>
        /// Turns on linear conversion; the gage factor and zero reading below provide its data.
        /// </summary>
        bool LinearEnabled { get; set; }
        /// <summary>
        /// Linear-Gage Factor Calibration factor "(AVW's (z)sigma)"
        /// </summary>
        double? LinearGageFactor { get; set; }
        /// <summary>
        /// Used for Linear zeroing calculations
        /// </summary>
        double? ZeroReading { get; set; }


        /// <summary>
        /// Turns on the polynomial conversion. For example, with C = 2, B = 3, A = 1 and x = 2, y =
        /// 2·4 + 3·2 + 1 = 15.
        /// </summary>
        bool PolynomialEnabled { get; set; }

        /// <summary>
        /// "C:{Value}, B:{Value}, A:{Value}" ("y = cx^2 + bx + a" or "c⋅x^2 + b⋅x + a")
        /// </summary>
        double? PolynomialA { get; set; }
        /// <summary>
        /// B is the linear coefficient and C the squared one, as described above.
        /// </summary>
        double? PolynomialB { get; set; }
        double? PolynomialC { get; set; }

        /// <summary>
        /// This should be "GaugeLength" and be used for Tilt sensor calculations (Angle and Deflection)
        /// </summary>
        double? Spacing { get; set; }
        /// <summary>
        /// (Angle) Sensor number (integer between 1 and 32 inclusive)
        //  If you have multiple tilt sensors daisy-chained together
        //  on a single GTIL cable, this parameter tells the Net-
        //  work which sensor to talk to.
        // A sensor number of 1 is good for most installations.
        /// </summary>
        int? DropNumber { get; set; }

        /// <summary>
        /// TiltGage is kept apart from Spacing, which is the gauge length used for angle and
        /// deflection.
        /// </summary>
        double? TiltGage { get; set; }
        /// <summary>
        /// Treat [LC-{PresumedAVWOrTemp}]Sensor for now (F is our legacy, but could be VW or some other value.)
        /// </summary>
        string LCSensorType { get; set; }
        /// <summary>
        /// 0 = 3100/8200 type
        /// 1 = 3300/8500 type
        /// 2 = Campbell 109 type
        /// </summary>
        int LCThermistorType { get; set; }
        /// <summary>
        /// AVW reference (0 - 63);
        /// </summary>
        int LCChannelNumber { get; set; }
        /// <summary>
        /// Select coarse or fine resolution.
        /// Set t0 0 (even) if the resistance is greater than 1.8k.
        /// Set to 1 (odd) if the resistance is less than 2k.
        /// </summary>
        bool LC_R1_R0 { get; set; }
        
        /// <summary>
        /// JSON serialization issue, need int? (previously int) as a string may be mapped as an input or output of B{int}.
        /// Sometimes a non-string was naively written as a null, so it doesn't work to define it as a string and condition/parse.
        /// This would be (in previous name format) P{Number} for the output or V{Number} for an input, (P{Number}V{Number}...) for a multi-channel device, hence an int?.
        /// </summary>
        int? LoggerChannel { get; set; }
        /// <summary>
        /// The first set of readings on a given sensorInfo, keeping it uncertain if this worked previously, as lookups were for some integer thing
        /// in this manner, even if a list of 1 <LoggerChannel {IntValue}> shouldn't be applicable.
        /// This would previously be the input/logger number (in a different case for outputs) i.e. C{Number} for output or P{Number} (P{Number}P{Number}) for an input of a multichannel device.
        /// (This is a fairly big deal for multi-channel's interpreting the log files as they were written)
        /// </summary>
        int? SensorChannel { get; set; }
    }
}
