/*
 * Carries one sensor's configuration between the API and GeoNetSensorInfo, including its raw-data
 * mapping, unit conversion factors and display series. The constructor from IGeoNetSensorInfo
 * copies the model, turns IDs and units into strings, and builds SensorKey by joining the host and
 * sensor IDs with '~'. ToSensorInfo parses those strings back and then rebuilds SeriesDescript
 * from SensorKey. The static helpers split a SensorKey into node and sensor IDs, and SensorIdGuid
 * and NodeIdGuid parse the stored ID strings without throwing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Agent.Common.TypeExtensions;
using Agent.Core.Misc;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class SensorInfoDto
    {
	    /// <summary>
	    /// Only SeriesDescript gets a non-null default. SensorId and NodeId stay null, so
	    /// ToSensorInfo throws on such an object until both are set.
	    /// </summary>
	    public SensorInfoDto()
	    {
		    SeriesDescript = new SeriesDisplayDescription();
	    }

	    /// <summary>
	    /// Takes the first 36 characters of the key (the length of a Guid's default string form)
	    /// and parses them as the node ID; the text "null" yields Guid.Empty. A key shorter than 36
	    /// characters makes Substring throw, and a prefix that is not a GUID makes the Guid
	    /// constructor throw.
	    /// </summary>
	    public static Guid GetNodeIdFromSensorKey(string sensorKey)
	    {
		    if (sensorKey != "null")
		    {
			    return new Guid(sensorKey.Substring(0, Guid.NewGuid().ToString().Length));
		    }
		    return Guid.Empty;
	    }

	    public static Guid GetSensorIdFromSensorKey(string sensorKey)
	    {
		    Guid id;
		    int index = sensorKey.LastIndexOf('~'); // We do this because Collections use '-' in their node id
		    // The TryParse result is ignored, so text after the last '~' that is not a GUID yields
		    // Guid.Empty. With no '~' at all, index is -1 and the whole key is parsed.
		    Guid.TryParse(sensorKey.Substring(index + 1), out id);
		    return id;
	    }

	    public SensorInfoDto(IGeoNetSensorInfo info) 
        {
            NodeId = info.ParentHostId.ToString();
			SensorId = info.SensorInfoId.ToString();
			CollectionId = info.CollectionId.ToString();
			SerialNumber = info.SerialNumber;
			timestamp = info.Timestamp;
            Name = info.Name;
			Description = info.Description;
			Category = info.Category;
			// Units are held as display strings and turned back with ToUnitValue in ToSensorInfo,
			// so a value survives the round trip only if the two conversions match.
			InputUnits = info.InputUnits.ToDisplayString();
			OutputUnits = info.OutputUnits.ToDisplayString();
	        Mapping = info.MappingRawDataLocation;
			Offset = info.Offset;
			Multiplier = info.Multiplier;
            LinearEnabled = info.LinearEnabled;
            LinearGageFactor = info.LinearGageFactor;
            ZeroReading = info.ZeroReading;
            PolynomialEnabled = info.PolynomialEnabled;
            PolyFactorA = info.PolynomialA;
            PolyFactorB = info.PolynomialB;
            PolyFactorC = info.PolynomialC;
            ZeroThermalEnabled = info.ThermalZeroEnabled;
            ZeroTemperature = info.ZeroTemperature;
            ThermalFactor = info.ThermalFactor;
            // This '~'-joined form is what GetNodeIdFromSensorKey and GetSensorIdFromSensorKey
            // split apart again; ToSensorInfo also passes it to SeriesDescriptionFactory.
            SensorKey = info.ParentHostId + "~" + info.SensorInfoId;
            // Equation is a display string built from the model; ToSensorInfo passes it back as-is
            // rather than rebuilding it.
            Equation = EquationDisplayBuilder.BuildEquationString(info);
            Color = info.SeriesDescript.ColorCode;
			Spacing = info.Spacing;
			DropNumber = info.DropNumber;
			// AlertCount starts at 0 here, is not read from the model, and is not carried back by
			// ToSensorInfo.
			AlertCount = 0;
            // Color takes the model's ColorCode above, while this line wraps the model's
            // description in a new SeriesDisplayDescription.
            SeriesDescript = new SeriesDisplayDescription(info.SeriesDescript);
            TiltGage = info.TiltGage;
            LCChannelNumber = info.LCChannelNumber;
            LCSensorType = info.LCSensorType;
            LCThermistorType = info.LCThermistorType;
            LC_R1_R0 = info.LC_R1_R0;
            LoggerChannel = info.LoggerChannel;
            SensorChannel = info.SensorChannel;
        }

	    /// <summary>
	    /// Builds a new model from the DTO's strings. SensorId and NodeId must be valid GUIDs, or
	    /// Guid.Parse throws.
	    /// </summary>
	    public GeoNetSensorInfo ToSensorInfo()
	    {
		    Guid? collectionIdGuid = null;
			Guid guid;
		    // A CollectionId that is null, empty or not a GUID becomes a null collection id rather
		    // than an error.
		    if (Guid.TryParse(CollectionId, out guid))
		    {
			    collectionIdGuid = guid;
		    }

			var info = new GeoNetSensorInfo
		    {
			    MappingRawDataLocation = this.Mapping,
			    SensorInfoId = Guid.Parse(SensorId),
			    ParentHostId = Guid.Parse(NodeId),
			    CollectionId = collectionIdGuid,
			    Name = this.Name,
			    Description = this.Description,
			    SerialNumber = this.SerialNumber,
			    Category = this.Category,
			    InputUnits = this.InputUnits.ToUnitValue(),
			    OutputUnits = this.OutputUnits.ToUnitValue(),
			    SeriesDescript = this.SeriesDescript,
			    Offset = this.Offset,
			    Multiplier = this.Multiplier,
			    LinearEnabled = this.LinearEnabled,
			    LinearGageFactor = this.LinearGageFactor,
			    ZeroReading = this.ZeroReading,
			    PolynomialEnabled = this.PolynomialEnabled,
			    PolynomialA = this.PolyFactorA,
			    PolynomialB = this.PolyFactorB,
			    PolynomialC = this.PolyFactorC,
			    ThermalZeroEnabled = this.ZeroThermalEnabled,
			    ZeroTemperature = this.ZeroTemperature,
			    ThermalFactor = this.ThermalFactor,
			    Equation = this.Equation,
			    Timestamp = this.timestamp,
			    Spacing = this.Spacing,
			    DropNumber = this.DropNumber,
			    TiltGage = this.TiltGage,
			    LCChannelNumber = LCChannelNumber,
			    LCSensorType = LCSensorType,
			    LCThermistorType = LCThermistorType,
			    LC_R1_R0 = LC_R1_R0,
			    LoggerChannel = LoggerChannel,
			    SensorChannel = SensorChannel
			    
		    };

		    // Replaces the series description copied in the initializer with one the factory
		    // builds from SensorKey and the finished info, so SensorKey should be set before this
		    // call. Color is not copied back.
		    info.SeriesDescript = SeriesDescriptionFactory.CreateDisplayDescription(SensorKey, info);
			return info;
	    }

	    /// <summary>
	    /// Unlike ToSensorInfo, returns null instead of throwing when SensorId is missing or not a
	    /// GUID.
	    /// </summary>
	    public Guid? SensorIdGuid
	    {
		    get
		    {
				Guid guid;
				if (Guid.TryParse(SensorId, out guid))
				{
					return guid;
				}
				return null;
			}
	    }
	    /// <summary>
	    /// The same non-throwing parse, applied to NodeId.
	    /// </summary>
	    public Guid? NodeIdGuid
	    {
		    get
		    {
				Guid guid;
				if (Guid.TryParse(NodeId, out guid))
				{
					return guid;
				}
				return null;
			}
	    }

	    
		#region Properties

		#region Data

		/// <summary>
		/// Backing fields for the wrapper properties below; each setter stores its value unchanged,
		/// with no validation or conversion.
		/// </summary>
		private string _name;
	    private string _serialNumber;
	    private UnitCategory _category;
	    private string _inputUnits;
	    private double? _multiplier;
	    private double? _offset;
	    private string _outputUnits;
	    private string _equation;
	    private RawDataLocation _mapping;
	    private bool _linearEnabled;
	    private double? _linearGageFactor;
	    private double? _zeroReading;
	    private bool _polynomialEnabled;
	    private double? _polyFactorA,_polyFactorB,_polyFactorC;
	    private bool _zeroThermalEnabled;
	    private double? _zeroTemperature;
	    private double? _thermalFactor;
	    private double? _spacing;
	    private int? _dropNumber;
	    private double? _tiltGage;
	    private string _lCSensorType;
	    private int _lCThermistorType;
	    private int _lCChannelNumber;
	    private bool _lC_R1_R0;
	    private int? _loggerChannel;
	    private int? _sensorChannel;
		private string _description;
        #endregion       


        public string SensorId { get; set; }
	    public string NodeId { get; set; }
        public string CollectionId { get; set; }
        public string Description
        {
            get { return _description; }
            set 
	        { 
                _description = value;
	        }
        }
        public DateTime timestamp { get; set; }
        public string Equation
        {
            get { return _equation; }
            set 
            { 
                _equation = value;
            }
        }
	  
	    public string Color { get; set; }
        /// <summary>
        /// Expected as the host ID and sensor ID joined by '~', the shape the constructor writes
        /// and the static helpers parse.
        /// </summary>
        public string SensorKey { get; set; }
        public int? AlertCount { get; set; }
        public SeriesDisplayDescription SeriesDescript { get; set; }

		[Required]
		public string Name
		{
			get { return _name; }
			set
			{
				_name = value;
			}
		}

		[Required]
		public string SerialNumber
		{
			get { return _serialNumber; }
			set
			{
				_serialNumber = value;
			}
		}

		/// <summary>
		/// [Required] on a non-nullable enum always passes; an omitted value reads as the enum's
		/// default.
		/// </summary>
		[Required]
		public UnitCategory Category
		{
			get { return _category; }
			set
			{
				_category = value;
			}
		}

		public string InputUnits
		{
			get { return _inputUnits; }
			set
			{
				_inputUnits = value;
			}
		}

		/// <summary>
		/// On the nullable doubles marked [Required], a null value fails that validation.
		/// </summary>
		[Required]
		public double? Multiplier
		{
			get { return _multiplier; }
			set
			{
				_multiplier = value;
			}
		}

		[Required]
		public double? Offset
		{
			get { return _offset; }
			set
			{
				_offset = value;
			}
		}

		[Required]
		public string OutputUnits
		{
			get { return _outputUnits; }
			set
			{
				_outputUnits = value;
			}
		}

		/// <summary>
		/// Passed through unchanged to and from the model's MappingRawDataLocation.
		/// </summary>
		[Required]
		public RawDataLocation Mapping
		{
			get { return _mapping; }
			set
			{
				_mapping = value;
			}
		}

		/// <summary>
		/// [Required] on a bool always passes; an omitted flag reads as false.
		/// </summary>
		[Required]
		public bool LinearEnabled
		{
			get { return _linearEnabled; }
			set
			{
				_linearEnabled = value;
			}
		}

		[Required]
		public double? LinearGageFactor
		{
			get { return _linearGageFactor; }
			set
			{
				_linearGageFactor = value;
			}
		}

		[Required]
		public double? ZeroReading
		{
			get { return _zeroReading; }
			set
			{
				_zeroReading = value;
			}
		}
		[Required]
		public bool PolynomialEnabled
		{
			get { return _polynomialEnabled; }
			set
			{
				_polynomialEnabled = value;
			}
		}

		[Required]
		public double? PolyFactorA
		{
			get { return _polyFactorA; }
			set
			{
				_polyFactorA = value;
			}
		}

		[Required]
		public double? PolyFactorB
		{
			get { return _polyFactorB; }
			set
			{
				_polyFactorB = value;
			}
		}

		[Required]
		public double? PolyFactorC
		{
			get { return _polyFactorC; }
			set
			{
				_polyFactorC = value;
			}
		}

		[Required]
		public bool ZeroThermalEnabled
		{
			get { return _zeroThermalEnabled; }
			set
			{
				_zeroThermalEnabled = value;
			}
		}

		[Required]
		public double? ZeroTemperature
		{
			get { return _zeroTemperature; }
			set
			{
				_zeroTemperature = value;
			}
		}

		[Required]
		public double? ThermalFactor
		{
			get { return _thermalFactor; }
			set
			{
				_thermalFactor = value;
			}
		}

		/// <summary>
		/// Spacing through SensorChannel have no [Required], so they may be left null or at their
		/// defaults.
		/// </summary>
		public double? Spacing
		{
			get { return _spacing; }
			set
			{
				_spacing = value;
			}
		}

		public int? DropNumber
		{
			get { return _dropNumber; }
			set
			{
				_dropNumber = value;
			}
		}
        public double? TiltGage
        {
            get { return _tiltGage; }
            set
            {
                _tiltGage = value;
            }
        }

        public string LCSensorType
        {
            get { return _lCSensorType; }
            set
            {
                _lCSensorType = value;
            }
        }
        public int LCThermistorType
        {
            get { return _lCThermistorType; }
            set
            {
                _lCThermistorType = value;
            }
        }
        public int LCChannelNumber
        {
            get { return _lCChannelNumber; }
            set
            {
                _lCChannelNumber = value;
            }
        }
        public bool LC_R1_R0
        {
            get { return _lC_R1_R0; }
            set
            {
                _lC_R1_R0 = value;
            }
        }

        public int? LoggerChannel
        {
            get { return _loggerChannel; }
            set
            {
                _loggerChannel = value;
            }
        }

        public int? SensorChannel
        {
            get { return _sensorChannel; }
            set
            {
                _sensorChannel = value;
            }
        }
		
		#endregion
	}
}
