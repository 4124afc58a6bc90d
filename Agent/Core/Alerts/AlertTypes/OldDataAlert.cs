/*
 * Marks a SensorHostAlertInfo as AlertType.OldData by setting Type when constructed.
 */
namespace Agent.Core.Alerts.AlertTypes
{
    public class OldDataAlert : SensorHostAlertInfo
    {
        #region ctor

        public OldDataAlert()
        {
            Type = AlertType.OldData;
        }

        #endregion
    }
}
