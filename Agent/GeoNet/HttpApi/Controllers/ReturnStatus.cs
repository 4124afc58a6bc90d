/*
 * Defines three outcome codes; OK is the default value, zero.
 */
namespace Agent.GeoNet.HttpApi.Controllers
{
	public enum ReturnStatus
	{
		OK,
		ERROR,
		EXCEPTION,
	}
}
