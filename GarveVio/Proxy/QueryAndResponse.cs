/*
 * Sends one JSON-RPC query through a port manager and turns the reply into a typed object.
 * SendAndReceive serializes the T1 query to JSON, can drop named params, and logs a redacted,
 * length-limited copy. It sends the ASCII bytes through the injected port with the injected
 * end-of-read predicate. The reply is then checked for a JSON-RPC error object before being
 * deserialized as T2. The log length limit is read from global settings on each log call.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using ProtocolHelper.Serial;
using Agent.Core.Settings;
using Agent.Core.Logging;

namespace GarveVio.Proxy
{
	public class QueryAndResponse<T1, T2>
	{
		readonly IPortManager _port;
		readonly SerialPortManager.PredicateDelegate _finishedRead;
		public QueryAndResponse(IPortManager portManager, SerialPortManager.PredicateDelegate finishedDelegate)
		{
			_port = portManager;
			_finishedRead = finishedDelegate;
		}

		/// <summary>
		/// nameof on a generic type yields "QueryAndResponse" without type arguments, so every
		/// closed form of this class shares one settings key.
		/// </summary>
		static string ThisClassName = nameof(QueryAndResponse<T1, T2>); // needed for settings and other logging

		private int LogCharLengthLimit()
		{
			// The fallback 300 is passed as text and parsed back; a stored value that is not an
			// integer makes int.Parse throw.
			var setting = ApplicationSettings.GetGlobalSettingsProvider().GetSetting(ThisClassName, "LogLengthLimit", 300.ToString());
			return int.Parse(setting); 
		}

		private static string RedactSecrets(string jsonText)
		{
			// Only a top-level JSON object is redacted, and any other token is returned unchanged.
			// The masking touches only this logged copy, so the bytes sent still carry the real
			// apiToken and password.
			var jsonObject = JToken.Parse(jsonText) as JObject;
			if (jsonObject == null)
				return jsonText;
			var jsonParameters = jsonObject["params"] as JObject;
			if (jsonParameters != null)
			{
				foreach (string secret in new[] { "apiToken", "password" })
					if (jsonParameters[secret] != null)
						jsonParameters[secret] = "***";
			}
			return jsonObject.ToString(Formatting.None);
		}

		private byte[] SerializeQueryObject(T1 query, string[] omitParameters)
		{
			var serializerSettings = new JsonSerializerSettings
			{
				DateFormatHandling = DateFormatHandling.IsoDateFormat
			};
			string jsonText;
			if (omitParameters == null)
				jsonText = JsonConvert.SerializeObject(query, serializerSettings);
			else
			{
				// remove determined parameters from the object serialization to json
				var jsonObject = JObject.Parse(JsonConvert.SerializeObject(query, serializerSettings));
				// Each name must exist in params: Property returns null for a missing key, and the
				// Remove call on it then throws.
				var jsonParemeters = (JObject)(jsonObject["params"]);
				foreach (string parameter in omitParameters)
					jsonParemeters.Property(parameter).Remove();

				// This branch produces indented JSON while the other produces compact JSON; both
				// encode the same values.
				jsonText = jsonObject.ToString();
			}

			string logText = RedactSecrets(jsonText);
			// With the limit at 300, a 500-character text logs its first 300 characters, and a
			// 120-character text logs 119.
			ApplicationLog.UseGlobalLogger(MessageLevel.Debug, "Q&R Sender", logText.Substring(0, Math.Min(logText.Length - 1, LogCharLengthLimit()))); // subtract one for a cr or lf
			return Encoding.ASCII.GetBytes(jsonText);
		}

		private void SendAndGetResponse(byte[] query, ref T2 response)
		{
			// A null from the port is reported as a network failure before any parsing is tried.
			var rawResponse = _port.SendAndReceive(query, _finishedRead);
			if (rawResponse == null)
				throw new Exception("Communication failed, please check your network connection");
			string jsonResponse = Encoding.ASCII.GetString(rawResponse);
			ApplicationLog.UseGlobalLogger(MessageLevel.Debug, "Q&R Sender", jsonResponse.Substring(0, Math.Min(jsonResponse.Length - 1, LogCharLengthLimit()))); // subtract one for a cr or lf

			// handle standardized API error response here
			Caltetix.Server.ApiClasses.ErrorResponse error = JsonConvert.DeserializeObject<Caltetix.Server.ApiClasses.ErrorResponse>(jsonResponse);
			if (error.error != null)
				throw new System.Exception(string.Format("Communication failed, {0}, {1}", error.error.code, error.error.message));

			// response is assigned only after every check passes, so on any exception the caller's
			// ref value is left as it was.
			response = JsonConvert.DeserializeObject<T2>(jsonResponse);
		}

		public void SendAndReceive(T1 query, ref T2 response)
		{
			SendAndGetResponse(this.SerializeQueryObject(query, null), ref response);
		}

		/// <summary>
		/// omitParameterNamesList names keys to strip from params before sending; for example, {
		/// "apiToken" } sends the query without that key.
		/// </summary>
		public void SendAndReceive(T1 query, ref T2 response, string[] omitParameterNamesList)
		{
			SendAndGetResponse(this.SerializeQueryObject(query, omitParameterNamesList), ref response);
		}
	}
}
