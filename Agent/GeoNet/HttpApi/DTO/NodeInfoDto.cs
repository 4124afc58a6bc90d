/*
 * Exchanges sensor host details with the API and converts them back to GeoNetSensorHostInfo. The
 * constructor copies a host and derives IsDirectConnected. ToGeoNetSensorHostInfo builds the
 * reverse, but with ProjectId null and HostType forced to General, and it does not copy
 * AirplaneMode, LiveInfoRetrieved or IsDirectConnected. DeviceTypeAsEnum parses the DeviceType
 * string and IsLC2 relies on it, so both throw on an unrecognised type name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using GarveVio.Api;
using GarveVio.Proxy;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class NodeInfoDto : ISensorHostInfoDto 
    {
	    public NodeInfoDto()
	    {
	    }

	    public NodeInfoDto(GeoNetSensorHostInfo info)
	    {
		    HostId = info.HostId;
		    NetworkId = info.NetworkId;
		    Name = info.Name;
		    // SerialNumber is stored as text, and the IsDirectConnected line below compares that
		    // text with HostSubType, so this assignment has to come first.
		    SerialNumber = info.SerialNumber.ToString();
			IsNetworkSupervisor = info.IsNetworkSupervisor;
		    HostType = info.HostType;
		    HostSubType = info.HostSubType;
		    DeviceType = info.DeviceType;
		    TemplateName = info.TemplateName;
			// A host counts as directly connected when its HostSubType string equals its own
			// serial number text and it is not the supervisor. For example, serial "1234" with
			// HostSubType "1234" gives true; a supervisor never does.
			IsDirectConnected = this.SerialNumber == info.HostSubType && !info.IsNetworkSupervisor;
			AirplaneMode = info.AirplaneMode;
		    LiveInfoRetrieved = info.LiveInfoRetrieved;
		    Model = info.Model;
		    MinChannel = info.MinChannel;
		    MaxChannel = info.MaxChannel;
	    }

		public bool AirplaneMode { get; set; }
		public bool LiveInfoRetrieved { get; set; }

		public bool IsDirectConnected { get; set; }

	    public GeoNetSensorHostInfo ToGeoNetSensorHostInfo()
	    {
		    return new GeoNetSensorHostInfo
		    {
				ProjectId = null, 
			    IsNetworkSupervisor = IsNetworkSupervisor, 
			    HostId = HostId,
			    NetworkId = NetworkId,
			    Name = Name,
			    SerialNumber = SerialNumber,
			    HostType = Agent.Core.SensorNetworks.HostType.General.ToString(),
			    HostSubType = HostSubType,
			    DeviceType = DeviceType,
			    TemplateName = TemplateName,
			    Model = Model,
			    MinChannel = MinChannel,
			    MaxChannel = MaxChannel,
		    };
	    }

	    /// <summary>
	    /// Enum.TryParse here is case-sensitive and also accepts numeric strings, even ones no
	    /// member defines. A null or unknown name throws ApplicationException, naming the host.
	    /// </summary>
	    public DeviceType DeviceTypeAsEnum()
	    {
		    DeviceType type;
		    if (Enum.TryParse(DeviceType, out type))
		    {
			    return type;
		    }

		    throw new ApplicationException("Host '" + Name + "' has unknown device type '" + DeviceType + "'");
	    }

	    /// <summary>
	    /// Computed on each read, so it throws like DeviceTypeAsEnum for an unparseable DeviceType;
	    /// it is true only for LC2_1, LC2_4 and LC2_3_20.
	    /// </summary>
	    public bool IsLC2
	    {
		    get
		    {
			    var type = DeviceTypeAsEnum();
			    return type == Agent.Core.SensorNetworks.DeviceType.LC2_1 ||
			           type == Agent.Core.SensorNetworks.DeviceType.LC2_4 ||
			           type == Agent.Core.SensorNetworks.DeviceType.LC2_3_20;
		    }
	    }

		#region Properties
	    
		public bool IsNetworkSupervisor { get; set; }
		[Required]
		public Guid HostId { get; set; }

		[Required]
		public Guid NetworkId { get; set; }

		public string Name { get; set; }

		[Required]
		public string SerialNumber { get; set; }

		[Required]
		public string HostType { get; set; }

		[Required]
		public string HostSubType { get; set; }

		[Required]
		public string DeviceType { get; set; }
		
	    public string TemplateName { get; set; }

	    public string Model { get; set; }

	    public int MinChannel { get; set; }
	    public int MaxChannel { get; set; }

	    #endregion
    }
}
