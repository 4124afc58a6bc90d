/*
 * Builds the getPartialPackets request for one address, starting at page 1 with format 2. The
 * ranged constructor chains to the first one, then adds the start and end dates.
 */
using System;
using System.Globalization;

namespace Caltetix.Server.ApiClasses.GetPartialData
{
    public class GetPartialDataQuery : APIRequestBase
    {
        public Params @params { get; set; }

        public GetPartialDataQuery(string sensorId)
        {
            this.method = "getPartialPackets";

            @params = new Params()
            {
                address = sensorId,
                page = 1,
                format = 2
            };
        }


        public GetPartialDataQuery(string sensorId, DateTime start, DateTime stop) : this (sensorId)
        {
            // Invariant culture keeps the separators fixed. The values are not converted to UTC,
            // so Z is only a literal suffix.
            @params.startDate = start.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            @params.endDate = stop.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}
