/*
 * Holds the state of one download from a host: how far array reading has got, how many arrays were
 * read, when it last updated and a status message. One constructor starts a fresh record for a
 * host; the other rebuilds one from stored values.
 */
using System;

namespace Agent.GeoNet.General
{
    public class Download
    {
        /// <summary>
        /// A new record gets its own Id, zero counters, DateTime.MinValue as "never updated" and an
        /// empty message.
        /// </summary>
        public Download(Guid hostId)
        {
            HostId = hostId;
            Id = Guid.NewGuid();
            LastReadArray = 0;
            LastUpdated = DateTime.MinValue;
            NumberOfArraysRead = 0;
            Message = "";
        }

        /// <summary>
        /// Parameter names match the property names, which is why each assignment below needs this.
        /// </summary>
        public Download(Guid Id,
                        Guid HostId,
            uint LastReadArray,
            DateTime LastUpdated,
            uint NumberOfArraysRead,
            string Message)
        {
            this.Id = Id;
            this.HostId = HostId;
            this.LastReadArray = LastReadArray;
            this.LastUpdated = LastUpdated;
            this.NumberOfArraysRead = NumberOfArraysRead;
            this.Message = Message;
        }

        public Guid Id { get; set; }
        public Guid HostId { get; set; }
        public uint LastReadArray { get; set; }
        public DateTime LastUpdated { get; set; }
        public uint NumberOfArraysRead { get; set; }
        public String Message { get; set; }
    }
}
