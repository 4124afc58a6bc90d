/*
 * Holds the interval settings block as six fields: two arrays of six 16-bit values, two reserved
 * 16-bit words, and two arrays of six 32-bit lengths. The constructor puts these into the field
 * list in block order. The reserved words stay in that list so the fields after them keep their
 * positions. LogDebugInfo writes all four arrays to the global logger, one line per array, through
 * one shared formatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarveVio.LC4.Proxy.DataFieldTypes;
using Agent.Core.Logging;
using ProtocolHelper.DataFieldTypes;
namespace GarveVio.LC4.Proxy.StorageClasses
{
    /// <summary>
    /// Represents the interval settings area in memory.
    /// </summary>
    public class IntervalsTableData : LC4CtrlRegDataBase
    {
        private const string ClassName = "GarveVio.LC4.Proxy.StorageClasses.IntervalsTableData";
        /// <summary>
        /// Sets the length of all four arrays.
        /// </summary>
        public static readonly int NumIntervals = 6;        // 6 intervals supported

        public readonly Uint16ArrayDataField logIt = new Uint16ArrayDataField(new ushort[NumIntervals]);
        public readonly Uint16ArrayDataField singleLogIt = new Uint16ArrayDataField(new ushort[NumIntervals]);
        /// <summary>
        /// Placeholder words that start at zero and are never read here.
        /// </summary>
        private readonly UInt16DataField reserved1 = new UInt16DataField(true) { Value = 0 };
        private readonly UInt16DataField reserved2 = new UInt16DataField(true) { Value = 0 };
        public readonly Uint32ArrayDataField logIntLength = new Uint32ArrayDataField(new uint[NumIntervals]);
        public readonly Uint32ArrayDataField singleLogIntLength = new Uint32ArrayDataField(new uint[NumIntervals]);

        public IntervalsTableData()
        {
            _fieldList = new List<IDataField>() 
            { 
                logIt, 
                singleLogIt, 
                reserved1,
                reserved2, 
                logIntLength, 
                singleLogIntLength 
            };
        }

        public void LogDebugInfo() 
        {
            ApplicationLog.UseGlobalLogger(
                new LogEntry( MessageLevel.Debug, ClassName, "Intervals Table:"));
            // The leading spaces pad each pair of labels to the same width, so their values line
            // up in the log.
            LogArray("       logIt" , ConvertArray(logIt.Value));
            LogArray(" singleLogIt" , ConvertArray(singleLogIt.Value));
            LogArray("       logIntLength" , logIntLength.Value);
            LogArray(" singleLogIntLength" , singleLogIntLength.Value);
        }

        /// <summary>
        /// Widens each 16-bit value to uint so the single uint[] LogArray signature also covers the
        /// 16-bit arrays.
        /// </summary>
        private uint[] ConvertArray(ushort[] array)
        {
            return array.Select(a => (uint)a).ToArray();
        }


        /// <summary>
        /// Use only for uint numeric arrays - ok for ASCII data if it really needs to be but don't want to make this signature too generic.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="array"></param>
        private void LogArray(string name, uint[] array) 
        {
            // For the name "a" and the values {5, 10} the logged line is "a: 0: 5, 1: 10". An
            // empty array logs only "a: ".
            var sb = new StringBuilder();
            sb.Append(String.Format("{0}: ", name));
            for (int i = 0; i < array.Length; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                sb.Append(String.Format("{0}: {1}", i, array[i]));
            }
            ApplicationLog.UseGlobalLogger(
                new LogEntry( MessageLevel.Debug, ClassName, sb.ToString()));
        }

    }
}
