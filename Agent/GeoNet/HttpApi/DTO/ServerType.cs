/*
 * Named entry with a description, optional Meta text, and a numeric Code that defaults to 0.
 */
namespace Agent.GeoNet.HttpApi.DTO
{
	public class ServerType
	{
		public ServerType(string name, string description, string meta = null, int code = 0)
		{
			Name = name;
			Description = description;
			Meta = meta;
			Code = code;
		}
		
		public string Name { get; set; }

		public string Description { get; set; }

		public string Meta { get; set; }

		public int Code { get; set; }
	}
}
