/*
 * Holds MEMS collection settings as strings that take the code values below, with numeric views
 * parsed on each read.
 */
namespace GarveVio.Api
{
    public class MemsCollection
    {
        /// <summary>
        /// The direction, calculation and segment codes are the strings "0" and "1", compared as
        /// text rather than as integers.
        /// </summary>
        public const string DIRECTION_TOP = "0";
        public const string DIRECTION_BOTTOM = "1";

        public const string CALCULATION_ANGLE = "0";
        public const string CALCULATION_DEFLECTION = "1";

        public const string SEGMENTCALCULATIONTYPE_SINGLESEGMENT = "0";
        public const string SEGMENTCALCULATIONTYPE_AVERAGING = "1";

        public string Calculation { get; set; }
        public string DropDirection { get; set; }
        public string DeflectionCalculationDirection { get; set; }
        public string SegmentCalculationType { get; set; }

        public string DropCount { get; set; }
        /// <summary>
        /// A null or empty DropCount gives 0; any other text goes through int.Parse on every read,
        /// so text like "abc" throws FormatException.
        /// </summary>
        public int DropCountInt
        {
            get
            {
                if (!string.IsNullOrEmpty(DropCount))
                {
                    return int.Parse(DropCount);
                }
                return 0;
            }
        }

        public double ElevationDropOne { get; set; }
        public double GroundElevation { get; set; }

        public string SpacingUnits { get; set; }
        public string SensorUnits { get; set; }

        public string StringSpacing { get; set; }
        /// <summary>
        /// Same rule as DropCountInt: empty text gives 0, otherwise double.Parse with the current
        /// culture, which throws on non-numeric text.
        /// </summary>
        public double Spacing 
        { 
            get
            {
                if (!string.IsNullOrEmpty(StringSpacing))
                {
                    return double.Parse(StringSpacing);
                }
                return 0;
            }
        }
        
        public MemsCollection() {}

        /// <summary>
        /// Copies every settable property, so DropCountInt and Spacing on the copy match the
        /// source; source must not be null.
        /// </summary>
        public MemsCollection(MemsCollection source)
        {
            Calculation = source.Calculation;
            DropDirection = source.DropDirection;
            DeflectionCalculationDirection = source.DeflectionCalculationDirection;
            DropCount = source.DropCount;
            ElevationDropOne = source.ElevationDropOne;
            GroundElevation = source.GroundElevation;
            SpacingUnits = source.SpacingUnits; 
            SensorUnits = source.SensorUnits;
            StringSpacing = source.StringSpacing;
            SegmentCalculationType = source.SegmentCalculationType;
        }
    }
}
