using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using GarveVio.Proxy.Transport;
using GarveVio.Proxy.Messages;
using ProtocolHelper;
using Modbus.Registers;
using ProtocolHelper.DataFieldTypes;
using Modbus;
using Agent.Core.Logging;

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// Global definitions
    /// </summary>
    /// <remarks>These values are found on any device, and are available to all firmware versions</remarks>
    public class GlobalInfo : RegisterTableBase
    {
        /// <summary>
        /// Bit field to turn off the radio at boot
        /// </summary>
        public const ushort RADIO_OFF = 0x0002;
        /// <summary>
        /// Bit field to turn on the radio at boot
        /// </summary>
        public const ushort RADIO_ON = 0xFFFD;
        /// <summary>
        /// Alternate defintion of the lock mask
        /// </summary>
        public const ushort LOCK_APM = 0x0400;
        /// <summary>
        /// Kept as a factory and called on every access, so each register operation uses whatever
        /// transport is current at that moment.
        /// </summary>
        private readonly Func<WirelessNetworkTransport> _transport;

        /// <summary>
        /// Construct with the means to read the device register bus
        /// </summary>
        /// <param name="getCurrentTransport">Register bus access</param>
        /// <param name="nodeAddress">Device bus address</param>
        public GlobalInfo(Func<WirelessNetworkTransport> getCurrentTransport, ushort nodeAddress)
            :this()
        {
            this._transport = getCurrentTransport;
            // Node addresses above 255 keep only their low byte.
            BusAddress = (byte)nodeAddress;
            // The page register (3607) goes back to 0 before the block query, so the query reads
            // page zero.
            _transport().WriteSingleRegister(BusAddress, (ushort)GlobalRegister.Page, 0, 3, 500);
            GlobalDataQuery q = new GlobalDataQuery(BusAddress);
            // The response is built around this instance, so the reply fills the fields of the
            // Data list in their listed order.
            GlobalDataResponse r = new GlobalDataResponse(this);
            _transport().SendAndReceive(q, r, 3, 1000);
        }

        private readonly UInt16DataField _firmwareVersionMajor = new UInt16DataField(true);
        private readonly UInt16DataField _firmwareVersionMinor = new UInt16DataField(true);
        private readonly UInt16DataField _radioUsage = new UInt16DataField(true);
        private readonly LongDataField _oscFrequency = new LongDataField(Int32ByteOrder.MSBF);
        private readonly GarveVio.Proxy.DataFieldTypes.FloatField _firstOrderCoefficient = new GarveVio.Proxy.DataFieldTypes.FloatField(true);
        private readonly UInt16DataField _sSlotTime = new UInt16DataField(true);
        private readonly UInt16DataField _nSlotTime = new UInt16DataField(true);
        private readonly UInt16DataField _configuration = new UInt16DataField(true);
        private readonly UInt16DataField _alarmTimeMinutes = new UInt16DataField(true);
        private readonly UInt16DataField _minutesToday = new UInt16DataField(true);
        private readonly UInt16DataField _command = new UInt16DataField(true);
        private readonly UInt16DataField _channel = new UInt16DataField(true);
        private readonly UInt16DataField _rtcCalibration = new UInt16DataField(true);
        private readonly LongDataField _serialNumber = new LongDataField(Int32ByteOrder.MSBF);
        private readonly UInt16DataField _modbusTimeout = new UInt16DataField(true);
        private readonly UInt16DataField _scanRateTemp = new UInt16DataField(true);
        private readonly Int16DataField _timeZoneOffsetMinutes = new Int16DataField(true);
        private readonly ByteDataField _minutes = new ByteDataField();
        private readonly ByteDataField _seconds = new ByteDataField();
        private readonly ByteDataField _day = new ByteDataField();
        private readonly ByteDataField _hour = new ByteDataField();
        private readonly ByteDataField _year = new ByteDataField();
        private readonly ByteDataField _month = new ByteDataField();
        private readonly UInt16DataField _page = new UInt16DataField(true);

        /// <summary>
        /// Builds the field layout only. _transport stays null, so any member that calls the device
        /// throws until the other constructor is used.
        /// </summary>
        public GlobalInfo()
        {
            Name = "Global";
            // Order determines the layout, must be preserved throughout any updates
            Data = new List<IDataField>
            {
                _firmwareVersionMajor,
                _firmwareVersionMinor,
                _radioUsage,
                _oscFrequency,
                _firstOrderCoefficient,
                _sSlotTime,
                _nSlotTime,
                _configuration,
                _alarmTimeMinutes,
                _minutesToday,
                _command,
                _channel,
                _rtcCalibration,
                _serialNumber,
                _modbusTimeout, 
                _scanRateTemp,
                _timeZoneOffsetMinutes,
                _minutes,
                _seconds,
                _day,
                _hour,
                _year,
                _month,
                _page
            };
        }

        /// <summary>
        /// Accessor to 'read only' views of the register block
        /// </summary>
        public IEnumerable<IDataField> GlobalDataList
        {
            get { return Data; }
        }

        /// <summary>
        /// Determine the total storage size
        /// </summary>
        public uint LengthBytes()
        {
            // AsBytes sizes its buffer from this sum, so both must walk the same Data list.
            uint length = 0;
            foreach (IDataField field in Data)
            {
                length += field.Length;
            }
            return length;
        }

        private ushort Read(ushort registerAddress)
        {
            // The cast keeps only the low 16 bits of the register value.
            return (ushort)_transport().ReadSingleRegister(BusAddress, registerAddress, 3, 200);
        }

        /// <summary>
        /// Always request current Version
        /// </summary>
        /// <remarks>Version is needed to parse the real available registers</remarks>
        public string LiveVersion
        {
            get 
            {
                // Major and minor sit in consecutive registers 0x0E00 (3584) and 0x0E01 (3585),
                // just below the usage register at 3586.
                ushort registerAddress = (ushort)GlobalRegister.FirmwareVersionMajor;
                _firmwareVersionMajor.Value = Read(registerAddress++);
                _firmwareVersionMinor.Value = Read(registerAddress++);
                // The minor value is read and cached, but the returned string shows only the major
                // number.
                return Version;
            }
        }

        /// <summary>
        /// Firmware Digest 
        /// </summary>
        /// <returns>A serial number style string</returns>
        public string Version
        {
            get
            {
                // For example, major 12 gives "12".
                return string.Format("{0}", _firmwareVersionMajor.Value);
            }
        }

        /// <summary>
        /// Read the 'usage' register
        /// </summary>
        public UInt16 RadioUsage
        {
            get
            {
                _radioUsage.Value = (UInt16)_transport().ReadSingleRegister(BusAddress, 3586, 3, 500);
                return _radioUsage.Value;
            }
            set
            {
                // The write to 3586 is bracketed by page 0x6E0C before and page 0 after, the same
                // page value used before command and configuration writes.
                Page = 0x6E0C;
                _transport().WriteSingleRegister(BusAddress, 3586, (short)value, 3, 500);
                // The page is restored only after a five second wait.
                Thread.Sleep(5000);
                Page = 0x0000;
                // The result is discarded; the getter refreshes _radioUsage as a side effect.
                UInt16 usage = RadioUsage;
            }
        }

        /// <summary>
        /// The 'main' firmware image version, integer
        /// </summary>
        /// <returns>higher is later</returns>
        public uint FirmwareVersion()
        {
            return _firmwareVersionMajor.Value;
        }
        
        /// <summary>
        /// Direct send of instructions
        /// </summary>
        /// <param name="code">short integer code</param>
        public void SendCommand(short code)
        {
            // The current page is saved so it can be restored after the command, whereas
            // RadioUsage always restores page 0.
            UInt16 temp = Page;
            Page = 0x6E0C;
            _transport().WriteSingleRegister(BusAddress, (ushort)GlobalRegister.Command, code, 3, 500);
            Page = temp;
        }

        /// <summary>
        /// System Time Zone offset in minutes
        /// </summary>
        public short TimeZoneOffsetMinutes
        {
            get { return _timeZoneOffsetMinutes.Value; }
            set
            {
                // Negative offsets go out in two's complement, e.g. -300 as 0xFED4. The cache
                // changes only after the write returns.
                _transport().WriteSingleRegister(BusAddress, (ushort)GlobalRegister.TzOffset, (ushort)value);
                _timeZoneOffsetMinutes.Value = value;
            }
        }

        /// <summary>
        /// Clock in a WPNode
        /// </summary>
        public DateTime SystemTime
        {
            get
            {
                // Reads three registers starting at 3604 (0x0E14).
                ReadHoldingRegistersQuery query = new ReadHoldingRegistersQuery(BusAddress, (ushort)GlobalRegister.DateTimeSm, 3);
                SystemTimeResponse response = new SystemTimeResponse();
                _transport().SendAndReceive(query, response, 2, 2000);
                if (response.IsValid())
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.VerboseDebug, "GlobalInfo", string.Format("{0}", response.SystemTimeField.Value));
                    return response.SystemTimeField.Value;
                }
                else
                {
                    // An invalid reply throws with the response's error text rather than returning
                    // a default time.
                    throw new Exception(response.LastError);
                }
            }
            set
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.VerboseDebug, "GlobalInfo", string.Format("{0}", value));
                // The time written is one second later than the value given, e.g. 12:00:00 is sent
                // as 12:00:01.
                ModbusRtuWriteBlockQuery clockWriteRequest = new ModbusRtuWriteBlockQuery(BusAddress, (ushort)GlobalRegister.DateTimeSm, new CaltetixDateTimeField(value.AddSeconds(1)).AsBytes());
                SetDateTimeResponse clockWriteResponse = new SetDateTimeResponse();
                _transport().SendAndReceive(clockWriteRequest, clockWriteResponse, 3, 500);
            }
        }

        /// <summary>
        /// Config bit to enable console output
        /// </summary>
        public bool DebugEnabled
        {
            get
            {
                // The getter reads Configuration live from the device. The setter starts from the
                // cached word, changes only the debug level and writes the whole word back.
                return ConfigInfo.ConfigInfoFactory(FirmwareVersion(), Configuration).DebugLevel != 0;
            }
            set
            {
                ConfigInfo cfg = ConfigInfo.ConfigInfoFactory(FirmwareVersion(), _configuration.Value);
                // Enabling always sets level 1, while any nonzero level reads back as enabled.
                cfg.DebugLevel = value ? (uint)1 : 0;
                Configuration = cfg.Value;
            }
        }

        /// <summary>
        /// Calibration coefficient
        /// </summary>
        public UInt32 OscillatorFrequency
        {
            get { return _oscFrequency.Value; }
        }

        /// <summary>
        ///  Calibration value
        /// </summary>
        public double FirstOrderCoefficient
        {
            get { return _firstOrderCoefficient.Value; }
        }

        /// <summary>
        /// Main control register, holding many bit fields
        /// </summary>
        public UInt16 Configuration
        {
            get
            {
                _configuration.Value = (UInt16)_transport().ReadSingleRegister(BusAddress, (ushort)GlobalRegister.Config, 3, 500);
                return _configuration.Value;
            }
            set
            {
                // The page is switched to 0x6E0C before the write and left there afterwards.
                Page = 0x6E0C;
                _transport().WriteSingleRegister(BusAddress, (ushort)GlobalRegister.Config, (short)value, 3, 500);
                _configuration.Value = value;
            }
        }

        /// <summary>
        /// Sensor Channel being read
        /// </summary>
        public UInt16 Channel
        {
            get { return _channel.Value; }
        }

        /// <summary>
        /// RTC calibration, controls speed
        /// </summary>
        public UInt16 RTCCalibration
        {
            get { return _rtcCalibration.Value; }
            set
            {
                // Only the low byte is sent, e.g. 0x1234 goes out as 0x34; the cached value is not
                // updated.
                _transport().WriteSingleRegister(BusAddress, (ushort)GlobalRegister.RTCCal, (short)(value & 0x00FF), 3, 200);
            }
        }

        /// <summary>
        /// Main processor package serial number
        /// </summary>
        /// <returns>not a millennium band serial number</returns>
        public uint SerialNumber
        {
            get { return _serialNumber.Value; }
        }

        /// <summary>
        /// Can change modbus timeout
        /// </summary>
        public UInt16 ModbusTimeout
        {
            get { return _modbusTimeout.Value; }
            set
            {
                // This uses an explicit query and response pair instead of WriteSingleRegister,
                // and the cached value is left unchanged.
                ModbusRtuWriteSingleQuery query = new ModbusRtuWriteSingleQuery(BusAddress, (ushort)GlobalRegister.ModbusTimeout, (short)value);
                PresetSingleRegisterResponse response = new PresetSingleRegisterResponse();
                _transport().SendAndReceive(query, response, 3, 1000);
            }
        }

        /// <summary>
        /// Set the rate at which the device polls each sensor
        /// </summary>
        public UInt16 ScanRate
        {
            get { return _scanRateTemp.Value; }
            set
            {
                // Values above 32767 are sent as their bit pattern, e.g. 40000 as -25536.
                _transport().WriteSingleRegister(BusAddress, (ushort)GlobalRegister.ScanRateTemp, (short)value, 3, 500);
                _scanRateTemp.Value = value;
            }
        }

        /// <summary>
        /// The Alarm clock operating on the device
        /// </summary>
        public UInt16 AlarmTime
        {
            get { return _alarmTimeMinutes.Value; }
            set
            {
                _transport().WriteSingleRegister(BusAddress, (ushort)GlobalRegister.AlarmMinutes, (short)value, 3, 200);
            }
        }

        /// <summary>
        /// Send a slot time change to node
        /// </summary>
        public UInt16 NodeSlotTime
        {
            set
            {
                // Write-only. The cache is updated only after the write returns.
                DebugHelper.LogCommMessage(string.Format("writing slottime {0}", value));
                _transport().WriteSingleRegister(BusAddress, (ushort)GlobalRegister.Nslottime, (short)value, 3, 500);
                _nSlotTime.Value = value;
                // no delay, we are hoping this starts the next MAC operation in
                // a predictable way.
            }
        }

        /// <summary>
        /// Address in device storage memory
        /// </summary>
        /// <returns>value depends on firmware version</returns>
        public UInt16 Page
        {
            get
            {
                // Every read goes to the device and refreshes the cached page.
                _page.Value = (UInt16)_transport().ReadSingleRegister(BusAddress, (ushort)GlobalRegister.Page, 3, 500);
                DebugHelper.LogCommMessage(string.Format("reading page {0}", _page.Value));
                return _page.Value;
            }
            set
            {
                DebugHelper.LogCommMessage(string.Format("writing page {0}", value));
                _transport().WriteSingleRegister(BusAddress, (ushort)GlobalRegister.Page, (short)value, 3, 500);
                _page.Value = value;
                // no delay, we are hoping this starts the next MAC operation in
                // a predictable way.
            }
        }

        /// <summary>
        /// Read from the device storage area
        /// </summary>
        /// <returns>Byte code</returns>
        public override byte[] AsBytes()
        {
            // Pack advances the offset by each field's length, so fields are laid back to back in
            // Data order, filling the buffer exactly.
            byte[] array = new byte[LengthBytes()];
            uint offset = 0;
            foreach (IDataField field in Data)
            {
                field.Pack(array, ref offset);
            }
            return array;
        }

        /// <summary>
        /// Presentation
        /// </summary>
        public override string ToString()
        {
            StringBuilder o = new StringBuilder();
            // Uses the cached configuration, but SystemTime below reads the device and throws on a
            // bad reply, so ToString needs a working transport.
            ConfigInfo cfg = ConfigInfo.ConfigInfoFactory(this.FirmwareVersion(), _configuration.Value);
            o.AppendFormat("Version:     {0}\n", Version);
            o.AppendFormat("System Time: {0}\n", SystemTime);
            o.AppendFormat("MCLK:        {0}\n", OscillatorFrequency);
            o.AppendFormat("Coefficient: {0}\n", FirstOrderCoefficient);
            o.AppendFormat("sSlotTime:   {0}\n", _sSlotTime.Value);
            o.AppendFormat("nSlotTime:   {0}\n", _nSlotTime.Value);
            o.AppendFormat("Config:      {0}\n", cfg);
            o.AppendFormat("DebugLevel:  {0}\n", cfg.DebugLevel);
            o.AppendFormat("LPM Exit:    {0}\n", cfg.LPMExitCode);
            o.AppendFormat("Boost:       {0}\n", cfg.Boost);
            o.AppendFormat("Next Alarm:  {0}\n", _alarmTimeMinutes.Value);
            o.AppendFormat("Channel:     {0}\n", Channel);
            o.AppendFormat("RTCCal:      {0}\n", RTCCalibration);
            o.AppendFormat("SN:          {0}\n", SerialNumber);
            o.AppendFormat("ModbusTO:    {0}\n", ModbusTimeout);
            o.AppendFormat("ScanRateTemp:{0}\n", _scanRateTemp.Value);
            o.AppendFormat("tz min       {0}\n", _timeZoneOffsetMinutes.Value);
            o.AppendFormat("minutes:     {0}\n", _minutesToday.Value);
            o.AppendFormat("Page:        {0}\n", _page.Value);
            return o.ToString();
        }
    }
}
