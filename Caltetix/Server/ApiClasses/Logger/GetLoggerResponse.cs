/*
 * FromJson parses a getLogger reply with Converter.Settings, so its date strings pass through the
 * ISO converter that assumes UTC.
 */
namespace Caltetix.Server.ApiClasses.Logger
{
	using Newtonsoft.Json;

	public class GetLoggerResponse : APIRequestBase
	{
        [JsonProperty("result")]
		public Logger Result { get; set; }

		public static GetLoggerResponse FromJson(string json)
			=> JsonConvert.DeserializeObject<GetLoggerResponse>(json, Converter.Settings());
	}
}
