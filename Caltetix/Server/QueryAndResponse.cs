/*
 * Sends one typed request through a port manager and returns the typed reply. The request is
 * serialized to UTF-8 JSON, optionally with named params removed, and handed to the port. The
 * reply bytes are checked for a JSON-RPC error before being parsed as T2. Only the port and the
 * finished-read predicate given at construction persist between calls.
 */
using ProtocolHelper.Serial;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Caltetix.Server.Exceptions;
using Agent.Core.Services;
using Caltetix.Server.ApiClasses;
using Agent.Core.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Caltetix.Server
{
    public class QueryAndResponse<T1, T2> where T1 : APIRequestBase where T2 : APIMessageBase
    {
        private readonly IPortManager _port;
        private readonly SerialPortManager.PredicateDelegate _finishedRead;
        private static string ThisClassName = "QueryAndResponse";

        public QueryAndResponse(IPortManager portManager, SerialPortManager.PredicateDelegate finishedDelegate)
        {
            _port = portManager;
            _finishedRead = finishedDelegate;
        }

        private int LogCharLengthLimit()
        {
            // Reads LogLengthLimit under this class name and defaults to "300"; int.Parse throws
            // if the setting is not numeric.
            var limit = ApplicationSettings.GetGlobalSettingsProvider().GetSetting(ThisClassName, "LogLengthLimit", 300.ToString());
            return int.Parse(limit);
        }

        private byte[] SerializeQueryObject(T1 query, string[] omitParameters)
        {
            JsonSerializerSettings setting = new JsonSerializerSettings {  DateFormatHandling = DateFormatHandling.IsoDateFormat};
            string serializedQueryStr;

            if (null == omitParameters)
            {
                serializedQueryStr = JsonConvert.SerializeObject(query, setting);
            }
            else
            {
                // Round-trips through JObject so named members can be removed from params, e.g.
                // omitting "serialId" turns {"apiToken":"t","serialId":"1"} into {"apiToken":"t"}.
                // A null params or an absent name throws, and the output is indented.
                JObject restructeredJObject = JObject.Parse(JsonConvert.SerializeObject(query, setting));
                var paramsObject = (JObject)restructeredJObject["params"];
                foreach (var item in omitParameters)
                {
                    paramsObject.Property(item).Remove();
                }
                serializedQueryStr = restructeredJObject.ToString();
            }
                        
            return Encoding.UTF8.GetBytes(serializedQueryStr);
        }

        private T2 DeserializeObject(byte[] responseBytes)
        {
            string responseStr = Encoding.UTF8.GetString(responseBytes);
            // Each reply is parsed twice: first as ErrorResponse, so a filled error throws with
            // its code and message, as in "Communication failed, -32602, Invalid params", and then
            // as T2.
            var error = JsonConvert.DeserializeObject<ErrorResponse>(responseStr);
            if (error.error != null)
            {
                throw new Exception($"Communication failed, {error.error.code}, { error.error.message }");
            }
            return JsonConvert.DeserializeObject<T2>(responseStr);
        }

        private void SendAndGetResponse(byte[] query, ref T2 response)
        {
            byte[] responseBytes = _port.SendAndReceive(query, _finishedRead, 2, 1000);

            // A null byte array from the port becomes a generic network failure exception, so
            // nothing is parsed.
            if (null == responseBytes)
            {
                throw new Exception("Communication failed, please check your network connection");
            }

            response = DeserializeObject(responseBytes);
        }

        public bool SendAndReceive(T1 query, ref T2 response)
        {
            var dt = DateTime.Now;

            var queryBytes = SerializeQueryObject(query, null);
            SendAndGetResponse(queryBytes, ref response);
            // Failures surface as exceptions from the helpers; the boolean only reflects whether a
            // reply object was set.
            return response != null;
        }

        public async Task<T2> SendAndReceiveAsync(T1 query)
        {
            var queryBytes = SerializeQueryObject(query, null);
            // Calls the port's async overload with only the bytes, without the finished-read
            // predicate that the sync path passes.
            var responseBytes = await _port.SendAndReceiveAsync(queryBytes);

            return DeserializeObject(responseBytes);
        }

        /// <summary>
        /// Works like the two-argument overload, but it first strips the named params members and
        /// returns nothing, so the result is read only through response.
        /// </summary>
        public void SendAndReceive(T1 query, ref T2 response, string[] omitParameterNamesList)
        {
            var queryBytes = SerializeQueryObject(query, omitParameterNamesList);
            SendAndGetResponse(queryBytes, ref response);
        }
    }
}
