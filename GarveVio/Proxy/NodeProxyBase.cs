using System;
using System.Collections.Generic;
using Agent.Core.Misc;
using GarveVio.Proxy.StorageClasses;
using GarveVio.Proxy.Transport;
using Modbus;
using ProtocolHelper.Serial;
using ProtocolHelper.TCP;

namespace GarveVio.Proxy
{
    /// <summary>
    /// The Modbus side of a GeoNet supervisor (unit 1) over a WirelessNetworkTransport: its global
    /// and metadata tables, its clock, and the data arrays and error records it keeps.
    /// </summary>
    /// <remarks>
    /// Registers past 16 bits (ExtRegister) are reached by writing their high half to the page
    /// register 3607 and reading the low half; page 0 holds the tables. Data arrays are 32-byte
    /// PartialRawData records, 16 registers each, in the ring that DataCommon describes; array
    /// number n is the n-th array after the data start address, and the data count is the number
    /// of arrays written. Error records (NodeError, 11 registers) follow one another from
    /// ExtRegister.FirstErrorArray, indexed by the error read address.
    /// </remarks>
    public abstract class NodeProxyBase : INodeProxy
    {
        /// <summary>
        /// Longest deploy period in minutes: the node keeps it in seconds in one 16-bit register.
        /// </summary>
        public const ushort MaxDeployPeriod = ushort.MaxValue / 60;

        /// <summary>
        /// Page value that unlocks the protected registers (command, configuration, usage, tables).
        /// </summary>
        protected const ushort ProtectedPage = 0x6E0C;

        private const byte NodeAddress = 1;

        /// <summary>
        /// Arrays per read: 7 arrays are 112 registers, within the 125 one Modbus read may carry.
        /// </summary>
        private const uint ArraysPerRead = 7;

        private WirelessNetworkTransport _transport;
        private GlobalInfo _globalInfo;
        private MetaInfo _metaInfo;

        protected readonly object SyncLock = new object();

        /// <summary>
        /// Opens the supervisor at address, a serial port name or host:port, and reads its global
        /// table; throws when it does not answer.
        /// </summary>
        protected NodeProxyBase(string address)
            : this(new WirelessNetworkTransport(CreatePortManager(address)))
        {
            try
            {
                var _ = GlobalData;
            }
            catch (Exception)
            {
                _transport.Dispose();
                throw;
            }
        }

        /// <summary>
        /// As NodeProxyBase(address), and throws when the supervisor has another serial number.
        /// </summary>
        protected NodeProxyBase(string address, uint serialNumber)
            : this(address)
        {
            if (SerialNumber != serialNumber)
                throw new ArgumentException("Wrong serial number, given " + serialNumber + " but found " + SerialNumber);
        }

        /// <summary>
        /// Uses a transport that is already set up; nothing is read yet.
        /// </summary>
        protected NodeProxyBase(WirelessNetworkTransport transport)
        {
            _transport = transport;
        }

        private static IPortManager CreatePortManager(string address)
        {
            if (!address.Contains(":"))
                return new SerialPortManager(WirelessNetworkTransport.Parameters(address));
            var parts = address.Split(':');
            return new NetworkPortManager(parts[0], int.Parse(parts[1]));
        }

        public WirelessNetworkTransport Transport => _transport;

        public WirelessNetworkTransport GetCurrentTransport()
        {
            return Transport;
        }

        /// <summary>
        /// Reports progress of long reads, from 0 to 1.
        /// </summary>
        protected Action<double> ProgressFunc { get; set; }

        /// <summary>
        /// The global table, read once.
        /// </summary>
        public GlobalInfo GlobalData => _globalInfo ?? (_globalInfo = new GlobalInfo(GetCurrentTransport, NodeAddress));

        /// <summary>
        /// The metadata table, read once. Reading it clears the error count, so the data and error
        /// calls read their registers themselves.
        /// </summary>
        public MetaInfo MetaData => _metaInfo ?? (_metaInfo = new MetaInfo(GetCurrentTransport, NodeAddress));

        /// <summary>
        /// The supervisor's own battery, temperatures and signal, read on each access.
        /// </summary>
        public CommonData CurrentData => CommonTable.GetBlock(Transport, NodeAddress);

