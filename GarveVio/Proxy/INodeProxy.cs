/*
 * Contract for working with one node. It covers connecting, airplane mode, the clock and timezone,
 * the scan interval, resetting memory and the error log. Stored data arrays can be located,
 * counted and read by array number or by date.
 */
using System;
using System.Collections.Generic;
using GarveVio.Proxy.StorageClasses;

namespace GarveVio.Proxy
{
	public interface INodeProxy
	{
		bool AirplaneMode { get; set; }

		uint SerialNumber { get; }

		string Version { get; }

		uint ScanIntervalMinutes { get; set; }

		uint ArrayNumber();

		uint FirstArrayNumberAvailable();

		System.DateTime GetNodeTimeUtc();

		void SetNetworkTime(string timezoneId);

		bool ResetMemory();

		/// <summary>
		/// Both overloads take the number of arrays first. The start is given either as an array
		/// number or as a time.
		/// </summary>
		List<PartialRawData> GetPartialRawDatas(uint arrayCount, uint startArrayNumber);

		List<PartialRawData> GetPartialRawDatas(uint arrayCount, System.DateTime startTime);

		ushort ErrorCount { get; }

		List<INodeError> GetErrors();

		bool ClearErrors();

		bool Connect();

		bool Disconnect();

		/// <summary>
		/// Counts arrays from a starting array number, while ArrayCountByDate counts from a date.
		/// </summary>
		uint ArrayCountByNumber(uint startArray);

		uint ArrayCountByDate(DateTime startDate);

        /// <summary>
        /// getting the array number from the date.
        /// </summary>
        uint GetArrayForDate(DateTime startDate);

        /// <summary>
        /// sets the readpointer to a specific array.
        /// </summary>
        bool SetReadPointer(uint arrayNumber);
    }
}
