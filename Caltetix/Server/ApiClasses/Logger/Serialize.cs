/*
 * Adds a ToJson extension on GetLoggerResponse that serializes it with the settings returned by
 * Converter.Settings().
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public static class Serialize
    {
        public static string ToJson(this GetLoggerResponse self)
        {
            return JsonConvert.SerializeObject(value: self, settings: Converter.Settings()); 
        }
    }

}
