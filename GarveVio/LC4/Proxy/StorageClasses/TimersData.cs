/*
 * Groups fourteen 16-bit timer values into one LC4 control register block: scan interval, logging
 * stop time, trap, port off and on times, and start time. Every field is built with
 * needsByteReverse: true. The constructor puts the fields into the inherited _fieldList, and
 * ToString prints each one by name in that same order.
 */
using System.Collections.Generic;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;
using System.Text;

namespace GarveVio.LC4.Proxy.StorageClasses {
    public class TimersData : LC4CtrlRegDataBase {
        // Fields are serialized in the order that they are declared within the class!!!
        // These fields are in hours, minutes then seconds order to match documentation
        // of LC4 registers.
        public readonly UInt16DataField scanHours = new UInt16DataField(needsByteReverse: true);
        public readonly UInt16DataField scanMinutes = new UInt16DataField(needsByteReverse: true);
        public readonly UInt16DataField scanSeconds = new UInt16DataField(needsByteReverse: true);

        public readonly UInt16DataField LoggingStopHours = new UInt16DataField(needsByteReverse: true);
        public readonly UInt16DataField LoggingStopMinutes = new UInt16DataField(needsByteReverse: true);
        public readonly UInt16DataField LoggingStopSeconds = new UInt16DataField(needsByteReverse: true);

        /// <summary>
        /// Trap is a single value with no hours, minutes or seconds split.
        /// </summary>
        public readonly UInt16DataField Trap = new UInt16DataField(needsByteReverse: true);

        /// <summary>
        /// The port timers have only hours and minutes, no seconds, so this group holds four values
        /// while the others hold three.
        /// </summary>
        public readonly UInt16DataField PortOffHours = new UInt16DataField(needsByteReverse: true);
        public readonly UInt16DataField PortOffMinutes = new UInt16DataField(needsByteReverse: true);
        public readonly UInt16DataField PortOnHours = new UInt16DataField(needsByteReverse: true);
        public readonly UInt16DataField PortOnMinutes = new UInt16DataField(needsByteReverse: true);

        public readonly UInt16DataField startHours = new UInt16DataField(needsByteReverse: true);
        public readonly UInt16DataField startMinutes = new UInt16DataField(needsByteReverse: true);
        public readonly UInt16DataField startSeconds = new UInt16DataField(needsByteReverse: true);

        public TimersData() {
            // The list repeats the declaration order above. A field added to the class must also
            // go here, at the matching position, to belong to _fieldList.
            _fieldList = new List<IDataField>() {
                scanHours,
                scanMinutes,
                scanSeconds,
                
                LoggingStopHours,
                LoggingStopMinutes,
                LoggingStopSeconds,

                Trap, 

                PortOffHours,
                PortOffMinutes,
                PortOnHours,
                PortOnMinutes,
                
                startHours,
                startMinutes,
                startSeconds,
            };
        }

    
        public override string ToString() {
            var   sb = new StringBuilder();

            // Each field is formatted through its own ToString, and each entry, the last one
            // included, ends in ", ", so the result has a trailing separator.
            sb.Append(string.Format("scanHours: {0}, ", scanHours));
            sb.Append(string.Format("scanMinutes: {0}, ", scanMinutes));
            sb.Append(string.Format("scanSeconds: {0}, ", scanSeconds));

            sb.Append(string.Format("LoggingStopHours: {0}, ", LoggingStopHours));
            sb.Append(string.Format("LoggingStopMinutes: {0}, ", LoggingStopMinutes));
            sb.Append(string.Format("LoggingStopSeconds: {0}, ", LoggingStopSeconds));

            sb.Append(string.Format("Trap: {0}, ", Trap));

            sb.Append(string.Format("PortOffHours: {0}, ", PortOffHours));
            sb.Append(string.Format("PortOffMinutes: {0}, ", PortOffMinutes));
            sb.Append(string.Format("PortOnHours: {0}, ", PortOnHours));
            sb.Append(string.Format("PortOnMinutes: {0}, ", PortOnMinutes));

            sb.Append(string.Format("startHours: {0}, ", startHours));
            sb.Append(string.Format("startMinutes: {0}, ", startMinutes));
            sb.Append(string.Format("startSeconds: {0}, ", startSeconds));

            return sb.ToString();
        }
    }
}
