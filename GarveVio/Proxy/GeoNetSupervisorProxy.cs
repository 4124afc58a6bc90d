/*
 * Talks to a wireless network supervisor through the base class's transport. It reads each node's
 * information block into NodeStatus or NodeInfo lists, and it reads and writes network settings
 * (operational mode, radio duty cycles, deployment period) that live in device registers and
 * MetaData. GetNetworkStatus refreshes the shared GetNodeList under SyncLock and then adds an
 * entry for the supervisor itself; a progress callback reaches RefreshDeviceList through
 * ProgressFunc. The Settings property gathers the individual getters into a NetworkSettings
 * snapshot, and its setter pushes the supplied fields back through the validating setters.
 * NetworkDutyCycle holds one on/off pair, and NetworkSettings is the plain container exchanged
 * with callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarveVio.Proxy.Messages;
using GarveVio.Proxy.StorageClasses;
using GarveVio.Proxy.Transport;
using Modbus;
using Newtonsoft.Json;

namespace GarveVio.Proxy
{
    public class GeoNetSupervisorProxy
        : NodeProxyBase, IGeoNetSupervisorProxy
    {
        /// <summary>
        /// Accepted ranges, in seconds, for both radio duty-cycle setters; a value outside them
        /// makes the setter return without writing anything.
        /// </summary>
        public const double MaxRadioOnTime    =  30.0;
        public const double MinRadioOnTime    =   0.5;
        public const double MaxRadioOffTime   = 800.0;
        public const double MinRadioOffTime   =   1.0;

        /// <summary>
        /// Shared result list: RefreshDeviceList clears and refills it, ReadDeviceInfo checks it
        /// for duplicate serial numbers, and GetNetworkStatus returns this same instance, so a
        /// later refresh changes a list a caller still holds.
        /// </summary>
        public List<NodeStatus> GetNodeList { get; } = new List<NodeStatus>();

        public GeoNetSupervisorProxy(string address)
            : base(address) { }

        public GeoNetSupervisorProxy(string address, uint serialNumber )
            : base(address, serialNumber) { }

        public GeoNetSupervisorProxy(WirelessNetworkTransport transport)
            : base(transport)
        {
            // Reads the serial number once during construction; any exception is caught and
            // discarded, so construction never fails on it.
            try
            {
                var _ = GlobalData.SerialNumber;
            }
            catch ( Exception ex )
            {
                var _ = ex.Message;
            }
        }

        private NetInfo _netInfo;
        public NetInfo NetData
        {
            // Created on first use and cached; the Mode setter clears the cache so the next read
            // builds a fresh NetInfo.
            get { return _netInfo ?? (_netInfo = new NetInfo(GetCurrentTransport, 1)); }
        }

        public short NumberOfDevices { get { return (short)NetData.NodeCount; } }

        void RefreshDeviceList()
        {
            var location = new NodeInfoLocation(0);
            GetNodeList.Clear();
            if (NumberOfDevices == 0)
                return;

            // NumberOfDevices is evaluated through NetData on every loop test.
            for (location.Index = 0; location.Index < NumberOfDevices; location.Index++)
            {
                var entry = ReadDeviceInfo(location);
                if (entry != null)
                {
                    GetNodeList.Add(entry);
                    // Progress is the fraction of indexes already passed, e.g. index 2 of 4
                    // reports 0.5, so the last entry reports 3/4 rather than 1.0; indexes that
                    // yield null report nothing.
                    if (ProgressFunc != null)
                        ProgressFunc((double)location.Index / NumberOfDevices);
                }
            }
        }

        NodeStatus ReadDeviceInfo(NodeInfoLocation location)
        {
            // The query targets the node's register block as computed by
            // NodeInfoLocation.RegisterAddress.
            var query = new NodeInfoQuery(1, location.RegisterAddress);
            var response = new NodeInfoResponse(new NodeInfo());
            try
            {
                Transport.SendAndReceive(query, response, 3, 2000);
                // ReSharper disable once InvertIf
                if ( !response.IsValid() )
                {
                    Console.WriteLine("bad response");
                    return null;
                }
                // An entry whose serial number is already in GetNodeList falls through and returns
                // null, so a node seen at two indexes is listed once.
                if (!GetNodeList.Select(id => id.SerialNumber).Any(id => id == response.NodeInformation.SerialNumber))
                {
                    // NodeID is filled with the serial number; InfoLocation gets its own
                    // NodeInfoLocation because the caller keeps incrementing the Index of the
                    // object it passed in.
                    return new NodeStatus
                           {
                               NodeID           = response.NodeInformation.SerialNumber,
                               SerialNumber     = response.NodeInformation.SerialNumber,
                               SignalStrength   = (byte)response.NodeInformation.SignalStrength,
                               BatteryVoltage   = response.NodeInformation.BatteryVolts,
                               Temperature      = response.NodeInformation.NodeTemp,
                               InfoLocation     = new NodeInfoLocation(location.Index),
                               CollectionTime   = response.NodeInformation.Time,
                               ConfigInfo       = ConfigInfo.ConfigInfoFactory(response.NodeInformation.Version, response.NodeInformation.Configuration),
                           };
                }
            }
            catch ( Exception ex )
            {
                // Transport and parsing exceptions are logged to the console and turned into a
                // null result, so one failing node does not stop the refresh loop.
                Console.WriteLine(ex);
            }
            return null;
        }

        public OperationalMode Mode
        {
            get
            {
                // Version must parse as an integer, or int.Parse throws; versions 789 and later
                // read the mode from the radio control register.
                var ver = int.Parse(Version);
                // operational mode is in the RadioOptions as of version 789
                if ( ver >= 789 )
                {
                    var value = (ushort)Transport.ReadSingleRegister(1, (ushort)NetInfoRegister.RadioTypeAndControl, 1, 100);
                    var ro = new RadioOptions(value);
                    // Transitional states are reported as the state they lead to, e.g. ToDeploy
                    // reads as Deploy.
                    switch ( ro.Mode )
                    {
                    case OperationalMode.Deploy:
                    case OperationalMode.ToDeploy:
                        return OperationalMode.Deploy;

                    case OperationalMode.Normal:
                    case OperationalMode.ToNormal:
                        return OperationalMode.Normal;

                    default:
                        return OperationalMode.Unknown;
                    }
                }
                // old code
                ushort address;
                // Earlier versions keep the mode in a register whose address depends on the exact
                // version; any other version reports Unknown without touching the device.
                switch ( ver )
                {
                case 786:
                case 787:
                    address = 8265;
                    break;
                case 788:
                    address = 8305;
                    break;
                default:
                    return OperationalMode.Unknown;
                }
                try
                {
                    // The raw register value is cast straight to the enum; a read failure reports
                    // Unknown instead of throwing.
                    return (OperationalMode)Transport.ReadSingleRegister(1, address, 1, 100);
                }
                catch
                {
                    return OperationalMode.Unknown;
                }
            }
            set
            {
                var ver = int.Parse(Version);
                // operational mode is in the RadioOptions as of version 789
                if ( ver >= 789 )
                {
                    var regValue = (ushort)Transport.ReadSingleRegister(1, (ushort)NetInfoRegister.RadioTypeAndControl, 1, 100);
                    var ro = new RadioOptions(regValue);
                    // The Mode getter reads the register again, and nothing is written when the
                    // device already reports the requested mode; any value other than Normal
                    // clears ModeNormal.
                    if ( Mode == value )
                        return;
                    ro.ModeNormal = value == OperationalMode.Normal;
                    // Refresh is set along with the mode bit before the whole options word is
                    // written back inside WriteProtectedMemory.
                    ro.Refresh = true;
                    WriteProtectedMemory(() => Transport.WriteSingleRegister(1, (ushort)NetInfoRegister.RadioTypeAndControl, ro.Value));
                    _netInfo = null;       // if we change the network mode we need to re-read the network status from Information page #0
                    return;
                }
                // old code
                switch ( value )
                {
                // Older versions switch mode by sending a command code through GlobalData; only
                // Normal and Deploy are accepted, and anything else throws ArgumentException.
                case OperationalMode.Normal:
                    GlobalData.SendCommand(4104);
                    break;
                case OperationalMode.Deploy:
                    // put into deploy mode
                    GlobalData.SendCommand(8201);
                    break;
                default:
                    throw new ArgumentException("Unknown mode");
                }
            }
        }

        public NetworkDutyCycle RadioDutyCycleNormal
        {
            // On time is stored in milliseconds and off time in hundredths of a second, e.g. 1.3 s
            // on and 179.5 s off are stored as 1300 and 17950.
            get { return new NetworkDutyCycle(MetaData.NormalOnTime/1000.0, MetaData.NormalOffTime/100.0); }
            set
            {
                // Out-of-range values are ignored silently rather than rejected with an exception.
                if ( value.OnTimeSeconds  > MaxRadioOnTime || value.OnTimeSeconds  < MinRadioOnTime )
                    return;
                if ( value.OffTimeSeconds > MaxRadioOffTime || value.OffTimeSeconds < MinRadioOffTime )
                    return;
                WriteProtectedMemory( ()=>
                                      {
                                          // The casts truncate toward zero; an off time above
                                          // 655.35 s does not fit in the register and is held at
                                          // its largest value.
                                          MetaData.NormalOnTime  = (ushort) (value.OnTimeSeconds*1000.0);
                                          MetaData.NormalOffTime = (ushort) Math.Min(value.OffTimeSeconds*100.0, ushort.MaxValue);
                                      } );
            }
        }

        public NetworkDutyCycle RadioDutyCycleDeploy
        {
            // Uses the same units as the normal cycle: milliseconds for on time and hundredths of
            // a second for off time.
            get { return new NetworkDutyCycle(MetaData.DeployOnTime/1000.0, MetaData.DeployOffTime/100.0); }
            set
            {
                if ( value.OnTimeSeconds  > MaxRadioOnTime || value.OnTimeSeconds  < MinRadioOnTime )
                    return;
                if ( value.OffTimeSeconds > MaxRadioOffTime || value.OffTimeSeconds < MinRadioOffTime )
                    return;
                WriteProtectedMemory( ()=>
                                      {
                                          // Same scaling, truncation and clamping as the normal
                                          // cycle, e.g. 9.5 s off becomes 950.
                                          MetaData.DeployOnTime  = (ushort) (value.OnTimeSeconds*1000.0);
                                          MetaData.DeployOffTime = (ushort) Math.Min(value.OffTimeSeconds*100.0, ushort.MaxValue);
                                      } );
            }
        }

        public ushort GetChannelNumber()
        {
            return GlobalData.Channel;
        }

        public ushort DeployPeriodMinutes
        {
            // Integer division drops leftover seconds, e.g. 3630 s reads as 60 minutes.
            get { return (ushort)(MetaData.DeployPeriodSeconds / 60); }
            set
            {
                // Unlike the duty-cycle setters, a period below 5 minutes or above MaxDeployPeriod
                // throws instead of being ignored.
                if ( value < 5u || value > MaxDeployPeriod )
                    throw new ArgumentOutOfRangeException("value",
                        string.Format("Deployment period must be >= {0}", 5u) +
                        string.Format(" and <= {0} minutes", MaxDeployPeriod));
                WriteProtectedMemory( () =>
                                      {
                                          // The period is written in seconds both to the timeout
                                          // register and to MetaData, e.g. 60 minutes becomes
                                          // 3600.
                                          Transport.WriteSingleRegister(1, (ushort)TableAddresses.TimeoutR, (short)(value * 60), 3, 200);
                                          MetaData.DeployPeriodSeconds = (ushort)(value * 60);
                                      });
            }
        }

        public List<NodeStatus> GetNetworkStatus(Action<double> progress)
        {
            lock ( SyncLock )
            {
                // ProgressFunc is set only for the duration of this call and cleared afterwards,
                // so plain GetNetworkStatus calls report no progress.
                ProgressFunc = progress;
            }
            var result = GetNetworkStatus();
            lock ( SyncLock )
            {
                ProgressFunc = null;
            }
            return result;
        }

        public List<NodeStatus> GetNetworkStatus()
        {
            lock ( SyncLock )
            {
                // Holding SyncLock across the refresh and the append keeps other SyncLock holders
                // from refilling GetNodeList midway.
                RefreshDeviceList();
                var result = GetNodeList;
                var data = CurrentData;
                var serial = GlobalData.SerialNumber;
                var supervisorStatus = new NodeStatus
                                       {
                                           SerialNumber     = serial,
                                           IsNetworkSupervisor = true,
                                           NodeID           = serial,
                                           BatteryVoltage   = data.BatteryVoltage,
                                           Temperature      = data.NodeTemp,
                                           SignalStrength   = (byte)data.SignalStrength,
                                       };
                // The supervisor's own entry is added after the nodes, so it comes last, with
                // IsNetworkSupervisor set and readings taken from CurrentData rather than from a
                // node block.
                result.Add(supervisorStatus);
                return result;
            }
        }

        NodeInfo ReadNodeInfo(NodeInfoLocation location)
        {
            var query = new NodeInfoQuery(1, location.RegisterAddress);
            var response = new NodeInfoResponse(new NodeInfo());
            // Unlike ReadDeviceInfo, this lets transport exceptions reach the caller and does not
            // filter out duplicates.
            Transport.SendAndReceive(query, response, 3, 2000);
            return response.IsValid() ? response.NodeInformation : null;
        }

        public List<NodeInfo> GetAllNodeInfos()
        {
            var location = new NodeInfoLocation(0);
            var result = new List<NodeInfo>();
            for ( location.Index = 0; location.Index < NumberOfDevices; location.Index++ )
            {
                var info = ReadNodeInfo(location);
                // The first invalid block ends the scan; later indexes are not tried.
                if ( info == null )
                    break;
                result.Add(info);
            }

            if ( result.Count != 0 )
                return result;

            // When no node block reads back, the fallback tries stored array entries from the
            // highest index downward, at most 20 attempts, e.g. a count of 3 tries 2, 1 and 0; the
            // first entry whose first partial record unpacks becomes the single result, and if
            // none does the list is empty.
            var arrayCount = (int)ArrayCountByNumber(0);
            var testInfo = new NodeInfo();
            var tryCounter = 0;
            while ( --arrayCount >= 0 && tryCounter++ < 20 )
            {
                var partialDatas = GetPartialRawDatas(1, (uint)arrayCount);
                try
                {
                    testInfo.UnPackWithPartialData(partialDatas[0]);
                }
                catch
                {
                    // A failed unpack moves on to the next lower array index.
                    continue;
                }
                result.Add(testInfo);
                break;
            }
            return result;
        }

        public NetworkSettings Settings
        {
            get
            {
                // Builds a fresh snapshot from the individual getters on every read; changes to
                // the returned object are not written back until it is assigned to Settings.
                return new NetworkSettings
                       {
                           ScanRate                 = ScanIntervalMinutes,
                           DeploymentTimeout        = DeployPeriodMinutes,
                           Channel                  = GetChannelNumber(),
                           NormalNetworkDutySetting = RadioDutyCycleNormal,
                           DeployNetworkDutySetting = RadioDutyCycleDeploy,
                           Mode                     = Mode,
                           UtcOffsetMinutes         = GlobalData.TimeZoneOffsetMinutes
                       };
            }
            set
            {
                // A null ScanRate or DeploymentTimeout leaves that setting unchanged; an
                // out-of-range deployment period throws here, before the duty cycles, UTC offset
                // and mode are applied.
                if ( value.ScanRate.HasValue )
                    ScanIntervalMinutes = value.ScanRate.Value;
                if ( value.DeploymentTimeout.HasValue )
                    DeployPeriodMinutes = (ushort)value.DeploymentTimeout.Value;
                if ( value.NormalNetworkDutySetting != null )
                {
                    RadioDutyCycleNormal = value.NormalNetworkDutySetting;
                    // When only the normal cycle is supplied, the deploy cycle is derived from its
                    // on time and an 8.7 s off time, e.g. normal 2.0/120 gives deploy 2.0/8.7.
                    RadioDutyCycleDeploy = value.DeployNetworkDutySetting ?? new NetworkDutyCycle(value.NormalNetworkDutySetting.OnTimeSeconds, 8.7);
                }
                else if ( value.DeployNetworkDutySetting != null )
                    RadioDutyCycleDeploy = value.DeployNetworkDutySetting;
                // UTC offset and mode have no null check, so they are always taken from the
                // supplied settings.
                GlobalData.TimeZoneOffsetMinutes = value.UtcOffsetMinutes;
                // Mode is applied last; on newer versions a change also clears the cached NetInfo.
                Mode = value.Mode;
            }
        }
    }

    /// <summary>
    /// Holds one radio on/off pair in seconds; this class does no range checking, which is left to
    /// the proxy setters.
    /// </summary>
    public class NetworkDutyCycle
    {
        public const double DefaultDeployOnTimeSeconds  =   1.3;
        public const double DefaultDeployOffTimeSeconds =   9.5;
        public const double DefaultNormalOnTimeSeconds  =   1.3;
        public const double DefaultNormalOffTimeSeconds = 179.5;

        /// <summary>
        /// Reference limits that scale the result of DutyCycleAsAPercent.
        /// </summary>
        public readonly double MinOnTimeSeconds  =   1.3;
        public readonly double MaxOnTimeSeconds  =  30.0;
        public readonly double MaxOffTimeSeconds = 870.0;
        public readonly double MinOffTimeSeconds =  30.0;

        public double OnTimeSeconds { get; set; } = DefaultNormalOnTimeSeconds;
        public double OffTimeSeconds { get; set; } = 60.0;

        public NetworkDutyCycle(double onTime, double offTime)
        {
            OnTimeSeconds = onTime;
            OffTimeSeconds = offTime;
        }
        public void SetOnTimeIfGreater(double newOnTime)
        {
            if ( newOnTime > OnTimeSeconds )
                OnTimeSeconds = newOnTime;
        }

        /// <summary>
        /// Maps the raw on fraction onto a scale where the minimum on time with the maximum off
        /// time gives 0, and the maximum on with the minimum off gives about 99.7; for 1.3/179.5,
        /// 1.3/180.8 = 0.00719 minus 1.3/871.3 = 0.00149, divided by 30/60 = 0.5, times 100 gives
        /// about 1.14; on and off both zero yields NaN.
        /// </summary>
        public double DutyCycleAsAPercent()
        {
            var percentIntersection = MinOnTimeSeconds/(MinOnTimeSeconds+MaxOffTimeSeconds);
            var percentUnion = MaxOnTimeSeconds/(MaxOnTimeSeconds+MinOffTimeSeconds);
            return (OnTimeSeconds / (OnTimeSeconds + OffTimeSeconds)-percentIntersection)/percentUnion*100.0;
        }
        /// <summary>
        /// Formats with two decimals and appends the scaled value from DutyCycleAsAPercent.
        /// </summary>
        public override string ToString()
        {
            var result = new System.Text.StringBuilder("NetworkDutyCycle\n");
            result.AppendLine(string.Format("On  Time :{0:F2} s", OnTimeSeconds));
            result.AppendLine(string.Format("Off Time :{0:F2} s", OffTimeSeconds));
            result.AppendLine(string.Format("Duty     :{0:F2} %", DutyCycleAsAPercent()));
            return result.ToString();
        }

    }

    /// <summary>
    /// Settings container exchanged with the proxy's Settings property; a null ScanRate or
    /// DeploymentTimeout tells the proxy setter to leave that value unchanged.
    /// </summary>
    public class NetworkSettings
    {
        private const uint DefaultScanRate              = 10;           // 10 minutes
        private const uint DefaultDeployTimeout         = 60;           // 60 minutes
        private const uint DefaultMinOffTimeSeconds     = 180;          // 3 minutes

        private const ushort   DefaultSupervisorSlotTime = 150;         // Slot time for supervisors in mS
        private const ushort   DefaultNodeSlotTime       =  50;         // Slot time for nodes in mS

        public bool DisplayNetworkControls;
        public OperationalMode Mode;
        public ushort Channel;

        public NetworkDutyCycle NormalNetworkDutySetting { get; set; } = new NetworkDutyCycle(NetworkDutyCycle.DefaultNormalOnTimeSeconds, NetworkDutyCycle.DefaultNormalOffTimeSeconds);

        public NetworkDutyCycle DeployNetworkDutySetting { get; set; } = new NetworkDutyCycle(NetworkDutyCycle.DefaultDeployOnTimeSeconds, NetworkDutyCycle.DefaultDeployOffTimeSeconds);

        public uint? ScanRate { get; set; } = DefaultScanRate;
        public uint? DeploymentTimeout { get; set; } = DefaultDeployTimeout;
        public uint? MinOffTimeSeconds { get; set; } = DefaultMinOffTimeSeconds;
        public short UtcOffsetMinutes { get; set; } = 0;

        public ushort SupervisorSlotTime_mS { get; set; } = DefaultSupervisorSlotTime;
        public ushort NodeSlotTime_mS { get; set; } = DefaultNodeSlotTime;

        public override string ToString()
        {
            var result = new System.Text.StringBuilder("Network Settings\n");      // ReSharper disable LocalizableElement
            result.AppendLine("---------------------");
            result.AppendLine(string.Format("Scan Rate    = {0}", ScanRate));
            result.AppendLine(string.Format("Deploy Time  = {0}", DeploymentTimeout));
            result.AppendLine(string.Format("Min Off Time  = {0}", MinOffTimeSeconds));
            result.AppendLine(string.Format("Channel      = {0}", Channel));
            result.AppendLine("Net Mode     = " + Mode);
            result.AppendLine(string.Format("UtcOffMin    = {0}", UtcOffsetMinutes));
            // Each duty cycle adds its own multi-line ToString block.
            result.Append(NormalNetworkDutySetting);
            result.Append(DeployNetworkDutySetting);
            return result.ToString();
            // ReSharper restore LocalizableElement
        }

        /// <summary>
        /// A copy that shares nothing with this one.
        /// </summary>
        public NetworkSettings Clone()
        {
            // MemberwiseClone copies fields by value but would share the duty-cycle objects and
            // the scan-rate array, so those three are replaced with new instances; null members
            // stay null.
            var copy = (NetworkSettings)MemberwiseClone();
            if (NormalNetworkDutySetting != null)
                copy.NormalNetworkDutySetting = new NetworkDutyCycle(NormalNetworkDutySetting.OnTimeSeconds, NormalNetworkDutySetting.OffTimeSeconds);
            if (DeployNetworkDutySetting != null)
                copy.DeployNetworkDutySetting = new NetworkDutyCycle(DeployNetworkDutySetting.OnTimeSeconds, DeployNetworkDutySetting.OffTimeSeconds);
            copy.validScanRates = (short[])validScanRates?.Clone();
            return copy;
        }

        /// <summary>
        /// Permitted scan intervals in minutes, from 10 minutes up to 24 hours.
        /// </summary>
        public short[] validScanRates = new short[]
                                        {
                                            10, 12, 15, 20, 30, 60, 2 * 60, 3 * 60, 4 * 60, 6 * 60, 8 * 60, 12 * 60,
                                            24 * 60
                                        };
    }
}
