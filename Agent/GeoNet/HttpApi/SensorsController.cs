/*
 * Serves the sensor part of the HTTP API under api/geonet/sensors, reading and writing sensor
 * records, sensor collections, series assignments and alerts through four injected repositories.
 * Read routes copy stored sensor records into SensorInfoDto objects and fill each one's alert
 * count from the alert repository. PutSensor is the shared write path for sensors: it creates ids
 * and a series description for new sensors, derives the logger and sensor channels, and upserts
 * the record. The batch and create routes call PutSensor for each sensor and then store an
 * assignment through PutAssignment. Calibration sheets are looked up on an external service by
 * trying sensor types in order until one does not answer 404.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Agent.Core.Alerts;
using Agent.Core.Exceptions;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using Agent.GeoNet.HttpApi.DTO;
using GarveVio.Api;
using GarveVio.Api.SeriesDescriptors;
using Newtonsoft.Json;
using GK_LC_Lib;
using Agent.Core.Logging;

using System.Threading.Tasks;
using System.Net;


namespace Agent.GeoNet.HttpApi
{
   [RoutePrefix("api/geonet/sensors")]
   public class SensorsController : ApiController
   {
      private readonly ISensorHostInfoRepository _geoNetHostInfoRepository;
      private readonly IGeonetSensorInfoRepository _geoNetSensorInfoRepository;
      private readonly IGeoNetSeriesAssignmentInfoRepository _geoNetSeriesAssignmentInfoRepository;
      private readonly ISensorHostAlertInfoRepository _geoNetAlertInfoRepository;
      /// <summary>
      /// FetchCalibration tries these types in this order, and the first type whose lookup does not
      /// answer 404 ends the search, so the order decides which sheet is used when a serial number
      /// exists under more than one type.
      /// </summary>
      private readonly List<string> SensorTypeList = new List<string>(){"piezo", "sticks", 
         "straingaugeserial", "rebar", "VWtiltmeters", "loadcell"};
      /// <summary>
      /// One client for the process lifetime, used only by FetchCalibration.
      /// </summary>
      private static readonly HttpClient httpClient = new HttpClient();

      #region SensorsController
      /// <summary>
      /// The repositories are stored as given; none is checked for null.
      /// </summary>
      public SensorsController(ISensorHostInfoRepository hostRepository,
         IGeonetSensorInfoRepository geoNetSensorInfoRepository,
         IGeoNetSeriesAssignmentInfoRepository geoNetSeriesAssignmentInfoRepository,
         ISensorHostAlertInfoRepository geoNetAlertInfoRepository)
      {
         _geoNetHostInfoRepository = hostRepository;
         _geoNetSensorInfoRepository = geoNetSensorInfoRepository;
         _geoNetSeriesAssignmentInfoRepository = geoNetSeriesAssignmentInfoRepository;
         _geoNetAlertInfoRepository = geoNetAlertInfoRepository;
      }
      #endregion

      #region SERVER-SIDE

      #region GetSensorById 
      [Route("{sensorKey}")]
      public SensorInfoDto GetSensor(string sensorKey)
      {
         // Keys built by PutSensor take the form nodeId~sensorId; the helper turns such a key into
         // the sensor Guid used by GetSensorById.
         var sensorId = SensorInfoDto.GetSensorIdFromSensorKey(sensorKey);
         return GetSensorById(sensorId);
      }


      [Route("getsensor")]
      public SensorInfoDto GetSensorById(Guid sensorId)
      {
         var info = _geoNetSensorInfoRepository.GetSensorInfo(sensorId);
         // The equation text is computed on each read and set on the record before the record is
         // copied into the DTO, so the DTO carries it.
         info.Equation = EquationDisplayBuilder.BuildEquationString(info);
         var dto = new SensorInfoDto(info);
         GetAlertCount(dto);
         return dto;
      }
      #endregion

      #region get assignment
      [Route("{sensorId}/getAssignmentForSensor")]
      public Assignment GetAssignmentForSensor(string sensorId)
      {
         return _geoNetSeriesAssignmentInfoRepository.GetAssignment(sensorId);
      }
      #endregion

      #region delete sensor
      [Route("deleteSensorsForNode")]
      public void PutDeleteSensorsForNode(SensorInfoDto[] sensors)
      {
         // Sensors that are not found are skipped. For each found sensor the record, its alerts
         // and its export are removed, in that order. A SensorId that is not a Guid string makes
         // Guid.Parse throw, which stops the loop with earlier deletions already done.
         foreach (var sensor in sensors)
         {
            if (_geoNetSensorInfoRepository.GetSensorInfo(Guid.Parse(sensor.SensorId)) != null)
            {
               _geoNetSensorInfoRepository.DeleteSensorInfo(Guid.Parse(sensor.SensorId));
               _geoNetAlertInfoRepository.DeleteAlertsForSensor(Guid.Parse(sensor.SensorId));
               _geoNetSensorInfoRepository.DeleteSensorExport(Guid.Parse(sensor.SensorId));
            }
         }
      }
      #endregion

      #region GetSensors()
      [Route("{nodeId}/getSensorsForNode")]
      public List<SensorInfoDto> GetSensorsForNode(string nodeId)
      {
         List<SensorInfoDto> dtoList = new List<SensorInfoDto>();

         // A nodeId that is not a Guid string makes Guid.Parse throw FormatException.
         foreach (var sensor in _geoNetSensorInfoRepository.GetSensorInfoForNode(Guid.Parse(nodeId)))
         {
            dtoList.Add(new SensorInfoDto(sensor));
         }
         // Alert counts are filled in a second pass, with one alert repository query per sensor.
         foreach (var item in dtoList)
         {
            GetAlertCount(item);
         }
         return dtoList;
      }

      /// <summary>
      /// Returns two parallel lists: entry i of assignmentList holds whatever GetAssignment
      /// returned for the sensor at entry i of sensorDtoList.
      /// </summary>
      [Route("{nodeId}/getSensor_AssignmentForNode")]
      public SensorsAndAssignments GetSensorsandAssignmentsForNode(string nodeId)
      {
         var dtoList = new List<SensorInfoDto>();
         var sensorList = _geoNetSensorInfoRepository.GetSensorInfoForNode(Guid.Parse(nodeId));
         var assignList = new List<Assignment>();
         SensorsAndAssignments sensorsAndAssignments = new SensorsAndAssignments();

         foreach (var sensor in sensorList)
         {
            dtoList.Add(new SensorInfoDto(sensor));
            var assignment = _geoNetSeriesAssignmentInfoRepository.GetAssignment(sensor.SensorInfoId.ToString());
            assignList.Add(assignment);
         }
         foreach (var item in dtoList)
         {
            GetAlertCount(item);
         }

         sensorsAndAssignments.sensorDtoList = dtoList;
         sensorsAndAssignments.assignmentList = assignList;

      
         return sensorsAndAssignments;
      }

      /// <summary>
      /// Sets AlertCount to the number of alert records stored for the sensor; the DTO's SensorId
      /// must be a Guid string.
      /// </summary>
      private void GetAlertCount(SensorInfoDto sensorDto){
            var alerts = _geoNetAlertInfoRepository.GetAlertInfos(Guid.Parse(sensorDto.SensorId));
            sensorDto.AlertCount = alerts.Length;
      }
      #endregion

      #region GetLoggerGroups()
      [Route("{nodeId}/getCollectionsForNode")]
      public List<SensorCollection> GetCollectionsForNode(Guid nodeId)
      {
         var collections = _geoNetSensorInfoRepository.GetSensorCollectionsForNode(nodeId);
         foreach (var collection in collections)
         {
            // A collection stored without SensorUnits takes SpacingUnits as its sensor units and
            // is written back, so this read also updates storage the first time such a collection
            // is seen.
            if (collection.MemsCollection.SensorUnits == null)
            {
               collection.MemsCollection.SensorUnits = collection.MemsCollection.SpacingUnits;
               _geoNetSensorInfoRepository.UpsertSensorCollection(collection);
            }
         }
         return collections;
      }
      #endregion

      #region GetCollection()
      [Route("{collectionId}/getCollection")]
      public SensorCollection GetCollection(string collectionId)
      {
         var collection = _geoNetSensorInfoRepository.GetSensorCollectionById(Guid.Parse(collectionId));
         // Same fill-in and write-back of SensorUnits as in GetCollectionsForNode, for a single
         // collection.
         if (collection.MemsCollection.SensorUnits == null)
         {
            collection.MemsCollection.SensorUnits = collection.MemsCollection.SpacingUnits;
            _geoNetSensorInfoRepository.UpsertSensorCollection(collection);
         }
         return collection;
      }
      #endregion

      #region GetSensorsForCollection()
      [Route("{collectionId}/getSensorsForCollection")]
      public List<SensorInfoDto> GetSensorsForCollection(string collectionId)
      {
         var sensorCollection = _geoNetSensorInfoRepository.GetSensorCollectionById(Guid.Parse(collectionId));
         var dtoList = new List<SensorInfoDto>();
         // An unknown collection id yields an empty list rather than an error.
         if (sensorCollection == null) return dtoList;
         var allSensors = _geoNetSensorInfoRepository.GetAllAttachedSensorInfos();
         // Candidates are narrowed to attached sensors on the collection's node and then matched
         // on CollectionId. Each match is read again by id through GetSensorInfo before its DTO is
         // built.
         foreach (var sensor in allSensors.Where(s => s.ParentHostId == sensorCollection.NodeId))
         {
            if (sensor.CollectionId == Guid.Parse(collectionId))
            {
               var sensorDto = new SensorInfoDto(_geoNetSensorInfoRepository.GetSensorInfo(sensor.SensorInfoId));
               GetAlertCount(sensorDto);
               dtoList.Add(sensorDto);
            }
         }
         return dtoList;
      }
      #endregion

      #region update one sensor
      [Route("updateSensor")]
      public SensorInfoDto PutSensor(SensorInfoDto sensorInfoDto)
      {
         // The calculation is resolved first because both branches below need it.
         var descriptionId = GetSeriesDescriptionId(sensorInfoDto);
         // A null SensorId marks a new sensor. It gets a fresh Guid, a key of the form
         // nodeId~sensorId, and a new series description named after the mapping, with millimeter
         // units and the DTO's color. NodeId must then be a Guid string, or Guid.Parse throws.
         if (sensorInfoDto.SensorId == null)
         {
            var newNodeId = Guid.Parse(sensorInfoDto.NodeId);
            var newSensorId = Guid.NewGuid();
            sensorInfoDto.SensorKey = newNodeId + "~" + newSensorId;
            sensorInfoDto.SensorId = newSensorId.ToString();
            sensorInfoDto.SeriesDescript = new SeriesDisplayDescription(
               sensorInfoDto.Mapping.Name,
               descriptionId,
               sensorInfoDto.SensorKey,
               null,
               3,
               Units.Millimeter,
               3.0, 
               0.0,
               sensorInfoDto.Color);
         }
         else
         {
            // An existing sensor keeps its series description and only has its calculation
            // refreshed, so SeriesDescript must be non-null here.
            sensorInfoDto.SeriesDescript.Id = descriptionId;
         }
         var sensorInfo = sensorInfoDto.ToSensorInfo();
         // The logger channel always mirrors the drop number.
         sensorInfo.LoggerChannel = sensorInfo.DropNumber;
         // The sensor channel comes from the display name: AxisA gives 1, AxisB gives 2 and
         // MEMSTherm gives 0. The checks run in this order, so a name that contains more than one
         // marker takes the last match, and a name with none keeps the channel produced by
         // ToSensorInfo.
         if(sensorInfo.SeriesDescript.DisplayName.Contains("AxisA"))
         {
            sensorInfo.SensorChannel = 1;
         }
         if(sensorInfo.SeriesDescript.DisplayName.Contains("AxisB"))
         {
            sensorInfo.SensorChannel = 2;
         }
         if(sensorInfo.SeriesDescript.DisplayName.Contains("MEMSTherm"))
         {
            sensorInfo.SensorChannel = 0;
         }
         _geoNetSensorInfoRepository.UpsertSensorInfo(sensorInfo);
         
        // Returns the DTO, including any ids and description filled in above, not the stored
        // record.
        return sensorInfoDto;
      }

      /// <summary>
      /// Looks up the host and the collection only when their ids parse as Guids, passing null
      /// otherwise, and lets GeoNetSensorInfo map the mapping name plus that context to a
      /// Calculation.
      /// </summary>
      Calculation GetSeriesDescriptionId(SensorInfoDto sensorInfoDto)
      {
         ISensorHostInfo hostInfo = null;
         if (Guid.TryParse(sensorInfoDto.NodeId, out Guid nodeId))
         {
            hostInfo = _geoNetHostInfoRepository.GetHostInfo(nodeId);
         }
         SensorCollection sensorCollection = null;
         if (Guid.TryParse(sensorInfoDto.CollectionId, out Guid collectionId))
         {
            sensorCollection = _geoNetSensorInfoRepository.GetSensorCollectionById(collectionId);
         }
         return GeoNetSensorInfo.DataMappingToCalculation(sensorInfoDto.Mapping.Name, hostInfo, sensorCollection);
      }
      #endregion

      #region put drop end date
      [Route("putDropEndDate")]
      public void PutDropEndDate(string axisASensorId, string axisBSensorId, string thermSensorId, DateTime endDateUtc)
      {
         // All three ids must be Guid strings. They are processed in the order A, B, thermistor,
         // and a failure on one leaves the earlier updates in place.
         List<string> sensorIdList = new List<String>();
         sensorIdList.Add(axisASensorId);
         sensorIdList.Add(axisBSensorId);
         sensorIdList.Add(thermSensorId);

         foreach (string sensorId in sensorIdList)
         {
            UpdateLastAssignment(Guid.Parse(sensorId), endDateUtc);
         }
      }

      private void UpdateLastAssignment(Guid sensorId, DateTime endDateUtc)
      {
         // The latest assignment is the one with the greatest StartDate among all assignments for
         // the sensor. The sort is stable, so on equal start dates the one the repository listed
         // first wins.
         var lastAssignment = _geoNetSeriesAssignmentInfoRepository.GetAllAssignments().Where(a => a.SensorId == sensorId).OrderByDescending(a => a.StartDate).FirstOrDefault();
         if (lastAssignment == null)
            throw new ApplicationException("Drop sensor " + sensorId.ToString() + " does not have an assignment");
         lastAssignment.EndDate = endDateUtc;
         _geoNetSeriesAssignmentInfoRepository.UpsertAssignment(lastAssignment);
      }
      #endregion

      #region client-send batch update with bad datetime formatting e.g. toISOString
      /// <summary>
      /// The start date is bound through a route constraint, while the end date arrives as raw text
      /// and is parsed below.
      /// </summary>
      [Route("{startDate:DateTime}/{endDateString}/batchNewSensorUpdate")]
      public SensorInfoDto[] PutBatchUpdate(SensorInfoDto[] sensors, DateTime startDate, string endDateString, bool copy)
      {
         // A null or empty batch is returned unchanged, without touching storage.
         if (sensors == null || sensors.Length == 0)
            return sensors;
         // A bound value of Unspecified kind is treated as local time by ToUniversalTime.
         startDate = startDate.ToUniversalTime();

         //Can parse UTC or local time. Onus is on client to specify time zone in string
         //Why not just set style to AssumeUniversal?  Then times without UTC specifier will
         //  be assumed to be UTC.  But if local time given, need correct style as well.
         DateTime endDate = DateTime.Parse(endDateString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
         endDate = endDate.ToUniversalTime(); //Will not change anything if already UTC

         var dtoList = new List<SensorInfoDto>();
         // The first sensor's NodeId selects the copy source for the whole batch, while each
         // sensor's own NodeId is used for its assignment.
         if (!Guid.TryParse(sensors[0].NodeId, out Guid nodeId))
            throw new ApplicationException("PutBatchUpdate: invalid logger id '" + sensors[0].NodeId + "'");
         var otherCollection = copy ? FindOtherCollection(sensors[0], nodeId) : null;
         List<IGeoNetSensorInfo> defaultSensors = null;
         // Copy sources are the node's sensors in the single other collection, if
         // FindOtherCollection found one.
         if (otherCollection != null)
            defaultSensors = _geoNetSensorInfoRepository.GetSensorInfoForNode(nodeId).
               Where(s => s.CollectionId == otherCollection.CollectionId).ToList();

         // Each sensor is saved through PutSensor and then given one currently attached assignment
         // that runs from startDate to endDate. The returned array keeps the input order.
         foreach (var sensor in sensors)
         {
            if (copy)
               CopyMatchingSensor(defaultSensors, sensor);
            var dto = PutSensor(sensor);
            dtoList.Add(dto);
            var assignment = new Assignment();
            assignment.CurrentlyAttached = true;
            assignment.NodeId = Guid.Parse(dto.NodeId);
            assignment.SensorId = Guid.Parse(dto.SensorId);
            assignment.SensorKey = dto.SensorKey;
            assignment.StartDate = startDate;
            assignment.EndDate = endDate;
            PutAssignment(assignment);
         }
         return dtoList.ToArray();
      }

      /// <summary>
      /// Returns the node's one collection other than the sensor's own. For example, if the batch
      /// is in collection A and the node has collections A and B, B is returned; if it has A, B and
      /// C, null is returned and nothing is copied. An unparsable CollectionId also yields null.
      /// </summary>
      SensorCollection FindOtherCollection(SensorInfoDto sensorDto, Guid nodeId)
      {
         Guid sensorDtoCollectionId;
         if (!Guid.TryParse(sensorDto.CollectionId, out sensorDtoCollectionId))
            return null;
         var otherCollections = _geoNetSensorInfoRepository.GetSensorCollectionsForNode(nodeId).
            Where(c => c.CollectionId != sensorDtoCollectionId).ToList();
         if (otherCollections.Count != 1)  //Must be exactly one candidate because no unique default exists
            return null;
         else
            return otherCollections.First();
      }

      /// <summary>
      /// Copies the calibration fields from the first source sensor whose raw data location matches
      /// the destination's mapping. With no source list or no match, the destination is left
      /// unchanged. It runs before PutSensor, so the copied values are the ones that get stored.
      /// </summary>
      void CopyMatchingSensor(List<IGeoNetSensorInfo> sourceSensors, SensorInfoDto destSensor)
      {
         if (sourceSensors == null)
            return;
         IGeoNetSensorInfo source = sourceSensors.FirstOrDefault(s => 
            s.MappingRawDataLocation.SameLocation(destSensor.Mapping));
         if (source != null)
         {
            destSensor.LinearEnabled = source.LinearEnabled;
            destSensor.LinearGageFactor = source.LinearGageFactor;
            destSensor.PolyFactorA = source.PolynomialA;
            destSensor.PolyFactorB = source.PolynomialB;
            destSensor.PolyFactorC = source.PolynomialC;
            destSensor.PolynomialEnabled = source.PolynomialEnabled;
            destSensor.TiltGage = source.TiltGage;
            destSensor.ZeroReading = source.ZeroReading;
         }
      }
      #endregion

      #region delete one sensor
      [Route("{sensorId}/deleteSensor")]
      public IHttpActionResult DeleteSensor(string sensorId)
      {
         // Unlike PutDeleteSensorsForNode, this deletes without first checking that the sensor
         // exists.
         _geoNetSensorInfoRepository.DeleteSensorInfo(Guid.Parse(sensorId));
         _geoNetAlertInfoRepository.DeleteAlertsForSensor(Guid.Parse(sensorId));
         _geoNetSensorInfoRepository.DeleteSensorExport(Guid.Parse(sensorId));
         return Ok();
      }
      #endregion

      #region update assignment

      [Route("updateAssignment")]
      public Assignment PutAssignment(Assignment assignment)
      {
         // The repository returns the stored id, which is written back so the caller receives the
         // assignment with its id.
         assignment.Id = _geoNetSeriesAssignmentInfoRepository.UpsertAssignment(assignment);
         return assignment;
      }

      #endregion

      #region put sensor equation
      [Route("equation")]
      public SensorInfoDto PutEquation(SensorInfoDto sensorInfo)
      {
         // Builds a transient sensor record only to render the equation text. Nothing is stored,
         // and the incoming DTO is returned with Equation filled in.
         var info = new GeoNetSensorInfo
         {
            Offset = sensorInfo.Offset,
            Multiplier = sensorInfo.Multiplier,
            Category = sensorInfo.Category,
            //calibration data for linear, poly and thermal sensors
            LinearEnabled = sensorInfo.LinearEnabled,
            LinearGageFactor = sensorInfo.LinearGageFactor,
            ZeroReading = sensorInfo.ZeroReading,

            PolynomialEnabled = sensorInfo.PolynomialEnabled,
            PolynomialA = sensorInfo.PolyFactorA,
            PolynomialB = sensorInfo.PolyFactorB,
            PolynomialC = sensorInfo.PolyFactorC,

            ThermalZeroEnabled = sensorInfo.ZeroThermalEnabled,
            ZeroTemperature = sensorInfo.ZeroTemperature,
            ThermalFactor = sensorInfo.ThermalFactor,
            InputUnits = sensorInfo.OutputUnits.ToUnitValue(),
            OutputUnits = sensorInfo.OutputUnits.ToUnitValue(),
            MappingRawDataLocation = sensorInfo.Mapping
         };
         sensorInfo.Equation = EquationDisplayBuilder.BuildEquationString(info);
         return sensorInfo;
      }
      #endregion

      [Route("{sensorNumber}/calibration")]
      public async Task<SensorCalibrationDto> GetCalibration(string sensorNumber)
      {
         // Outcomes: no sheet under any type returns null; a body that does not fit
         // SensorCalibrationDto returns a DTO carrying an error message; a network or non-404 HTTP
         // failure is rethrown as ApplicationException with a USERREMINDER prefix.
         try
         {
            var json = await FetchCalibration (sensorNumber);
            if (json == null) {
               return null;
            }
            return JsonConvert.DeserializeObject<SensorCalibrationDto>(json);
         }
         catch (JsonSerializationException)
         {
            //Need SensorCalibrationDto with ErrorMessage because newer version of Agent can produce a few 
            //  sensor cal sheet formats that older version cannot display
            return new SensorCalibrationDto() { ErrorMessage = "Calibration data from database not compatible with Agent" };
         }
         catch (Agent.Core.Exceptions.HttpNotFoundException)
         {
            return null;
         }
         catch (HttpRequestException ex)
         {
            throw new ApplicationException("USERREMINDER Network error: " + ex.Message);
         }
      }

      private async Task<string> FetchCalibration(string sensorNumber)
      {
         HttpResponseMessage response = new HttpResponseMessage( );
         // For example, if piezo answers 404 and sticks answers 200, the sticks body is returned
         // and the later types are never queried.
         foreach (string sensorType in SensorTypeList)
         {
            // The serial number is escaped as a query value, and null is sent as an empty string.
            string calibrationUri = "http://calibration.example/apiv1/" + sensorType + "/?sn=" + Uri.EscapeDataString(sensorNumber ?? string.Empty);

            // The HttpClient is static and shared by every request, so the Accept header is set
            // on each request message rather than on its default headers.
            var request = new HttpRequestMessage(HttpMethod.Get, calibrationUri);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") );

            response = await httpClient.SendAsync( request );

            // Any status other than 404 ends the search, including server errors, which then
            // surface from EnsureSuccessStatusCode. If every type answers 404, null is returned.
            if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
               break;
         }

         if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
         // A non-404 failure status throws HttpRequestException here, which GetCalibration
         // converts.
         response.EnsureSuccessStatusCode();
         return await response.Content.ReadAsStringAsync();
      }

      [Route("getAlertCount")]
      public SensorDisplayDto[] PutSensorAlertCount(SensorDisplayDto[] sensorDisplayDtos)
      {
         int alertCount = 0;
         var alerts = new ISensorHostAlertInfo[] { };
         // A collection entry gets the sum of alerts over every sensor in that collection, and any
         // other entry gets the count of its own alerts. Each Id, and the SensorId of each
         // collection member, must be a Guid string.
         foreach (var sensorDisplayDto in sensorDisplayDtos)
         {
            if (sensorDisplayDto.IsCollection)
            {
               alertCount = 0;
               foreach (var item in GetSensorsForCollection(sensorDisplayDto.Id))
               {
                  alerts = _geoNetAlertInfoRepository.GetAlertInfos(Guid.Parse(item.SensorId));
                  alertCount = alertCount + alerts.Length;
               }
               sensorDisplayDto.AlertCount = alertCount.ToString();
            }
            else
            {
               alerts = _geoNetAlertInfoRepository.GetAlertInfos(Guid.Parse(sensorDisplayDto.Id));
               alertCount = alerts.Length;
            }
            sensorDisplayDto.AlertCount = alertCount.ToString();
         }
         return sensorDisplayDtos;
      }

      #region PutCreateSensors
      /// <summary>
      /// Creates one default sensor, with an assignment to the host, for each raw data name. Colors
      /// come from a palette of ten and start at the node's current sensor count modulo ten. For
      /// example, a node with 12 sensors gets colors starting at index 2, then 3, and so on,
      /// wrapping back to index 0 after index 9.
      /// </summary>
      [Route("createsensors/{hostid}")]
      public void PutCreateSensors(Guid hostid, List<string> rawDataNames)
      {
         var hostInfo = _geoNetHostInfoRepository.GetHostInfo(hostid);
         var currentCount = _geoNetSensorInfoRepository.GetSensorInfoForNode(hostid).Count;
         var listOfAvailableColors = new List<string>() { "#000000", "#980000", "#0000ff", "#9900ff", "#ff9900",
            "#339601", "#ff0000", "#7f6000", "#3d85c6", "#666666" };
         int colorNum = currentCount % listOfAvailableColors.Count;
         foreach (var rawDataName in rawDataNames)
         {
            colorNum = colorNum >= listOfAvailableColors.Count ? 0 : colorNum;
            var sensor = NodesController.CreateDefaultSensor(hostInfo, rawDataName);
            sensor.SeriesDescript.ColorCode = listOfAvailableColors[colorNum];
            // The id returned by PutSensor links the new assignment to the saved sensor and the
            // host.
            var assignment = new Assignment(PutSensor(new SensorInfoDto(sensor)).SensorIdGuid.Value, hostInfo.HostId);
            PutAssignment(assignment);
            colorNum++;
         }
      }
      #endregion
      #endregion
   }

   /// <summary>
   /// Response shape of GetSensorsandAssignmentsForNode; the two lists are parallel by index.
   /// </summary>
   public class SensorsAndAssignments
   {
      public List<SensorInfoDto> sensorDtoList { get; set; }
      public List<Assignment> assignmentList { get; set; }
   }
}
