/*
 * Holds the configuration of one sensor as a set of properties. Each setter stores its value and
 * then raises PropertyChanged through Notify, which takes the property's own name from
 * CallerMemberName. The static helpers turn raw data location names into Calculation values.
 * DataMappingToCalculation strips a trailing "_digits" suffix and matches the rest against enum
 * names, and AdjustCalculation then rewrites the result by host device type and by MEMS collection
 * settings. GetDefaultSensorInfo builds a fully populated instance for a host, and when it is
 * given a data location it derives the calculation, name, units and decimal places from that
 * location.
 */
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace GarveVio.Api
{
    /// <summary>
    /// Proxy class for renderable sensor data. This acts
    /// as a bridge between the logger and the client, to transfer
    /// data in/out of a format that the front end supports.
    /// </summary>

    public class GeoNetSensorInfo : IGeoNetSensorInfo, INotifyPropertyChanged
    {
        /// <summary>
        /// Applied by GetDefaultSensorInfo as the starting TiltGage, Spacing and DropNumber of
        /// every new default sensor.
        /// </summary>
        public static readonly double DefaultTiltGage = 1;
        public static readonly double DefaultSpacing = 0;
        public static readonly Int32 DefaultDropNumber = -1;

        private Guid _sensorInfoId;
        private Guid _parentHostId;
        private Guid? _collectionId;
        private DateTime _timestamp;

        private string _name;
        private bool _isDefaultNodeSensor;
        private string _serialNumber;
        private string _description;

        /// <summary>
        /// Stays null until a caller assigns Equation, because GetDefaultSensorInfo does not set
        /// it.
        /// </summary>
        private string _equation = null;

        private UnitCategory _category;
        private Units _inputUnits;

        private double? _offset;
        private double? _multiplier;

        private Units _outputUnits;

        private RawDataLocation _mappingRawDataLocation;
        private SeriesDisplayDescription _seriesDescript;

        private long? _startSliderDate;
        private long? _endSliderDate;

        private bool _thermalZeroEnabled;
        private double? _thermalFactor;
        private double? _zeroTemperature;

        /// <summary>
        /// Starts as true, while every other bool field starts as false.
        /// </summary>
        private bool _lc_R1_R0 = true;
        private bool _linearEnabled;
        private double? _linearGageFactor;
        private double? _zeroReading;

        private bool _polynomialEnabled;
        private double? _polynomialA;
        private double? _polynomialB;
        private double? _polynomialC;
        private double? _tiltGage;

        private string _lCSensorType;
        private int _lCThermistorType;
        private int _lCChannelNumber;
        private double? _spacing;
        private Int32? _dropNumber;

        private Int32? _loggerChannel;
        private Int32? _sensorChannel;

        #region Properties

        public Guid SensorInfoId
        {
            get => _sensorInfoId;
            set
            {
                _sensorInfoId = value;
                // Every setter in this class raises PropertyChanged on each assignment, even when
                // the stored value does not change, so listeners can see repeated notifications.
                Notify();
            }
        }

        public Guid ParentHostId
        {
            get => _parentHostId;
            set
            {
                _parentHostId = value;
                Notify();
            }
        }

        /// <summary>
        /// Nullable, and GetDefaultSensorInfo sets it to null, so a new default sensor belongs to
        /// no collection.
        /// </summary>
        public Guid? CollectionId
        {
            get => _collectionId;
            set
            {
                _collectionId = value;
                Notify();
            }
        }

        public DateTime Timestamp
        {
            get => _timestamp;
            set
            {
                _timestamp = value;
                Notify();
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                Notify();
            }
        }

        /// <summary>
        /// Indicates that this sensor is the piggy-back sensor created for the Node that is
        /// in the host's sensor map.
        /// </summary>
        public bool IsDefaultNodeSensor
        {
            get => _isDefaultNodeSensor;
            set
            {
                _isDefaultNodeSensor = value;
                Notify();
            }
        }

        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                _serialNumber = value;
                Notify();
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                Notify();
            }
        }

        public string Equation
        {
            get => _equation;
            set
            {
                _equation = value;
                Notify();
            }
        }
         
        public UnitCategory Category
        {
            get => _category;
            set 
            {
                _category = value;
                Notify();
            }
        }

        public Units InputUnits
        {
            get => _inputUnits;
            set
            {
                _inputUnits = value;
                Notify();
            }
        }

        public double? Offset
        {
            get => _offset;
            set
            {
                _offset = value;
                Notify();
            }
        }


        public double? Multiplier
        {
            get => _multiplier;
            set
            {
                _multiplier = value;
                Notify();
            }
        }

        public Units OutputUnits
        {
            get => _outputUnits;
            set
            {
                _outputUnits = value;
                Notify();
            }
        }

        public RawDataLocation MappingRawDataLocation
        {
            get => _mappingRawDataLocation;
            set
            {
                _mappingRawDataLocation = value;
                Notify();
            }
        }

        public SeriesDisplayDescription SeriesDescript
        {
            get => _seriesDescript;
            set
            {
                _seriesDescript = value;
                Notify();
            }
        }

        /// <summary>
        /// Held as a nullable 64-bit number, and GetDefaultSensorInfo sets both slider dates to 0.
        /// </summary>
        public Int64? StartSliderDate
        {
            get => _startSliderDate;
            set
            {
                _startSliderDate = value;
                Notify();
            }
        }

        public Int64? EndSliderDate
        {
            get => _endSliderDate;
            set
            {
                _endSliderDate = value;
                Notify();
            }
        }

        public bool ThermalZeroEnabled
        {
            get => _thermalZeroEnabled;
            set
            {
                _thermalZeroEnabled = value;
                Notify();
            }
        }

        public double? ThermalFactor
        {
            get => _thermalFactor;
            set
            {
                _thermalFactor = value;
                Notify();
            }
        }

        public double? ZeroTemperature
        {
            get => _zeroTemperature;
            set
            {
                _zeroTemperature = value;
                Notify();
            }
        }

        public bool LinearEnabled
        {
            get => _linearEnabled;
            set
            {
                _linearEnabled = value;
                Notify();
            }
        }

        public double? LinearGageFactor
        {
            get => _linearGageFactor;
            set
            {
                _linearGageFactor = value;
                Notify();
            }
        }

        public double? ZeroReading
        {
            get => _zeroReading;
            set
            {
                _zeroReading = value;
                Notify();
            }
        }

        public bool PolynomialEnabled
        {
            get => _polynomialEnabled;
            set
            {
                _polynomialEnabled = value;
                Notify();
            }
        }

        public double? PolynomialA
        {
            get => _polynomialA;
            set
            {
                _polynomialA = value;
                Notify();
            }
        }

        public double? PolynomialB
        {
            get => _polynomialB;
            set
            {
                _polynomialB = value;
                Notify();
            }
        }

        public double? PolynomialC
        {
            get => _polynomialC;
            set
            {
                _polynomialC = value;
                Notify();
            }
        }

        public double? TiltGage
        {
            get => _tiltGage;
            set
            {
                _tiltGage = value;
                Notify();
            }
        }

        public string LCSensorType
        {
            get => _lCSensorType;
            set
            {
                _lCSensorType = value;
                Notify();
            }
        }

        public int LCThermistorType
        {
            get => _lCThermistorType;
            set
            {
                _lCThermistorType = value;
                Notify();
            }
        }

        public int LCChannelNumber
        {
            get => _lCChannelNumber;
            set
            {
                _lCChannelNumber = value;
                Notify();
            }
        }

        /// <summary>
        /// Backed by a field that starts as true, so a sensor that is never configured still
        /// reports true here.
        /// </summary>
        public bool LC_R1_R0
        {
            get => _lc_R1_R0;
            set
            {
                _lc_R1_R0 = value;
                Notify();
            }
        }

        public double? Spacing
        {
            get => _spacing;
            set
            {
                _spacing = value;
                Notify();
            }
        }

        /// <summary>
        /// Nullable, although GetDefaultSensorInfo always fills it with DefaultDropNumber, which is
        /// -1.
        /// </summary>
        public int? DropNumber
        {
            get => _dropNumber;
            set
            {
                _dropNumber = value;
                Notify();
            }
        }

        /// <summary>
        /// GetDefaultSensorInfo assigns default(Int32), which is 0, to both channel properties
        /// rather than leaving them null.
        /// </summary>
        public int? LoggerChannel
        {
            get => _loggerChannel;
            set
            {
                _loggerChannel = value;
                Notify();
            }
        }

        public int? SensorChannel
        {
            get => _sensorChannel;
            set
            {
                _sensorChannel = value;
                Notify();
            }
        }

        #endregion


        #region Public functions

        /// <summary>
        /// This function is specifically for Autonomous sensors because the plugin cannot supply the
        /// database string formats, which are used by the client to look up sensor info.
        /// 
        /// Takes a raw data location and derives the database supported name.
        /// </summary>
        /// <param name="name">The raw location name into a database-compatible name.</param>
        public static Calculation DataMappingToCalculation(string name, ISensorHostInfo hostInfo, SensorCollection collection)
        {
            // Only an underscore followed by digits at the very end is removed, and the result is
            // lowercased; for example "AxisA_12" becomes "axisa" and "Thermistor_3" becomes
            // "thermistor". A null name makes Regex.Replace throw ArgumentNullException.
            var curatedString = System.Text.RegularExpressions.Regex.Replace(name, @"_\d+$", "").ToLower();

            // check for any numeric calculations
            foreach (Calculation value in Enum.GetValues(typeof(Calculation)))
            {
                // Both sides are lowercased, so the match ignores case. The enum values are tried
                // in the order Enum.GetValues returns them, and the first match is returned.
                if (curatedString.Equals(value.ToString().ToLower()))
                {
                    return AdjustCalculation(value, hostInfo, collection);
                }
            }

            // thermistor is a special string found in rawDataLocation
            if (curatedString.Equals("Thermistor".ToLower()))
            {
                // Reached only when no Calculation name matched. The word thermistor maps to
                // Therm, and AdjustCalculation may then turn it into a device-specific thermistor
                // calculation.
                return AdjustCalculation(Calculation.Therm, hostInfo, collection);
            }

            // could not map the enum
            throw new ApplicationException("DataMappingToCalculation: unknown name '" + name + "'");
        }
    
        /// <summary>
        /// Makes any device/collection specific task transformations. E.g. Thermistors on AVWave or MEMS hosts.
        /// </summary>
        private static Calculation AdjustCalculation(Calculation id, ISensorHostInfo hostInfo, SensorCollection collection)
        {
            // normal thermistors are inverse equation: 1010-x
            // mems and avw have a positive equation: x - 1010

            // only change the value if it is a regular thermistor -- leave mems alone (even if already assigned)
            if (id == Calculation.Therm && hostInfo != null)
            {
                // DeviceType is a string, so it is compared with the enum member names by exact,
                // case-sensitive string equality. A Node host turns Therm into MemsTherm.
                if (hostInfo.DeviceType == DeviceType.Node.ToString())
                {
                    id = Calculation.MemsTherm;
                }
                else if (hostInfo.DeviceType == DeviceType.R8.ToString() || 
                    hostInfo.DeviceType == DeviceType.AVW200.ToString() || 
                    hostInfo.DeviceType == DeviceType.AVW210.ToString() || 
                    hostInfo.DeviceType == DeviceType.Ninja.ToString())
                {
                    // R8, AVW200, AVW210 and Ninja hosts turn Therm into AVWTherm. Any other
                    // device type keeps Therm, and a null hostInfo skips this step entirely.
                    id = Calculation.AVWTherm;
                }
            }
            
            // check for user-forced therm
            if (id != Calculation.MemsTherm && collection != null)
            {
                // This runs after the device rewrite, so a MemsTherm produced for a Node host is
                // kept. Any other id, including Battery, Therm or AVWTherm, is replaced when the
                // collection has a MemsCollection: it becomes Deflection if that collection's
                // Calculation equals CALCULATION_DEFLECTION, and Angle otherwise.
                if (collection.MemsCollection != null)
                    id = (collection.MemsCollection.Calculation == MemsCollection.CALCULATION_DEFLECTION) ? Calculation.Deflection : Calculation.Angle;
            }

            // Returns the id unchanged when it is not a thermistor and there is no MEMS
            // collection, for example when both hostInfo and collection are null.
            return id;
        }

        public static GeoNetSensorInfo GetDefaultSensorInfo(ISensorHostInfo host, RawDataLocation dataLocation = null)
        {
            // The same Guid becomes both SensorInfoId and the second half of SensorKey, so the key
            // reads "hostId~sensorInfoId".
            var sensorInfoId = Guid.NewGuid();

            
            // Each property assignment in this initializer calls Notify, but no handler can be
            // attached yet, so nothing is raised. The starting state is a Battery series with
            // unknown units, offset 0, multiplier 1, linear enabled with gage factor 1, and
            // polynomial coefficients 0, 1, 0. The data location is the host's "Battery" location
            // from ChannelMaps. A null host throws NullReferenceException when host.HostId is
            // read.
            var sensorInfo = new GeoNetSensorInfo
            {
                Name = "Default",
                SerialNumber = "0",
                ParentHostId = host.HostId,
                CollectionId = null,
                SensorInfoId = sensorInfoId,
                Description = string.Empty,
                Category = UnitCategory.none,
                InputUnits = Units.Unknown,
                OutputUnits = Units.Unknown,
                IsDefaultNodeSensor = false,
                SeriesDescript = new SeriesDisplayDescription
                {
                    DisplayName = "",
                    Id = Calculation.Battery,
                    SensorKey = host.HostId + "~" + sensorInfoId,
                    Units = Units.Unknown,
                    ValueIndex = 0,
                    ColorCode = "#000000",
                    DisplayDecimalPlaces = 0
                },
                MappingRawDataLocation = ChannelMaps.GetDataLocation(host.DeviceType, "Battery"),
                Offset = 0,
                Multiplier = 1,
                StartSliderDate = 0,
                EndSliderDate = 0,
                ThermalZeroEnabled = false,
                ThermalFactor = 0,
                ZeroTemperature = 0,
                LinearEnabled = true,
                LinearGageFactor = 1,
                ZeroReading = 0,
                PolynomialEnabled = false,
                PolynomialA = 0,
                PolynomialB = 1,
                PolynomialC = 0,
                Timestamp = DateTime.UtcNow,
                Spacing = DefaultSpacing,
                DropNumber = DefaultDropNumber,
                TiltGage = DefaultTiltGage,
                LCSensorType = "<none>",
                LCThermistorType = 1,
                LCChannelNumber = 1,
                LC_R1_R0 = true,
                LoggerChannel = default(Int32),
                SensorChannel = default(Int32)
            };

            // Without a data location, the Battery defaults from the initializer are returned as
            // they are.
            if (dataLocation != null)
            {
                // Called with null host and null collection, so AdjustCalculation leaves a plain
                // Therm as Therm. A name that matches no calculation makes the
                // ApplicationException propagate out of this method.
                sensorInfo.SeriesDescript.Id = DataMappingToCalculation(dataLocation.Name, null, null);
                // The chained assignment gives Name and the series DisplayName the same padded
                // value; for example "AxisA_1" becomes "AxisA_01".
                sensorInfo.SeriesDescript.DisplayName = sensorInfo.Name = BuildSensorName(dataLocation.Name);
                // Replaces the Battery location chosen in the initializer.
                sensorInfo.MappingRawDataLocation = dataLocation;

                // Three decimal places is the general default. The Battery, AuxBat and thermistor
                // branches below lower it to 1.
                sensorInfo.SeriesDescript.DisplayDecimalPlaces = 3;

                // default unit conversions for display
                switch (dataLocation.Name)
                {
                    // The switch tests the raw location name exactly, with case and suffix intact,
                    // so "Battery_1" does not match here and falls through to default.
                    case "Battery":
                    case "AuxBat":
                        // Battery readings are set to Volts for input, output and the displayed
                        // series.
                        sensorInfo.SeriesDescript.Units = sensorInfo.OutputUnits = Units.Volts;
                        sensorInfo.InputUnits = Units.Volts;
                        sensorInfo.SeriesDescript.DisplayDecimalPlaces = 1;

                        break;

                    case "NodeTemp":
                        // NodeTemp is set up as a temperature on its name alone, whatever
                        // calculation it mapped to.
                        SetupTherm(sensorInfo);
                        break;

                    default:

                        // thermistor: celcius
                        if (sensorInfo.SeriesDescript.Id == Calculation.Therm || 
                            sensorInfo.SeriesDescript.Id == Calculation.MemsTherm ||
                            sensorInfo.SeriesDescript.Id == Calculation.AVWTherm)
                        {
                            // Decided by the mapped calculation rather than by the name. With null
                            // host and collection only Therm is expected here, but all three
                            // thermistor kinds are accepted.
                            SetupTherm(sensorInfo);
                        }
                        break;

                }
            }
            
            return sensorInfo;
        }

        /// <summary>
        /// Given a long name, convert to a sensorname, i.e. AxisA_1 to AxisA_01
        /// </summary>
        private static string BuildSensorName(string locationName)
        {
            // Pads only a single trailing digit: "AxisA_1" becomes "AxisA_01", while "AxisA_12"
            // and "AxisA_" stay unchanged.
            return System.Text.RegularExpressions.Regex.Replace(locationName, @"_(\d)$", @"_0$1");
        }

        /// <summary>
        /// Determines if this sensor resides on a corner axis.
        /// </summary>
        /// <param name="axis">A or B</param>
        public bool OnAxis(string axis)
        {

            // returns true if sensor is on Axis A, or Axis B, else false
            if (axis != "A" && axis != "B")
            {
                // Only the exact uppercase strings "A" and "B" are accepted. Lowercase "a" or null
                // throws.
                throw new ApplicationException("GeoNetSensorInfo OnAxis: unknown axis '" + axis + "'");
            }

            var needle = "Axis" + axis + "_";
            // With axis "B", a location named "AxisB_03" returns true. A null
            // MappingRawDataLocation throws NullReferenceException.
            return MappingRawDataLocation.Name.StartsWith(needle);
        }

        #endregion

        private static void SetupTherm(GeoNetSensorInfo sensor)
        {
            // Sets the output units and the series units to Celcius in one chained assignment. The
            // input units are set to Celcius as well, so there is no unit conversion.
            sensor.OutputUnits = sensor.SeriesDescript.Units = Units.Celcius;
            sensor.InputUnits = Units.Celcius;
            // Marks the sensor as a temperature and shows one decimal place, replacing the 3 set
            // by GetDefaultSensorInfo.
            sensor.Category = UnitCategory.Temperature;
            sensor.SeriesDescript.DisplayDecimalPlaces = 1;
        }

        /// <summary>
        /// When a property setter calls this with no argument, CallerMemberName fills in that
        /// property's name, which is what listeners receive.
        /// </summary>
        private void Notify([CallerMemberName] string name = "")
        {
            // The null-conditional call raises nothing when no handler is attached, as during
            // object initializers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
