/*
 * Serves a supervisor's network data from memory dump files on disk rather than a live link. The
 * main file at _path holds the global, meta, duty-cycle and node tables at fixed byte offsets,
 * read through DataCommon; the global and meta tables are parsed once and cached. Array data comes
 * from sibling .bin files whose names begin with the serial number, each wrapped in a
 * FlashProxyFile that reports its start and end array numbers. Setters do nothing here, and
 * several operations that need live hardware throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agent.Core.Logging;
using GarveVio.Proxy.Exceptions;
using GarveVio.Proxy.StorageClasses;
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.Proxy
{
    public class SupervisorMemoryProxy : IGeoNetSupervisorProxy, INodeProxy
    {
        GlobalInfo _globalTable;
        MetaInfo _metaInfo;
        private readonly string _path;
        private List<FlashProxyFile> _files;

        public uint CommTimeoutMilliseconds { get; set; }
        public uint CommRetryLimit { get; set; }
        public bool AirplaneMode { get; set; }
        private readonly object _syncLock = new object();

        public SupervisorMemoryProxy(string filePath)
        {
            // A file URI prefix is stripped so the rest can be used as a local path.
            _path = filePath.StartsWith("file:///") ? filePath.Replace("file:///", "") : filePath;
            // The serial number is the part of the file name before the first underscore, so
            // "1234_x.bin" gives 1234; a name without a numeric prefix makes uint.Parse throw.
            SerialNumber = uint.Parse(Path.GetFileName(filePath).Split('_').First());
            // Must run after SerialNumber is set, because the file search pattern is built from
            // it.
            RefreshDataFileList();
        }

        /// <summary>
        /// Memoty file optional serial number (DFM and ram file don't need matching serial numbers)
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="serialNumber"></param>
        public SupervisorMemoryProxy(string filePath, uint serialNumber):this(filePath)
        {
            // Runs after the chained constructor has taken the serial number from the file name.
            ThrowExceptionOnWrongSerialNumber(serialNumber);
        }

        private void ThrowExceptionOnWrongSerialNumber(uint serialNumber)
        {
            if (SerialNumber != serialNumber)
                throw new ArgumentException("Wrong serial number, given " + serialNumber +" but found "+ SerialNumber);
        }

        private void ThrowGenericNotConnectedException()
        {
            throw new InvalidOperationException("It is not possible to set or read parameters from this kind of network proxy." +
                                                "Please effect changes with the hardware connected to the network.");
        }

        /// <summary>
        /// The table object is assigned before reading starts, so an exception during unpacking is
        /// swallowed and the partly filled table is cached and returned;
        /// CommunicationFailedException is thrown only if no table object exists.
        /// </summary>
        private GlobalInfo GlobalData
        {
            get
            {
                try
                {
                    if (_globalTable == null)
                    {
                        _globalTable = new GlobalInfo();
                        // The global table starts at byte 0, and its length comes from the table's
                        // own field sizes.
                        var file = DataCommon.ReadDataBlockFromFile(_path, 0, _globalTable.LengthBytes());
                        uint offset = 0;
                        foreach (var field in _globalTable.GlobalDataList)
                        {
                            // UnPack moves offset past each field, so fields are read in
                            // GlobalDataList order.
                            field.UnPack(file, ref offset);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_globalTable == null)
                    {
                        throw new CommunicationFailedException(string.Format("Couldn't retrieve device data: {0}", ex));
                    }
                }
                return _globalTable;
            }
        }

        /// <summary>
        /// Same caching pattern as GlobalData, reading the meta table at byte 48.
        /// </summary>
        private MetaInfo MetaData
        {
            get
            {
                try
                {
                    if (_metaInfo == null)
                    {
                        _metaInfo = new MetaInfo();
                        var file = DataCommon.ReadDataBlockFromFile(_path, 48, _metaInfo.LengthBytes());
                        uint offset = 0;
                        foreach (var field in _metaInfo.MetaDataList)
                        {
                            field.UnPack(file, ref offset);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_metaInfo == null)
                    {
                        throw new CommunicationFailedException(string.Format("Couldn't retrieve device data: {0}", ex));
                    }
                }
                return _metaInfo;
            }
        }

        public short NumberOfDevices { get { return (short)GetAllNodeInfos().Count; } }
        public OperationalMode Mode { get; set; }

        /// <summary>
        /// Operational cycle where the network operates for longer periods between scans to perform less intensive data collection.  Also used in configuration, deployment and data gathering operations
        /// </summary>
        public NetworkDutyCycle RadioDutyCycleNormal
        {
            get
            {
                // Two 16-bit values at byte 100: radio-on time, then percentage. The percentage is
                // divided by 1000 and the time by 100, so raw 500 and 250 give 0.5 and 2.5; the
                // percentage is passed to NetworkDutyCycle first.
                var file = DataCommon.ReadDataBlockFromFile(_path, 100, 4);
                var normalRadioOnTime = new UInt16DataField(true);
                var normalPercentage = new UInt16DataField(true);
                uint offset = 0;
                normalRadioOnTime.UnPack(file, ref offset);
                normalPercentage.UnPack(file, ref offset);
                return new NetworkDutyCycle((normalPercentage.Value / (double)1000),
                    (normalRadioOnTime.Value / (double)100));
            }
            set
            {
            }
        }

        /// <summary>
        /// Operational cycle where the network operates for shorter periods between scans to maximize radio battery life in the field
        /// </summary>
        public NetworkDutyCycle RadioDutyCycleDeploy
        {
            get
            {
                // Same layout as RadioDutyCycleNormal, four bytes earlier at byte 96.
                var file = DataCommon.ReadDataBlockFromFile(_path, 96, 4);
                var deployRadioOnTime = new UInt16DataField(true);
                var deployPercentage = new UInt16DataField(true);
                uint offset = 0;
                deployRadioOnTime.UnPack(file, ref offset);
                deployPercentage.UnPack(file, ref offset);
                return new NetworkDutyCycle((deployPercentage.Value / (double)1000),
                    (deployRadioOnTime.Value / (double)100));
            }
            set
            {
            }
        }

        /// <summary>
        /// Returns the highest EndArray across the data files, or 0 when there are none.
        /// </summary>
        public uint ArrayNumber()
        {
            uint lastArrayNumber = 0;
            foreach (var file in _files)
            {
                lastArrayNumber = Math.Max(file.EndArray, lastArrayNumber);
            }
            ApplicationLog.UseGlobalLogger(MessageLevel.Verbose, "SuperMemoryProxy", $"last written array = {lastArrayNumber} ");
            return lastArrayNumber;
        }

        /// <summary>
        /// Useful to create expanders, obtain first array number
        /// </summary>
        /// <returns></returns>
        public uint FirstArrayNumberAvailable()
        {
            // Returns the lowest StartArray, never above 1048576, and exactly 1048576 when no data
            // files were found.
            uint firstArrayNumber = 1048576;
            foreach (var file in _files)
            {
                firstArrayNumber = Math.Min(file.StartArray, firstArrayNumber);
            }
            ApplicationLog.UseGlobalLogger(MessageLevel.Verbose, "SuperMemoryProxy", $"first array = {firstArrayNumber} ");

            return firstArrayNumber;
        }
         

        public bool ResetMemory()
        {
            throw new NotImplementedException();
        }

        public NodeStatus GetNodeStatus(ulong nodeID)
        {
            throw new NotImplementedException();
        }

        public ushort GetChannelNumber()
        {
            return GlobalData.Channel;
        }

        public ushort DeployPeriodMinutes { 
            get
            {
                // Divides the stored value by 60 with integer division, so 150 gives 2 and the
                // leftover is dropped.
                var file = DataCommon.ReadDataBlockFromFile(_path, 94, 2);
                DataFieldBase<ushort> buffer = new UInt16DataField(true);
                uint offset = 0;
                buffer.UnPack(file, ref offset);
                return (ushort)(buffer.Value / 60);
            }
            set
            {
            }
        }

        public uint ArrayCountByAddress(uint startAddress)
        {
            throw new NotImplementedException();
        }

        public uint ArrayCountByNumber(uint startArray)
        {
            // Example: last 100, first 51, start 40 gives min(50, 60) = 50. If startArray exceeds
            // last, the subtraction wraps, so the result falls back to the held count.
            var last = ArrayNumber();
            var desired = last - startArray;
            return Math.Min(last - FirstArrayNumberAvailable() + 1, desired);
        }

        public uint ArrayCountByDate(DateTime startDate)
        {
            throw new NotImplementedException("Invalid method for this proxy type");
        }

        public DateTime GetNodeTimeUtc()
        {
            // There is no device clock here, so the local machine's UTC time is returned.
            return DateTime.UtcNow;
        }

        public void SetNetworkTime(string timezoneId)
        {
            //nop
        }

        public List<NodeStatus> GetNetworkStatus()
        {
            // GetAllNodeInfos takes the same lock again; C# locks are reentrant, so the same
            // thread does not block.
            lock (_syncLock)
            {
                var outList = new List<NodeStatus>() ;
                foreach (var node in GetAllNodeInfos())
                {
                    // Entries with serial number 0 are skipped, although GetAllNodeInfos already
                    // stops at such an entry.
                    if (node.SerialNumber != 0)
                    {
                        // NodeID and SerialNumber both get the node's serial number; signal
                        // strength is narrowed to a byte.
                        var nodeStatus = new NodeStatus
                        {
                            NodeID = node.SerialNumber,
                            SerialNumber = node.SerialNumber,
                            SignalStrength = (byte)node.SignalStrength,
                            BatteryVoltage = node.BatteryVolts,
                            Temperature = node.NodeTemp,
                            CollectionTime = node.Time
                        };
                        outList.Add(nodeStatus);
                    }
                }
                return outList;
            }
        }

        public List<NodeStatus> GetNetworkStatus(Action<double> func)
        {
            throw new NotImplementedException();
        }

        public List<NodeInfo> GetAllNodeInfos()
        {
            lock (_syncLock)
            {
                // The node table is read as one 4000-byte block starting at byte 250.
                var file = DataCommon.ReadDataBlockFromFile(_path, 250, 4000);
                var list = new List<NodeInfo>();
                bool fileEnded = false;
                uint offset = 0;
                do
                {
                    // Records are read until one has serial number 0 or UnPack throws at the end
                    // of the block; a record cut short by the end of the block is dropped.
                    try
                    {
                        var info = new NodeInfo();
                        //unpack generates exception at end of data
                        foreach (var field in info.NodeDataList)
                        {
                            field.UnPack(file, ref offset);
                        }
                        if (info.SerialNumber == 0)
                        {
                            fileEnded = true;
                            // In a do-while loop, continue jumps to the loop test, which now ends
                            // the loop.
                            continue;
                        }
                        list.Add(info);
                    }
                    catch
                    {
                        fileEnded = true;
                    }
                } while (!fileEnded);

                if (list.Count > 0)
                    SerialNumber = list[0].SerialNumber;
                return list;
            }
        }

        public NetworkSettings Settings
        {
            get
            {
                // The duty cycles and deploy period reread the file on each access; channel, scan
                // rate and time zone offset come from the cached global table.
                return new NetworkSettings
                {
                    ScanRate = ScanIntervalMinutes,
                    DeploymentTimeout = DeployPeriodMinutes,
                    Channel = GetChannelNumber(),
                    NormalNetworkDutySetting = RadioDutyCycleNormal,
                    DeployNetworkDutySetting = RadioDutyCycleDeploy,
                    Mode = Mode,
                    UtcOffsetMinutes = GlobalData.TimeZoneOffsetMinutes
                };
            }
            set
            {
                //Nothing to do
            }
        }

        /// <summary>
        /// Keeps files next to _path whose names start with the serial number, end in .bin and do
        /// not contain "ram", and whose number before the first underscore equals SerialNumber
        /// exactly, so 123 does not pick up 1234_x.bin. A name matching the pattern whose prefix is
        /// not a plain number makes uint.Parse throw.
        /// </summary>
        private void RefreshDataFileList()
        {

            var path = Path.GetDirectoryName(_path);
            _files = new List<FlashProxyFile>();
            // GetDirectoryName returns null for a root path, and the file list is then left empty.
            if (path != null)
            {
                var fileDir = new DirectoryInfo(path);
                foreach (var f in fileDir.GetFiles(SerialNumber + "*.bin"))
                {
                    if (!f.Name.Contains("ram") && f.Name.EndsWith(".bin")
                         && SerialNumber == uint.Parse(f.Name.Replace(".bin", "").Split('_').First()))
                        _files.Add(new FlashProxyFile(f));
                }
            }
        }

        private uint CountTotalArraysAvailable()
        {
           uint totalArrayCount = 0;
            RefreshDataFileList();
            foreach (var mf in _files)
            {
                totalArrayCount += mf.ArrayCount();
            }
            return totalArrayCount;
        }
        /// <summary>
        /// Rescans the directory, then returns the first file whose inclusive StartArray..EndArray
        /// range holds the number, or null.
        /// </summary>
        private FlashProxyFile FindFileContainingDesiredDataArray(uint startArrayNumber)
        {
            RefreshDataFileList();
            foreach (var file in _files.Where(file => startArrayNumber >= file.StartArray && startArrayNumber <= file.EndArray)
      )
            {
                return file;
            }
            return null;

        }

        /// <summary>
        /// Note: this method can only read the entire array block. When offset !=0
        /// sometimes more arrays are present in the group. This is normal since
        /// a group will contain the offset N for its own start array +arrayCount but 
        /// the node will have read more arrays and will place them in the bitfield
        /// </summary>
        /// <param name="arrayCount"></param>
        /// <param name="startArrayNumber"></param>
        /// <returns></returns>
        public List<PartialRawData> GetPartialRawDatas(uint arrayCount, uint startArrayNumber)
        {
            // Each pass finds the file holding startArrayNumber, reads the arrays still needed
            // from that array's position within the file, and advances by the number actually
            // unpacked. For example, if the first file yields 5 of 10 requested arrays starting at
            // 95, the next pass asks for 5 starting at 100. The loop stops once enough arrays are
            // collected, when no file holds the next number, or when a read returns null.
            var list = new List<PartialRawData>();
           
            do
            {
                var chosen = FindFileContainingDesiredDataArray(startArrayNumber);
                if (chosen == null) break;

                var dataSegment = DataCommon.ReadDataArrayFromFile(chosen.Info.FullName,
                    startArrayNumber - chosen.StartArray, (uint)(arrayCount - list.Count));
              
                if (dataSegment == null) break;
                var unpackedCount = DataCommon.UnpackDataArraysFromBlock(dataSegment, list, GlobalData.TimeZoneOffsetMinutes);
                startArrayNumber += (uint)unpackedCount;
            } while (arrayCount > list.Count);

            return list;
        }

        public List<PartialRawData> GetPartialRawDatas(uint arrayCount, DateTime startTime)
        {
            throw new NotImplementedException();
        }

        public ushort ErrorCount { get { throw new NotImplementedException(); } }

        public List<INodeError> GetErrors()
        {
            throw new NotImplementedException();
        }

        public bool ClearErrors()
        {
            throw new NotImplementedException();
        }

        public bool Connect()
        {
            // Connecting only checks that the main file exists.
            return File.Exists(_path);
        }

        public bool Disconnect()
        {
            // this class don't have a connection
            return true;
        }

        public string Version { get; }

        public uint SerialNumber { get; private set; }

        /// <summary>
        /// Array ring management.Whole arrays(40 bytes long) only
        /// </summary>
        /// <param name="address"></param>
        /// <param name="arrayCount"></param>
        public void ModifyAddress(ref uint address, int arrayCount)
        {
            DataCommon.ModifyAddress(ref address, arrayCount);
        }

        public uint GetArrayForDate(DateTime startDate)
        {
            throw new NotImplementedException();
        }

        public bool SetReadPointer(uint arrayNumber)
        {
            throw new NotImplementedException();
        }

        public List<NodeStatus> GetNodeList { get; }

        public uint ScanIntervalMinutes
        {
            // Scan rate comes from the cached global table, and the setter ignores its value.
            get { return GlobalData.ScanRate; }
            set
            {
            }
        }
    }
}
