/*
 * Holds the built-in defaults for settings, keyed by an owner name and a setting name. Each entry
 * carries an allowed range, a default value, a list of choices, an editable flag, a restart flag
 * and a data type, all as strings except the flags. GetSerializedSettings scans this table for the
 * first entry matching the owner and setting and returns the stored object, or null when none
 * matches. Before the scan, any owner whose name contains the sensor network service name is
 * redirected to that service's entries. GetStandardDefault builds a fresh, unconstrained, editable
 * string setting that is not taken from the table.
 */
using System;
using System.Collections.Generic;
using Agent.Core.Misc;

namespace Agent.Core.Settings
{
    /// <summary>
    /// Only constants and static members are declared here, so there is no instance state, and
    /// every caller reads the same shared table.
    /// </summary>
    public class SettingsDefaults
    {
        /// <summary>
        /// This value is the same string used as the owner of the WakerTimeoutMilliseconds and
        /// CmdTimeoutMilliseconds entries below. Passing it as the owner to GetSerializedSettings
        /// therefore finds those two entries, and changing either the constant or those owner
        /// strings alone would break that match.
        /// </summary>
        public const string LC2ProxyOwner = "GK_LC_Lib.SimplifiedComm";

        //This is special for the 1 minute scan mode - as each of 1 minute scan sensors would have been registered
        //but the initial poll map is not yet calculated
        #pragma warning disable CA1707 // Identifiers should not contain underscores
        public const string OneMinuteScanEnabled = "OneMinuteScanEnabled";
        #pragma warning restore CA1707 // Identifiers should not contain underscores

