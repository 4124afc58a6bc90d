namespace GarveVio.Api.SeriesDescriptors
{
	/// <summary>
	/// Describes a particular value series at a given point and time as subject
	/// to some perticular calculation.  
	/// </summary>
	public class SeriesDisplayDescription : SeriesDescription, ISeriesDisplayDescription
	{
		#region Constructors

		public SeriesDisplayDescription() : base() { }

		/// <summary>
		/// Copy constructor. It copies ValueIndex separately because the main constructor does not
		/// take a slot.
		/// </summary>
		public SeriesDisplayDescription(SeriesDisplayDescription source)
			: this(source.DisplayName, source.Id, source.SensorKey, source.YAxisDisplayDecimalPlaces, source.DisplayDecimalPlaces, source.Units, source.DefaultYAxisMax, source.DefaultYAxisMin, source.ColorCode)
		{
			ValueIndex = source.ValueIndex;
		}

		/// <summary>
		/// The colour defaults to "#8bbc21" when colorCode is omitted; an explicit null is kept as
		/// null.
		/// </summary>
		public SeriesDisplayDescription(string displayName, Calculation id, string sensorKey, int? yAxisDisplayDecimalPlaces, int? displayDecimalPlaces, Agent.Core.Misc.Units units, double? defaultYAxisMax, double? defaultYAxisMin, string colorCode = "#8bbc21")
			: base()
		{
			Id = id;
			SensorKey = sensorKey;
			DisplayName = displayName;
			YAxisDisplayDecimalPlaces = yAxisDisplayDecimalPlaces;
			DisplayDecimalPlaces = displayDecimalPlaces;
			// Unknown means "not given": the property keeps its default value instead of being set
			// to Unknown.
			Units = units == Agent.Core.Misc.Units.Unknown ? Units : units;
			DefaultYAxisMax = defaultYAxisMax;
			DefaultYAxisMin = defaultYAxisMin;
			ColorCode = colorCode;
		}

		#endregion

		#region Properties

		/// <summary>
		/// The name of this series as shown to humans
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// The number of decimal places to display on the y-axis only (when displaying this series)
		/// </summary>
		public int? YAxisDisplayDecimalPlaces { get; set; }

		/// <summary>
		/// The number of decimals to display for any value
		/// </summary>
		public int? DisplayDecimalPlaces { get; set; }

		/// <summary>
		/// The unit of measure for values
		/// </summary>
		public Agent.Core.Misc.Units Units { get; set; }

		/// <summary>
		/// The Largest default y-axis value to display for this series.
		/// If null, will auto-scale on first data record as baseline value.
		/// </summary>
		public double? DefaultYAxisMax { get; set; }

		/// <summary>
		/// The default Minimum y-axis value to display for this series.
		/// If null, will auto-scale on first data record as baseline value.
		/// </summary>
		public double? DefaultYAxisMin { get; set; }


		#endregion


	}
}