        /// <summary>
        /// Runs the writes with the protected registers unlocked, and locks them again after.
        /// </summary>
        protected void WriteProtectedMemory(Action write)
        {
            lock (SyncLock)
            {
                // The tables are read first, since a read of a table needs page 0.
                var _ = MetaData;
                GlobalData.Page = ProtectedPage;
                try
                {
                    write();
                }
                finally
                {
                    GlobalData.Page = 0;
                }
            }
        }

        /// <summary>
        /// The radio is off while the usage register has RADIO_OFF set.
        /// </summary>
        public bool AirplaneMode
        {
            get { return (GlobalData.RadioUsage & GlobalInfo.RADIO_OFF) != 0; }
            set
            {
                lock (SyncLock)
                {
                    var usage = GlobalData.RadioUsage;
                    GlobalData.RadioUsage = value ? (ushort)(usage | GlobalInfo.RADIO_OFF) : (ushort)(usage & GlobalInfo.RADIO_ON);
                }
            }
        }

        public uint SerialNumber => GlobalData.SerialNumber;

        public string Version => GlobalData.Version;

        public uint ScanIntervalMinutes
        {
            get { return GlobalData.ScanRate; }
            set { GlobalData.ScanRate = (ushort)value; }
        }

        /// <summary>
        /// Number of arrays written since the data start, which is also the number the next array
        /// gets.
        /// </summary>
        public uint ArrayNumber()
        {
            return Transport.ReadLongRegister(NodeAddress, (ushort)TableAddresses.DataCountR);
        }

        /// <summary>
        /// Arrays older than one ring's worth have been written over.
        /// </summary>
        public uint FirstArrayNumberAvailable()
        {
            var arrayNumber = ArrayNumber();
            return arrayNumber > DataCommon.RingArrays ? arrayNumber - DataCommon.RingArrays : 0;
        }

