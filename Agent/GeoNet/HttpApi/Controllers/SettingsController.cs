/*
 * Exposes the agent's settings under api/geonet/settings: listing them, listing them sorted for
 * the advanced view, and saving edits. Saving writes each setting through the settings provider
 * and then re-reads the two communication timeouts, so LC2Proxy is reinitialised with whatever
 * values are now stored. The parameterless constructor leaves both dependencies null.
 */
using System;
using System.Linq;
using System.Web.Http;
using Agent.Core.Application;
using Agent.Core.Services;
using Agent.Core.Settings;
using Agent.GeoNet.General;
using Newtonsoft.Json;

namespace Agent.GeoNet.HttpApi.Controllers
{
    [RoutePrefix("api/geonet/settings")]
    public class SettingsController : ApiController
    {
        readonly ISettingsProvider _settingsProvider;
        readonly IGeoNetSensorNetworkInfoRepository _geoNetworkInfoRepository;

        public SettingsController()
        {
        }

        public SettingsController(ISettingsProvider settingsProvider, IGeoNetSensorNetworkInfoRepository geoNetworkInfoRepository)
        {
            _settingsProvider = settingsProvider;
            _geoNetworkInfoRepository = geoNetworkInfoRepository;
        }

        [Route("")]
        public Setting[] GetAllSettings()
        {
            return _settingsProvider.GetAllSettings();
        }

        [Route("getAdvancedSettings")]
        public Setting[] GetAdvancedNetworkSettings()
        {
            // Sorting by Owner, then AppSetting, keeps each owner's settings together.
            return _settingsProvider.GetAllSettings().OrderBy(s => s.Owner).ThenBy(s => s.AppSetting).ToArray(); 
        }

        [Route("updateadvancedsettings")]
        public IHttpActionResult PutAdvancedChanges(Setting[] settings)
        {
            bool restartRequired = GetRestartRequired(settings);
            foreach (var set in settings)
            {
                _settingsProvider.UpdateSetting(set.Owner, set.AppSetting, set.Value);
            }

            // Falls back to 500 and 3000 milliseconds when unset; a stored value that is not an
            // integer makes int.Parse throw FormatException after the updates above are already
            // saved.
            int wakerTimeoutMilliseconds = int.Parse(_settingsProvider.GetSetting("GK_LC_Lib.SimplifiedComm", "WakerTimeoutMilliseconds", "500"));
            int cmdTimeoutMilliseconds = int.Parse(_settingsProvider.GetSetting("GK_LC_Lib.SimplifiedComm", "CmdTimeoutMilliseconds", "3000"));
            GK_LC_Lib.LC2Proxy.Init(wakerTimeoutMilliseconds, cmdTimeoutMilliseconds);

            return Ok();
        }
        /// <summary>
        /// Deserializes each setting's Serialized JSON and stops at the first one flagged
        /// RestartRequired; an empty array gives false.
        /// </summary>
        static bool GetRestartRequired(Setting[] settings)
        {
            bool restartRequired = false;
            foreach (Setting set in settings)
            {
                if (JsonConvert.DeserializeObject<SerializedSettings>(set.Serialized).RestartRequired) //If this setting requires a restart after being saved
                {
                    restartRequired = true;
                    break;
                }
            }
            return restartRequired;
        }

        [Route("")]
        public IHttpActionResult Post(Setting[] settings)
        {
            // Always answers 400 with this text; edits are saved through updateadvancedsettings
            // instead.
            return BadRequest("not implemented");
        }
    }
}
