/*
 * Container for one sensor's calibration values; the nullable numbers let absent values stay null,
 * and ErrorMessage carries a text message.
 */
using System;

namespace Agent.GeoNet.HttpApi.DTO
{
	public class SensorCalibrationDto
	{
		public string ErrorMessage { get; set; }
		public string SerialNumber { get; set; }
		public string Model { get; set; }
		public DateTime? CalibrationDate { get; set; }
		public double? LinearGageFactor { get; set; }
		public double? PolyA { get; set; }
		public double? PolyB { get; set; }
		public double? PolyC { get; set; }
		public string InputUnits { get; set; }
		public string OutputUnits { get; set; }
		public double? RangeMin { get; set; }
		public double? RangeMax { get; set; }
		public double? ThermalFactor { get; set; }
	}
}
