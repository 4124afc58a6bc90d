/*
 * Newtonsoft converter for polymorphic chart JSON that reads the "type" field and builds a
 * ChartSeriesDto or a ChartMemsDto from the whole object. Writing is not supported.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChartDtoConverter : JsonConverter
    {
        public override bool CanConvert( Type objectType )
        {
            return typeof (ChartBaseDto).IsAssignableFrom( objectType );
        }

        public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer )
        {
            var item = JObject.Load( reader );
            // The compare is exact and case-sensitive, so the key must be "type" in lowercase and
            // its value must be spelled as in ChartDtoTypes, e.g. "series" or "mems".
            if ( item["type"].Value<string>() == ChartDtoTypes.series.ToString() ) {
                return item.ToObject<ChartSeriesDto>();
            }
            if ( item["type"].Value<string>() == ChartDtoTypes.mems.ToString() ) {
                return item.ToObject<ChartMemsDto>();
            }
            // Any other type value ends here with an exception that names the value.
            throw new ApplicationException( "ChartDtoConverter: unknown ChartDto type '" + item["type"].Value<string>() + "'" );
        }

        public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer )
        {
            throw new NotSupportedException();
        }
    }
}
