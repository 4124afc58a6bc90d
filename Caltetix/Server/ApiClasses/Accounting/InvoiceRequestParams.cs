/*
 * Carries the invoice request parameters. The two price bounds are left out of the JSON entirely
 * while they are null, so a request with neither set sends no price fields at all.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Accounting
{
    public class InvoiceRequestParams
    {
        public string password { get; set; }

        public string startDate { get; set; }

        public string endDate { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? priceMinCents { get; set; } = null;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? priceMaxCents { get; set; } = null;

        public bool verbose { get; set; }
    }
}
