/*
 * Holds node data as ordered lists of typed data fields, where list order is byte order because
 * fields are read one after another through a shared ref offset, as NodeError.UnPack and
 * NodeInfo.UnPackWithPartialData show. NetInfo, NodeError and NodeInfo each build their list in a
 * constructor. NetInfo can also fetch itself: its transport constructor writes 0 to the node's
 * Page register, then exchanges a NetInfoQuery with a response wrapping the new object.
 * PartialRawData carries a header plus 20 raw bytes that NodeInfo.UnPackWithPartialData spreads
 * over its payload fields, and RadioOptions splits a 16-bit radio word into bit fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarveVio.Proxy.DataFieldTypes;
using GarveVio.Proxy.Transport;
using Modbus;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;
using Caltetix.Server;
using GarveVio.Proxy.Messages;
using Newtonsoft.Json;
using static GarveVio.Proxy.StorageClasses.RadioOptions;
using static GarveVio.Proxy.StorageClasses.NetInfo;
using ByteDataField = ProtocolHelper.DataFieldTypes.ByteDataField;

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// </summary>
    public class NetInfo
    {
        /// <summary>
        /// </summary>
        public const uint AtParameterCount = 16;

        /// <summary>
        /// </summary>
        private readonly List<IDataField> _data;

        /// <summary>
        /// </summary>
        /// <param name="getCurrentTransport"></param>
        /// <param name="nodeAddress"></param>
        public NetInfo(Func<WirelessNetworkTransport> getCurrentTransport, ushort nodeAddress) : this()
        {
            // wake before network info request
            getCurrentTransport()
                .WriteSingleRegister(
                    (byte)nodeAddress, (ushort)GlobalRegister.Page,
                    0, 3, 500);
            // nodeAddress is cast to byte both in the write above and inside NetInfoQuery, so only
            // its low eight bits select the node; 0x0105, for example, addresses node 5.
            var query = new NetInfoQuery(nodeAddress);
            // The response can wrap this object only because the constructor chained to this(),
            // which built _data first; NetInfoResponse reads DataList at once, and a null list
            // would make its AddRange throw ArgumentNullException.
            var response = new NetInfoResponse(this);
            // getCurrentTransport is called again rather than reused, so the exchange runs on
            // whatever transport the delegate returns now; the reply is unpacked into this
            // object's own fields through the response.
            getCurrentTransport().SendAndReceive(query, response, 3, 2000);
        }

        #region raw data

        /// <summary>
        /// Each field below is one instance shared by _data and the accessors, so unpacking _data
        /// is what gives the accessors their values.
        /// </summary>
        private readonly UInt16DataField _radioOptions = new UInt16DataField(true);
        private readonly UInt16DataField _networkId = new UInt16DataField(true);
        private readonly ExtendedAddressField _superNodeId = new ExtendedAddressField(0);
        private readonly ExtendedAddressField _nodeId = new ExtendedAddressField(0);
        private readonly UInt16DataField _nodeCount = new UInt16DataField(true);
        private readonly UInt16DataField _fixes = new UInt16DataField(true);
        private readonly UInt16DataField _rxCount = new UInt16DataField(true);
        private readonly UInt16DataField _txCount = new UInt16DataField(true);
        private readonly ByteDataField _status = new ByteDataField();
        private readonly ByteDataField _frameId = new ByteDataField();
        /// <summary>
        /// Starts empty; the parameterless constructor adds AtParameterCount fields, and
        /// GetParameterByName searches only this list.
        /// </summary>
        private readonly List<ATParameterField> _atParameters = new List<ATParameterField>();
        #endregion

        /// <summary>
        ///  for to unpacking this data 
        /// </summary>
        public NetInfo()
        {
            // List order is the decode order, so the radio options word comes first and the frame
            // id closes the fixed part; reordering shifts every later field.
            _data = new List<IDataField>
            {
                _radioOptions,
                _networkId,
                _superNodeId,
                _nodeId,
                _nodeCount,
                _fixes,
                _rxCount,
                _txCount,
                _status,
                _frameId,
            };

            // Appends AtParameterCount (16) AT parameter fields after the ten fixed ones, so
            // DataList ends with 10 + 16 = 26 entries.
            for (int i = 0; i < AtParameterCount; i++)
            {
                _atParameters.Add(new ATParameterField());
            }

            _data.AddRange(_atParameters);
        }

        /// <summary>
        /// Returns the list itself, not a copy, so whoever unpacks it writes straight into this
        /// object's fields.
        /// </summary>
        public IEnumerable<IDataField> DataList => _data;

        /// <summary>
        /// A new RadioOptions is decoded from the current raw word on every read, so it reflects
        /// the latest unpacked value, and changes made to the returned object are not written back.
        /// </summary>
        public RadioOptions RadioInfo => new RadioOptions(_radioOptions.Value);

        public ushort NetworkId => _networkId.Value;

        public ulong SuperId => _superNodeId.Value;

        public ulong NodeId => _nodeId.Value;

        public ushort NodeCount => _nodeCount.Value;

        public ushort Fixes => _fixes.Value;

        public ATParameterField GetParameterByName(string name)
        {
            // Returns the first AT parameter whose Name.Equals(name) is true, so with duplicate
            // names the earlier one wins; the result is null when none matches, which callers must
            // check.
            return _atParameters.FirstOrDefault(param => param.Name.Equals(name));
        }


        public override string ToString()
        {
            var sb = new StringBuilder();

            // RadioOptions.ToString ends each of its lines with AppendLine, so the entries below
            // start on a new line.
            sb.Append($"{RadioInfo.ToString()}");

            sb.AppendFormat("SuperId:    {0}\n", SuperId);
            sb.AppendFormat("RadioId:    {0}\n", NodeId);
            sb.AppendFormat("Logger Count: {0}\n", NodeCount);
            sb.AppendFormat("Fixes:      {0}\n", Fixes);
            sb.AppendFormat("RxCount:    {0}\n", _rxCount.Value);
            sb.AppendFormat("TxCount:    {0}\n", _txCount.Value);
            sb.AppendFormat("Status:     {0}\n", _status.Value);
            sb.AppendFormat("Frame Id:   {0}\n", _frameId.Value);

            foreach (var item in _atParameters)
            {
                // Each AT parameter supplies its own text; no separator is added between them
                // here.
                sb.AppendFormat(item.ToString());
            }

            return sb.ToString();
        }
    }
}

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// </summary>
    public class NodeError : INodeError, IDataField
    {
        /// <summary>
        /// </summary>
        public const uint RegisterCount = 11;

        /// <summary>
        /// </summary>
        private readonly ByteDataField _code = new ByteDataField();

        /// <summary>
        /// </summary>
        private readonly ByteDataField _index = new ByteDataField();

        /// <summary>
        /// </summary>
        private readonly LongDataField _serialNumber = new LongDataField(Int32ByteOrder.LowFirstHighSecond);

        /// <summary>
        /// </summary>
        private readonly CaltetixDateTimeField _time = new CaltetixDateTimeField();

        /// <summary>
        /// </summary>
        private readonly UInt16DataField _errorCode = new UInt16DataField(true);

        /// <summary>
        /// </summary>
        private readonly UInt16DataField _batteryVoltage = new UInt16DataField(true);

        /// <summary>
        /// </summary>
        private readonly Int16DataField _nodeTemp = new Int16DataField(true);

        /// <summary>
        /// </summary>
        private readonly UInt16DataField _spare0 = new UInt16DataField(true);

        /// <summary>
        /// </summary>
        private readonly UInt16DataField _spare1 = new UInt16DataField(true);

        /// <summary>
        /// </summary>
        private readonly List<IDataField> _fieldList = new List<IDataField>();


        /// <summary>
        /// </summary>
        public NodeError()
        {
            // Fields are added in wire order: code and index, serial number, time, error code,
            // battery voltage, node temperature, then two spare words; Pack and UnPack follow this
            // list, so reordering it changes the record layout.
            _fieldList.Add(_code);
            _fieldList.Add(_index);
            _fieldList.Add(_serialNumber);
            _fieldList.Add(_time);
            _fieldList.Add(_errorCode);
            _fieldList.Add(_batteryVoltage);
            _fieldList.Add(_nodeTemp);
            _fieldList.Add(_spare0);
            _fieldList.Add(_spare1);
        }


        /// <summary>
        /// </summary>
        public uint SerialNumber
        {
            // Each accessor reads or writes the underlying field directly, so setting a value
            // before Pack changes what Pack writes.
            get { return _serialNumber.Value; }
            set { _serialNumber.Value = value; }
        }


        /// <summary>
        /// </summary>
        public DateTime Time
        {
            get { return _time.Value; }
            set { _time.Value = value; }
        }


        /// <summary>
        /// </summary>
        public ushort ErrorCode
        {
            get { return _errorCode.Value; }
            set { _errorCode.Value = value; }
        }


        /// <summary>
        /// </summary>
        public ushort BatteryVoltage
        {
            get { return _batteryVoltage.Value; }
            set { _batteryVoltage.Value = value; }
        }


        /// <summary>
        /// </summary>
        public short NodeTemp
        {
            get { return _nodeTemp.Value; }
            set { _nodeTemp.Value = value; }
        }

        /// <summary>
        /// Recomputed on every read by summing the fields' own lengths, so adding a field to
        /// _fieldList updates it without further changes.
        /// </summary>
        public uint Length => (uint)_fieldList.Sum(dataField => dataField.Length);

        public bool BigEndian { get; set; }

        /// <summary>
        /// </summary>
        /// <param name="array"></param>
        /// <param name="offset"></param>
        public void Pack(byte[] array, ref uint offset)
        {
            // Every field writes at offset and moves it forward, so on return offset points just
            // past this record, ready for a following record in the same array.
            foreach (var dataField in _fieldList)
            {
                dataField.Pack(array, ref offset);
            }
        }


        /// <summary>
        /// </summary>
        /// <param name="array"></param>
        /// <param name="offset"></param>
        public void UnPack(byte[] array, ref uint offset)
        {
            // Reads the fields in the same list order Pack writes them, leaving offset just past
            // the record.
            foreach (var dataField in _fieldList)
            {
                dataField.UnPack(array, ref offset);
            }
        }


        /// <summary>
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            // The "s" format gives the sortable yyyy-MM-ddTHH:mm:ss form.
            sb.Append($"{Time:s} ");
            sb.Append($"SN={SerialNumber} ");
            // X4 prints at least four uppercase hex digits; ErrorCode 26, for example, gives
            // Code=0x001A.
            sb.Append($"Code=0x{ErrorCode:X4} ");
            sb.Append($"Voltage={BatteryVoltage} ");
            sb.Append($"Temp={NodeTemp} ");
            return sb.ToString();
        }
    }
}

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// Holds one node reading: a header of radio MAC address, code, serial number and time,
    /// followed by a payload of status and sensor fields. NodeDataList covers header plus payload
    /// for a full NodeInfoQuery reply, while UnPackWithPartialData fills the payload from a
    /// PartialRawData and copies in the header values that reading already holds.
    /// </summary>
    public class NodeInfo
    {
        public bool Decimated;
        /// <summary>
        /// Number of 16-bit Modbus registers a NodeInfoQuery reads, that is 40 bytes.
        /// </summary>
        public const int RegisterCount = 20;

        /// <summary>
        /// The payload part shared by both decode paths; UnPackWithPartialData walks only this
        /// list.
        /// </summary>
        private List<IDataField> _payload;

        public NodeInfo() {
            // Payload order is the byte order inside PartialRawData.RawData: configuration,
            // battery, signal, node temperature, sensor frequency, thermistor, aux battery,
            // version, array number.
            _payload = new List<IDataField>
    {
        _configuration,
        _batteryVolts,
        _signalStrength, _nodeTemp,
        _vwReadingHz,
        _thermistor,
        _auxBattery,
        _version,
        _arrayNumber
    };

            // The four header fields come first and the payload list is appended, so a full reply
            // decodes the header before the payload, and the payload entries are the same
            // instances UnPackWithPartialData fills.
            NodeDataList = new List<IDataField>
    {
        _radioMacAddress,
        _code,
        _serialNumber,
        _time,
    };
            NodeDataList.AddRange(_payload);
        }

        #region raw data fields

        /// <summary>
        /// Field initializers run before the constructor body, so these instances already exist
        /// when the constructor builds the lists, even though they are declared further down.
        /// </summary>
        private readonly ExtendedAddressField _radioMacAddress = new ExtendedAddressField(0);
        private readonly UInt16DataField _code = new UInt16DataField(true);
        private readonly LongDataField _serialNumber = new LongDataField(Int32ByteOrder.LowFirstHighSecond);
        private readonly CaltetixDateTimeField _time = new CaltetixDateTimeField();
        private readonly UInt16DataField _configuration = new UInt16DataField(true);
        private readonly UInt16DataField _batteryVolts = new UInt16DataField(true);
        private readonly UInt16DataField _signalStrength = new UInt16DataField(true);
        private readonly Int16DataField _nodeTemp = new Int16DataField(true);
        private readonly FloatField _vwReadingHz = new FloatField(true);
        private readonly Int16DataField _thermistor = new Int16DataField(true);
        private readonly UInt16DataField _auxBattery = new UInt16DataField(true);
        private readonly UInt16DataField _version = new UInt16DataField(true);
        private readonly UInt16DataField _arrayNumber = new UInt16DataField(true);
        #endregion

        /// <summary>
        /// Has a public setter; assigning a different list changes neither _payload nor what
        /// UnPackWithPartialData fills.
        /// </summary>
        public List<IDataField> NodeDataList { get; set; }

        public void UnPackWithPartialData(PartialRawData data)
        {
            // A null reading, or one whose Code differs from GeoNetFullDataReading.BaseArrayCode,
            // throws ArgumentException before any field changes.
            if (data == null || data.Code != GeoNetFullDataReading.BaseArrayCode)
            {
                throw new ArgumentException("null or wrong data type");
            }
            // The header comes from values PartialRawData has already decoded; _radioMacAddress is
            // not touched and keeps whatever it held before.
            SerialNumber = data.SerialNumber;
            _time.Value = data.SampleTime;
            _code.Value = data.Code;
            // The offset starts at 0 because RawData holds only payload bytes; if the float takes
            // four bytes and each other field two, the nine fields use 8 × 2 + 4 = 20 bytes, the
            // whole of RawData.
            uint ofs = 0;
            foreach (var item in _payload)
            {
                item.UnPack(data.RawData, ref ofs);
            }
        }

        #region accessors

        /// <summary>
        /// Only SerialNumber has a setter; the other accessors are read-only views of the raw
        /// fields.
        /// </summary>
        public uint SerialNumber { get { return _serialNumber.Value; } set { _serialNumber.Value = value; } }
        public ulong RadioAddress => _radioMacAddress.Value;
        public DateTime Time => _time.Value;
        public ushort Configuration => _configuration.Value;
        public ushort BatteryVolts => _batteryVolts.Value;
        public ushort SignalStrength => _signalStrength.Value;
        public short NodeTemp => _nodeTemp.Value;
        public double SensorReadingHz => _vwReadingHz.Value;
        public short SensorTemp => _thermistor.Value;
        public ushort AuxBat => _auxBattery.Value;
        public ushort Version => _version.Value;
        public ushort ArrayNumber => _arrayNumber.Value;

        #endregion

        /// <summary>
        ///     For debugging only
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            // The flag lines printed below all come from the ConfigInfo built from both Version
            // and Configuration, not from separate stored fields.
            var configInfo = ConfigInfo.ConfigInfoFactory(_version.Value, Configuration);
            sb.AppendLine($"SN:          {SerialNumber}");
            // x8 pads to at least eight lowercase hex digits, so 0x1234 prints as 0x00001234,
            // while a wider 64-bit address prints in full.
            sb.AppendLine($"Radio Addr:  0x{RadioAddress:x8}");
            sb.AppendLine($"Sample Time: {Time}");

            // AppendFormat with a brace-free literal just appends it, ending in \n rather than the
            // Environment.NewLine that AppendLine uses.
            sb.AppendFormat("Status\n---------------------\n");
            sb.AppendLine($"Config:      {configInfo}");
            sb.AppendLine($"IsSuper:     {configInfo.IsNetSuper}");
            sb.AppendLine($"Boost:       {configInfo.Boost}");
            sb.AppendLine($"Test:        {configInfo.Test}");
            sb.AppendLine($"Modbus:      {configInfo.Modbus}");
            sb.AppendLine($"SuperCap:    {configInfo.OffScan}");
            sb.AppendLine($"AuxBat:      {configInfo.AuxBat}");
            sb.AppendLine($"DebugLevel:  {configInfo.DebugLevel}");
            sb.AppendLine($"LPM Exit:    {configInfo.LPMExitCode}");
            sb.AppendLine($"MUX:         {configInfo.Mux}");
            sb.AppendLine($"Hz900:       {configInfo.Hz900}");
            sb.AppendLine($"DeviceType:  {configInfo.GetFirmwareNodeType()}");

            sb.AppendFormat("---------------------\n");
            sb.AppendLine($"Battery:     {BatteryVolts}");
            sb.AppendLine($"Signal %:    {SignalStrength}");
            sb.AppendLine($"Logger Temp:   {NodeTemp}");
            sb.AppendLine($"Frequency:   {SensorReadingHz}");
            sb.AppendLine($"Thermistor:  {SensorTemp}");
            sb.AppendLine($"AuxBat:      {AuxBat}");
            sb.AppendLine($"Version:     {Version}");
            sb.AppendLine($"Array #:     {ArrayNumber}");

            return sb.ToString();
        }
    }
}

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// With OptIn, Json.NET serializes only members marked [JsonProperty]; here that is RawData,
    /// written as a base64 string, plus any members the base class marks.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PartialRawData : GeoNetDataReadingBase, IDataField
    {
        /// <summary>
        /// Fixed at 20 bytes; Pack writes and UnPack reads exactly RawData.Length bytes, so this
        /// length sets the size of the raw part of the record.
        /// </summary>
        [JsonProperty]
        public byte[] RawData = new byte[20];

        public PartialRawData()
        {
            BigEndian = true;
        }

        /// <summary>
        /// </summary>
        public uint Length { get; private set; }

        public bool BigEndian { get; set; }

        /// <summary>
        /// True when every raw byte is 0xFF; a zero-length RawData would also count as empty,
        /// because All returns true on an empty sequence.
        /// </summary>
        public bool IsEmptyArray => RawData.All(b => b == 0xFF);

        public byte[] AsBytes()
        {
            // DataCommon.ArrayBytes must cover the 2-byte code, the serial number, the time field
            // and the RawData.Length bytes that Pack writes, or Pack fails writing past the end of
            // the buffer.
            var data = new byte[DataCommon.ArrayBytes];
            uint offset = 0;
            Pack(data, ref offset);
            return data;
        }

        /// <summary>
        ///     this has a hardcoded values of 32
        /// </summary>
        /// <param name="array"></param>
        /// <param name="offset"></param>
        public void Pack(byte[] array, ref uint offset)
        {
            // Code is written high byte first, so 0x1234 becomes 0x12 followed by 0x34.
            array[offset++] = (byte)((Code & 0xFF00) >> 8);
            array[offset++] = (byte)(Code & 0xFF);
            // Serial number and time go through temporary field objects of the same types and byte
            // order that NodeInfo and NodeError use, so all three share one layout for these
            // values.
            var serialNumberField = new LongDataField(Int32ByteOrder.LowFirstHighSecond) { Value = SerialNumber };
            serialNumberField.Pack(array, ref offset);
            var time = new CaltetixDateTimeField(SampleTime);
            time.Pack(array, ref offset);
            // Raw payload bytes are copied verbatim after the header.
            foreach (var b in RawData)
            {
                array[offset++] = b;
            }
        }

        public void UnPack(byte[] array, ref uint offset)
        {
            // Fresh field objects decode the header in the same sequence Pack writes it: code,
            // serial number, then time.
            var code = new UInt16DataField(true);
            var serialNumberField = new LongDataField(Int32ByteOrder.LowFirstHighSecond);
            var time = new CaltetixDateTimeField();
            code.UnPack(array, ref offset);
            Code = code.Value;
            serialNumberField.UnPack(array, ref offset);
            SerialNumber = serialNumberField.Value;
            time.UnPack(array, ref offset);
            SampleTime = time.Value;
            // Copies RawData.Length bytes in place, so array must hold that many bytes past
            // offset; offset ends just past the record.
            for (var i = 0; i < RawData.Length; i++)
            {
                RawData[i] = array[offset++];
            }
            // Version is taken from the payload only for base array readings; for any other code
            // it is left unchanged.
            if (Code != GeoNetFullDataReading.BaseArrayCode)
            {
                return;
            }

            // unpack version
            var versionField = new UInt16DataField(true);

            // Offset 16 matches _version in NodeInfo's payload when the fields before it take 2 +
            // 2 + 2 + 2 + 4 + 2 + 2 = 16 bytes, with a four-byte float.
            const uint VERSIONLOCINPARTIALDATA = 16;
            // Copied into a local because UnPack takes the offset by ref, which a const cannot
            // supply; the local is what gets advanced.
            uint verLoc = VERSIONLOCINPARTIALDATA;
            versionField.UnPack(RawData, ref verLoc);
            Version = versionField.Value;
        }
    }
}

namespace GarveVio.Proxy.StorageClasses
{
    using System.Linq;

    /// <summary>
    /// </summary>
    public class RadioOptions
    {
        /// <summary>
        ///
        /// </summary>
        public enum RadioModel
        {
            /// <summary>
            ///
            /// </summary>
            TYPE_ERR = 0,

            /// <summary>
            ///
            /// </summary>
            MHz_2400,

            /// <summary>
            ///
            /// </summary>
            MHz_900,

            /// <summary>
            ///
            /// </summary>
            MHz_900sx,

            /// <summary>
            ///
            /// </summary>
            MHz_868sx,
        }

        /// <summary>
        ///
        /// </summary>
        private struct RadioOptionsStruct
        {
            /// <summary>
            ///
            /// </summary>
            [BitfieldLength(8)]
            public uint RadioType;

            /// <summary>
            ///
            /// </summary>
            [BitfieldLength(1)]
            public uint Mode;

            /// <summary>
            ///
            /// </summary>
            [BitfieldLength(1)]
            public uint Refresh;

            /// <summary>
            ///
            /// </summary>
            [BitfieldLength(6)]
            public uint spare;
        }

        /// <summary>
        ///
        /// </summary>
        private RadioOptionsStruct _radioOptions;

        /// <summary>
        ///
        /// </summary>
        /// <param name="value"></param>
        public RadioOptions(ushort value)
        {
            // All decoding happens in the Value setter, which rebuilds the bit-field struct from
            // the given word.
            Value = value;
        }

        /// <summary>
        ///
        /// </summary>
        public RadioModel Model
        {
            // The cast does not check range: a RadioType of 7 yields (RadioModel)7, which ToString
            // prints as 7.
            get { return (RadioModel)_radioOptions.RadioType; }
        }

        /// <summary>
        ///
        /// </summary>
        public OperationalMode Mode
        {
            // Combines the two bits into a value from 0 to 3: ModeNormal adds 1 and Refresh adds
            // 2, so both set gives (OperationalMode)3.
            get { return (OperationalMode)((ModeNormal ? 1 : 0) + (Refresh ? 2 : 0)); }
        }

        /// <summary>
        ///
        /// </summary>
        public bool ModeNormal
        {
            get { return (_radioOptions.Mode == 1); }
            // Setters change only the struct; the Value getter re-encodes it, so a change shows up
            // in Value on its next read.
            set { _radioOptions.Mode = (uint)(value ? 1 : 0); }
        }

        /// <summary>
        ///
        /// </summary>
        public bool Refresh
        {
            get { return (_radioOptions.Refresh == 1); }
            set { _radioOptions.Refresh = (uint)(value ? 1 : 0); }
        }

        /// <summary>
        ///
        /// </summary>
        public ushort Value
        {
            // The BitfieldLength attributes total 8 + 1 + 1 + 6 = 16 bits, matching the ushort
            // that the cast keeps from PrimitiveConversion.ToLong.
            get { return (ushort)PrimitiveConversion.ToLong(_radioOptions); }

            set
            {
                // RadioType takes only bits 0 to 3 (value & 0xF), so bits 4 to 7 of the input are
                // discarded; Mode is bit 8, Refresh bit 9 and spare bits 10 to 15. For example
                // 0x0302 gives RadioType 2 (MHz_900), Mode 1, Refresh 1 and spare 0.
                _radioOptions = new RadioOptionsStruct
                {
                    RadioType = (uint)(value & 0xF),
                    Mode = (uint)((value & 0x100) > 0 ? 1 : 0),
                    Refresh = (uint)((value & 0x200) > 0 ? 1 : 0),
                    spare = (uint)((value & 0xFC00) >> 10),
                };
            }
        }

        /// <summary>
        ///
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.AppendLine("RadioType   =" + Model.ToString());
            // A clear Mode bit is printed as Deploy.
            str.AppendLine("Mode        =" + (ModeNormal ? "Normal" : "Deploy"));
            str.AppendLine("Refresh     =" + Refresh);
            return str.ToString();
        }
    }
}
