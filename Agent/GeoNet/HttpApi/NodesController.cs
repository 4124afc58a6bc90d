/*
 * Serves the api/geonet/nodes HTTP routes for one node (sensor host) and what hangs off it: the
 * host record, its sensors and sensor collections, charts and the links between charts and
 * sensors, zero readings, the saved time-slider range, templates and the per-network export list.
 * Each action reads or writes through the injected repositories, usually by loading a record,
 * changing it and upserting it. Charts never point at sensors directly: an AssignmentChart row
 * links a chart to an assignment, and the assignment names the sensor, so
 * RetrieveChartsWithSensors and AttachMemsSensorsToChart join these three record sets in memory.
 * The zeroing actions read readings through ChartDataManager and write ZeroReading back to the
 * stored sensors. Besides the injected services and two constants, the controller keeps no state
 * between calls.
 */
namespace Agent.GeoNet.HttpApi
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Web.Http;
  using global::GarveVio.Api;
  using Agent.GeoNet.LC4;
  using Agent.Core.Misc;
  using global::GarveVio.Api.MultiChannelReadings;
  using Agent.Common.Collections;
  using Agent.GeoNet.General;
  using global::GarveVio.Api.SeriesDescriptors;
  using Agent.Core.Alerts;
  using Agent.Core.SensorNetworks;
  using Agent.Core.Logging;
  using global::GarveVio.Proxy.StorageClasses;
  using System.Net.Http;
  using System.Web.Http.Results;
  using Agent.Core.Settings;
  using Agent.Core.Services;

  /// <summary>
  /// Every Route below is relative to this prefix, so Route("chart") answers at
  /// api/geonet/nodes/chart.
  /// </summary>
  [RoutePrefix("api/geonet/nodes")]
  public class NodesController : ApiController
  {
    /// <summary>
    /// Serves as the log source and also as the settings section key, so changing it changes which
    /// stored values AllowOneDeviceTypeChange and DrawLinesForMissingData are read from.
    /// </summary>
    private const string ThisClassName = "HttpApi.NodesController";
    private readonly IApplicationServiceBus _serviceBus;
    private readonly ISensorHostInfoRepository _geoNetHostInfoRepository;
    private readonly ISensorHostReadingRepository _geoNetReadingRepository;
    private readonly IGeonetSensorInfoRepository _geoNetSensorInfoRepository;
    private readonly IGeoNetSeriesAssignmentInfoRepository _geoNetSeriesAssignmentInfoRepository;
    private readonly ISensorHostAlertInfoRepository _geoNetAlertInfoRepository;
    private readonly ISettingsProvider _settingsProvider;
    /// <summary>
    /// PutNode reads this key and writes it back as false after one accepted conversion, so each
    /// incompatible device-type change needs it set to true again.
    /// </summary>
    private const string DeviceTypeChangeSetting = "AllowOneDeviceTypeChange";

    /// <summary>
    /// The constructor only stores the services it is given and does no work of its own.
    /// </summary>
    public NodesController(
        IApplicationServiceBus serviceBus,
        ISensorHostInfoRepository geoNetHostInfoRepository,
        ISensorHostReadingRepository geoNetReadingRepository,
        IGeonetSensorInfoRepository geoNetSensorInfoRepository,
        IGeoNetSeriesAssignmentInfoRepository geoNetSeriesAssignmentInfoRepository,
        ISensorHostAlertInfoRepository geoNetAlertInfoRepository,
        ILogWriter logWriter,
        ISettingsProvider settingsProvider
      )
    {
      _serviceBus = serviceBus;
      _geoNetHostInfoRepository = geoNetHostInfoRepository;
      _geoNetReadingRepository = geoNetReadingRepository;
      _geoNetSensorInfoRepository = geoNetSensorInfoRepository;
      _geoNetSeriesAssignmentInfoRepository = geoNetSeriesAssignmentInfoRepository;
      _geoNetAlertInfoRepository = geoNetAlertInfoRepository;
      _settingsProvider = settingsProvider;
    }

    /// <summary>
    /// Loads the host and picks a DTO by comparing HostType with enum names. For GeoNet hosts it
    /// first refreshes airplane mode from the live device and fills in a missing model. A HostType
    /// that matches none of the three names throws.
    /// </summary>
    [Route("{nodeId:Guid}")]
    public DTO.ISensorHostInfoDto getHost(Guid nodeId)
    {
      var host = _geoNetHostInfoRepository.GetHostInfo(nodeId);
      if (host.HostType == HostType.GeoNet.ToString())
      {
        var geonetData = (GeoNetSensorHostInfo)host;
        if (geonetData.SerialNumber == geonetData.HostSubType && !geonetData.IsNetworkSupervisor
          )  // clever trick looking at the subtype / ISOLogger only if the serial numbers are the same. seems to work!
        {
          // The connection comes from the network record of the host's NetworkId and is looked up
          // again on every call.
          var connection = _serviceBus.GetService<IDependencyResolver>().Resolve<IGeoNetSensorNetworkInfoRepository>().
                              GetNetworkInfo(geonetData.NetworkId).Connection;
          try
          {
            // uint.Parse throws on a serial number that is not numeric. That exception, like any
            // failure of the live call, is caught below and the host is still returned.
            var api = GeoNetApi.GetApiForNetwork(connection, uint.Parse(geonetData.SerialNumber));
            // A write happens only when the device value differs, so an unchanged host causes no
            // upsert.
            if (api.AirplaneMode != geonetData.AirplaneMode)
            {
              geonetData.AirplaneMode = api.AirplaneMode;
              geonetData.LiveInfoRetrieved = true;
              _geoNetHostInfoRepository.UpsertHostInfo(geonetData);
            }
          }
          catch (Exception e)
          {
            // No upsert follows, so this false value only reaches the returned DTO.
            geonetData.LiveInfoRetrieved = false;
            ApplicationLog.UseGlobalLogger(MessageLevel.Verbose, ThisClassName, "couldn't retrieve live info for logger");
          }
        }

        if (geonetData.Model == null)
        {
          // Blocks on the task's Result. When no logger info or no model comes back, nothing is
          // stored, so the lookup runs again on the next call.
          var loggerInfo = GeoNetApi.GetLoggerInfo(geonetData.SerialNumber).Result;
          var modelFromLogger = loggerInfo?.Model;
          if (modelFromLogger != null)
          {
            // The model is trimmed and the channel range is set to start at 1, so a ChannelCount
            // of 8 gives channels 1 to 8. It is then persisted, which means later calls skip this
            // block.
            geonetData.Model = modelFromLogger.Trim();
            geonetData.MinChannel = 1;
            geonetData.MaxChannel = loggerInfo.ChannelCount;
            _geoNetHostInfoRepository.UpsertHostInfo(geonetData);
          }
        }
        return new DTO.NodeInfoDto(geonetData);
      }
      // LiquidCap and Lc4 hosts both map to the same LC DTO type.
      if (host.HostType == HostType.LiquidCap.ToString())
        return new DTO.LCSensorHostDto((LCSensorHostInfo)host);
      if (host.HostType == HostType.Lc4.ToString())
        return new DTO.LCSensorHostDto((LCSensorHostInfo)host);

      throw new ApplicationException("NodesController GetHost: unknown HostType '" + host.HostType + "'");
    }

    /// <summary>
    /// Saves an edited node. A null body returns 404, not 400. A device-type change is stored only
    /// when ChannelMaps finds the old and new types compatible, or when the one-shot setting allows
    /// it.
    /// </summary>
    [Route("{nodeId:Guid}")]
    public IHttpActionResult PutNode(DTO.NodeInfoDto node)
    {
      if (node == null)
        return NotFound();

      // Names that are empty or only whitespace are stored as absent instead of as blank text.
      if (string.IsNullOrWhiteSpace(node.Name))
        node.Name = null;
      // The airplane mode is pushed to the device before anything is stored. If the network
      // lookup, uint.Parse or the device call throws, the request fails with nothing saved.
      if (node.IsDirectConnected)
      {
        var connection = _serviceBus.GetService<IDependencyResolver>().Resolve<IGeoNetSensorNetworkInfoRepository>().
                                          GetNetworkInfo(node.NetworkId).Connection;
        var api = GeoNetApi.GetApiForNetwork(connection, uint.Parse(node.SerialNumber));
        api.AirplaneMode = node.AirplaneMode;
      }

      var oldHost = _geoNetHostInfoRepository.GetHostInfo(node.HostId);
      var newHost = node.ToGeoNetSensorHostInfo();
      var oldDevice = oldHost.DeviceTypeAsEnum();
      var newDevice = newHost.DeviceTypeAsEnum();
      // Compatible types are saved at once. Otherwise an Alert is logged, and the update happens
      // only if the setting is true. Both paths return Ok, so the caller cannot tell a refused
      // change from an accepted one.
      if (ChannelMaps.CompatibilityCheck(oldDevice, newDevice))
      {
        _geoNetHostInfoRepository.UpdateHostInfo(newHost);
        return Ok();
      }
      ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Alert, "NodesController", ">>>>> Attempt to change device type from " + oldHost.DeviceType + " to " + newHost.DeviceType + " <<<<<"));

      // The default is "False". A stored value that bool.Parse does not accept (anything other
      // than true or false in any case) throws FormatException.
      var allowsConversion = bool.Parse(_settingsProvider.GetSetting(ThisClassName, DeviceTypeChangeSetting, false.ToString()));
      if (allowsConversion)
      {
        _geoNetHostInfoRepository.UpdateHostInfo(newHost);
        ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Alert, "NodesController", ">>>>> Device type changed successfully <<<<<"));
        _settingsProvider.UpsertSetting(ThisClassName, DeviceTypeChangeSetting, false.ToString());
      }
      return Ok();
    }

    /// <summary>
    /// Deletes a node in three steps: it removes the node's export rows, marks the host record
    /// deleted, then drops the node from its running network service. Guid.Empty returns 404.
    /// </summary>
    [Route("{nodeId:Guid}")]
    public IHttpActionResult DeleteNode(Guid nodeId)
    {
      if (nodeId == Guid.Empty)
        return NotFound();

      // MarkDeleteHostInfo is given a fresh object that carries only HostId.
      GeoNetSensorHostInfo nodeInfo = new GeoNetSensorHostInfo();
      nodeInfo.HostId = nodeId;
      _geoNetSensorInfoRepository.DeleteSensorExportForHost(nodeInfo.HostId);
      // The host is read here, before it is marked deleted, so its NetworkId and SerialNumber are
      // at hand for the network step below.
      var node = _geoNetHostInfoRepository.GetHostInfo(nodeId) as GeoNetSensorHostInfo;
      _geoNetHostInfoRepository.MarkDeleteHostInfo(nodeInfo);
      // The node leaves its network's live hosts, so discovery does not store it again.
      var network = _serviceBus.GetServices<GeoNetSensorNetworkService>().FirstOrDefault(s => s.NetworkInfo.NetworkId == node?.NetworkId);
      if (network != null)
        GeoNetSensorNetworkService.RemoveSensorHost(_serviceBus, network.NetworkInfo, node.SerialNumber);

      return Ok();
    }

    /// <summary>
    /// Returns the time of the node's earliest full-data reading. When the node has none, it
    /// returns the current UTC time, so the caller always gets a usable date.
    /// </summary>
    [Route("{nodeId:Guid}/getFirstNodeTime")]
    public DateTime GetFirstNodeTime(Guid nodeId)
    {
      var reading = _geoNetReadingRepository.GetFirstNodeReading<GeoNetFullDataReading>(nodeId);

      if (reading == null)
        return DateTime.UtcNow;
      return reading.Time;
    }

    /// <summary>
    /// Returns initial MEMS lines for axis A only, limited to the sensors of the given collection
    /// that have assignments. It passes the same 20 that SetAxisZeroes uses.
    /// </summary>
    [Route("{nodeId:Guid}/initialmemsreadings")]
    public List<DTO.MemsLineDataDto> GetInitialMemsReadings(Guid nodeId, Guid collectionId)
    {
      var chartDataManager = new ChartDataManager(_geoNetHostInfoRepository.GetHostInfo(nodeId), _geoNetReadingRepository, _geoNetSensorInfoRepository, _geoNetAlertInfoRepository);

      var axisASensors = GetAssignmentSensors(nodeId, collectionId, "A");
      return chartDataManager.GetInitialMemsData(nodeId, axisASensors, 20);
    }

    /// <summary>
    /// Re-zeroes axis A and then axis B at the given time and returns A's updated sensors followed
    /// by B's. If no line falls within the window for B, A's new zeros are already stored when the
    /// exception is thrown.
    /// </summary>
    [Route("{nodeId:Guid}/putmemszeroes")]
    public List<DTO.SensorInfoDto> PutMemsSensorZeroes(Guid nodeId, Guid collectionId, DateTime asOfDate)
    {
      var asOfDateUtc = asOfDate.ToUniversalTime();
      var axisAUpdates = SetAxisZeroes(nodeId, collectionId, asOfDateUtc, "A"); 
      var axisBUpdates = SetAxisZeroes(nodeId, collectionId, asOfDateUtc, "B"); 
      axisAUpdates.AddRange(axisBUpdates);
      return axisAUpdates;
    }

    /// <summary>
    /// Works in three steps: it finds the MEMS line nearest the requested time, resets those
    /// sensors' ZeroReading to 0, and then reads the same line again as raw tilt to store each
    /// sensor's deflection as its new zero.
    /// </summary>
    private List<DTO.SensorInfoDto> SetAxisZeroes(Guid nodeId, Guid collectionId, DateTime asOfDateUtc, string axis)
    {
      var chartDataManager = new ChartDataManager(_geoNetHostInfoRepository.GetHostInfo(nodeId), _geoNetReadingRepository, _geoNetSensorInfoRepository, _geoNetAlertInfoRepository);
      var interpolationTargetGap = new TimeSpan(0, 0, 5); // 5 seconds on either side. I don't know what a meaningful limit would be but to me this is sensible.

      // The window is inclusive on both ends. For 12:00:00 it accepts lines from 11:59:55 to
      // 12:00:05, and it takes the first match in the order GetInitialMemsData returns. Only the
      // sensor ids of this line are used; its deflections are not.
      var oldReadings = chartDataManager.GetInitialMemsData(nodeId, GetAssignmentSensors(nodeId, collectionId, axis), 20).FirstOrDefault(
          line => line.SensorTime >= (asOfDateUtc - interpolationTargetGap) && line.SensorTime <= (asOfDateUtc + interpolationTargetGap)
      );
      if(oldReadings == null)
        throw new ApplicationException("No readings found for date '" + asOfDateUtc.ToString() + "'");

      foreach (var reading in oldReadings.Points.Where(p => p.SensorId != Guid.Empty)) // the anchor point has no sensor
      {
        var sensor = _geoNetSensorInfoRepository.GetSensorInfo(reading.SensorId);
        sensor.ZeroReading = 0;
        _geoNetSensorInfoRepository.UpsertSensorInfo(sensor);
      }

      // The same lookup is repeated after the zeroes are cleared. Its deflections are the raw
      // values that become the new zeroes.
      // They are read as raw tilts (degrees, gage 1): the unit in which the converters subtract a zero.
      var rawAxes = GetAssignmentSensors(nodeId, collectionId, axis);
      // rawAxes is never upserted. The only value written back below is ZeroReading, so the stored
      // calculation, units and gage are left as they were.
      rawAxes.ForEach(a => { a.Sensor.SeriesDescript.Id = Calculation.Angle; a.Sensor.OutputUnits = "deg"; a.Sensor.TiltGage = 1; });
      var rawLine = chartDataManager.GetInitialMemsData(nodeId, rawAxes, 20).FirstOrDefault(
                  line => line.SensorTime >= (asOfDateUtc - interpolationTargetGap) && line.SensorTime <= (asOfDateUtc + interpolationTargetGap)
      );
      var updates = new List<DTO.SensorInfoDto>();
      // A zero is written only for sensors that appear in this second line, not for every sensor
      // in the collection.
      foreach (var deflection in rawLine.Points.Where(p => p.SensorId != Guid.Empty))
      {
        var sensor = _geoNetSensorInfoRepository.GetSensorInfo(deflection.SensorId);
        // Math.Round with no mode rounds to 6 places and sends midpoints to even, so 0.12345678 is
        // stored as 0.123457.
        sensor.ZeroReading = Math.Round(deflection.Deflection, 6);
        _geoNetSensorInfoRepository.UpsertSensorInfo(sensor);
        updates.Add(new DTO.SensorInfoDto(sensor));
      }
      return updates;
    }

    /// <summary>
    /// Selects the node's sensors in one collection that lie on the given axis, then yields one DTO
    /// per assignment of those sensors. A sensor with no assignment is left out, and a sensor with
    /// several assignments appears once per assignment. ToDictionary throws if SensorInfoId values
    /// repeat.
    /// </summary>
    private List<DTO.AssignmentSensorDto> GetAssignmentSensors(Guid nodeId, Guid collectionId, string axis)
    {
      var result = new List<DTO.AssignmentSensorDto>();
      var sensors = _geoNetSensorInfoRepository.GetSensorInfoForNode(nodeId).Where(s => s.CollectionId == collectionId && s.OnAxis(axis)).ToList();
      var idToSensor = sensors.ToDictionary(s => s.SensorInfoId);

      var assignments = _geoNetSeriesAssignmentInfoRepository.GetAllAssignments().Where(a => idToSensor.ContainsKey(a.SensorId)).ToList();
      foreach (var assignment in assignments)
        result.Add(new DTO.AssignmentSensorDto()
        {
          Assignment = assignment,
          Sensor = new DTO.SensorInfoDto(idToSensor[assignment.SensorId])
        });
      return result;
    }

    /// <summary>
    /// Creates a collection or updates one. A missing CollectionId gets a new Guid before the
    /// upsert, and the collection is returned so the client learns the id.
    /// </summary>
    [Route("{nodeId:Guid}/sensorcollection")]
    public SensorCollection PutSensorCollection(SensorCollection sensorCollection)
    {
      if (!sensorCollection.CollectionId.HasValue)
      {
        sensorCollection.CollectionId = Guid.NewGuid();
      }
      _geoNetSensorInfoRepository.UpsertSensorCollection(sensorCollection);
      return sensorCollection;
    }

    /// <summary>
    /// The collection is read first because its NodeId is needed after it is deleted.
    /// DeleteSensorCollection returns the ids of the removed sensors, and the charts left empty are
    /// then cleared before each removed sensor's alerts and export rows are deleted.
    /// </summary>
    [Route("{collectionId:Guid}/sensorcollection")]
    public void DeleteSensorCollection(Guid collectionId)
    {
      var collection = _geoNetSensorInfoRepository.GetSensorCollectionById(collectionId);

      var deletedSensorIds = _geoNetSensorInfoRepository.DeleteSensorCollection(collectionId);
      _geoNetSeriesAssignmentInfoRepository.DeleteEmptyCharts(collection.NodeId);

      foreach (var sensorId in deletedSensorIds)
      {
        _geoNetAlertInfoRepository.DeleteAlertsForSensor(sensorId);
        _geoNetSensorInfoRepository.DeleteSensorExport(sensorId);
      }
    }

    /// <summary>
    /// This read also writes. Any collection whose MemsCollection lacks SensorUnits gets
    /// SpacingUnits copied in and is upserted, so each such collection is updated only once.
    /// </summary>
    [Route("{nodeId:Guid}/sensorcollections")]
    public List<SensorCollection> GetSensorCollectionsForNode(Guid nodeId)
    {
      var collections = _geoNetSensorInfoRepository.GetSensorCollectionsForNode(nodeId);
      foreach(SensorCollection collection in collections)
      {
        if(collection.MemsCollection.SensorUnits == null)
        {
          collection.MemsCollection.SensorUnits = collection.MemsCollection.SpacingUnits;
          _geoNetSensorInfoRepository.UpsertSensorCollection(collection);
        }
      }
      return collections;
    }

    /// <summary>
    /// Makes the node a template by storing the given name. GetTemplates later lists hosts whose
    /// TemplateName is not null.
    /// </summary>
    [Route("{nodeId:Guid}~{name}/createTemplate")]
    public void GetCreateTemplate(Guid nodeId, string name)
    {
      var node = _geoNetHostInfoRepository.GetHostInfo(nodeId);
      node.TemplateName = name;
      _geoNetHostInfoRepository.UpdateHostInfo(node);
    }

    /// <summary>
    /// Replaces the node's sensors, collections, charts, assignments and chart links with copies of
    /// the template host's. The two ids must differ, or the delete step would wipe out the source.
    /// The id maps translate template collection and chart ids into the ids of the new copies.
    /// </summary>
    [Route("{nodeId:Guid}~{templateHostId:Guid}/restoreTemplate")]
    public void GetExistingTemplate(Guid nodeId, Guid templateHostId)
    {
      if (nodeId == templateHostId)
        return;

      // kill current sensors & collections
      foreach (var sensor in _geoNetSensorInfoRepository.GetSensorInfoForNode(nodeId))
      {
        _geoNetSensorInfoRepository.DeleteSensorInfo(sensor.SensorInfoId);
        // Empty charts are cleared once per deleted sensor, so the node's charts are checked again
        // after each sensor goes.
        _geoNetSeriesAssignmentInfoRepository.DeleteEmptyCharts(nodeId);
        _geoNetAlertInfoRepository.DeleteAlertsForSensor(sensor.SensorInfoId);
      }
      // Collections are removed after their sensors. The list of sensor ids this call returns is
      // not used here.
      foreach (var collection in _geoNetSensorInfoRepository.GetSensorCollectionsForNode(nodeId))
        _geoNetSensorInfoRepository.DeleteSensorCollection(collection.CollectionId.Value);

      // clone collections
      var collectionIdMap = new Dictionary<Guid, Guid>();
      foreach (var collection in _geoNetSensorInfoRepository.GetSensorCollectionsForNode(templateHostId))
      {
        var newCollectionId = Guid.NewGuid();
        var newCollection = new SensorCollection()
        {
          CollectionId = newCollectionId,

          Name = collection.Name,
          NodeId = nodeId,
          Type = collection.Type,
          MemsCollection = new MemsCollection(collection.MemsCollection)
        };
        // Every template collection gets an entry here, so the lookup at the sensor copy below
        // finds it as long as the source sensor belongs to one of the template's own collections.
        // Otherwise that lookup throws KeyNotFoundException.
        collectionIdMap[collection.CollectionId.Value] = newCollectionId;
        _geoNetSensorInfoRepository.UpsertSensorCollection(newCollection);
      }

      // clone charts
      var chartIdMap = new Dictionary<Guid, Guid>();
      // Charts keep their number, type, axis and visibility but get new ids under the target node.
      var chartsToClone = _geoNetSeriesAssignmentInfoRepository.GetAllCharts().Where(c => c.NodeId == templateHostId);
      foreach (var chart in chartsToClone)
      {
        var newChart = new ChartInfo()
        {
          Chart = chart.Chart,
          ChartName = chart.ChartName,
          ChartType = chart.ChartType,
          Id = Guid.NewGuid(),
          MemsAxis = chart.MemsAxis,
          NodeId = nodeId,
          Visible = chart.Visible
        };
        chartIdMap[chart.Id] = newChart.Id;
        _geoNetSeriesAssignmentInfoRepository.UpsertChart(newChart);
      }

      // clone series

      var hostInfo = _geoNetHostInfoRepository.GetHostInfo(nodeId);

      // Only sensors reached through a template assignment are copied. Each assignment gets its
      // own new sensor, so two assignments sharing one template sensor produce two sensors on the
      // target.
      var assignmentsToClone = _geoNetSeriesAssignmentInfoRepository.GetAllAssignments().Where(a => a.NodeId == templateHostId);
      foreach (var assignment in assignmentsToClone)
      {
        var sourceAssignmentSensor = _geoNetSensorInfoRepository.GetSensorInfo(assignment.SensorId);
        // The new sensor starts from the target host's defaults with no raw location. Fields not
        // copied below, such as ZeroReading, keep the values GetDefaultSensorInfo gives.
        var newAssignmentSensor = GeoNetSensorInfo.GetDefaultSensorInfo(hostInfo, null);

        if (sourceAssignmentSensor.CollectionId != null)
          newAssignmentSensor.CollectionId = collectionIdMap[sourceAssignmentSensor.CollectionId.Value];

        newAssignmentSensor.Name = sourceAssignmentSensor.Name;
        newAssignmentSensor.IsDefaultNodeSensor = sourceAssignmentSensor.IsDefaultNodeSensor;
        newAssignmentSensor.Description = sourceAssignmentSensor.Description;
        newAssignmentSensor.Category = sourceAssignmentSensor.Category;
        newAssignmentSensor.InputUnits = sourceAssignmentSensor.InputUnits;
        newAssignmentSensor.OutputUnits = sourceAssignmentSensor.OutputUnits;
        newAssignmentSensor.MappingRawDataLocation = sourceAssignmentSensor.MappingRawDataLocation;

        newAssignmentSensor.SeriesDescript.ColorCode = sourceAssignmentSensor.SeriesDescript.ColorCode;
        newAssignmentSensor.SeriesDescript.DefaultYAxisMax = sourceAssignmentSensor.SeriesDescript.DefaultYAxisMax;
        newAssignmentSensor.SeriesDescript.DefaultYAxisMin = sourceAssignmentSensor.SeriesDescript.DefaultYAxisMin;
        newAssignmentSensor.SeriesDescript.DisplayDecimalPlaces = sourceAssignmentSensor.SeriesDescript.DisplayDecimalPlaces;
        newAssignmentSensor.SeriesDescript.DisplayName = sourceAssignmentSensor.SeriesDescript.DisplayName;
        newAssignmentSensor.SeriesDescript.Id = sourceAssignmentSensor.SeriesDescript.Id;
        newAssignmentSensor.SeriesDescript.Units = sourceAssignmentSensor.SeriesDescript.Units;
        newAssignmentSensor.SeriesDescript.ValueIndex = sourceAssignmentSensor.SeriesDescript.ValueIndex;
        newAssignmentSensor.SeriesDescript.YAxisDisplayDecimalPlaces = sourceAssignmentSensor.SeriesDescript.YAxisDisplayDecimalPlaces;

        newAssignmentSensor.Spacing = sourceAssignmentSensor.Spacing;
        newAssignmentSensor.DropNumber = sourceAssignmentSensor.DropNumber;
        newAssignmentSensor.LCSensorType = sourceAssignmentSensor.LCSensorType;
        newAssignmentSensor.LCThermistorType = sourceAssignmentSensor.LCThermistorType;
        newAssignmentSensor.LCChannelNumber = sourceAssignmentSensor.LCChannelNumber;
        newAssignmentSensor.LC_R1_R0 = sourceAssignmentSensor.LC_R1_R0;

        _geoNetSensorInfoRepository.UpsertSensorInfo(newAssignmentSensor);
        // The returned id is the new assignment's key. The chart links below are built against it,
        // since the Assignment sent here has no Id.
        var newAssignmentId = _geoNetSeriesAssignmentInfoRepository.UpsertAssignment(new Assignment()
        {
          CurrentlyAttached = assignment.CurrentlyAttached,
          Deleted = assignment.Deleted,
          EndDate = assignment.EndDate,
          NodeId = nodeId,
          SensorId = newAssignmentSensor.SensorInfoId,
          SensorKey = newAssignmentSensor.SeriesDescript.SensorKey,
          StartDate = assignment.StartDate
        });

        // Each template link of the old assignment is recreated for the new assignment and the
        // cloned chart. The chartIdMap lookup throws if a link points at a chart that belongs to
        // another node.
        foreach (var assignmentChart in _geoNetSeriesAssignmentInfoRepository.GetAllAssignmentCharts().
           Where(ac => ac.AssignmentId == assignment.Id)
          )
        {
          _geoNetSeriesAssignmentInfoRepository.UpsertAssignmentChart(new AssignmentChart
          {
            AssignmentId = newAssignmentId,
            ChartId = chartIdMap[assignmentChart.ChartId],
            Id = Guid.NewGuid()
          });
        }
      }
    }

    /// <summary>
    /// Lists the named templates compatible with the node. It first reduces all GeoNet hosts to one
    /// per HostSubType; for example hosts with subtypes X, X and Y give two queries. Each query
    /// takes the node's HostType and ProjectId plus that subtype, and keeps hosts whose device type
    /// uses the same channel map index and whose TemplateName is set. The node itself can appear in
    /// the result.
    /// </summary>
    [Route("templates/{nodeId:Guid}")]
    public DTO.TemplateDto[] GetTemplates(Guid nodeId)
    {
      var allHosts = _geoNetHostInfoRepository.GetHostInfos(HostType.GeoNet.ToString()).Distinct(
        new CustomComparer<ISensorHostInfo>(
          (x, y) => x.HostSubType == y.HostSubType,
          o => o.HostSubType.GetHashCode()
        )
      ).ToArray();
      var nodeIdHost = _geoNetHostInfoRepository.GetHostInfo(nodeId);
      var result = new List<DTO.TemplateDto>();
      foreach (var subTypeHost in allHosts)
      {
        var sameHostTypes = _geoNetHostInfoRepository.GetHostInfos(nodeIdHost.HostType, subTypeHost.HostSubType, nodeIdHost.ProjectId);
        var sameMapHosts = sameHostTypes.Where(hi => ChannelMaps.UsesSameMapIndex(hi.DeviceType, nodeIdHost.DeviceType));
        result.AddRange(sameMapHosts.Where(x => x.TemplateName != null).Select(
          hi => new DTO.TemplateDto { Name = hi.TemplateName, HostId = hi.HostId.ToString() }).ToArray());
      }
      return result.ToArray();
    }

    /// <summary>
    /// Links an assignment to a chart under a new link Id. A negative assignment id or an empty
    /// chart id returns 404. Repository failures come back as ExceptionResult, a 500 response that
    /// carries the exception.
    /// </summary>
    [Route("{assignmentId}~{chartId:Guid}/addsensortochart")]
    public IHttpActionResult PutSensorToChart(int assignmentId, Guid chartId)
    {
      if (assignmentId < 0 || chartId == Guid.Empty)
        return NotFound();

      try
      {
        var assignmentChart = new AssignmentChart
        {
          AssignmentId = assignmentId,
          ChartId = chartId,
          Id = Guid.NewGuid()
        };
        _geoNetSeriesAssignmentInfoRepository.UpsertAssignmentChart(assignmentChart);
        return Ok();
      }
      catch (Exception e)
      {
        return new ExceptionResult(e, this);
      }
    }

    /// <summary>
    /// Deletes every link that matches both ids. When nothing matches, it still returns Ok.
    /// </summary>
    [Route("{assignmentId}~{chartId:Guid}/deletesensorfromchart")]
    public IHttpActionResult DeleteSensorFromChart(int assignmentId, Guid chartId)
    {
      if (assignmentId < 0 || chartId == Guid.Empty)
        return NotFound();

      try
      {
        foreach (var assignmentChart in _geoNetSeriesAssignmentInfoRepository.GetAllAssignmentCharts()
          .Where(ac => ac.AssignmentId == assignmentId && ac.ChartId == chartId))
        {
          _geoNetSeriesAssignmentInfoRepository.DeleteAssignmentChart(assignmentChart.Id);
        }

        return Ok();
      }
      catch (Exception e)
      {
        return new ExceptionResult(e, this);
      }
    }

    [Route("{chartId:Guid}/deletechart")]
    public IHttpActionResult DeleteChart(Guid chartId)
    {
      try
      {
        _geoNetSeriesAssignmentInfoRepository.DeleteChart(chartId);
        return Ok();
      }
      catch (Exception e)
      {
        return new ExceptionResult(e, this);
      }
    }

    /// <summary>
    /// Pairs each of the node's assignments with its sensor and quietly skips any assignment whose
    /// sensor is not among the node's sensors.
    /// </summary>
    [Route("{nodeId:Guid}/assignmentsensors")]
    public List<DTO.AssignmentSensorDto> GetAssignmentSensorsForNode(Guid nodeId)
    {
      var returnList = new List<DTO.AssignmentSensorDto>();

      var sensors = _geoNetSensorInfoRepository.GetSensorInfoForNode(nodeId).ToDictionary(si => si.SensorInfoId);
      var assignments = _geoNetSeriesAssignmentInfoRepository.GetAllAssignments().Where(a => a.NodeId == nodeId);
      foreach (var assignment in assignments)
      {
        if (sensors.ContainsKey(assignment.SensorId))
        {
          returnList.Add(new DTO.AssignmentSensorDto()
          {
            Assignment = assignment,
            Sensor = new DTO.SensorInfoDto(sensors[assignment.SensorId])
          }); ;
        }
      }

      return returnList;
    }

    [Route("{nodeId:Guid}/chartsensors")]
    public List<DTO.ChartWithSensorsDto> GetChartSensors(Guid nodeId)
    {
      // The full DateTime range means the date filter in RetrieveChartsWithSensors keeps every
      // assignment.
      return RetrieveChartsWithSensors(nodeId, DateTime.MinValue, DateTime.MaxValue);
    }

    /// <summary>
    /// Returns the node's charts in Chart number order, each with the assignment and sensor pairs
    /// active in the range. The two dictionary lookups throw if a link names an assignment that is
    /// not this node's, or an assignment names a sensor that is not this node's. For a range of Jan
    /// 1 to Jan 31, an assignment from Dec 1 to Jan 5 is kept and one from Dec 1 to Dec 20 is
    /// dropped.
    /// </summary>
    private List<DTO.ChartWithSensorsDto> RetrieveChartsWithSensors(Guid nodeId, DateTime rangeStartUtc, DateTime rangeEndUtc)
    {
      var charts = _geoNetSeriesAssignmentInfoRepository.GetAllCharts().Where(c => c.NodeId == nodeId).OrderBy(c => c.Chart).ToList();
      var chartIds = new HashSet<Guid>(charts.Select(c => c.Id));
      var assignmentCharts = _geoNetSeriesAssignmentInfoRepository.GetAllAssignmentCharts().
          Where(ac => chartIds.Contains(ac.ChartId)).ToList();
      var assignments = _geoNetSeriesAssignmentInfoRepository.GetAllAssignments().Where(a => a.NodeId == nodeId).ToDictionary(a => a.Id);
      var sensors = _geoNetSensorInfoRepository.GetSensorInfoForNode(nodeId).ToDictionary(si => si.SensorInfoId);

      var chartIdToAssignments = new Dictionary<Guid, List<Assignment>>();
      // Each chart gets an empty list up front, so charts without links still show up and the Add
      // below never misses a key.
      foreach (var chart in charts)
        chartIdToAssignments[chart.Id] = new List<Assignment>();

      foreach (var assignmentChart in assignmentCharts)
        chartIdToAssignments[assignmentChart.ChartId].Add(assignments[assignmentChart.AssignmentId]);

      var result = new List<DTO.ChartWithSensorsDto>();

      foreach (var chart in charts)
      {
        var chartAndSensors = new DTO.ChartWithSensorsDto()
        {
          Chart = chart,
          AssignmentSensors = new List<DTO.AssignmentSensorDto>()
        };
        result.Add(chartAndSensors);
        foreach (var assignment in chartIdToAssignments[chart.Id])
        {
          // Set the sensors only if Start Date of assignment <= range End and
          // End Date of assignment is less than 10 days ahead of 01-01-0001 or not greater than or equal to the rangeStart
          if (assignment.StartDate <= rangeEndUtc)
          {
            // compare this to minimum date +10 days because sometimes eg timezones may switch the date to 1/1/0001 at this point.
            var isEndDateInfinity = assignment.EndDate < DateTime.MinValue.AddDays(10);
            if (isEndDateInfinity || assignment.EndDate >= rangeStartUtc)
            {
              chartAndSensors.AssignmentSensors.Add(new DTO.AssignmentSensorDto()
              {
                Assignment = assignment,
                Sensor = new DTO.SensorInfoDto(sensors[assignment.SensorId])
              });
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Upserts each chart as given, with none of the node, id or numbering checks that PutChart
    /// applies.
    /// </summary>
    [Route("batchUpdateCharts")]
    public void PutBatchUpdateCharts(ChartInfo[] charts)
    {
      foreach (var chart in charts)
      {
        _geoNetSeriesAssignmentInfoRepository.UpsertChart(chart);
      }
    }

    /// <summary>
    /// Creates a chart or updates one. It returns null, not an error, when the node is empty or
    /// unknown, or when a non-empty Id matches no existing chart, so a client cannot create a chart
    /// under an id it chose itself.
    /// </summary>
    [Route("chart")]
    public ChartInfo PutChart(ChartInfo chart)
    {
      if (chart.NodeId == Guid.Empty || _geoNetHostInfoRepository.GetHostInfo(chart.NodeId) == null)
        return null;

      // All charts are read before the upsert, so the numbering below never counts the chart being
      // saved.
      var allCharts = _geoNetSeriesAssignmentInfoRepository.GetAllCharts();

      if (chart.Id == Guid.Empty)
      {
        chart.Id = Guid.NewGuid();
      }
      else
      {
        if (!allCharts.Any(c => c.Id == chart.Id))
          return null;
      }

      // A chart number of 0 or less gets the next free number on the node. Existing numbers 1, 2
      // and 5 give 6, and a node with no charts gives 1.
      if (chart.Chart <= 0)
      {
        var nodeCharts = allCharts.Where(c => c.NodeId == chart.NodeId).ToList();

        if (!nodeCharts.Any())
        {
          chart.Chart = 1;
        }
        else
        {
          chart.Chart = nodeCharts.Select(c => c.Chart).Max() + 1;
        }
      }

      _geoNetSeriesAssignmentInfoRepository.UpsertChart(chart);

      // For these five MEMS types the sensor links are rebuilt from the node's single deflection
      // collection. That call can throw after the chart has already been stored.
      if (chart.ChartType == "memsdisplacementincremental" ||
          chart.ChartType == "memsdisplacement" ||
          chart.ChartType == "memscumulativedisplacementseries" ||
          chart.ChartType == "memsdeviationincremental" ||
          chart.ChartType == "memsdeviationcumulative")
      {
        AttachMemsSensorsToChart(chart.NodeId, chart, chart.MemsAxis, MemsCollection.CALCULATION_DEFLECTION);
      }

      return chart;
    }

    /// <summary>
    /// Needs exactly one MEMS collection with the given calculation on the node and throws
    /// otherwise. It then replaces the chart's links with one link per sensor of that collection on
    /// the axis, using the first assignment of each sensor. First throws when a sensor has no
    /// assignment, and by then the old links are already gone.
    /// </summary>
    private void AttachMemsSensorsToChart(Guid nodeId, ChartInfo chart, string axis, string collectionType)
    {
      List<SensorCollection> sensorCollections = _geoNetSensorInfoRepository.GetSensorCollectionsForNode(nodeId).Where(
        sc => sc.Type == SensorCollection.TypeMEMS && sc.MemsCollection.Calculation == collectionType).ToList();

      if (sensorCollections.Count == 0)
        throw new ApplicationException("Logger does not have a MEMS deflection collection");
      if (sensorCollections.Count > 1)
        throw new ApplicationException("Logger has more than one MEMS deflection collection");
      Guid memsCollectionId = sensorCollections[0].CollectionId.Value;

      // delete the current corresponding assignmentcharts for this chart.
      _geoNetSeriesAssignmentInfoRepository.DeleteAllAssignmentsForChart(chart.Id);

      var allAssignments = _geoNetSeriesAssignmentInfoRepository.GetAllAssignments().Where(a => a.NodeId == nodeId).ToList();

      // create new assignmentCharts for this chart using this collection.
      var sensors = _geoNetSensorInfoRepository.GetSensorInfoForNode(nodeId).
        Where(s => s.CollectionId == memsCollectionId).ToList();
      foreach (var sensor in sensors)
      {
        if (sensor.OnAxis(axis))
        {
          var relevantAssignment = allAssignments.First(a => a.SensorId == sensor.SensorInfoId);
          _geoNetSeriesAssignmentInfoRepository.UpsertAssignmentChart(new AssignmentChart
          {
            AssignmentId = relevantAssignment.Id,
            ChartId = chart.Id,
            Id = Guid.NewGuid()
          });
        }
      }
    }

    /// <summary>
    /// Returns one day of raw values for a single sensor, starting at date. The sensor's
    /// calibration is set to identity (linear with gage factor 1, offset 0, multiplier 1, zero 0),
    /// and these changes are never upserted here. Axis A and B sensors are both read as AxisA in
    /// non-dimensional units, Reading sensors in microstrain, and any other calculation throws. A
    /// missing sensor gives an empty series.
    /// </summary>
    [Route("sensorrawdata")]
    public DataSeries GetSensorRawData(Guid hostId, Guid sensorId, DateTime date)
    {
      date = date.ToUniversalTime();

      var hostInfo = _geoNetHostInfoRepository.GetHostInfo(hostId);
      var sensorInfo = _geoNetSensorInfoRepository.GetSensorInfo(sensorId);
      if (sensorInfo == null)
      {
        return new DataSeries(new SeriesDisplayDescription());
      }
      sensorInfo.LinearEnabled = true;
      sensorInfo.PolynomialEnabled = false;
      sensorInfo.LinearGageFactor = 1;
      sensorInfo.Offset = 0;
      sensorInfo.Multiplier = 1;
      sensorInfo.TiltGage = 1;
      sensorInfo.ZeroReading = 0;
      if (sensorInfo.SeriesDescript.Id == Calculation.AxisA || sensorInfo.SeriesDescript.Id == Calculation.AxisB)
      {
        sensorInfo.SeriesDescript.Id = Calculation.AxisA;
        sensorInfo.OutputUnits = Core.Misc.Units.ArbitraryNonDimensional;
      }
      else if (sensorInfo.SeriesDescript.Id == Calculation.Reading)
      {
        sensorInfo.OutputUnits = Core.Misc.Units.StrainMicrostrain;
      }
      else
      {
        throw new ApplicationException(
          string.Format("GetSensorRawData: unknown calculation type: '{0}'", sensorInfo.SeriesDescript.Id)
        );
      }

      var sensorList = new IGeoNetSensorInfo[] { sensorInfo };

      var assignmentList = new List<IGeoNetSeriesAssignmentInfo>
      {
          new GeoNetSeriesAssignmentInfo
          {
            // This assignment is built so its span covers any realistic day, which leaves the date
            // window below as the only limit.
            EndDate = new DateTime(9999, 1, 1),
            NodeId = hostId,
            SensorId = sensorId,
            StartDate = new DateTime(1900, 1, 1)
          }
      };

      var dataSeriesList = ReadDataSeries.GetDataSeriesList(_geoNetReadingRepository, _geoNetSensorInfoRepository,
        hostInfo, assignmentList, sensorList, date, date.AddDays(1), false, false);

      return dataSeriesList.FirstOrDefault();
    }

    [Route("datetimesbynode")]
    public List<DateTime> GetDateTimesForHost(Guid hostId, DateTime date)
    {
      date = date.ToUniversalTime();

      // The window starts at the given time converted to UTC and ends exactly one day later.
      return _geoNetReadingRepository.GetDateTimesForHost(hostId, date, date.AddDays(1));
    }

    /// <summary>
    /// Sets each posted sensor's ZeroReading to its first raw value of the day that starts at
    /// selectedDate and stores it. GetValueOrDefault(NaN) turns null data into NaN, so both null
    /// and NaN points are dropped. For example [NaN, null, 12.345678] gives 12.3457. When no points
    /// remain, the zero sent by the client is kept. The posted array is returned with the new
    /// zeros.
    /// </summary>
    [Route("{nodeId:Guid}/{selectedDate:DateTime}/putBatchZeroSensors")]
    public DTO.SensorInfoDto[] PutBatchZeroSensors(DTO.SensorInfoDto[] sensors, Guid nodeId, DateTime selectedDate)
    {
      if (sensors == null || sensors.Length == 0)
        return sensors;
      foreach (var sensor in sensors)
      {
        //Now it's time to update the sensor.
        var dataSeries = GetSensorRawData(nodeId, Guid.Parse(sensor.SensorId), selectedDate);
        dataSeries.History.RemoveAll(dp => Double.IsNaN(dp.Data.GetValueOrDefault(Double.NaN)));
        if (dataSeries.History.Count > 0 && dataSeries.History[0].Data.HasValue)
          sensor.ZeroReading = Math.Round(dataSeries.History[0].Data.Value, 4);

        var info = sensor.ToSensorInfo();
        // The logger and sensor channels are recomputed from the raw data location for the GeoNet
        // device type instead of being taken from the client.
        info.LoggerChannel = info.MappingRawDataLocation.LoggerChannel(Agent.Core.SensorNetworks.DeviceType.GeoNet);
        info.SensorChannel = info.MappingRawDataLocation.SensorChannel(Agent.Core.SensorNetworks.DeviceType.GeoNet);
        _geoNetSensorInfoRepository.UpsertSensorInfo(info);
      }
      return sensors;
    }

    [Route("defaultsensor")]
    public DTO.SensorInfoDto GetDefaultSensor(Guid hostId, string rawLocationName)
    {
      ISensorHostInfo hostInfo = _geoNetHostInfoRepository.GetHostInfo(hostId);
      return new DTO.SensorInfoDto(CreateDefaultSensor(hostInfo, rawLocationName));
    }

    /// <summary>
    /// Builds a default sensor for a host at a named raw location in its device map. An exact name
    /// match wins. Otherwise "Reading" and "Thermistor" take the first location of that kind, and
    /// First throws when the map has none. Any other unmatched name, or a null name, leaves the
    /// location null before GetDefaultSensorInfo is called.
    /// </summary>
    public static IGeoNetSensorInfo CreateDefaultSensor(ISensorHostInfo host, string rawLocationName)
    {
      List<RawDataLocation> deviceMap = ChannelMaps.GetDeviceMap(host.DeviceTypeAsEnum());
      RawDataLocation rawDataLocation = deviceMap.FirstOrDefault(rdl => rdl.Name == rawLocationName);
      if (rawDataLocation == null && rawLocationName != null)
      {
        if (rawLocationName == "Reading")
        {
          rawDataLocation = deviceMap.First(rdl => rdl.IsReading());
        }
        else if (rawLocationName == "Thermistor")
        {
          rawDataLocation = deviceMap.First(rdl => rdl.IsThermistor());
        }
        else
        {
          rawDataLocation = deviceMap.FirstOrDefault(rdl => rdl.Name == rawLocationName);
        }
      }
      return GeoNetSensorInfo.GetDefaultSensorInfo(host, rawDataLocation);
    }

    /// <summary>
    /// Every item must be a ChartMemsDto, or the foreach cast throws InvalidCastException. A single
    /// point with deflection 0 and elevation -55 is created once and inserted at the front of every
    /// line, so all the lines share that one instance.
    /// </summary>
    private List<DTO.ChartBaseDto> AddAnchorDataForVisualization(List<DTO.ChartBaseDto> charts)
    {
      foreach (DTO.ChartMemsDto chartMems in charts)
      {
        var firstPoint = new DTO.PointAndSensor { Deflection = 0, Elevation = -55 };
        foreach (var line in chartMems.Data)
        {
          line.Points.Insert(0, firstPoint);
        }
      }
      return charts;
    }

    /// <summary>
    /// Builds the data for each visible chart. The end date gets a day added so the whole last day
    /// is included; an end of Mar 3 covers readings up to Mar 4 00:00 in UTC. MEMS profile charts
    /// are skipped entirely when getMems is false, and an unknown chart type throws and ends the
    /// whole request.
    /// </summary>
    [Route("{nodeId:Guid}/chartdata")]
    public List<DTO.ChartBaseDto> GetChartData(Guid nodeId, DateTime rangeStartParam, DateTime rangeEndParam, bool getMems)
    {
      DateTime rangeStartUtc = rangeStartParam.ToUniversalTime();
      DateTime rangeEndUtc = rangeEndParam.ToUniversalTime().AddDays(1); // Move to end of day
      var hostInfo = _geoNetHostInfoRepository.GetHostInfo(nodeId);

      var result = new List<DTO.ChartBaseDto>();

      var sensorsAndCharts = RetrieveChartsWithSensors(nodeId, rangeStartUtc, rangeEndUtc).Where(cwd => cwd.Chart.Visible).OrderBy(cwd => cwd.Chart.Chart).ToList();

      var chartDataManager = new ChartDataManager(hostInfo, _geoNetReadingRepository, _geoNetSensorInfoRepository, _geoNetAlertInfoRepository);
      foreach (var chartAndSensors in sensorsAndCharts)
      {
        switch (chartAndSensors.Chart.ChartType)
        {
          case ("series"):
            var chart = new DTO.ChartSeriesDto { ChartWithSensors = chartAndSensors };
            // DrawLinesForMissingData defaults to true and is read once per chart. A value that
            // bool.Parse does not accept throws.
            chartDataManager.GetDeviationSeriesData(nodeId, chart, rangeStartUtc, rangeEndUtc,
              bool.Parse(_settingsProvider.GetSetting(ThisClassName, "DrawLinesForMissingData", true.ToString()))
            );
            result.Add(chart);
            break;
          case ("memscumulativedisplacementseries"):
            var chartCumulativeDisplacement = new DTO.ChartSeriesDto { ChartWithSensors = chartAndSensors };
            chartDataManager.GetDisplacementSeriesData(nodeId, chartCumulativeDisplacement, rangeStartUtc, rangeEndUtc,
              bool.Parse(_settingsProvider.GetSetting(ThisClassName, "DrawLinesForMissingData", true.ToString())),
              accumulate: true);
            result.Add(chartCumulativeDisplacement);
            break;
          case ("memsdisplacementincremental"):
            if (getMems)
            {
              var chartMems = new DTO.ChartMemsDto { ChartWithSensors = chartAndSensors };
              chartDataManager.GetMemsDisplacementData(nodeId, chartMems, rangeStartUtc, rangeEndUtc, 10,
                accumulate: false);
              result.Add(chartMems);
            }

            break;
          case ("memsdisplacement"):
            if (getMems)
            {
              var chartMems = new DTO.ChartMemsDto { ChartWithSensors = chartAndSensors };
              chartDataManager.GetMemsDisplacementData(nodeId, chartMems, rangeStartUtc, rangeEndUtc, 10,
                accumulate: true);
              result.Add(chartMems);
            }

            break;
          case ("memsdeviationincremental"):
            if (getMems)
            {
              var chartMems = new DTO.ChartMemsDto { ChartWithSensors = chartAndSensors };
              chartDataManager.GetMemsDeviationData(nodeId, chartMems, rangeStartUtc, rangeEndUtc, 10,
                accumulate: false);
              result.Add(chartMems);
            }

            break;
          case ("memsdeviationcumulative"):
            if (getMems)
            {
              var chartMems = new DTO.ChartMemsDto { ChartWithSensors = chartAndSensors };
              chartDataManager.GetMemsDeviationData(nodeId, chartMems, rangeStartUtc, rangeEndUtc, 10,
                accumulate: true);
              result.Add(chartMems);
            }
            break;
          default:
            throw new ApplicationException("NodesController.cs GetChartData: Unsupported chart type '" + chartAndSensors.Chart.ChartType + "'");
        }
      }
      return result;
    }

    /// <summary>
    /// Returns whether two time spans overlap. An assignment EndDate of DateTime.MinValue means
    /// open-ended. A span with zero length never overlaps, and spans that only touch do not count.
    /// With a request of Jan 1 to Jan 10, an assignment from Dec 25 to Jan 5 gives true, while one
    /// from Jan 10 to Jan 20 reaches the else branch, fails both tests and gives false. A shared
    /// start or a shared end always gives true.
    /// </summary>
    public bool Intersects(DateTime startRequest, DateTime endRequest, DateTime startAssignment, DateTime endAssignement)
    {
      if (endAssignement == DateTime.MinValue)
        endAssignement = DateTime.MaxValue;

      if (startAssignment == endAssignement || startRequest == endRequest)
        return false;
      if (startAssignment == startRequest || endAssignement == endRequest)
        return true;

      if (startAssignment < startRequest)
      {
        if (endAssignement > startRequest && endAssignement < endRequest)
          return true;
        if (endAssignement > endRequest)
          return true;
      }
      else
      {
        if (endRequest > startAssignment && endRequest < endAssignement)
          return true;
        if (endRequest > endAssignement)
          return true;
      }
      return false;
    }

    [Route("{nodeId:Guid}/getRange")]
    public DTO.RangeDto GetNodeRange(Guid nodeId)
    {
      // The range runs from the earliest assignment start to now. A node with no assignments gets
      // a range with both ends null.
      var series = _geoNetSeriesAssignmentInfoRepository.GetNodeSeriesAssignmentInfos(nodeId);
      if (series.Length > 0)
      {
        var min = series.Min(s => s.StartDate);
        var max = DateTime.UtcNow;

        // ToUniversalTime leaves a Utc value unchanged but treats an Unspecified value as local
        // time and shifts it.
        min = min.ToUniversalTime();
        max = max.ToUniversalTime();

        return new DTO.RangeDto(min, max);
      }
      return new DTO.RangeDto(null, null);
    }

    /// <summary>
    /// Saves the node's slider range as UTC ticks, with a null end meaning open. Any failure,
    /// including a missing host, returns 404.
    /// </summary>
    [Route("{nodeId:Guid}/putslider")]
    public IHttpActionResult PutNodeSliderHistory(Guid nodeId, DateTime rangeStartUtc, DateTime? rangeEndUtc = null)
    {
      rangeStartUtc = rangeStartUtc.ToUniversalTime();
      try
      {
        var host = _geoNetHostInfoRepository.GetHostInfo(nodeId);

        host.StartSliderDate = rangeStartUtc.Ticks;

        if (!rangeEndUtc.HasValue)
          host.EndSliderDate = null;
        else
          host.EndSliderDate = rangeEndUtc.Value.ToUniversalTime().Ticks;

        _geoNetHostInfoRepository.UpdateHostInfo(host);
        return Ok();
      }
      catch (Exception ex)
      {
        return NotFound();
      }
    }

    [Route("{nodeId:Guid}/getslider")]
    public DTO.RangeDto GetNodeSliderHistory(Guid nodeId)
    {
      var host = _geoNetHostInfoRepository.GetHostInfo(nodeId);
      DateTime? sliderStartDate = null;
      if (host.StartSliderDate != null)
        sliderStartDate = new DateTime(long.Parse(host.StartSliderDate.ToString()), DateTimeKind.Utc);
      DateTime? sliderEndDate = null;
      if (host.EndSliderDate != null)
        sliderEndDate = new DateTime(long.Parse(host.EndSliderDate.ToString()), DateTimeKind.Utc);
      // An end date before 1980 is returned as null, the same as an open end.
      if (sliderEndDate.HasValue && sliderEndDate.Value < new DateTime(1980, 01, 01))
        sliderEndDate = null;

      return new DTO.RangeDto(sliderStartDate, sliderEndDate);
    }

    /// <summary>
    /// Rebuilds the sensor links for only three MEMS chart types. The two incremental types are not
    /// relinked here. The first chart whose node lacks exactly one deflection collection throws and
    /// stops the loop.
    /// </summary>
    [Route("{nodeId:Guid}/setChartAssignment")]
    public void PutChartAssignments(Guid nodeId)
    {
      var charts = _geoNetSeriesAssignmentInfoRepository.GetAllCharts().Where(c => c.NodeId == nodeId);

      foreach (var chart in charts)
      {
        if (chart.ChartType == "memsdisplacement" ||
            chart.ChartType == "memscumulativedisplacementseries" ||
            chart.ChartType == "memsdeviationcumulative"
          )
        {
          AttachMemsSensorsToChart(chart.NodeId, chart, chart.MemsAxis, MemsCollection.CALCULATION_DEFLECTION);
        }
      }
    }

    /// <summary>
    /// Lists a network's export rows with sensor, node and collection details, ordered by sequence
    /// number. Rows whose sensor no longer exists are skipped.
    /// </summary>
    [Route("{networkId}/sensorsforexport")]
    public List<SensorExportDetail> GetSensorsForExport(string networkId)
    {
      List<SensorExportDetail> sensorExportDetails = new List<SensorExportDetail>();
      foreach (SensorExport s in _geoNetSensorInfoRepository.GetSensorsForExportByNetwork(Guid.Parse(networkId)))
      {
        IGeoNetSensorInfo sensor = _geoNetSensorInfoRepository.GetSensorInfo(s.SensorId);
        if (sensor != null)
        {
          var host = _geoNetHostInfoRepository.GetHostInfo(sensor.ParentHostId);
          var sensorExpLine = GetSensorExportDetail(sensor, host.Name, host.SerialNumber);
          sensorExpLine.sequenceNumber = s.SequenceNumber;
          sensorExportDetails.Add(sensorExpLine);
        }
      }
      return sensorExportDetails.OrderBy(s => s.sequenceNumber).ToList();
    }

    /// <summary>
    /// Deletes one export row and then renumbers the network's remaining rows 1 to n in the order
    /// the repository returns them; for example 1, 2, 3, 4 with 2 deleted becomes 1, 2, 3. A
    /// malformed Guid ends up as an ExceptionResult.
    /// </summary>
    [Route("{Id}/{networkId}/deletesensorfromexport")]
    public IHttpActionResult DeleteSensorFromExport(String id, String networkId)
    {
      try
      {
        _geoNetSensorInfoRepository.DeleteSensorExport(Guid.Parse(id));

        List<SensorExport> sensorExports = _geoNetSensorInfoRepository.GetSensorsForExportByNetwork(Guid.Parse(networkId));
        int sequenceNumber = 1;
        foreach (SensorExport s in sensorExports)
        {
          s.SequenceNumber = sequenceNumber;
          _geoNetSensorInfoRepository.UpsertSensorExport(s);
          sequenceNumber++;
        }

        return Ok();
      }
      catch (Exception e)
      {
        return new ExceptionResult(e, this);
      }
    }

    /// <summary>
    /// Lists the sensors a node could still add to the network's export, ordered by node name and
    /// then sensor name. The hosts are narrowed by the given serial number and by the network.
    /// </summary>
    [Route("{networkId}/{serialNumber}/sensorsforaddingtoexport")]
    public SensorExportDetail[] GetSensorsToAddToExport(String networkId, String serialNumber)
    {
      Guid currentNetworkId = Guid.Parse(networkId);

      // get all nodes on network
      List<ISensorHostInfo> geoHosts = _geoNetHostInfoRepository.GetHostInfos(HostType.GeoNet.ToString(), serialNumber).Where(
        h => (((GeoNetSensorHostInfo)h).NetworkId == currentNetworkId)).ToList();

      List<SensorExportDetail> sensorExportDetails = new List<SensorExportDetail>();
      foreach (ISensorHostInfo host in geoHosts)
      {
        // get all sensors for each node
        foreach (IGeoNetSensorInfo sensor in _geoNetSensorInfoRepository.GetSensorsToAddToExport(host.HostId))
        {
          // create the line
          var sensorExpLine = GetSensorExportDetail(sensor, host.Name, host.SerialNumber);

          // add to list
          sensorExportDetails.Add(sensorExpLine);
        }
      }

      return sensorExportDetails.OrderBy(s => s.nodeName).ThenBy(s => s.sensorInfoDto.Name).ToArray();
    }

    /// <summary>
    /// Stores each sequence number exactly as sent, with no renumbering, so gaps or repeats from
    /// the client stay as they are.
    /// </summary>
    [Route("batchUpdateSensorsExport")]
    public void PutBatchUpdateSensorsExport(SequenceOrder[] sequenceOrders)
    {
      foreach (SequenceOrder sequenceOrder in sequenceOrders)
      {
        // update repo
        _geoNetSensorInfoRepository.UpdateSensorExportSequenceNumber(sequenceOrder.id, sequenceOrder.sequenceNumber);
      }
    }

    /// <summary>
    /// collectionName stays null when the sensor has no collection or the collection is not found.
    /// sequenceNumber and exported keep their defaults unless the caller sets them.
    /// </summary>
    private SensorExportDetail GetSensorExportDetail(IGeoNetSensorInfo sensor, String nodeName, String nodeSerialNumber)
    {
      SensorExportDetail sensorExportDetail = new SensorExportDetail{
          sensorInfoDto = new DTO.SensorInfoDto(sensor),
          nodeName = nodeName,
          nodeSerialNumber = nodeSerialNumber
      };
      if(sensor.CollectionId != null)
      {
        SensorCollection sensorCollection = _geoNetSensorInfoRepository.GetSensorCollectionById(sensor.CollectionId.Value);
        sensorExportDetail.collectionName = sensorCollection?.Name;
      }
      
      return sensorExportDetail;
    }

    /// <summary>
    /// Each id has the form "sensorId~nodeId". Every entry is appended to the network's export at
    /// the next sequence number.
    /// </summary>
    [Route("{networkId:Guid}/addsensorstoexport")]
    public IHttpActionResult PutSensorsToExport(Guid networkId, String[] ids)
    {
      char ElementSeparator = '~';
      try
      {
        foreach (String id in ids)
        {
          String[] s = id.Split(ElementSeparator);
          Guid sensorId = Guid.Parse(s[0]);
          Guid nodeId = Guid.Parse(s[1]);

          // The maximum is read again for each id, after the previous upsert, so with a maximum of
          // 4 two ids get 5 and 6. A malformed id throws and is returned as an ExceptionResult,
          // but rows added before it stay stored.
          int sequenceNumber = _geoNetSensorInfoRepository.GetMaxSequenceNumber(networkId);
          sequenceNumber++;

          SensorExport sensorExport = new SensorExport(Guid.NewGuid(), sensorId, nodeId, networkId, sequenceNumber);
          _geoNetSensorInfoRepository.UpsertSensorExport(sensorExport);
        }
        return Ok();
      }
      catch (Exception e)
      {
        return new ExceptionResult(e, this);
      }
    }

    /// <summary>
    /// The row shape for export lists, serialized with the lowercase property names shown here.
    /// This controller never sets exported.
    /// </summary>
    public class SensorExportDetail
    {
      public DTO.SensorInfoDto sensorInfoDto { get; set; }
      public String nodeName { get; set; }
      public String nodeSerialNumber { get; set; }
      public int sequenceNumber { get; set; }
      public bool exported { get; set; }
      public string collectionName { get; set; }
    }

    /// <summary>
    /// One reordering entry. The id is passed as text straight to UpdateSensorExportSequenceNumber.
    /// </summary>
    public class SequenceOrder
    {
      public string id { get; set; }
      public int sequenceNumber { get; set; }
    }
  }
}
