using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Agent.GeoNet.HttpApi.DTO
{
    /// <summary>
    /// Node of a folder tree in the JSON shape jsTree expects. It holds directories only, never
    /// files.
    /// </summary>
    public class JsTreeDto 
    {
        public JsTreeDto()
        { }

        /// <summary>
        /// Builds the node and its subfolders recursively. Unreadable, missing or over-long paths
        /// are ignored, so the node keeps whatever was filled before the error, possibly only its
        /// name.
        /// </summary>
        public JsTreeDto(System.IO.FileSystemInfo fsi)
        {
            try {
                 text = fsi.Name.Replace("\\", ""); //get the last part of the file path and remove backslash
                 FileAttributes attr = File.GetAttributes(fsi.FullName);
                 children = new List<JsTreeDto>();

                 // Listing directories here throws for a non-directory path, before the attribute
                 // check runs.
                 List<string> subDirectoryPaths = new List<string>(Directory.EnumerateDirectories(fsi.FullName));
                 
                 if (attr.HasFlag(FileAttributes.Directory)) { //its a folder, so make a new jstreedto
                          DirectoryInfo di = fsi as DirectoryInfo;
                          var infos = di.GetFileSystemInfos();
                          foreach (var fs in infos)
                          {
                              // Only entries whose attributes include Directory are added as
                              // children.
                              if (File.GetAttributes(fs.FullName).ToString().Contains("Directory") && !fs.Attributes.HasFlag(FileAttributes.ReparsePoint))  //ignore all files that are not directories, and links (on Mono a followed link can loop)
                              {
                                 children.Add(new JsTreeDto( fs ));  //we want to recurse through all Directories
                              }
                          }
                        }
                } catch (UnauthorizedAccessException e) { //denied access
                } catch (DirectoryNotFoundException e) {
                } 
                 catch (PathTooLongException e) {

            } catch (System.IO.FileNotFoundException e)
            {
            }
    }

        /// <summary>
        /// Order fixes text before children in the JSON.
        /// </summary>
        [JsonProperty(Order = 1)]
        public string text { get; set; }//the last part of the file just the file or folder name


        [JsonProperty(Order = 2)]
        public List<JsTreeDto> children { get; set; }

        /// <summary>
        /// Serializes the whole tree, including all descendants.
        /// </summary>
        public string JsonToJsTree()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);    
        }
    }  //end class JsTreeDto
}
