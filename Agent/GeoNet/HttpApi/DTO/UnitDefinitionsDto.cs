/*
 * On construction, fills UnitTypes with the display string of each Units value and UnitCategory
 * with each UnitCategory name, for clients choosing units.
 */
using System;
using System.Collections.Generic;
using Agent.Core.Misc;

namespace Agent.GeoNet.HttpApi.DTO
{
	public class UnitDefinitionsDto
	{
		public string[] UnitTypes { get; set; }
		public string[] UnitCategory { get; set; }

		public UnitDefinitionsDto()
		{
			var types = new List<string>();
			foreach (Units unit in Enum.GetValues(typeof(Units)))
			{
				types.Add(unit.ToDisplayString());
			}
			UnitTypes = types.ToArray();
			UnitCategory = Enum.GetNames(typeof(UnitCategory));

		}
	}

	
}
