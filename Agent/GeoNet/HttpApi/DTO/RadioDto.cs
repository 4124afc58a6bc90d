/*
 * Holds radio on/off timing values with their allowed ranges, and checks them before use.
 */
namespace Agent.GeoNet.HttpApi.DTO
{
	public class RadioValueDto
	{
		public double? Value { get; set; }
		public bool UnitsMillisecond { get; set; }
		public double Min { get; set; }
		public double Max { get; set; }
	}

	public class RadioDto
	{
		public enum RadioMode
		{
			Deploy = 0,
			Normal = 1,
		}

		public RadioMode Mode { get; set; }
		public RadioValueDto STValue { get; set; }
		public RadioValueDto SPValue { get; set; }
		public RadioValueDto STDeployValue { get; set; }
		public RadioValueDto SPDeployValue { get; set; }

		/// <summary>
		/// Checks the four values in a fixed order (Time on, Time off, Deploy time on, Deploy time
		/// off) and returns only the first error message; null means all four passed. Mode does not
		/// change which values are checked.
		/// </summary>
		public string Validate()
		{
			foreach (var opt in new [] {new {Name= "Time on", Value = STValue}, 
				                            new { Name = "Time off", Value = SPValue },
				                            new { Name = "Deploy time on", Value = STDeployValue },
				                            new { Name = "Deploy time off", Value = SPDeployValue }
			                            })
			{
				var checkResult = CheckValue(opt.Name, opt.Value);
				if (checkResult != null) { return checkResult; }
			}
			return null;
		}

		private string CheckValue(string name, RadioValueDto valueDto)
		{
			// A missing RadioValueDto and a null Value give the same message.
			if (valueDto?.Value == null)
			{
				return "'" + name + "' must have a value";
			}
			
			// Min and Max are inclusive: with Min 1 and Max 60, both 1 and 60 pass and 61 fails.
			if ((valueDto.Value < valueDto.Min) || 
				(valueDto.Value > valueDto.Max))
			{
				return "Value of '"+ name + "' is out of range";
			}
			return null;
		}
	}

	
}