        /// <summary>
        /// The node keeps local time; its offset from UTC is the time-zone offset.
        /// </summary>
        public DateTime GetNodeTimeUtc()
        {
            lock (SyncLock)
            {
                return DateTime.SpecifyKind(GlobalData.SystemTime.AddMinutes(-GlobalData.TimeZoneOffsetMinutes), DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// Sets the clock to the local time of the portal time zone, and the offset to match.
        /// </summary>
        public void SetNetworkTime(string timezoneId)
        {
            lock (SyncLock)
            {
                var utcNow = DateTime.UtcNow;
                var localNow = PortalTimeZoneUtil.UtctoTZ(utcNow, PortalTimeZoneUtil.ReturnPortalTimezone(timezoneId));
                GlobalData.TimeZoneOffsetMinutes = (short)Math.Round((localNow - utcNow).TotalMinutes);
                GlobalData.SystemTime = localNow;
            }
        }

        /// <summary>
        /// Starts the data again at the first array address, with no arrays written.
        /// </summary>
        public bool ResetMemory()
        {
            lock (SyncLock)
            {
                var first = new MemoryAddress((uint)ExtRegister.FirstDataArray);
                WriteProtectedMemory(() =>
                                     {
                                         MetaData.StartAddress = first;
                                         MetaData.WriteAddress = first;
                                         MetaData.ReadAddress = first;
                                         MetaData.DataCount = 0;
                                     });
                return ArrayNumber() == 0;
            }
        }

        /// <summary>
        /// Reads arrayCount arrays from startArrayNumber on, as they are in memory: arrays not
        /// written yet come back erased (IsEmptyArray).
        /// </summary>
        public List<PartialRawData> GetPartialRawDatas(uint arrayCount, uint startArrayNumber)
        {
            lock (SyncLock)
            {
                var result = new List<PartialRawData>();
                var timeZoneOffsetMinutes = GlobalData.TimeZoneOffsetMinutes;
                var address = ArrayAddress(startArrayNumber);
                try
                {
                    while (result.Count < arrayCount)
                    {
                        // A read stays within one page, and arrays never straddle pages.
                        var offset = new MemoryAddress(address).Offset;
                        var count = Math.Min(Math.Min(arrayCount - (uint)result.Count, ArraysPerRead), (0x10000u - offset) / DataCommon.ArrayRegisters);
                        var block = ReadExtendedRegisters(address, (ushort)(count * DataCommon.ArrayRegisters));
                        DataCommon.UnpackDataArraysFromBlock(block, result, timeZoneOffsetMinutes);
                        DataCommon.ModifyAddress(ref address, (int)count);
                    }
                }
                finally
                {
                    GlobalData.Page = 0;
                }
                return result;
            }
        }

        public List<PartialRawData> GetPartialRawDatas(uint arrayCount, DateTime startTime)
        {
            lock (SyncLock)
            {
                return GetPartialRawDatas(arrayCount, GetArrayForDate(startTime));
            }
        }

        public ushort ErrorCount => (ushort)Transport.ReadSingleRegister(NodeAddress, (ushort)TableAddresses.ErrorCountR);

        public List<INodeError> GetErrors()
        {
            lock (SyncLock)
            {
                var errors = new List<INodeError>();
                var count = ErrorCount;
                var index = (ushort)Transport.ReadSingleRegister(NodeAddress, (ushort)TableAddresses.ErrorReadAddressR);
                for (var i = 0; i < count; i++)
                {
                    var error = new NodeError();
                    var address = (uint)ExtRegister.FirstErrorArray + NodeError.RegisterCount * (uint)(index + i);
                    uint offset = 0;
                    error.UnPack(ReadExtendedRegisters(address, (ushort)NodeError.RegisterCount), ref offset);
                    errors.Add(error);
                }
                return errors;
            }
        }

        public bool ClearErrors()
        {
            lock (SyncLock)
            {
                MetaData.ErrorCount = 0;
                return ErrorCount == 0;
            }
        }

        /// <summary>
        /// Makes sure the supervisor answers, by reading its global table again.
        /// </summary>
        public bool Connect()
        {
            lock (SyncLock)
            {
                try
                {
                    _globalInfo = new GlobalInfo(GetCurrentTransport, NodeAddress);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Closes the port; it opens again on the next call.
        /// </summary>
        public bool Disconnect()
        {
            lock (SyncLock)
            {
                _transport?.Dispose();
                return true;
            }
        }

        /// <summary>
        /// Arrays from startArray up to the last written; when startArray lies past it, the
        /// difference wraps and the count of arrays still kept is given instead.
        /// </summary>
        public uint ArrayCountByNumber(uint startArray)
        {
            lock (SyncLock)
            {
                var arrayNumber = ArrayNumber();
                return Math.Min(arrayNumber - FirstArrayNumberAvailable(), arrayNumber - startArray);
            }
        }

        public uint ArrayCountByDate(DateTime startDate)
        {
            lock (SyncLock)
            {
                return ArrayCountByNumber(GetArrayForDate(startDate));
            }
        }

        /// <summary>
        /// The first kept array sampled at or after startDate (the array number the next array
        /// gets when there is none), found by halving the range of kept arrays.
        /// </summary>
        public uint GetArrayForDate(DateTime startDate)
        {
            lock (SyncLock)
            {
                var low = FirstArrayNumberAvailable();
                var high = ArrayNumber();
                while (low < high)
                {
                    var middle = low + (high - low) / 2;
                    if (GetPartialRawDatas(1, middle)[0].SampleTime < startDate)
                        low = middle + 1;
                    else
                        high = middle;
                }
                return low;
            }
        }

        public bool SetReadPointer(uint arrayNumber)
        {
            lock (SyncLock)
            {
                var address = new MemoryAddress(ArrayAddress(arrayNumber));
                WriteProtectedMemory(() => MetaData.ReadAddress = address);
                return true;
            }
        }

        /// <summary>
        /// Makes the supervisor scan now, by setting its scan alarm to the current minute of its
        /// day.
        /// </summary>
        public void TakeReadingNow()
        {
            lock (SyncLock)
            {
                GlobalData.AlarmTime = (ushort)Transport.ReadSingleRegister(NodeAddress, (ushort)GlobalRegister.Minutes, 3, 500);
            }
        }

        private uint ArrayAddress(uint arrayNumber)
        {
            var address = Transport.ReadLongRegister(NodeAddress, (ushort)TableAddresses.StartAddressR);
            DataCommon.ModifyAddress(ref address, (int)(arrayNumber % DataCommon.RingArrays));
            return address;
        }

        /// <summary>
        /// Reads count registers from an extended register address; the page stays selected.
        /// </summary>
        private byte[] ReadExtendedRegisters(uint address, ushort count)
        {
            var memory = new MemoryAddress(address);
            GlobalData.Page = memory.Page;
            var response = new ModbusGenericReadBlockResponse(count);
            Transport.SendAndReceive(new ReadBlockQuery(NodeAddress, memory.Offset, count), response, 3, 2000);
            return response.Bytes;
        }
    }
}
