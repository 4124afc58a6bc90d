namespace GarveVio.Api.SeriesDescriptors
{
	/// <summary>
	/// Holds the identity of a value series: its calculation, owning sensor key, value slot and
	/// colour.
	/// </summary>
	public class SeriesDescription : ISeriesDescription
	{
		#region Constructors

		public SeriesDescription() {}

		#endregion

		#region Properties

		/// <summary>
		/// An Identifier for the type of value for which this 
		/// series description represents.
		/// </summary>
		public Calculation Id { get; set; }

		public string SensorKey { get; set; }

		/// <summary>
		/// This is the position of the series value in a reading record; the subclasses use slots 0
		/// to 10.
		/// </summary>
		public int ValueIndex { get; set; }

		public string ColorCode { get; set; }

		#endregion
	}
}
