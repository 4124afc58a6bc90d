/*
 * Wraps DataSeriesParams in a getDataSeries request and labels it by channel for text output.
 */
using System.Globalization;

namespace Caltetix.Server.ApiClasses.DataSeries
{
    public class DataSeriesQuery : APIRequestBase
    {
        public DataSeriesParams @params { get; set; }

        public DataSeriesQuery(DataSeriesParams parameters)  
        {
            this.method = "getDataSeries";
            this.@params = parameters;

        }

        public override string ToString()
        {

            // @params.filters must be set or this throws. Logger 7 and sensor 3 give L007-S03
            // ahead of the base text, and a null channel prints as empty.
            return string.Format
            (
            CultureInfo.InvariantCulture,
            "L{0:D3}-S{1:D2}, {2}",
              @params.filters.loggerChannel,
              @params.filters.sensorChannel,
              base.ToString());
        }
    }
}
