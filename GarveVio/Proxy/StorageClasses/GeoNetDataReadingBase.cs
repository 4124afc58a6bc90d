using GarveVio.Proxy.Messages;
using Newtonsoft.Json;
using ProtocolHelper;
using System;

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// OptIn means only members marked JsonProperty are serialized, so of these fields only Code
    /// reaches JSON; SerialNumber, SampleTime, Version and ArrayNumber are left out.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GeoNetDataReadingBase
    {
        /// <summary>
        /// Code is a unique identifier for each payload type.
        /// Code goes first because we need a way to determine the
        /// type of the payload before we can decode it. 
        /// </summary>
        [JsonProperty]
        public UInt16 Code;

        /// <summary>
        /// Serial number is the main system Serial Number.  This
        /// is needed since the device serial number in the payload
        /// is a different number than the system serial number is.
        /// </summary>
        public UInt32 SerialNumber;
        /// <summary>
        /// SampleTime for an arrayed reading is the time of the 
        /// first item in the array
        /// </summary>
        public DateTime SampleTime;
        /// <summary>
        /// Version is the payload packet version
        /// </summary>
        public UInt16 Version;
        /// <summary>
        /// Is the item an array?  If so, not all base properties
        /// (those in this class and those below in other classes)
        /// are valid.
        /// </summary>
        public UInt16 ArrayNumber;
    }
}
