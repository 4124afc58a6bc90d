/*
 * Data holder linking a named sensor collection to a node, with an optional id, a type string and
 * MEMS details.
 */
using System;

namespace GarveVio.Api
{
    public class SensorCollection
    {
        public const string TypeMEMS = "Axis";
        public Guid? CollectionId { get; set; }
        public Guid NodeId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public MemsCollection MemsCollection { get; set; }
    }
}
