using Agent.GeoNet.General;
using System;
using System.Collections.Generic;

namespace Agent.GeoNet
{
	/// <summary>
	/// Repository to interface to projects table in GeoNet database.
	/// </summary>
	public interface IProjectRepository
	{
		/// <summary>
		/// Gets all the projects
		/// </summary>
		List<Project> GetAllProjects();

		/// <summary>
		/// Adds or updates a project
		/// </summary>
		void UpsertProject(Project project);

		/// <summary>
		/// Deletes a project by id
		/// </summary>
		void DeleteProject(Guid projectId);

		/// <summary>
		/// From a single "JSON firmware versions string" create and populate the "FIRMWARE_VERSION_ALERT" table.
		/// </summary>
		void CreateFirmwareVersionAlertsTable(String jsonString);

		/// <summary>
		/// Returns the appropriate firmware alert column based on the specified node's firmware version and model.
		/// </summary>
		String GetFirmwareVersionAlert(UInt16? version, String model, String serialNumber);
	}
}
