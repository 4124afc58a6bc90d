/*
 * Groups per-channel partial samples into full readings keyed by sample time, and merges such
 * readings. AggregatePartialDatas builds readings from scratch. MergeFullDataReadings combines two
 * reading sets, and AddToExistingFullDataReadings folds new partials into existing readings; both
 * first gather distinct serial numbers through GetSerialNumbers and reject input with more than
 * one. Readings are matched by Time and channels within a reading by Code, and on a clash the
 * earlier entry is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Agent.Common.Collections;
using GarveVio.Proxy.StorageClasses;

namespace Agent.GeoNet
{
    public static class GeoNetMultiChannelReadingAggregator
    {
        public static IEnumerable<GeoNetFullDataReading> AggregatePartialDatas(IEnumerable<PartialRawData> datas)
        {
            var times = new List<DateTime>();
            var result = new List<GeoNetFullDataReading>();

            // Ordering by Code puts each reading's RawDatas in channel order; the query is
            // deferred and runs again on each later enumeration.
            datas = datas.OrderBy(o => o.Code);

            // The All check over times lets only the first partial of each sample time create a
            // reading.
            foreach (var data in datas.Where(data => times.All(o => o != data.SampleTime)))
            {
                times.Add(data.SampleTime);
                result.Add(new GeoNetFullDataReading(data));
            }

            foreach (var reading in result)
            {
                reading.RawDatas.AddRange(datas.Where(data => data.SampleTime == reading.Time).ToList());
            }

            return result;
        }

        static bool AllDataFromSingleHost(IEnumerable<GeoNetFullDataReading> r1, IEnumerable<GeoNetFullDataReading> r2)
        {
            // The result is true when at most one distinct serial number is found, including when
            // both inputs are empty.
            var serialNumbers = new List<uint>();

            GetSerialNumbers(serialNumbers, r1);
            GetSerialNumbers(serialNumbers, r2);

            if (serialNumbers.Count > 1)
                return false;

            return true;
        }

        public static IEnumerable<GeoNetFullDataReading> MergeFullDataReadings(IEnumerable<GeoNetFullDataReading> readings1, IEnumerable<GeoNetFullDataReading> readings2)
        {
            var r1 = readings1 as GeoNetFullDataReading[] ?? readings1.ToArray();
            var r2 = readings2 as GeoNetFullDataReading[] ?? readings2.ToArray();

            if (!AllDataFromSingleHost(r1, r2))
                throw new ArgumentException("all readings must be from the same logger (serial number)");

            var readings = new List<GeoNetFullDataReading>(r1);

            readings.AddRange(r2);

            // The comparer hashes every reading to 1 and compares only Time, so the first reading
            // per time is kept, and that is the one from readings1 when both sets have that time.
            readings =
                readings.Distinct(new CustomComparer<GeoNetFullDataReading>((x, y) => x.Time == y.Time, o => 1))
                        .ToList();

            foreach (var reading in readings)
            {
                if (r1.Any(o => o.Time == reading.Time))
                {
                    reading.RawDatas.AddRange(r1.First(o => o.Time == reading.Time).RawDatas);
                }
                if (r2.Any(o => o.Time == reading.Time))
                {
                    reading.RawDatas.AddRange(r2.First(o => o.Time == reading.Time).RawDatas);
                }
                // The first partial per Code is kept, so readings1 channels win; for example,
                // codes A,B from readings1 and B,C from readings2 give A,B,C.
                reading.RawDatas =
                    reading.RawDatas.Distinct(new CustomComparer<PartialRawData>((x, y) => x.Code == y.Code, o => 1))
                           .ToList();
            }

            return readings;
        }

        public static IEnumerable<GeoNetFullDataReading> AddToExistingFullDataReadings(IEnumerable<GeoNetFullDataReading> fullReadings, IEnumerable<PartialRawData> datas)
        {
            // The list is new, but it holds the same reading objects, and those are changed in
            // place.
            var result = fullReadings.ToList();

            var partials = datas as PartialRawData[] ?? datas.ToArray();

            var serialNumbers = new List<uint>();

            GetSerialNumbers(serialNumbers, result);
            GetSerialNumbers(serialNumbers, partials);

            if (serialNumbers.Count > 1)
                throw new ArgumentException("all readings must be from the same logger (serial number)");

            foreach (var data in partials)
            {
                if (!result.Any(o => o.Time == data.SampleTime))
                {
                    result.Add(new GeoNetFullDataReading(data));
                }
            }

            foreach (var data in partials)
            {
                // First cannot fail here because the loop above created a reading for every sample
                // time in partials.
                var readings = result.First(o => o.Time == data.SampleTime);

                // A partial whose Code is already in the reading is skipped, so existing channels
                // are kept.
                if (!readings.RawDatas.Any(n => n.Code == data.Code))
                {
                    readings.RawDatas.Add(data);
                }
            }

            return result;
        }

        /// <summary>
        /// Only serial numbers not already in the list are appended, so the list acts as a set
        /// shared across calls.
        /// </summary>
        static void GetSerialNumbers(List<uint> serialNumbers, IEnumerable<PartialRawData> partialReadings)
        {
            foreach (var partialReading in partialReadings.Where(reading => serialNumbers.All(o => o != reading.SerialNumber)))
            {
                serialNumbers.Add(partialReading.SerialNumber);
            }
        }

        static void GetSerialNumbers(List<uint> serialNumbers, IEnumerable<GeoNetFullDataReading> fullReadings)
        {
            foreach (var fullReading in fullReadings.Where(reading => serialNumbers.All(o => o != reading.SerialNumber)))
            {
                serialNumbers.Add(fullReading.SerialNumber);
            }
        }
    }
}
