/*
 * Serves the project endpoints under api/geonet/projects, turning repository records into DTOs for
 * the client and writing project changes back. Reads load whole repository collections, filter
 * them in memory by project or node id, and map each match to a DTO. Two endpoints fetch text from
 * a remote update service: one compares the published agent version with a built-in string, the
 * other hands the raw reply to the project repository. Deleting a project cascades: each of its
 * networks and hosts is removed through a GlobalSemaphoreService synchronized operation before the
 * project record itself is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Results;
using System.Web.Http.Routing;
using Agent.Common;
using Agent.Core.Alerts;
using Agent.Core.Application;
using Agent.Core.Exceptions;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.Core.Services;
using Agent.Core.Settings;
using Agent.GeoNet.General;
using Agent.GeoNet.HttpApi.DTO;
using Agent.GeoNet.LC4;
using GarveVio.Api;
using GarveVio.LC4.Proxy;
using GarveVio.Proxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtocolHelper;

namespace Agent.GeoNet.HttpApi.Controllers
{
    [RoutePrefix("api/geonet/projects")]
    public class ProjectsController : ApiController
    {
        readonly IApplicationServiceBus _serviceBus;
        readonly IProjectRepository _projectRepository;
        readonly IGeoNetSensorNetworkInfoRepository _geoNetworkInfoRepository;
        private ISensorHostInfoRepository _hostRepository;
        private IGeonetSensorInfoRepository _geoNetSensorInfoRepository;
        private IGeoNetSeriesAssignmentInfoRepository _seriesAssignmentRepository;
        private ISensorHostReadingRepository _geoNetReadingRepository;
        private ISensorHostAlertInfoRepository _alertInfoRepository;
        private ISettingsProvider _settingsProvider;
        private readonly IRepositoriesHolder _repositoriesHolder;
        private readonly IDownloadRepository _downloadRepository;


        /// <summary>
        /// Leaves every dependency field null, so any action reached through this constructor that
        /// touches a repository throws NullReferenceException.
        /// </summary>
        public ProjectsController()
        {
        }

        /// <summary>
        /// Stores the injected dependencies; most of them are passed on unchanged to the network
        /// and host deletion helpers at the end of the class.
        /// </summary>
        public ProjectsController(IApplicationServiceBus serviceBus, IProjectRepository projectRepository,
            IGeoNetSensorNetworkInfoRepository geoNetworkInfoRepository,
            ISensorHostInfoRepository hostRepository, IGeonetSensorInfoRepository geoNetSensorInfoRepository, 
            IGeoNetSeriesAssignmentInfoRepository seriesAssignmentRepository, 
            ISensorHostReadingRepository geoNetReadingRepository, 
            ISensorHostAlertInfoRepository alertInfoRepository, 
            ISettingsProvider settingsProvider, 
            IRepositoriesHolder repositoriesHolder, IDownloadRepository downloadRepository)
        {
            _serviceBus = serviceBus;
            _projectRepository = projectRepository;
            _geoNetworkInfoRepository = geoNetworkInfoRepository;
            _hostRepository = hostRepository;
            _geoNetSensorInfoRepository = geoNetSensorInfoRepository;
            _seriesAssignmentRepository = seriesAssignmentRepository;
            _geoNetReadingRepository = geoNetReadingRepository;
            _alertInfoRepository = alertInfoRepository;
            this._settingsProvider = settingsProvider;
            _repositoriesHolder = repositoriesHolder;
            _downloadRepository = downloadRepository;
        }

        [Route("{projectId:Guid}/networks")]
        public NetworkInfoDto[] GetAllNetworks(Guid projectId)
        {
           // Loads every network info and keeps those whose ProjectId matches, so an unknown
           // project yields an empty array rather than a 404.
           return _geoNetworkInfoRepository.GetAllNetworkInfos().Where(network => network.ProjectId == projectId).ToList()
                                        .Select<IGeoNetSensorNetworkInfo, NetworkInfoDto>(info => new NetworkInfoDto(info)).ToArray();
        }

        [Route("agentversion")]
        public string GetLatestVersion()
        {
            try
            {
                string apiUrl = "http://updates.example/apiv1/agentversion";
                // Only an exact string match between this value and the published Version yields
                // the empty result below.
                string agentVersion = "1.8.1.17";
                WebRequest request = WebRequest.Create(apiUrl) as HttpWebRequest;
                if (request != null)
                {
                    var response = request.GetResponse();
                    var dataStream = response.GetResponseStream();
                    if (dataStream != null)
                    {
                        var reader = new StreamReader(dataStream, Encoding.UTF8);
                        string apiResponse = reader.ReadToEnd();
                        response.Close();
                        // Drops the first and last characters of the body before parsing it as a
                        // JSON object; a body shorter than two characters makes Substring throw,
                        // which lands in the catch below.
                        apiResponse = apiResponse.Substring(1, apiResponse.Length - 2);
                        JObject responseBodyRaw = JObject.Parse(apiResponse);
                        // Returns empty text when the versions match, otherwise a notice built
                        // from Version plus the optional UpdateMessage, which the null-conditional
                        // turns into nothing when the field is absent; a missing Version throws
                        // and is caught below.
                        return responseBodyRaw["Version"].ToString() == agentVersion ?
                            "" :
                            "Agent version " + responseBodyRaw["Version"].ToString() + " is now available. " +
                            responseBodyRaw["UpdateMessage"]?.ToString();
                    }
                }
            }
            catch
            {
                // Any failure, whether network, parsing or a missing Version field, is reported as
                // this fixed text instead of an error status.
                return "Agent was unable to contact Caltetix servers to check for the latest version.";
            }
            // Reached when the request or its response stream is null.
            return "";
        }

        [Route("firmwareversionalerts")]
        public void GetFirmwareVersionAlerts()
        {
            // Unlike the version check, nothing here catches exceptions, so network or repository
            // failures propagate to Web API as an error response.
            WebRequest request = WebRequest.Create("http://updates.example/apiv1/agentfirmwareversionalerts") as HttpWebRequest;
            if (request != null)
            {
                var response = request.GetResponse();
                var dataStream = response.GetResponseStream();

                if (dataStream != null)
                {
                    var reader = new StreamReader(dataStream, Encoding.UTF8);
                    string apiResponse = reader.ReadToEnd();
                    response.Close();

                    // The unparsed response body goes straight to
                    // CreateFirmwareVersionAlertsTable.
                    _projectRepository.CreateFirmwareVersionAlertsTable(apiResponse);
                }
            }
        }

        [Route("")]
        public List<ProjectDto> GetAllProjects()
        {
            return _projectRepository.GetAllProjects().Select(p => new ProjectDto(p)).ToList();
        }

        [Route("{projectId:Guid}")]
        public ProjectDto GetProject(Guid projectId)
        {
            // Scans all projects in memory for the id; FirstOrDefault gives null when none
            // matches, which becomes a 404 below.
            var foundDto = _projectRepository.GetAllProjects()
                .Where(p => p.Id == projectId)
                .Select(p => new ProjectDto(p)).FirstOrDefault();
            if (foundDto == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }
            return foundDto;
        }

        [Route("{dashboardId:Guid}/deleteDashboard")]
        public IHttpActionResult deleteDashboardItem(Guid dashboardId)
        {
            try
            {
                return Ok();
            }
            catch (Exception e)
            {
                return new ExceptionResult(e, this);
            }
        }

        [Route("{projectId:Guid}/putDashboard")]
        public IHttpActionResult PutProjectDashboard(Guid projectId, ChartDashboardDto dto)
        {
            try
            {
                return Ok();
            }
            catch (Exception e)
            {
                return new ExceptionResult(e, this);
            }
        }

        [Route("{projectId:Guid}/getDashboardLists")]
        public List<ChartDashboardDto> GetAllProjectDashboardLists(Guid projectId)
        {
            return new List<ChartDashboardDto>();
        }

        [Route("{projectId:Guid}/getDashboardChartData")]
        public List<ChartBaseDto> GetProjectDashboardCharts(Guid projectId, string dashboardId, DateTime rangeStartParam, DateTime rangeEndParam, bool getMems)
        {
            // new Guid throws FormatException when dashboardId is not a valid Guid string, failing
            // the request.
            Guid dashboardGuid = new Guid(dashboardId);
            List<ChartBaseDto> returnList = new List<ChartBaseDto>();
            DateTime rangeStartUtc = rangeStartParam.ToUniversalTime();
            // Both bounds go to UTC (an Unspecified kind is treated as local), and the end moves
            // one day later, so a range ending at midnight of a day covers that whole day.
            DateTime rangeEndUtc = rangeEndParam.ToUniversalTime().AddDays(1);
            RetrieveChartsWithSensors(dashboardGuid, rangeStartUtc, rangeEndUtc);

            new ChartDataManager(_hostRepository.GetHostInfo(projectId), _geoNetReadingRepository,
                _geoNetSensorInfoRepository, _alertInfoRepository);
            return returnList;
        }

        /// <summary>
        /// Gathers, for one node, its charts in Chart order, each paired with the linked
        /// assignments that overlap the given UTC range and the sensor info of each such
        /// assignment.
        /// </summary>
        private List<ChartWithSensorsDto> RetrieveChartsWithSensors(Guid nodeId, DateTime rangeStartUtc, DateTime rangeEndUtc)
        {
            var charts = _seriesAssignmentRepository.GetAllCharts().Where(c => c.NodeId == nodeId).OrderBy(c => c.Chart).ToList();
            var chartIds = new HashSet<Guid>(charts.Select(c => c.Id));
            // Links are kept only when their ChartId belongs to this node's charts, so the lookup
            // below always finds a seeded list for the chart.
            var assignmentChartsAll = _seriesAssignmentRepository.GetAllAssignmentCharts(null).Where(ac => chartIds.Contains(ac.ChartId)).ToList();
            // ToDictionary throws ArgumentException if two assignments share an Id; the same holds
            // for sensors sharing a SensorInfoId on the next line.
            var assignmentsAll =
                _seriesAssignmentRepository.GetAllAssignments().Where(a => a.NodeId == nodeId).ToDictionary(a => a.Id);
            var nodeSensors = _geoNetSensorInfoRepository.GetSensorInfoForNode(nodeId).ToDictionary(si => si.SensorInfoId);

            Dictionary<Guid, List<Assignment>> chartIdToInUseAssignments = new Dictionary<Guid, List<Assignment>>();
            foreach (var c in charts)
            {
                // Seeding an empty list per chart means charts with no links still appear in the
                // result, with no sensors.
                chartIdToInUseAssignments[c.Id] = new List<Assignment>();
            }
            foreach (var ac in assignmentChartsAll)
            {
                // Throws KeyNotFoundException if a link points at an assignment that does not
                // belong to this node.
                chartIdToInUseAssignments[ac.ChartId].Add(assignmentsAll[ac.AssignmentId]);
            }

            List<ChartWithSensorsDto> chartsWithSensors = new List<ChartWithSensorsDto>();
            foreach (var chartInfo in charts)
            {
                var chartWithSensors = new ChartWithSensorsDto
                {
                    Chart = chartInfo,
                    AssignmentSensors = new List<AssignmentSensorDto>()
                };
                chartsWithSensors.Add(chartWithSensors);
                foreach (var assignment in chartIdToInUseAssignments[chartInfo.Id])
                {
                    // Overlap test: the assignment must start on or before the range end and
                    // either end on or after the range start or carry an EndDate within ten days
                    // of DateTime.MinValue, which counts as still open. For example, an assignment
                    // that began a week before the range with EndDate left at default is included.
                    if (assignment.StartDate <= rangeEndUtc && (assignment.EndDate >= rangeStartUtc || assignment.EndDate < DateTime.MinValue.AddDays(10)))
                    {
                        chartWithSensors.AssignmentSensors.Add(new AssignmentSensorDto
                        {
                            Assignment = assignment,
                            Sensor = new SensorInfoDto(nodeSensors[assignment.SensorId])
                        });
                    }
                }
            }
            return chartsWithSensors;
        }


        [Route("")]
        public IHttpActionResult PutProject(ProjectDto projectDto)
        {
            // An empty Id marks a new project, which gets a fresh Guid and a UTC creation time; an
            // existing Id keeps whatever CreatedDateTime the client sent, and UpsertProject
            // receives the converted object either way.
            if (projectDto.Id == Guid.Empty)
            {
                projectDto.Id = Guid.NewGuid();
                projectDto.CreatedDateTime = DateTime.UtcNow;
            }
            _projectRepository.UpsertProject(projectDto.ToProject());
            return Ok();
        }

        [Route("{projectId:Guid}/hostrecords")]
        public List<NodeListingRecordDto<LCSensorHostInfo>> GetHostRecordsForProject(Guid projectId, string hostType)
        {
            // If hostType parses as a HostType (case-sensitively), its ToString form is used, so a
            // numeric string naming a defined member becomes that member's name; otherwise the raw
            // text is passed through. Each host is cast to LCSensorHostInfo, which throws
            // InvalidCastException for any other type, and results are sorted by Name descending.
            var records = _hostRepository.GetHostInfos(Enum.TryParse(hostType, out HostType kind) ? kind.ToString() : hostType, null, projectId).ToList()
                .Select(sensorHostInfo => new NodeListingRecordDto<LCSensorHostInfo>((LCSensorHostInfo)sensorHostInfo))
                .OrderByDescending(dto => dto.SensorHostInfo.Name).ToList();
            // Each record then makes its own repository calls for chart count and last reading
            // time, so the work grows with the number of hosts.
            foreach (var record in records)
            { 
                record.RetrieveChartCount(_seriesAssignmentRepository);
                record.SetLastReadingDateTime(_geoNetReadingRepository);
            }
            return records;
        }


        [Route("{projectId:Guid}")]
        public IHttpActionResult DeleteProject(Guid projectId)
        {
            try
            {
                // Children go first: networks, then LC4 hosts, then CG2Series hosts, and only
                // after all of them the project record. If any step throws, deletions already done
                // stay done, the project remains, and the exception is returned as an error
                // result.
                foreach (var net in _geoNetworkInfoRepository.GetAllNetworkInfos().Where(n => n.ProjectId == projectId))
                {
                    DeleteNetwork(net.NetworkId);
                }
                foreach (var host in _hostRepository.GetHostInfos(HostType.LC4.ToString(), null, projectId))
                {
                    DeleteHost(host.HostId);
                }
                foreach (var host in _hostRepository.GetHostInfos(HostType.CG2Series.ToString(), null, projectId))
                {
                    DeleteHost(host.HostId);
                }
                _projectRepository.DeleteProject(projectId);
                return Ok();
            }
            catch (Exception e)
            {
                return new ExceptionResult(e, this);
            }
        }

        void DeleteNetwork(Guid networkId)
        {
            // A fresh operations object is built per network from the controller's dependencies,
            // and SourceId selects which network its DeleteNetwork removes.
            SynchronizedControllerOperations deleteNetworkOps = new SynchronizedControllerOperations(_geoNetworkInfoRepository,
                _serviceBus, _hostRepository, _geoNetSensorInfoRepository, _seriesAssignmentRepository,
                _geoNetReadingRepository, _alertInfoRepository, _settingsProvider, _repositoriesHolder, _downloadRepository, _projectRepository);
            deleteNetworkOps.SourceId = networkId;
            // The deletion is handed to SynchronizeThread of the shared GlobalSemaphoreService
            // rather than invoked directly.
            _serviceBus.GetService<GlobalSemaphoreService>().SynchronizeThread(deleteNetworkOps.DeleteNetwork);
        }

        private void DeleteHost(Guid hostId)
        {
            var semapService = _serviceBus.GetService<GlobalSemaphoreService>();
            // Same pattern as DeleteNetwork: the host id is bound into a General.DeleteHost action
            // whose Delete runs through the semaphore service.
            var deleteHostAction = new General.DeleteHost(_downloadRepository, _hostRepository, _geoNetSensorInfoRepository, _seriesAssignmentRepository, _alertInfoRepository, hostId);
            semapService.SynchronizeThread(deleteHostAction.Delete);
        }
    }
}
