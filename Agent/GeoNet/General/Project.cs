/*
 * Plain data holder for a project's id, name, description and creation time.
 */
using System;

namespace Agent.GeoNet.General
{
    public class Project
    {
        public Project()
        {

        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreatedDateTime { get; set; }
    }
}
