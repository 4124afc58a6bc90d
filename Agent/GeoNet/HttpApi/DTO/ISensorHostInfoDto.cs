/*
 * A contract of settable properties that identify a host by a Guid and text fields, with a minimum
 * and maximum channel number.
 */
using System;

namespace Agent.GeoNet.HttpApi.DTO
{
	public interface ISensorHostInfoDto {
		Guid HostId { get; set; }

		string Name { get; set; }

		string SerialNumber { get; set; }

		string HostType { get; set; }

		string HostSubType { get; set; }

		string DeviceType { get; set; }

		string TemplateName { get; set; }

		string Model { get; set; }

		int MinChannel { get; set; }

		int MaxChannel { get; set; }
	}
}
