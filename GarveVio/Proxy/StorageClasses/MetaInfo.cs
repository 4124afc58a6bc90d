/*
 * Presents one wireless node's metadata register block as a table of typed fields and gives
 * get/set access to its individual registers. The node constructor runs the parameterless one to
 * build the ordered field list. It then clears the node's error count and sends a metadata query
 * whose response object is built around this instance. Most address, count and timing getters read
 * their register from the device on every access and cache the result in the matching field. Other
 * getters return only the value cached from the last metadata load. Setters write through the
 * transport, and AsBytes and LengthBytes follow the field order fixed in the parameterless
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Modbus;
using ProtocolHelper.DataFieldTypes;
using GarveVio.Proxy.Messages;
using GarveVio.Proxy.Transport;

namespace GarveVio.Proxy.StorageClasses
{
    public class MetaInfo : RegisterTableBase
    {
        /// <summary>
        /// Called again on every device operation, so each read or write uses whatever transport it
        /// returns at that moment; it stays null when only the parameterless constructor ran, which
        /// WriteMetaInfo checks for.
        /// </summary>
        private readonly Func<WirelessNetworkTransport> _transport;

        /// <summary>
        /// The chained this() call builds the Data list before the metadata response below is
        /// created around this instance.
        /// </summary>
        public MetaInfo(Func<WirelessNetworkTransport> getCurrentTransport, ushort nodeAddress) : this()
        {
            _transport = getCurrentTransport;

            // Only the low byte of nodeAddress is kept, so 0x0105 becomes bus address 5.
            BusAddress = (byte)nodeAddress;

            // Clear Error count
            _transport()
                .WriteSingleRegister(BusAddress, (ushort)TableAddresses.ClearErrorCountR, 0, retries: 3, millisecondsTimeout: 500);

            // The query and response pair is sent with up to 3 retries; the response is
            // constructed with this instance, not with a copy of the fields.
            var query = new MetaDataQuery(BusAddress);
            var response = new MetaDataResponse(this);
            _transport().SendAndReceive(query, response, retries: 3);
        }

        /// <summary>
        /// The two-register values below are declared with HighByteFirstReverseWords ordering, and
        /// DataCount's setter packs its value with that same ordering.
        /// </summary>
        private readonly UInt16DataField _metaDataIndex = new UInt16DataField(retainValueOnOverflow: true);
        private readonly LongDataField _readAddress = new LongDataField(Int32ByteOrder.HighByteFirstReverseWords);
        private readonly LongDataField _writeAddress = new LongDataField(Int32ByteOrder.HighByteFirstReverseWords);
        private readonly LongDataField _dataStartAddress = new LongDataField(Int32ByteOrder.HighByteFirstReverseWords);
        private readonly LongDataField _dataCount = new LongDataField(Int32ByteOrder.HighByteFirstReverseWords);
        private readonly UInt16DataField _errorWriteAddress = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _errorReadAddress = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _errorCount = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _bootCount = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _metaWriteCount = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _scanRateMinutes = new UInt16DataField(retainValueOnOverflow: true);
        private readonly LongDataField _modbusRead = new LongDataField(Int32ByteOrder.HighByteFirstReverseWords);
        private readonly LongDataField _modbusWrite = new LongDataField(Int32ByteOrder.HighByteFirstReverseWords);
        private readonly UInt16DataField _boostHigh = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _boostLow = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _warningPowerLevel = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _indicateTimeout = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _deployTimeout = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _setupOffTime = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _setupOnTime = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _normalOffTime = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _normalOnTime = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _spare4 = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _eor01 = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _eor23 = new UInt16DataField(retainValueOnOverflow: true);
        private readonly UInt16DataField _eor45 = new UInt16DataField(retainValueOnOverflow: true);

        /// <summary>
        /// The order of this list is the byte layout: AsBytes packs the fields in this sequence and
        /// LengthBytes sums their lengths. Reordering or inserting a field shifts every later
        /// offset. An instance built only here has no transport, so WriteMetaInfo throws and
        /// register-backed members cannot reach a device.
        /// </summary>
        public MetaInfo()
        {
            Name = "Metadata";
            Data = new List<IDataField>
            {
                _metaDataIndex,
                _readAddress,
                _writeAddress,
                _dataStartAddress,
                _dataCount,
                _errorWriteAddress,
                _errorReadAddress,
                _errorCount,
                _bootCount,
                _metaWriteCount,
                _scanRateMinutes,
                _modbusRead,
                _modbusWrite,
                _boostHigh,
                _boostLow,
                _warningPowerLevel,
                _indicateTimeout,
                _deployTimeout,
                _setupOffTime,
                _setupOnTime,
                _normalOffTime,
                _normalOnTime,
                _spare4,
                _eor01,
                _eor23,
                _eor45
            };
        }

        /// <summary>
        /// Throws unless a transport delegate exists and the bus address is nonzero. The index
        /// field is zeroed before metaData.AsBytes() is called, and it stays 0 on this instance
        /// afterwards, so MetaDataIndex reports 0 from then on. The block goes to the
        /// MetaDataIndexResponse register with 2 retries.
        /// </summary>
        public void WriteMetaInfo()
        {
            if(_transport == null || BusAddress == 0) throw new Exception("Trying to write unpopulated meta info");

            var metaData = new MetaDataResponse(this);
            _metaDataIndex.Value = 0;
            _transport().WriteBlock(BusAddress, (ushort)TableAddresses.MetaDataIndexResponse, metaData.AsBytes(), retries: 2);
        }
            

        public IEnumerable<IDataField>  MetaDataList { get { return Data; } }
        public uint LengthBytes()
        {
            // The sum is seeded with an unsigned zero, so an empty Data list gives 0; as an
            // example, fields of length 2 and 4 give 6.
            return Data.Aggregate((uint) 0, (current, field) => current + field.Length);
        }

        public ushort MetaDataIndex { get { return _metaDataIndex.Value; } }
        
        /// <summary>
        /// Returns the raw device value without touching any cached field; callers store it
        /// themselves.
        /// </summary>
        private uint RefreshMyLongRegister(ushort registerAddress)
        {
            return _transport().ReadLongRegister(BusAddress, registerAddress);
        }

        /// <summary>
        /// The register value is cast to ushort; callers store it in their own field.
        /// </summary>
        private ushort RefreshMyShortRegister(ushort registerAddress)
        {
            return (ushort)_transport().ReadSingleRegister(BusAddress, registerAddress);
        }

        /// <summary>
        /// Every get is a device round trip that also overwrites the cached field. The setter
        /// updates the cache after WriteLongRegister whatever that call returns, unlike DataCount,
        /// which caches only on a reported success. The same pattern holds for WriteAddress,
        /// StartAddress and the two ExtFlash addresses below.
        /// </summary>
        public MemoryAddress ReadAddress
        {
            get
            {
                _readAddress.Value = RefreshMyLongRegister((ushort)TableAddresses.ReadAddressR);
                return new MemoryAddress(_readAddress.Value);
            }
            set
            {
                _transport().WriteLongRegister(BusAddress, (ushort)TableAddresses.ReadAddressR, value.Address, retries: 3);
                _readAddress.Value = value.Address;               
            }
        }

        public MemoryAddress WriteAddress
        {
            get
            {
                _writeAddress.Value = RefreshMyLongRegister((ushort)TableAddresses.WriteAddressR);
                return new MemoryAddress(_writeAddress.Value);
            }
            set
            {
                _transport().WriteLongRegister(BusAddress, (ushort)TableAddresses.WriteAddressR, value.Address, retries: 3);
                _writeAddress.Value = value.Address;               
            }
        }

        public MemoryAddress StartAddress
        {
            get
            {
                _dataStartAddress.Value = RefreshMyLongRegister((ushort)TableAddresses.StartAddressR);
                return new MemoryAddress(_dataStartAddress.Value);
            }
            set
            {
                _transport().WriteLongRegister(BusAddress, (ushort)TableAddresses.StartAddressR, value.Address, retries: 3);
                _dataStartAddress.Value = value.Address;               
            }
        }

        /// <summary>
        /// Backed by the ModbusWriteAddress register and the _modbusWrite field rather than the
        /// flash address registers used above.
        /// </summary>
        public MemoryAddress ExtFlashWriteAddress
        {
            get
            {
                _modbusWrite.Value = RefreshMyLongRegister((ushort)TableAddresses.ModbusWriteAddress);
                return new MemoryAddress(_modbusWrite.Value);
            }
            set
            {
                _transport().WriteLongRegister(BusAddress, (ushort)TableAddresses.ModbusWriteAddress, value.Address, retries: 3);
                _modbusWrite.Value = value.Address;               
            }
        }

        public MemoryAddress ExtFlashReadAddress
        {
            get
            {
                _modbusRead.Value = RefreshMyLongRegister((ushort)TableAddresses.ModbusReadAddress);
                return new MemoryAddress(_modbusRead.Value);
            }
            set
            {
                _transport().WriteLongRegister(BusAddress, (ushort)TableAddresses.ModbusReadAddress, value.Address, retries: 3);
                _modbusRead.Value = value.Address;
            }
        }

        /// <summary>
        /// This property and ErrorReadAddress below are read-only here: each get refreshes the
        /// cached field from the device, and no setter exists.
        /// </summary>
        public UInt16 ErrorWriteAddress
        {
            get
            {
                _errorWriteAddress.Value = RefreshMyShortRegister((ushort)TableAddresses.ErrorWriteAddressR);
                return _errorWriteAddress.Value;
            }
        }
        public UInt16 ErrorReadAddress
        {
            get
            {
                _errorReadAddress.Value = RefreshMyShortRegister((ushort)TableAddresses.ErrorReadAddressR);
                return _errorReadAddress.Value;
            }
        }
        
        /// <summary>
        /// The setter packs the value with the same two-register byte order as the field and writes
        /// it as a block. The cached _dataCount changes only when WriteBlock returns true, so a
        /// failed write leaves the previous value in place.
        /// </summary>
        public uint DataCount
        {
            get
            {
                _dataCount.Value = RefreshMyLongRegister((ushort)TableAddresses.DataCountR);
                return _dataCount.Value;                
            }
            set
            {
                var pack = new LongDataField(Int32ByteOrder.HighByteFirstReverseWords) {Value = value}.AsBytes();
                if (_transport().WriteBlock(BusAddress, (ushort) TableAddresses.DataCountR, pack, retries: 3))
                {
                    _dataCount.Value = value;
                }
            }
        }
        /// <summary>
        /// The getter reads the device register directly and caches it.
        /// </summary>
        public UInt16 ErrorCount
        {
            get
            {
                _errorCount.Value = (ushort)_transport().ReadSingleRegister(BusAddress, (ushort)TableAddresses.ErrorCountR);
                return _errorCount.Value;
            }
            // Only 0 is acted on, and any other value is ignored without error. A zero clears the
            // read address, then the write address, then the count, each with 3 retries. Only the
            // cached count is updated; _errorReadAddress and _errorWriteAddress keep their old
            // values until their getters run.
            set
            {
                if (value != 0) return;
                _transport().WriteSingleRegister(BusAddress, (ushort) TableAddresses.ErrorReadAddressR, 0, retries: 3);
                _transport().WriteSingleRegister(BusAddress, (ushort) TableAddresses.ErrorWriteAddressR, 0, retries: 3);
                _transport().WriteSingleRegister(BusAddress, (ushort) TableAddresses.ErrorCountR, 0, retries: 3);
                _errorCount.Value = value;
            }
        }
        /// <summary>
        /// These getters and WarningThreshold, BootCount and MetaDataWriteCount below return only
        /// the values cached from the last metadata load, with no device read.
        /// </summary>
        public UInt16 BoostHigh { get { return _boostHigh.Value; } }
        public UInt16 BoostLow { get { return _boostLow.Value; } }
        /// <summary>
        /// The getter returns the cached value and the setter never updates it, so after a set
        /// ScanRate still reports the old rate until the metadata is loaded again. The (short) cast
        /// keeps the bit pattern, so 40000 is sent as -25536.
        /// </summary>
        public UInt16 ScanRate
        {
            get
            {
                return _scanRateMinutes.Value;
            }
            set
            {
                _transport().WriteSingleRegister(BusAddress, (ushort)TableAddresses.AddrScanRate, (short)value, retries: 3);
            }
        }
        public UInt16 WarningThreshold { get { return _warningPowerLevel.Value; } }
        public UInt16 BootCount { get { return _bootCount.Value; } }
        /// <summary>
        /// Unlike ScanRate, the getter re-reads the register, so a value just written is seen on
        /// the next get; the setter uses the same (short) cast.
        /// </summary>
        public UInt16 DeployPeriodSeconds
        {
            get
            {
                _deployTimeout.Value = RefreshMyShortRegister((ushort)TableAddresses.TimeoutR);
                return _deployTimeout.Value;
            }
            set
            {
                _transport().WriteSingleRegister(BusAddress, (ushort)TableAddresses.TimeoutR, (short)value, retries: 3);
            }
        }
        /// <summary>
        /// This setter and the three below pack a single ushort field into bytes and write it as a
        /// block; WriteBlock's result is ignored, and the cached field changes only when the getter
        /// next reads the device.
        /// </summary>
        public UInt16 DeployOffTime
        {
            get
            {
                _setupOffTime.Value = RefreshMyShortRegister((ushort)TableAddresses.SetupOffTimeR);
               
                return _setupOffTime.Value;
            }
            set
            {                
                var pack = new UInt16DataField(true) {Value = value}.AsBytes();
                _transport().WriteBlock(BusAddress, (ushort) TableAddresses.SetupOffTimeR, pack, retries: 3);
            }
        }
        public UInt16 DeployOnTime
        {
            get
            {
                _setupOnTime.Value = RefreshMyShortRegister((ushort)TableAddresses.SetupOnTimeR);
                return _setupOnTime.Value;
            }
            set
            {
                var pack = new UInt16DataField(true) { Value = value }.AsBytes();
                _transport().WriteBlock(BusAddress, (ushort)TableAddresses.SetupOnTimeR, pack, retries: 3);
            }
        }
        public UInt16 NormalOffTime
        {
            get
            {
                _normalOffTime.Value = RefreshMyShortRegister((ushort)TableAddresses.NormalOffTimeMiliSecondsR);
                return _normalOffTime.Value;
            }
            set
            {
                var pack = new UInt16DataField(true) { Value = value }.AsBytes();
                _transport().WriteBlock(BusAddress, (ushort)TableAddresses.NormalOffTimeMiliSecondsR, pack, retries: 3);
            }
        }
        public UInt16 NormalOnTime
        {
            get
            {
                _normalOnTime.Value = RefreshMyShortRegister((ushort)TableAddresses.NormalOnTimeMiliSecondsR);
                return _normalOnTime.Value;
            }
            set
            {
                var pack = new UInt16DataField(true) { Value = value }.AsBytes();
                _transport().WriteBlock(BusAddress, (ushort)TableAddresses.NormalOnTimeMiliSecondsR, pack, retries: 3);
            }
        }
        public UInt16 MetaDataWriteCount { get { return _metaWriteCount.Value; } }


        /// <summary>
        /// The buffer is sized by LengthBytes, and each field's Pack writes at index and advances
        /// it through the ref parameter. Data's order alone therefore decides where each value
        /// lands.
        /// </summary>
        public override byte[] AsBytes()
        {
            var result = new byte[LengthBytes()];
            uint index = 0;
            foreach (var field in Data)
            {
                field.Pack(result, ref index);
            }

            return result;
        }

        /// <summary>
        /// Most lines go through the register-backed getters, so this makes many device round
        /// trips, needs a transport, and refreshes the cached fields as a side effect. The metadata
        /// index, boost values, scan rate, warning level, boot count, write count and indicate time
        /// come from the cache; indicate time has no property and is read from its field.
        /// </summary>
        public override string ToString()
        {
            var output = new StringBuilder();
            output.AppendFormat("\nMetaData Index:        {0}\n", MetaDataIndex);
            output.AppendFormat("Read Address:          {0:X}h\n", ReadAddress.Address);
            output.AppendFormat("Write Address:         {0:X}h\n", WriteAddress.Address);
            output.AppendFormat("Start Address:         {0:X}h\n", StartAddress.Address);
            output.AppendFormat("Read Modbus:           {0:X}h\n", ExtFlashReadAddress.Address);
            output.AppendFormat("WriteModbus:           {0:X}h\n", ExtFlashWriteAddress.Address);
            output.AppendFormat("Data Count:            {0}\n", DataCount);
            output.AppendFormat("Error BusAddress W:       {0}\n", ErrorWriteAddress);
            output.AppendFormat("Error BusAddress R:       {0}\n", ErrorReadAddress);
            output.AppendFormat("Error Count:           {0}\n", ErrorCount);
            output.AppendFormat("Boost High:            {0}\n", BoostHigh);
            output.AppendFormat("Boost Low:             {0}\n", BoostLow);
            output.AppendFormat("Scan Rate (m):         {0}\n", ScanRate);
            output.AppendFormat("dBm Warn Thres (%):    {0}\n", WarningThreshold);
            output.AppendFormat("Boot Count:            {0}\n", BootCount);
            output.AppendFormat("Indicate Time (mS):    {0}\n", _indicateTimeout.Value);
            output.AppendFormat("Deploy Timeout (S):    {0}\n", DeployPeriodSeconds);
            output.AppendFormat("Deploy SP (mS/10):     {0}\n", DeployOffTime);
            output.AppendFormat("Deploy ST (mS):        {0}\n", DeployOnTime);
            output.AppendFormat("Normal SP (mS/10):     {0}\n", NormalOffTime);
            output.AppendFormat("Normal ST (mS):        {0}\n", NormalOnTime);
            output.AppendFormat("Meta Data Writes:      {0}\n", MetaDataWriteCount);
            return output.ToString();
        }

        /// <summary>
        /// Reads only the cached fields, so it makes no device calls and also works on an instance
        /// built without a transport. Its line order differs from ToString: the Modbus addresses
        /// follow the scan rate here.
        /// </summary>
        public string FieldsToString()
        {
            var output = new StringBuilder();
            output.AppendFormat("\nMetaData Index:        {0}\n", _metaDataIndex.Value);
            output.AppendFormat("Read BusAddress:          {0:X}h\n", _readAddress.Value);
            output.AppendFormat("Write BusAddress:         {0:X}h\n", _writeAddress.Value);
            output.AppendFormat("Start BusAddress:         {0:X}h\n", _dataStartAddress.Value);
            output.AppendFormat("Data Count:            {0}\n", _dataCount.Value);
            output.AppendFormat("Error BusAddress W:       {0}\n", _errorWriteAddress.Value);
            output.AppendFormat("Error BusAddress R:       {0}\n", _errorReadAddress.Value);
            output.AppendFormat("Error Count:           {0}\n", _errorCount.Value);
            output.AppendFormat("Boost High:            {0}\n", _boostHigh.Value);
            output.AppendFormat("Boost Low:             {0}\n", _boostLow.Value);
            output.AppendFormat("Scan Rate (m):         {0}\n", _scanRateMinutes.Value);
            output.AppendFormat("Read Modbus:           {0:X}h\n", _modbusRead.Value);
            output.AppendFormat("WriteModbus:           {0:X}h\n", _modbusWrite.Value);
            output.AppendFormat("dBm Warn Thres (%):    {0}\n", _warningPowerLevel.Value);
            output.AppendFormat("Boot Count:            {0}\n", _bootCount.Value);
            output.AppendFormat("Indicate Time (mS):    {0}\n", _indicateTimeout.Value);
            output.AppendFormat("Deploy Timeout (S):    {0}\n", _deployTimeout.Value);
            output.AppendFormat("Deploy SP (mS/10):     {0}\n", _setupOffTime.Value);
            output.AppendFormat("Deploy ST (mS):        {0}\n", _setupOnTime.Value);
            output.AppendFormat("Normal SP (mS/10):     {0}\n", _normalOffTime.Value);
            output.AppendFormat("Normal ST (mS):        {0}\n", _normalOnTime.Value);
            output.AppendFormat("Meta Data Writes:      {0}\n", _metaWriteCount.Value);
            return output.ToString();
        }
    }
}