        /// <summary>
        /// Each tuple is (owner, setting name, description). The description's constructor takes
        /// min, max, default, list, allow editing, restart required and data type, in that order.
        /// For example, the polling service TimerIntervalMilliseconds entry allows "1000" to
        /// "180000" with default "10000", is editable, needs no restart and is Numeric. The List
        /// entry keeps its choices as one colon-separated string, with "Warning" as the default.
        /// Some Numeric entries, such as NetworkRefreshIntervalMilliseconds, have a range but a
        /// null default. Here readonly fixes only the array reference; the SerializedSettings
        /// objects inside still have public setters.
        /// </summary>
        private static readonly Tuple<string, string, SerializedSettings>[] settingsDefaults = new Tuple<string, string, SerializedSettings>[]{
    
            Tuple.Create<string, string, SerializedSettings>("Agent.Core.Logging.WhiteSourceLogFilter",
                                                             "IsEnabled",
                                                             new SerializedSettings(null, null, "false", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("Agent.Core.Logging.WhiteSourceLogFilter",
                                                             "SourceFilterTokens",
                                                             new SerializedSettings(null, null, null, null,
                                                                                    true,
                                                                                    true,
                                                                                    SettingsDataType.String)),

            Tuple.Create<string, string, SerializedSettings>("Agent.Core.Logging.BlackSourceLogFilter",
                                                             "IsEnabled",
                                                             new SerializedSettings(null, null, "false", null,
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("Agent.Core.Logging.BlackSourceLogFilter",
                                                             "SourceFilterTokens",
                                                             new SerializedSettings(null, null,  null, null,
                                                                                    true,
                                                                                    true,
                                                                                    SettingsDataType.String)),

            Tuple.Create<string, string, SerializedSettings>("Agent.Core.Logging.MessageLevelLogFilter",
                                                             "IsEnabled",
                                                             new SerializedSettings(null, null,  "true", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),
            
            Tuple.Create<string, string, SerializedSettings>("Agent.Core.Logging.MessageLevelLogFilter",
                                                             "MaximumMessageLevel",
                                                             new SerializedSettings(null, null, "Warning", "Error:Warning:AppLifecycle:ComponentActivity:Performance:Detail:Verbose", 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.List)),

            //GeoNet Sensor Polling Service
            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.GeoNetSensorPollingService",
                                                             "TimerIntervalMilliseconds",
                                                             new SerializedSettings("1000", "180000", 
                                                                                    "10000", null,
                                                                                    true, 
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.GeoNetSensorPollingService",
                                                             "IsEnabled",
                                                             new SerializedSettings(null, null, "true", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.GeoNetSensorPollingService",
                                                             "UseSameTimeForAllReadings",
                                                             new SerializedSettings(null, null, "false", null, 
                                                                                    false,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.GeoNetSensorPollingService",
                                                             "NetworkRefreshIntervalMilliseconds",
                                                             new SerializedSettings("300000", "86400000", null, null,
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.GeoNetSensorPollingService",
                                                             "MaxPollAttempts",
                                                             new SerializedSettings("1", "10",
                                                                                    "3", null,
                                                                                    true, 
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.GeoNetSensorPollingService",
                                                             "PeriodicNetworkRefreshEnabled",
                                                             new SerializedSettings(null, null, 
                                                                                    "false", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            //Geonet Reading Service
            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.GeoNetSensorRecordingService",
                                                             "TimerIntervalMilliseconds",
                                                             new SerializedSettings("1000", "180000",
                                                                                    "10000", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.GeoNetSensorRecordingService",
                                                             "IsEnabled",
                                                             new SerializedSettings(null, null, 
                                                                                    "true", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),
            //Geonet Upload Service
            Tuple.Create<string, string, SerializedSettings>("GeoNetExportService",
                                                             "IsEnabled",
                                                             new SerializedSettings(null, null, 
                                                                                    "true", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("GeoNetExportService",
                                                             "TimerIntervalMilliseconds",
                                                             new SerializedSettings("60000", "86400000", 
                                                                                    "60000", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("Agent.Core.AgentApplication",
                                                             "RestartApplicationNow",
                                                             new SerializedSettings(null, null, 
                                                                                    "false", null,
                                                                                    false, 
                                                                                    true, 
                                                                                    SettingsDataType.Boolean)),

            //GeoNet Sensor Network Service - special - not for user eyes
            Tuple.Create<string, string, SerializedSettings>("GeoNetSensorNetworkService",
                                                             "LastReadArray",
                                                             new SerializedSettings("0", "1048575", 
                                                                                    "0", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),
            
            Tuple.Create<string, string, SerializedSettings>("GeoNetSensorNetworkService",
                                                             "MaxReadingBatchSize",
                                                             new SerializedSettings("100", "1000", 
                                                                                    "200", null,
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("GeoNetSensorNetworkService",
                                                             "SensorNetworkEnabled",
                                                             new SerializedSettings(null, null, "true", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("GeoNetSensorNetworkService",
                                                             "OneMinuteScanEnabled",
                                                             new SerializedSettings(null, null, "false", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),
            
            //LC4 Settings
            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.LC4",
                                                             "UnsafeLC4",
                                                             new SerializedSettings(null, null, "false", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            //communications filter for loop closer
            Tuple.Create<string, string, SerializedSettings>("Agent.Core.Logging.BlackCommFilter",
                                                             "IsEnabled",
                                                             new SerializedSettings(null, null, 
                                                                                    "true", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),
            
            Tuple.Create<string, string, SerializedSettings>("Agent.Core.Logging.BlackCommFilter",
                                                             "SourceFilterTokens",
                                                             new SerializedSettings(null, null, "CommLogging", null, 
                                                                                    true,
                                                                                    true,
                                                                                    SettingsDataType.String)),

            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.LC4.LCPollingService",
                                                             "TimerIntervalMilliseconds",
                                                             new SerializedSettings("10000", "180000", 
                                                                                    "60000", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("Agent.GeoNet.LC4.LCPollingService",
                                                             "IsEnabled",
                                                             new SerializedSettings(null, null, "true", null,
                                                                                    true, 
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("LC4ExportService",
                                                             "TimerIntervalMilliseconds",
                                                             new SerializedSettings("10000", "180000", 
                                                                                    "60000", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("LC4ExportService",
                                                             "IsEnabled",
                                                             new SerializedSettings(null, null, "true", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("GeoNetSensorNetworkService",
                                                             "ErrorCooloffSeconds",
                                                             new SerializedSettings("10", "3600", 
                                                                                    "60", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),
            
            //CommL proxy
            Tuple.Create<string, string, SerializedSettings>("GK_LC_Lib.SimplifiedComm",
                                                             "WakerTimeoutMilliseconds",
                                                             new SerializedSettings("500", "60000", "500",
                                                                                    null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("GK_LC_Lib.SimplifiedComm",
                                                             "CmdTimeoutMilliseconds",
                                                             new SerializedSettings("1000", "60000", "3000",
                                                                                    null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),

            Tuple.Create<string, string, SerializedSettings>("HttpApi.NodesController",
                                                             "AllowOneDeviceTypeChange",
                                                             new SerializedSettings(null, null, "false", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("HttpApi.NodesController",
                                                             "DrawLinesForMissingData",
                                                             new SerializedSettings(null, null, "false", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Boolean)),

            Tuple.Create<string, string, SerializedSettings>("Agent.Geonet.Sqlite.Conversions",
                                                             "RecollectDataRangeDays",
                                                             new SerializedSettings("0", "60000",
                                                                                    "1", null, 
                                                                                    true,
                                                                                    false,
                                                                                    SettingsDataType.Numeric)),
           };


        /// <summary>
        /// Searches the table linearly in array order and returns the first entry whose owner and
        /// setting name both match exactly. The redirect for sensor network owners happens before
        /// the search, so those owners never match by their own names. A null owner throws at the
        /// IndexOf call. A setting name that is absent, misspelled, null or differs in case returns
        /// null.
        /// </summary>
        public static SerializedSettings GetSerializedSettings(String owner, string setting)
        {
            // This starts as the caller's owner, so any owner that does not contain the sensor
            // network service name is looked up exactly as given.
            string sLookupOwner = owner;
            // This stays null when no entry matches, and that null is returned as is; callers must
            // check for it before reading any property.
            SerializedSettings serializedSetting = null;

            //any owner containing the sensor network service name uses its defaults
            if (owner.IndexOf("GeoNetSensorNetworkService") != -1)
            {
                // Any owner containing the substring, for example "GeoNetSensorNetworkService2" or
                // "MyGeoNetSensorNetworkServiceA", is looked up as plain
                // "GeoNetSensorNetworkService". That lets all of them share LastReadArray,
                // MaxReadingBatchSize, SensorNetworkEnabled, OneMinuteScanEnabled and
                // ErrorCooloffSeconds. The IndexOf check is case-sensitive, so
                // "geonetsensornetworkservice" is not redirected.
                sLookupOwner = "GeoNetSensorNetworkService";
            }

            // The scan follows the array order. If an owner and setting pair were ever listed
            // twice, only the earlier entry could be returned.
            foreach (Tuple<string, string, SerializedSettings> entry in settingsDefaults)
            {
                // string.Equals here is an ordinal, case-sensitive comparison. Both keys in the
                // table are non-null literals, so the calls cannot throw, and a null setting
                // simply never matches. Owners are compared as whole strings; only the sensor
                // network redirect above does substring matching.
                if (entry.Item1.Equals(sLookupOwner) &&
                    entry.Item2.Equals(setting))
                {
                    // The stored object itself is returned, not a copy. Setting any of its
                    // properties therefore changes what every later lookup of the same owner and
                    // setting returns, for all callers in the process.
                    serializedSetting = entry.Item3;
                    // Ends the scan at the first match so that earlier entries take precedence.
                    break;
                }
            }
            // The result is either the shared table entry or null; no fallback default is built
            // here.
            return serializedSetting;
        }

        /// <summary>
        /// Builds a new object on every call, so callers can change it without affecting the table
        /// or each other. Its values match a SerializedSettings made with the parameterless
        /// constructor: editable, no restart, data type "String" and all four string fields null.
        /// </summary>
        public static SerializedSettings GetStandardDefault()
        {
            // The arguments follow the constructor order min, max, default, list, allow editing,
            // restart required, data type. The inline labels help keep the three nulls and two
            // flags from being swapped; the data type is stored as its ToString name, here
            // "String".
            return new SerializedSettings(null,   /*minValue */
                                          null,   /* maxValue */          
                                          null,   /* defaultvalue */
                                          null,   /* list */
                                          true,   /* allow editing */
                                          false,  /* restart required */
                                          SettingsDataType.String); // stringtype
        }

    }
}
