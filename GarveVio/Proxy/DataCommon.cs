using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agent.Core.Logging;
using GarveVio.Proxy.StorageClasses;
using GarveVio.Proxy.Transport;

namespace GarveVio.Proxy
{
    /// <summary>
    /// Codes of the partial data records.
    /// </summary>
    public enum PacketType
    {
        /// <summary>
        /// The base array a node sends with each scan (NodeInfo's payload); the only record that
        /// carries the node's firmware version.
        /// </summary>
        BatchEntry = 0xD0
    }

    /// <summary>
    /// Data arrays as the supervisor keeps them: 32-byte PartialRawData records, 16 registers each,
    /// in a ring of extended registers from ExtRegister.FirstDataArray to ExtRegister.LastDataArray.
    /// The same records are what memory files hold.
    /// </summary>
    public static class DataCommon
    {
        public const uint ArrayBytes = 32;
        public const uint ArrayRegisters = ArrayBytes / 2;

        /// <summary>
        /// Number of arrays the ring holds.
        /// </summary>
        public const uint RingArrays = (uint)((ExtRegister.LastDataArray - ExtRegister.FirstDataArray + 1) / ArrayRegisters);

        /// <summary>
        /// Moves an extended register address by whole arrays (back for a negative count), wrapping
        /// within the ring.
        /// </summary>
        public static void ModifyAddress(ref uint address, int arrayCount)
        {
            long index = (address - (long)ExtRegister.FirstDataArray) / ArrayRegisters + arrayCount;
            index %= RingArrays;
            if (index < 0)
                index += RingArrays;
            address = (uint)((long)ExtRegister.FirstDataArray + index * ArrayRegisters);
        }

        public static void IncrementArrayNumber(ref uint arrayNumber, int count)
        {
            arrayNumber += (uint)count;
        }

        /// <summary>
        /// Reads length bytes from offset; fewer at the end of the file.
        /// </summary>
        public static byte[] ReadDataBlockFromFile(string path, int offset, uint length)
        {
            using (var file = File.OpenRead(path))
            {
                file.Seek(offset, SeekOrigin.Begin);
                var block = new byte[Math.Max(0, Math.Min(length, file.Length - offset))];
                var read = 0;
                while (read < block.Length)
                    read += file.Read(block, read, block.Length - read);
                return block;
            }
        }

        /// <summary>
        /// Reads count arrays starting at the index-th array of a data file; fewer at its end, and
        /// null when the file holds no array at that index.
        /// </summary>
        public static byte[] ReadDataArrayFromFile(string path, uint index, uint count)
        {
            var block = ReadDataBlockFromFile(path, (int)(index * ArrayBytes), count * ArrayBytes);
            return block.Length < ArrayBytes ? null : block;
        }

        /// <summary>
        /// Unpacks each whole 32-byte record of the block into a PartialRawData and adds it to the
        /// list; the device keeps local time, so timeZoneOffsetMinutes is taken off to give UTC
        /// (an erased record keeps the time it unpacks to).
        /// Returns the number of records unpacked.
        /// </summary>
        public static int UnpackDataArraysFromBlock(byte[] block, List<PartialRawData> list, short timeZoneOffsetMinutes)
        {
            var count = 0;
            uint offset = 0;
            while (offset + ArrayBytes <= block.Length)
            {
                var data = new PartialRawData();
                data.UnPack(block, ref offset);
                if (!data.IsEmptyArray)
                    data.SampleTime = DateTime.SpecifyKind(data.SampleTime.AddMinutes(-timeZoneOffsetMinutes), DateTimeKind.Utc);
                list.Add(data);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Logs how many records of each code the list holds.
        /// </summary>
        public static void ReportPacketTypeCounts(List<PartialRawData> list)
        {
            foreach (var group in list.GroupBy(o => o.Code).OrderBy(g => g.Key))
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Trace, "DataCommon", $"packet type 0x{group.Key:X4}: {group.Count()}");
            }
        }
    }
}
