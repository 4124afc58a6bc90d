/*
 * Web API endpoints under api/geonet that save a sensor network's export settings and let the
 * client browse server directories to pick an export folder. Saving first checks the folder, then
 * runs WriteNetwork through the GlobalSemaphoreService taken from the service bus. Browsing
 * returns a tree for one drive, and a later call grafts an expanded subdirectory into the tree the
 * client sends back.
 */
using System;
using System.IO;
using System.Web.Http;
using Agent.Core.Application;
using Agent.Core.Services;
using Agent.GeoNet.HttpApi.DTO;

namespace Agent.GeoNet.HttpApi
{
    [RoutePrefix("api/geonet")]
    public class ExportController : ApiController
    {
        private readonly IGeoNetSensorNetworkInfoRepository _geoNetworkInfoRepository;
        private readonly IApplicationServiceBus _serviceBus;
        public ExportController(IGeoNetSensorNetworkInfoRepository geoNetworkInfoRepository, IApplicationServiceBus serviceBus)
        {
            _geoNetworkInfoRepository = geoNetworkInfoRepository;
            _serviceBus = serviceBus;
        }
        [Route("export/{networkId:Guid}")]
        public NetworkInfoDto PutExportInfo(NetworkInfoDto networkDto)
        {
            // The folder is checked only when scheduled export is on and a path is given, so a
            // disabled schedule or a blank path is saved without touching the file system.
            if (networkDto.ExportSchedule.ScheduleEnabled && !string.IsNullOrWhiteSpace(networkDto.ExportPath) && !Directory.Exists(networkDto.ExportPath))
            {
                throw new ApplicationException("USERREMINDER Export settings were NOT saved.  GeoNet was unable to access export directory. " + Environment.NewLine +
                                               "If you are trying to access a network shared drive using a mapped drive letter (X:\\..), use the UNC path (\\\\computer\\...) instead. The computer running GeoNet must have permission to access the shared drive.");
                
            }
            // Only the repository and service bus are supplied and the other nine slots are null;
            // SourceId and NetworkDto carry the data for the write.
            var writeNetworkOps = new SynchronizedControllerOperations(_geoNetworkInfoRepository, _serviceBus, null, null, null, null, null, null, null, null, null)
            {
                SourceId = networkDto.NetworkId,
                NetworkDto = networkDto
            };
            var guard = _serviceBus.GetService<GlobalSemaphoreService>();
            guard.SynchronizeThread(writeNetworkOps.WriteNetwork);
            return networkDto;
        }

        /// export path directory structure methods
        [Route("export")]
        public JsTreeDto GetRootDirectoryStructure()
        {
            var dto = new JsTreeDto();
            // Drives are tried in the order GetLogicalDrives returns them, and the first ready one
            // wins; if none is ready, the empty tree is returned.
            foreach (var d in Environment.GetLogicalDrives())
            {
                var drive = new DriveInfo(d);
                if (drive.IsReady)
                {
                    return new JsTreeDto(new DirectoryInfo(d));
                }
            }

            return dto;
        }

        [Route("{directory}/exportSub")]
        public JsTreeDto PutSubDirectoryStructure(string directory, JsTreeDto dto)
        {
            // The path arrives with dots in place of backslashes, so "C:.Data.Reports" becomes
            // "C:\Data\Reports" and splits into ["C:","Data","Reports"].
            directory = directory.Replace('.', '\\');
            var directories = directory.Split('\\');
            var subDirectoryDto = new JsTreeDto(new DirectoryInfo(directory));

            var node = dto;
            // Index 1 skips the drive segment, which the root node stands for. In the example,
            // Data becomes the new node, and the child named Reports is replaced by the freshly
            // built subtree. If no child matches, node stays put and the next segment is searched
            // among the same children.
            for (var i = 1; i <= directories.Length - 1; i++)
            {
                foreach (var subdto in node.children)
                {
                    if (subdto.text == directories[i])
                    {
                        var j = node.children.IndexOf(subdto);
                        if (i == directories.Length - 1) node.children[j] = subDirectoryDto; else node = subdto;
                        break;
                    }
                }
            }
            return dto;
        }
        
    }
    
}
