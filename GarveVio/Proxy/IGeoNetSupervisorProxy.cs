/*
 * Extends the node proxy contract with supervisor-level network control: operating mode, radio
 * duty cycles for normal and deploy operation, deploy period, channel and settings. It also lists
 * the nodes on the network.
 */
using GarveVio.Proxy.StorageClasses;
using System.Collections.Generic;

namespace GarveVio.Proxy
{
	public interface IGeoNetSupervisorProxy : INodeProxy
	{
		short NumberOfDevices { get; }

		OperationalMode Mode { get; set; }

		NetworkDutyCycle RadioDutyCycleNormal { get; set; }

		NetworkDutyCycle RadioDutyCycleDeploy { get; set; }

		ushort GetChannelNumber();

		ushort DeployPeriodMinutes { get; set; }

		[System.Obsolete("GetNodeList is deprecated, please use GetAllNodeInfos() instead.")]
		List<NodeStatus> GetNodeList { get; }

		[System.Obsolete("GetNetworkStatus is deprecated, please use GetAllNodeInfos() instead.")]
		List<NodeStatus> GetNetworkStatus();

		[System.Obsolete("GetNetworkStatus is deprecated, please use GetAllNodeInfos() instead.")]
		List<NodeStatus> GetNetworkStatus(System.Action<double> func);

        /// <summary>
        /// Returns NodeInfo records, which the Obsolete attributes name as the replacement for the
        /// NodeStatus lists.
        /// </summary>
        List<NodeInfo> GetAllNodeInfos();

		NetworkSettings Settings { get; set; }
	}
}
