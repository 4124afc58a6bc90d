/*
 * Maps a Project to and from the API shape. ToProject copies only Id, Name, Description and
 * CreatedDateTime, so the NetworkCount and LC2Count text is not carried into the Project.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Agent.GeoNet.General;

namespace Agent.GeoNet.HttpApi.DTO
{
	public class ProjectDto
	{
		public ProjectDto()
		{
		}

		public ProjectDto(Project project)
		{
			Id = project.Id;
			Name = project.Name;
			Description = project.Description;
			CreatedDateTime = project.CreatedDateTime;
		}


		public Project ToProject()
		{
			return new Project {Id = Id, Name = Name, Description = Description, CreatedDateTime = CreatedDateTime};
		}

		public Guid Id { get; set; }

		[Required]
		public string Name { get; set; }

		public string Description { get; set; }
		public DateTime CreatedDateTime { get; set; }

		public string NetworkCount { get; set; }

		public string LC2Count { get; set; }
	}
}
