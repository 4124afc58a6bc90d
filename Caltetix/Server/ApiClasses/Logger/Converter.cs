/*
 * Supplies the Newtonsoft settings for parsing logger replies. Properties starting with $ are read
 * as ordinary data, and the reader leaves dates as strings. The ISO converter then parses those
 * strings, assuming UTC when a string has no zone.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    internal static class Converter
    {
        public static JsonSerializerSettings Settings() =>
            new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new Newtonsoft.Json.Converters.IsoDateTimeConverter
                {
                    DateTimeStyles = DateTimeStyles.AssumeUniversal,
                },
            },
        };
    }
}
