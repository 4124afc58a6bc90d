/*
 * Marks a SensorHostAlertInfo as AlertType.MinThreshold by setting Type when constructed.
 */
namespace Agent.Core.Alerts.AlertTypes
{
    public class MinThresholdAlert : SensorHostAlertInfo
    {
        #region ctor

        public MinThresholdAlert()
        {
            Type = AlertType.MinThreshold;
        }


        #endregion
    }
}
