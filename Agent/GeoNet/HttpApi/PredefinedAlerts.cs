using System;
using System.Collections.Generic;
using Agent.Core.Alerts;
using Agent.Core.Alerts.AlertTypes;
using GarveVio.Api;
using GarveVio.Api.SeriesDescriptors;

namespace Agent.GeoNet.HttpApi
{
    /// <summary>
    /// PredefinedAlerts hard codes all of the alerts that we have determined we need to set up 
    /// for the sensor hosts.  Implemented as static because we will need to be able to
    /// put this out as a service at some point.
    /// </summary>
    public class PredefinedAlerts
    {
        /// <summary>
        /// -1 marks a threshold as unset.
        /// </summary>
        public static double NoThreshold = -1.0;
        public static double MaxBatteryThreshold = NoThreshold;
        public static double MinBatteryThreshold = 2.45;  // VWSG, LC, IsoTilt
        public static double MaxSignalThreshold = NoThreshold;
        public static double MinSignalThreshold = 15.0;

        /// <summary>
        /// A station counts as stale after three scan intervals without new data.
        /// </summary>
        public static long OldDataThresholdMultiplier = 3;

        /// <summary>
        /// Builds the default alerts for a host's sensors: a minimum threshold on battery channels,
        /// and an old-data alert plus a minimum signal threshold on the time channel. An empty list
        /// gives no alerts.
        /// </summary>
        public static List<ISensorHostAlertInfo> SetUpAlerts( List<IGeoNetSensorInfo> sensorInfos )
        {
            var alerts = new List<ISensorHostAlertInfo>();
            foreach ( var sensor in sensorInfos ) {
                if ( sensor.SeriesDescript.Id == Calculation.AuxBat || sensor.SeriesDescript.Id == Calculation.Battery ) {
                    var alertInfo = new MinThresholdAlert {SensorInfoId = sensor.SensorInfoId, Value = MinBatteryThreshold};
                    alerts.Add( alertInfo );
                }
                if ( sensor.SeriesDescript.Id == Calculation.SignalStrength ) {
                    // The old-data alert starts at -1, so the alert exists without an active
                    // threshold until the user sets one.
                    var alertInfo = new OldDataAlert {SensorInfoId = sensor.SensorInfoId, Value = NoThreshold}; //set value to have alert=but not default when user first triggers alarms
                    alerts.Add( alertInfo );
                }
                if ( sensor.SeriesDescript.Id == Calculation.SignalStrength ) {
                    var alertInfo = new MinThresholdAlert {SensorInfoId = sensor.SensorInfoId, Value = MinSignalThreshold};
                    alerts.Add( alertInfo );
                }
            }
            return alerts;
        }

        /// <summary>
        /// Returns the stale-time figure as minutes since the last download plus the stale window.
        /// Real timestamps must be UTC; years before 1980 count as never downloaded.
        /// </summary>
        public static double GetStaleMinutes( uint? scanRateMinutes, DateTime lastDownloadFromSupervisor )
        {
            if ( lastDownloadFromSupervisor.Year > 1980 && lastDownloadFromSupervisor.Kind != DateTimeKind.Utc )
                throw new ApplicationException( "GetStaleMinutes: last download from supervisor Kind is not UTC" );

            // With no scan rate or no real download there is no stale window, so a very large
            // value (about a thousand years) is returned.
            if ( scanRateMinutes == null || lastDownloadFromSupervisor.Year < 1980 ) {
                return 5.256e+08;
            }
            // The window is the scan rate times three, at least 10 minutes. A 2 minute scan gives
            // 6, raised to 10; a 15 minute scan gives 45.
            long staleWindowMinutes = ( ( uint ) scanRateMinutes ) * OldDataThresholdMultiplier;
            staleWindowMinutes = staleWindowMinutes < 10 ? 10 : staleWindowMinutes;
            return ( DateTime.UtcNow.Subtract( lastDownloadFromSupervisor ).TotalMinutes + staleWindowMinutes );
        }  
    }
}
