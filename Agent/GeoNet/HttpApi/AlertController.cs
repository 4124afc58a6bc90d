/*
 * Exposes alert definitions for GeoNet sensors over HTTP under api/geonet/alerts. Read actions
 * fetch ISensorHostAlertInfo records from the alert-info repository and wrap each one in an
 * AlertInfoDto. Write actions copy the DTO fields into a new SensorHostAlertInfo and upsert it.
 * Deleting an alert also clears the faults stored under the same id in the fault repository. The
 * controller holds no state beyond the two repositories passed to its constructor.
 */
using Agent.Core.Alerts;
using Agent.Core.Exceptions;
using Agent.Core.Misc;
using Agent.GeoNet.HttpApi.DTO;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Agent.GeoNet.HttpApi
{
    using System.Web.Http;

    [RoutePrefix("api/geonet/alerts")]
    public class AlertController : ApiController
    {
        readonly ISensorHostAlertInfoRepository _geoNetAlertInfoRepository;
        readonly ISensorHostFaultRepository _geoNetFaultRepository;

        /// <summary>
        /// Leaves both repository fields null. Every action except GetAlertTemplates reads one of
        /// them, so those actions depend on the two-argument constructor.
        /// </summary>
        public AlertController()
        {
        }
        public AlertController(ISensorHostAlertInfoRepository geoNetAlertInfoRepository,
            ISensorHostFaultRepository geoNetFaultRepository
            )
        {
            _geoNetAlertInfoRepository = geoNetAlertInfoRepository;
            _geoNetFaultRepository = geoNetFaultRepository;
        }

        [Route("")]
        public AlertInfoDto[] GetAllAlerts()
        {
            var alertInfos = _geoNetAlertInfoRepository.GetAllAlertInfos();
            var ret = new List<AlertInfoDto>();
            foreach (ISensorHostAlertInfo alertInfo in alertInfos)
            {
                ret.Add(new AlertInfoDto(alertInfo));
            }
            return ret.ToArray();

        }

        /// <summary>
        /// Builds one blank template per listed AlertType with InstantiateByType instead of reading
        /// the repository, so the result is always these five entries in this order.
        /// </summary>
        [Route("GetTemplates")]
        public AlertInfoDto[] GetAlertTemplates()
        {
            return new List<AlertInfoDto>()
                {
                    new AlertInfoDto(new SensorHostAlertInfo().InstantiateByType(AlertType.MaxSlope)),
                    new AlertInfoDto(new SensorHostAlertInfo().InstantiateByType(AlertType.MinSlope)),
                    new AlertInfoDto(new SensorHostAlertInfo().InstantiateByType(AlertType.MinThreshold)),
                    new AlertInfoDto(new SensorHostAlertInfo().InstantiateByType(AlertType.MaxThreshold)),
                    new AlertInfoDto(new SensorHostAlertInfo().InstantiateByType(AlertType.OldData))
                }.ToArray();
        }

        [Route("All/{sensorId:Guid}")]
        public AlertInfoDto[] GetAlerts(Guid sensorId)
        {
            var alertInfos = _geoNetAlertInfoRepository.GetAlertInfos(sensorId);
            var ret = new List<AlertInfoDto>();
            foreach (ISensorHostAlertInfo alertInfo in alertInfos)
            {
                ret.Add(new AlertInfoDto(alertInfo));
            }

            return ret.ToArray();
        }

        [Route("{alertId:Guid}")]
        public AlertInfoDto GetAlert(Guid alertId)
        {
            return new AlertInfoDto(_geoNetAlertInfoRepository.GetAlertInfo(alertId));
        }

        /// <summary>
        /// Replaces a sensor's whole alert set. All stored alerts for the sensor are deleted first,
        /// then each posted alert is inserted under a fresh id, so any ids sent by the client are
        /// discarded. An empty array just clears the sensor's alerts.
        /// </summary>
        [Route("{sensorId}/PutAlertsForSensor")]
        public IHttpActionResult PutAlertsForSensor(AlertInfoDto[] alerts, string sensorId)
        {
            // This route has no Guid constraint, so a malformed sensorId reaches Guid.Parse, which
            // throws FormatException.
            Guid sensorGuid = Guid.Parse(sensorId);
            _geoNetAlertInfoRepository.DeleteAlertsForSensor(sensorGuid);
            foreach (AlertInfoDto alert in alerts)
            {
                // The sensor link comes from each DTO and not from the route's sensorId, so each
                // alert is stored against whatever SensorInfoId it carries.
                var geoNetAlertInfo = new SensorHostAlertInfo()
                {
                    Type = alert.Type,
                    AlertInfoId = Guid.NewGuid(),
                    SensorInfoId = alert.SensorInfoId,
                    CustomMessage = alert.CustomMessage,
                    Value = alert.Value,
                    DisplayName = alert.DisplayName,
                    DisplayEquation = alert.Equation,
                    SoundAlarm = alert.SoundAlarm,
                };

                _geoNetAlertInfoRepository.UpsertAlertInfo(geoNetAlertInfo);
            }
            return this.Ok();
        }

        /// <summary>
        /// Inserts or updates a single alert. An empty id is replaced with a new Guid, and that
        /// Guid is also written back into the incoming DTO. A non-empty id is passed to the upsert
        /// unchanged.
        /// </summary>
        [Route("PushAlert")]
        public IHttpActionResult PutAlert(AlertInfoDto alert)
        {
            if (alert.AlertInfoId == Guid.Empty) alert.AlertInfoId = Guid.NewGuid();

            var geoNetAlertInfo = new SensorHostAlertInfo()
            {
                Type = alert.Type,
                AlertInfoId = alert.AlertInfoId,
                SensorInfoId = alert.SensorInfoId,
                CustomMessage = alert.CustomMessage,
                Value = alert.Value,
                DisplayName = alert.DisplayName,
                DisplayEquation = alert.Equation,
                SoundAlarm = alert.SoundAlarm,
            };

            _geoNetAlertInfoRepository.UpsertAlertInfo(geoNetAlertInfo);

            return this.Ok();
        }

        [Route("PopAlert/{alertId:Guid}")]
        public IHttpActionResult DeleteAlert(Guid alertId)
        {
            // The alert id also serves as the key for its faults, so the same Guid drives both
            // deletes.
            _geoNetAlertInfoRepository.DeleteAlertInfo(alertId);
            _geoNetFaultRepository.DeleteFaultInfos(alertId);  // association with alert gets deleted also

            return this.Ok();
        }
    }
}
