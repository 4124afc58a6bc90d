/*
 * Collects the data points recorded for one series under its display descriptor and serial
 * numbers; Times builds a new set of the distinct point timestamps on every read.
 */
using System;
using System.Collections.Generic;
using Agent.Core.Misc;
using GarveVio.Api.SeriesDescriptors;

namespace GarveVio.Api.MultiChannelReadings
{
	public class DataSeries
	{
		public int Id;
		public uint NodeSerialNumber;
		public uint SensorSerialNumber;

		public SeriesDisplayDescription Descriptor;
		public List<DataPoint> History;

		public HashSet<DateTime> Times
		{
			get
			{
				HashSet<DateTime> hash = new HashSet<DateTime>();
				foreach (DataPoint dp in History)
				{
					hash.Add(dp.TimeStamp);
				}
				return hash;
			}
		}

		public DataSeries(SeriesDisplayDescription descriptor)
		{
			Descriptor = descriptor;
			History = new List<DataPoint>();
		}
	}
}
