/*
 * Defines two lowercase members: series, value 0, and mems, value 1.
 */
namespace Agent.GeoNet.HttpApi.DTO
{
	public enum ChartDtoTypes
	{
		series,
		mems
	}
}
