/*
 * Marks a SensorHostAlertInfo as AlertType.MaxThreshold by setting Type when constructed.
 */
namespace Agent.Core.Alerts.AlertTypes
{
    public class MaxThresholdAlert : SensorHostAlertInfo
    {
        #region ctor

        public MaxThresholdAlert()
        {
            Type = AlertType.MaxThreshold;
        }

        #endregion
    }
}
