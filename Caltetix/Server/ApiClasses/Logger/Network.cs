/*
 * Maps one network entry of a logger as a serial id plus its own LoggerProperties, with "null"
 * printed for absent properties.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
	public class Network
	{
		[JsonProperty("serialId")]
		public string SerialId { get; set; }

		[JsonProperty("properties")]
		public LoggerProperties Properties { get; set; }

	

		public override string ToString()
		{
			return $"SerialId: { SerialId }, Properties: { Properties?.ToString() ?? "null" }{ System.Environment.NewLine }";
		}
	}
}
